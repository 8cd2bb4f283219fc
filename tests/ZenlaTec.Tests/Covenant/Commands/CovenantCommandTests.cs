/*
 * Runs the launcher's Program.Main in-process with "--utility covenant" and one covenant command
 * flag, capturing stdout and stderr. The tests check the exit code (0 or 1), the JSON or text
 * written to stdout, and the messages written to stderr. ModWith copies the whole mod into a fresh
 * temp folder with one text replacement. It returns an Engine.ModSearchPaths argument placed
 * before the other arguments, so the launcher loads that copy instead of the mod found on its
 * default path. Each command is exercised once on the unchanged mod and once on a copy edited to
 * break exactly the rule it guards.
 */
using System.Text.Json;
using ZenlaTec.Launcher;

namespace ZenlaTec.Tests.Covenant.Commands;

/// <summary>Runs apart from all other tests, since it captures the process-wide console.</summary>
[CollectionDefinition("covenant-launcher", DisableParallelization = true)]
public class CovenantLauncherCollection { }

/// <summary>The covenant utility commands, run through the launcher's --utility path on the mod's data.</summary>
[Collection("covenant-launcher")]
public class CovenantCommandTests
{
	/// <summary>
	/// The repository root is found once and shared by every test.
	/// </summary>
	static readonly string Root = FindRoot();
	static readonly string ModFolder = Path.Combine(Root, "004_ZenlaTecModsCovenant", "zenlatec", "mods", "covenant");
	/// <summary>
	/// Holds the JSON inputs for the notification and balance-export commands.
	/// </summary>
	static readonly string Data = Path.Combine(Root, "tests", "ZenlaTec.Tests", "Covenant", "Commands");

	/// <summary>
	/// Walks upward from the test output directory until a folder containing ZenlaTec.sln is
	/// reached.
	/// </summary>
	static string FindRoot()
	{
		var dir = new DirectoryInfo(AppContext.BaseDirectory);
		while (!File.Exists(Path.Combine(dir.FullName, "ZenlaTec.sln")))
			dir = dir.Parent;
		return dir.FullName;
	}

	/// <summary>Runs the launcher; the mod is found on the default search path unless a search path is given.</summary>
	internal static (int Code, string Out, string Err) Run(params string[] args)
	{
		// The original writers are saved so the finally block restores them even when Main throws.
		// Without this, later output would go to the disposed StringWriters.
		var (stdout, stderr) = (Console.Out, Console.Error);
		using var o = new StringWriter();
		using var e = new StringWriter();
		Console.SetOut(o);
		Console.SetError(e);
		try { return (Program.Main(args), o.ToString(), e.ToString()); }
		finally { Console.SetOut(stdout); Console.SetError(stderr); }
	}

	/// <summary>A copy of the mod with one file's text replaced; returns its search-path argument.</summary>
	internal static string ModWith(string file, string from, string to)
	{
		// Each copy gets a unique root. Files land under root/covenant so the search path root
		// contains a folder named like the mod.
		var root = Path.Combine(Path.GetTempPath(), "covenant-test-" + Guid.NewGuid().ToString("N"));
		foreach (var path in Directory.GetFiles(ModFolder, "*", SearchOption.AllDirectories))
		{
			var target = Path.Combine(root, "covenant", Path.GetRelativePath(ModFolder, path));
			Directory.CreateDirectory(Path.GetDirectoryName(target));
			File.Copy(path, target);
		}

		var edited = Path.Combine(root, "covenant", file);
		var text = File.ReadAllText(edited);
		// Asserting the search text exists keeps a stale pattern from producing an unedited copy
		// that would silently pass.
		Assert.Contains(from, text);
		File.WriteAllText(edited, text.Replace(from, to));
		return "Engine.ModSearchPaths=" + root;
	}

	[Fact]
	public void CheckAiPassesAndFailsOnChangedShareUnlessReportOnly()
	{
		// The unchanged mod passes with three faction profiles.
		var (code, output, _) = Run("--utility", "covenant", "--covenant-check-ai");
		Assert.Equal(0, code);
		var report = JsonDocument.Parse(output).RootElement;
		Assert.True(report.GetProperty("passed").GetBoolean());
		Assert.Equal(3, report.GetProperty("profiles").GetArrayLength());

		// Raising the spearman share from 30 to 35 pushes Judah's production percentages to a
		// total of 105.
		var mod = ModWith("rules/world.yaml", "ju_spearman: 30", "ju_spearman: 35");
		(code, output, var error) = Run(mod, "--utility", "covenant", "--covenant-check-ai");
		Assert.Equal(1, code);
		Assert.Contains("Resolved faction production profiles failed", error);
		var judah = JsonDocument.Parse(output).RootElement.GetProperty("profiles").EnumerateArray().Single(p => p.GetProperty("faction").GetString() == "judah");
		Assert.False(judah.GetProperty("checks").GetProperty("percentage-total-100").GetBoolean());
		Assert.Equal(105, judah.GetProperty("totalPercentage").GetInt32());
		(code, output, _) = Run(mod, "--utility", "covenant", "--covenant-check-ai", "--report-only");
		Assert.Equal(0, code);
		Assert.Contains("\"passed\":false", output);
	}

