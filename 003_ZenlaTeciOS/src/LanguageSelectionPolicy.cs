namespace ZenlaTec.iOS;

/// <summary>
/// The app's languages are English ("en") and Simplified Chinese ("zh-CN"). A saved preference
/// (settings.yaml Game: Language) wins; "System" follows the device's first preferred language.
/// </summary>
public static class LanguageSelectionPolicy
{
	public const string System = "System";
	public const string English = "en";
	public const string SimplifiedChinese = "zh-CN";

	/// <summary>A saved preference as one of System, en or zh-CN; blank or unknown values mean System.</summary>
	public static string NormalizePreference(string? preference)
	{
		if (string.IsNullOrWhiteSpace(preference) || preference.Trim().Equals(System, StringComparison.OrdinalIgnoreCase))
			return System;
		return FromTag(preference) ?? System;
	}

	/// <summary>The language to show: the preference, else the system tag's, else English.</summary>
	public static string Resolve(string? preference, string? systemLanguageTag)
	{
		var normalized = NormalizePreference(preference);
		return normalized != System ? normalized : FromTag(systemLanguageTag) ?? English;
	}

	/// <summary>
	/// zh, zh-Hans, zh-Hans-CN, zh-CN and zh-SG are Simplified Chinese; Traditional tags (zh-Hant, zh-TW,
	/// zh-HK, zh-MO) and other languages have no table of their own, so en-* is English and the rest is null.
	/// </summary>
	static string? FromTag(string? tag)
	{
		if (string.IsNullOrWhiteSpace(tag))
			return null;
		var parts = tag.Trim().Replace('_', '-').Split('-', StringSplitOptions.RemoveEmptyEntries);
		var language = parts[0].ToLowerInvariant();
		if (language == "en")
			return English;
		if (language != "zh")
			return null;
		var subtags = parts.Skip(1).Select(p => p.ToUpperInvariant()).ToArray();
		if (subtags.Contains("HANT") || subtags.Any(s => s is "TW" or "HK" or "MO") && !subtags.Contains("HANS"))
			return null;
		return SimplifiedChinese;
	}
}
