namespace ZenlaTec.iOS;

/// <summary>
/// The journal that automated smoke runs read after the app exits: one line per start-up failure in
/// Logs/smoke-test.journal of the support folder. Recording never throws: a failure is being reported already.
/// </summary>
public static class IosSmokeTestJournal
{
	public static string JournalPath => Path.Combine(
		Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "ZenlaTec", "Logs", "smoke-test.journal");

	public static void RecordFailure(Exception exception)
	{
		try
		{
			Directory.CreateDirectory(Path.GetDirectoryName(JournalPath)!);
			var message = (exception?.Message ?? string.Empty).ReplaceLineEndings(" ");
			File.AppendAllText(JournalPath,
				$"{DateTime.UtcNow:O}\tstartup-failure\t{exception?.GetType().FullName}\t{message}{Environment.NewLine}");
		}
		catch (Exception journalFailure)
		{
			Console.Error.WriteLine($"Unable to record the smoke-test failure: {journalFailure.GetType().Name}");
		}
	}
}