	[Fact]
	public void CheckAiFailsWhenSiegeTargetingSpreads()
	{
		// Adding CovenantSiegeAutoTarget to the ^Vehicle base spreads it to every inheriting
		// vehicle. The overall check fails even though every individual profile still passes.
		var mod = ModWith("rules/defaults.yaml", "^Vehicle:\n\tInherits: ^Unit", "^Vehicle:\n\tInherits: ^Unit\n\tCovenantSiegeAutoTarget:");
		var (code, output, _) = Run(mod, "--utility", "covenant", "--covenant-check-ai");
		Assert.Equal(1, code);
		var report = JsonDocument.Parse(output).RootElement;
		Assert.False(report.GetProperty("passed").GetBoolean());
		Assert.All(report.GetProperty("profiles").EnumerateArray(), p => Assert.True(p.GetProperty("passed").GetBoolean()));
	}

	[Fact]
	public void CheckExpansionPassesAndStopsAtFirstBrokenRule()
	{
		// The unchanged mod reports 35 gate and audio items.
		var (code, output, _) = Run("--utility", "covenant", "--covenant-check-expansion");
		Assert.Equal(0, code);
		Assert.Contains("\"gatesAndAudio\":35", output);
		// Adding infantry to the crush list makes the check stop with an error and print no report
		// at all.
		var mod = ModWith("rules/world.yaml", "Crushes: wall-rubble", "Crushes: wall-rubble, infantry");
		(code, output, var error) = Run(mod, "--utility", "covenant", "--covenant-check-expansion");
		Assert.Equal(1, code);
		Assert.Equal("", output);
		Assert.Contains("Military wagons must not inherit tank infantry crushing.", error);
	}

	[Fact]
	public void AuditSoundsReportsOriginalCuesAndDecodesFoley()
	{
		// --check mode on the unchanged mod reports period-safe audio and 14 foley cues.
		var (code, output, _) = Run("--utility", "covenant", "--covenant-audit-sounds", "--check");
		Assert.Equal(0, code);
		var report = JsonDocument.Parse(output).RootElement;
		Assert.True(report.GetProperty("period_safe").GetBoolean());
		Assert.Equal(14, report.GetProperty("foley_cue_count").GetInt32());
		Assert.Contains(report.GetProperty("all_cues").EnumerateArray(), c => c.GetProperty("File").GetString() == "cc-ju-mighty-man-select.wav");
	}

	[Fact]
	public void AuditSoundsFailsOnDonorCueOnlyInCheckMode()
	{
		// Pointing a voice's Select cue at a donor clip is only listed without --check. With
		// --check it makes the run fail.
		var mod = ModWith("audio/voices.yaml", "Select: cc-eg-select", "Select: donor-select");
		var (code, output, _) = Run(mod, "--utility", "covenant", "--covenant-audit-sounds");
		Assert.Equal(0, code);
		Assert.Contains("donor-select.wav", output);
		var (checkCode, checkOutput, error) = Run(mod, "--utility", "covenant", "--covenant-audit-sounds", "--check");
		Assert.Equal(1, checkCode);
		Assert.Contains("\"period_safe\":false", checkOutput);
		Assert.Contains("Inherited donor audio remains on playable routes.", error);
	}

	[Fact]
	public void AuditSoundsRejectsFoleyClipWithWrongHash()
	{
		// Changing the first digit of a recorded foley hash makes the audit fail even without
		// --check.
		var mod = ModWith("audio-foley/manifest.json", "\"sha256\": \"904b", "\"sha256\": \"004b");
		var (code, _, error) = Run(mod, "--utility", "covenant", "--covenant-audit-sounds");
		Assert.Equal(1, code);
		Assert.Contains("Foley file hash mismatch", error);
	}

	[Fact]
	public void NotificationsExportMappedSpeechAndUnchangedSounds()
	{
		// Mapped speech notifications get their clip name, and unmapped ones such as BaseAttack
		// are left empty. Sound notifications keep their clip and volume modifier. Output is
		// normalized to "\n" before matching.
		var (code, output, _) = Run("--utility", "covenant", "--covenant-notifications", Path.Combine(Data, "notification-map.json"));
		Assert.Equal(0, code);
		Assert.Contains("\t\tBuilding: cc-announce-building\n", output.ReplaceLineEndings("\n"));
		Assert.Contains("\t\tBaseAttack: \n", output.ReplaceLineEndings("\n"));
		Assert.Contains("\t\tClickSound: cc-ui-click\n\t\t\tVolumeModifier: 0.5\n", output.ReplaceLineEndings("\n"));
	}

