namespace ZenlaTec.iOS;

/// <summary>Launch arguments for development runs, read from the environment by AppDelegate.</summary>
public static class IosDevelopmentLaunch
{
	/// <summary>
	/// The engine argument that starts a skirmish on the given map right away (ZENLATEC_IOS_AUTOTEST_SKIRMISH);
	/// null when the target is unset or blank.
	/// </summary>
	public static string? BuildSkirmishArgument(string? target) =>
		string.IsNullOrWhiteSpace(target) ? null : "Launch.Skirmish=" + target.Trim();
}
