/*
 * Works out the iOS shell language by pairing the saved Game/Language setting with the device's
 * first preferred language, then letting LanguageSelectionPolicy pick the effective one. The
 * record keeps all three values. Missing or unreadable input falls back to "System" and "en"
 * instead of throwing.
 */
namespace ZenlaTec.iOS;

public sealed record IosNativeLanguageSelection(
	string Preference,
	string SystemLanguageTag,
	string EffectiveLanguage);

public static class IosNativeLanguage
{
	public static IosNativeLanguageSelection Resolve(string settingsPath)
	{
		var preference = ReadPreference(settingsPath);
		var systemTag = PreferredSystemLanguage();
		return new IosNativeLanguageSelection(
			preference,
			systemTag,
			LanguageSelectionPolicy.Resolve(preference, systemTag));
	}

	static string ReadPreference(string settingsPath)
	{
		// A missing settings file means nothing was saved, so the policy sees System.
		if (!File.Exists(settingsPath))
			return "System";

		try
		{
			var nodes = MiniYaml.FromFile(settingsPath);
			var settings = new MiniYaml(string.Empty, nodes);
			return LanguageSelectionPolicy.NormalizePreference(
				settings.NodeWithKeyOrDefault("Game")?.Value
					.NodeWithKeyOrDefault("Language")?.Value.Value);
		}
		catch (Exception exception) when (
			exception is YamlException ||
			exception is IOException ||
			exception is InvalidDataException ||
			exception is UnauthorizedAccessException)
		{
			Console.Error.WriteLine(
				$"Ignoring unreadable iOS language preference: {exception.Message}");
			return "System";
		}
	}

	static string PreferredSystemLanguage()
	{
		try
		{
			var preferred = Foundation.NSLocale.PreferredLanguages;
			if (preferred is { Length: > 0 } && !string.IsNullOrWhiteSpace(preferred[0]))
				return preferred[0];
		}
		catch (Exception exception)
		{
			Console.Error.WriteLine(
				$"Unable to read the preferred iOS language: {exception.Message}");
		}

		// Reached when the list is empty, when its first entry is blank, or when reading it threw.
		return "en";
	}
}