	[Fact]
	public void NotificationsRefuseUnknownClipAndVariantSource()
	{
		// A map naming a clip that is not installed is refused.
		var map = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".json");
		File.WriteAllText(map, "{\"Building\": \"cc-not-installed\"}");
		var (code, _, error) = Run("--utility", "covenant", "--covenant-notifications", map);
		Assert.Equal(1, code);
		Assert.Contains("must reference an installed Covenant clip", error);
		// Giving Speech a DefaultPrefix is refused as added prefix/variant behavior.
		var mod = ModWith("audio/notifications.yaml", "Speech:\n\tDefaultVariant: .wav", "Speech:\n\tDefaultVariant: .wav\n\tDefaultPrefix: speech-");
		(code, _, error) = Run(mod, "--utility", "covenant", "--covenant-notifications", Path.Combine(Data, "notification-map.json"));
		Assert.Equal(1, code);
		Assert.Contains("gained prefix/variant behavior", error);
	}

	[Fact]
	public void BalanceExportWritesResolvedCatalogAndRefusesMismatch()
	{
		var output = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".json");
		// The catalog is written to the second path, and stdout reports 48 actors and 19 weapons.
		var (code, stdout, _) = Run("--utility", "covenant", "--covenant-balance-export", Path.Combine(Data, "tech-tree.json"), output);
		Assert.Equal(0, code);
		Assert.Contains("48 actors, 19 weapons", stdout);
		var catalog = JsonDocument.Parse(File.ReadAllText(output)).RootElement;
		var mighty = catalog.GetProperty("actors").EnumerateArray().Single(a => a.GetProperty("id").GetString() == "ju_mighty_man");
		var armament = mighty.GetProperty("traits").EnumerateArray().Single(t => t.GetProperty("trait").GetString() == "ArmamentInfo");
		Assert.Equal(1, armament.GetProperty("ranges").GetInt32());
		Assert.Equal(1536, catalog.GetProperty("weapons").GetProperty("covenantjudahmightysword").GetProperty("fields").GetProperty("Range").GetInt32());
		// The first warhead of covenantcare carries a negative Damage of -500.
		Assert.Equal(-500, catalog.GetProperty("weapons").GetProperty("covenantcare").GetProperty("warheads")[0].GetProperty("fields").GetProperty("Damage").GetInt32());

		// Raising ju_mighty_man's cost from 800 to 850 no longer matches tech-tree.json. The
		// export fails and writes no file.
		var mod = ModWith("rules/judah.yaml", "\tValued:\n\t\tCost: 800", "\tValued:\n\t\tCost: 850");
		(code, _, var error) = Run(mod, "--utility", "covenant", "--covenant-balance-export", Path.Combine(Data, "tech-tree.json"), output + ".2");
		Assert.Equal(1, code);
		Assert.Contains("Native catalog mismatch: ju_mighty_man", error);
		Assert.False(File.Exists(output + ".2"));
	}

	[Fact]
	public void CheckEgyptPassesAndCatchesPaletteLeak()
	{
		var (code, output, _) = Run("--utility", "covenant", "--covenant-check-egypt");
		Assert.Equal(0, code);
		Assert.True(JsonDocument.Parse(output).RootElement.GetProperty("passed").GetBoolean());
		// Giving a Judah wall the egypt player palette must be caught as a palette leak.
		var mod = ModWith("rules/judah.yaml", "ju_wall:\n\tInherits: ^JudahBuilding", "ju_wall:\n\tInherits: ^JudahBuilding\n\tRenderSprites:\n\t\tPlayerPalette: egypt");
		(code, _, var error) = Run(mod, "--utility", "covenant", "--covenant-check-egypt");
		Assert.Equal(1, code);
		Assert.Contains("Egypt palette is not isolated to the Egypt roster: ju_wall", error);
	}

	[Fact]
	public void CheckAssetsReportsMissingFiles()
	{
		var report = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".json");
		var (code, output, _) = Run("--utility", "covenant", "--covenant-check-assets", report);
		Assert.Equal(0, code);
		Assert.Contains("Checked 93 actors: 9 images", output);
		// Renaming an image to a file that does not exist makes the asset check fail. It still
		// writes a report, restricted here by the extra "egypt" argument, whose first missing
		// image is egypt-chariot.png.
		var mod = ModWith("rules/defaults.yaml", "Image: egypt-vehicle", "Image: egypt-chariot");
		(code, _, var error) = Run(mod, "--utility", "covenant", "--covenant-check-assets", report, "egypt");
		Assert.Equal(1, code);
		Assert.Contains("Covenant assets missing", error);
		Assert.Equal("egypt-chariot.png", JsonDocument.Parse(File.ReadAllText(report)).RootElement.GetProperty("missingImages")[0].GetString());
	}

	[Fact]
	public void WrongArgumentCountIsRefused()
	{
		// balance-export needs two paths and check-egypt none. Any other count exits 1 with no
		// stdout.
		var (code, output, error) = Run("--utility", "covenant", "--covenant-balance-export", "only-one.json");
		Assert.Equal(1, code);
		Assert.Equal("", output);
		Assert.Contains("Invalid arguments for '--covenant-balance-export'", error);
		Assert.Equal(1, Run("--utility", "covenant", "--covenant-check-egypt", "extra").Code);
	}
}
