/*
 * Plays each commander lab fixture through the game loop and reads back the JSON report it writes.
 * Play sets the mode, report path and any extra environment variables, redirects Console.Out to
 * capture the fixture's printed verdict, and runs the map for a tick budget. Afterwards it
 * restores the console and deletes the variables, because both are process-wide and shared by
 * later tests in the collection. Checks are read through Run, which accepts either casing of the
 * checks object, and tests assert individual checks, check counts or other report fields.
 */
using System.Text.Json;
using ZenlaTec.Tests.Covenant.Traits;

namespace ZenlaTec.Tests.Covenant.Playtest.CommanderLab;

/// <summary>
/// Each commander lab fixture run in one mode through the game loop, as the launcher runs it
/// (COVENANT_PLAYTEST=mode COVENANT_TEST_OUTPUT=file), and its report read back.
/// </summary>
[Collection("covenant-game")]
public class CommanderLabTests
{
	/// <summary>
	/// Report is the parsed root of the fixture's JSON output, and Console is everything the run
	/// printed while it was redirected.
	/// </summary>
	sealed record Run(JsonElement Report, string Console)
	{
		// The faction lab writes "Checks", the others "checks".
		JsonElement All => Report.TryGetProperty("checks", out var c) ? c : Report.GetProperty("Checks");
		/// <summary>
		/// A missing check throws KeyNotFoundException and a non-boolean one throws
		/// InvalidOperationException, so a renamed check fails the test instead of passing.
		/// </summary>
		public bool Check(string name) => All.GetProperty(name).GetBoolean();
		/// <summary>
		/// Counts every entry, whatever its value, so Assert.Equal(12, run.Checks) pins how many
		/// checks exist, not how many passed.
		/// </summary>
		public int Checks => All.EnumerateObject().Count();
	}

	static Run Play(string mode, string map, int ticks, params (string Name, string Value)[] environment)
	{
		// A fresh GUID folder per run means a report left by an earlier run can never be read back
		// as this one's. It looks like temp/commander-lab-<32 hex>/report.json.
		var output = Path.Combine(Path.GetTempPath(), "commander-lab-" + Guid.NewGuid().ToString("N"), "report.json");
		Directory.CreateDirectory(Path.GetDirectoryName(output)!);
		// The caller's extra variables come first, followed by the mode and the output path. All
		// of them are set before the world starts.
		var variables = environment.Append(("COVENANT_PLAYTEST", mode)).Append(("COVENANT_TEST_OUTPUT", output)).ToArray();
		// The real writer is kept so it can be restored; the COVENANT_PLAYTEST_PASSED line some
		// tests look for only appears in the redirected text.
		var console = Console.Out;
		var printed = new StringWriter();
		try
		{
			foreach (var (name, value) in variables)
				Environment.SetEnvironmentVariable(name, value);
			Console.SetOut(printed);
			GameFixture.Run(GameFixture.Start(map), ticks);
		}
		finally
		{
			// These are restored in finally, so a throwing run does not leave the console
			// redirected or the mode set for the next test. Setting a variable to null deletes it.
			Console.SetOut(console);
			foreach (var (name, _) in variables)
				Environment.SetEnvironmentVariable(name, null);
		}

		// This is asserted before reading the file, so a fixture that never ended fails with this
		// message rather than with a missing or partial report.
		Assert.True(Game.Exited, "the fixture did not end the game");
		return new Run(JsonDocument.Parse(File.ReadAllText(output)).RootElement, printed.ToString());
	}

	[Fact]
	public void FieldReinforcementCrossesTheChokeAndKeepsDistantRecruitsApart()
	{
		var run = Play("commander-field-egypt-choke", "commander-correctness-lab", 2000);
		Assert.Contains("COVENANT_PLAYTEST_PASSED commander-field-egypt-choke", run.Console);
		Assert.True(run.Report.GetProperty("passed").GetBoolean());
		// This also requires a positive crossedAt tick below, so the choke was crossed during the
		// run and not merely reported.
		Assert.Equal(12, run.Checks);
		Assert.True(run.Report.GetProperty("crossedAt").GetInt32() > 0);
		Assert.True(run.Check("distant-recruits-do-not-stretch-existing-field-squad"));
	}

	[Fact]
	public void CommanderCohesionAdvancesAsTheSquadShrinks()
	{
		var run = Play("commander-cohesion-judah", "commander-correctness-lab", 1200);
		Assert.Contains("COVENANT_PLAYTEST_PASSED commander-cohesion-judah", run.Console);
		Assert.Equal(3, run.Report.GetProperty("phases").GetArrayLength());
		Assert.Equal(0, run.Report.GetProperty("maximumOverlap").GetInt32());
	}

	[Fact]
	public void RamLeadsItsEscortsAndNeverFiresAtInfantry()
	{
		var run = Play("commander-ram-assault", "commander-correctness-lab", 1700);
		Assert.Equal(10, run.Checks);
		Assert.True(run.Check("native-elects-ram-leader") && run.Check("ram-keeps-melee-weapon-range"));
		Assert.True(run.Check("escorts-actually-engage-infantry") && run.Check("ram-never-fires-at-infantry"));
	}

	[Fact]
	public void BuilderRunsAloneWithTheNativeBackoffDefaults()
	{
		var run = Play("commander-builder-judah", "commander-correctness-lab", 5000);
		Assert.Equal(12, run.Checks);
		Assert.True(run.Check("only-native-test-builder-enabled") && run.Check("native-three-failure-1500-tick-defaults"));
		Assert.True(run.Check("no-rebuild-or-spending-during-backoff") && run.Check("normal-native-timestep"));
	}

	[Fact]
	public void ArmyWaterCountsEachUnitsResolvedDemand()
	{
		// This reads the lower-case "checks" directly; the army water lab writes that casing.
		var checks = Play("army-water-judah", "commander-correctness-lab", 5700).Report.GetProperty("checks");
		Assert.True(checks.GetProperty("resolved-demand-ju_grain_cart").GetBoolean());
		Assert.True(checks.GetProperty("resolved-demand-ju_scout_rider").GetBoolean());
		Assert.True(checks.GetProperty("sixteen-types-exact-aggregate").GetBoolean());
	}

	[Fact]
	public void ArmyWaterEgyptSerpentsDrawWaterUntilTheyExpire()
	{
		var run = Play("army-water-egypt", "commander-correctness-lab", 5700);
		Assert.Equal(JsonValueKind.Null, run.Report.GetProperty("error").ValueKind);
		Assert.True(run.Check("temporary-serpents-count-while-present") && run.Check("temporary-serpent-expiry-releases-demand"));
	}

	[Fact]
	public void RecruitmentRunsTheFactionsOwnUnitBuilderOnPaidQueues()
	{
		var run = Play("commander-production-judah-opening", "commander-correctness-lab", 2300, ("COVENANT_RECORD_ECONOMY_TELEMETRY", "1"));
		Assert.Equal(17, run.Checks);
		Assert.True(run.Check("only-faction-native-unit-builder-enabled") && run.Check("only-native-faction-harvester-enabled") && run.Check("native-harvesting-funds-production"));
		Assert.True(run.Check("real-paid-native-births") && run.Check("native-infantry-actually-recruited") && run.Check("native-unit-caps-retained"));
	}

	[Fact]
	public void RetreatFleesHomeAndWaitsForTheReinforcements()
	{
		var run = Play("commander-retreat-judah", "commander-correctness-lab", 3200);
		Assert.True(run.Check("native-flee-state-observed") && run.Check("six-survivors-return-within-six-cells-of-home"));
		Assert.True(run.Check("three-controlled-reinforcements-only-after-return") && run.Check("all-nine-fighters-survive"));
	}

	[Fact]
	public void SupportsStayOutOfSquadsAndGoHomeAfterTheArmy()
	{
		var run = Play("commander-support-judah", "commander-correctness-lab", 3200);
		Assert.Equal(12, run.Checks);
		Assert.True(run.Check("no-supports-in-combat-squads") && run.Check("all-supports-return-to-owned-camp-after-army-loss"));
		Assert.True(run.Check("bounded-guard-orders-not-reissued-every-scan"));
	}

	[Fact]
	public void FactionSafetyPlaysEveryMirroredRound()
	{
		var run = Play("faction-safety", "commander-correctness-lab", 6000);
		Assert.True(run.Check("all-predefined-mirrored-rounds"));
		Assert.True(run.Check("judah-spears-intercept-west-actual-health-loss") && run.Check("judah-spears-intercept-west-no-observed-friendly-damage"));
	}

	[Fact]
	public void FactionArchersInDefendStanceShootAndLoseHealthInEveryRound()
	{
		var run = Play("faction-archers", "commander-correctness-lab", 2200);
		// The faction archer report uses "Checks" with a capital letter. Only names with the two
		// per-round suffixes are kept, and exactly 12 of them must exist. Each failing assertion
		// carries the check's name as its message.
		var rounds = run.Report.GetProperty("Checks").EnumerateObject().Where(c => c.Name.EndsWith("-native-contact-observed") || c.Name.EndsWith("-actual-health-loss")).ToArray();
		Assert.Equal(12, rounds.Length);
		Assert.All(rounds, c => Assert.True(c.Value.GetBoolean(), c.Name));
	}

	[Fact]
	public void ObjectiveLabDamagesTheVisibleObjectiveOnly()
	{
		var run = Play("commander-objective-judah", "commander-objective-lab", 2100);
		Assert.True(run.Check("unseen-higher-value-target-stays-hidden") && run.Check("no-selection-of-unseen-higher-value-objective"));
		Assert.True(run.Check("actual-native-objective-damage") && run.Check("army-actually-advances-twenty-cells"));
		Assert.True(run.Check("native-squad-selects-visible-production-objective"));
	}

	[Fact]
	public void LearningPlanRoundIsPlayedAndRefusedWithoutAPlan()
	{
		// Walks up from the test binary folder to the one holding ZenlaTec.sln, as
		// MapFixture.FindModRoot does. If no such folder exists, the walk reaches a null parent
		// and throws.
		var root = new DirectoryInfo(AppContext.BaseDirectory);
		while (!File.Exists(Path.Combine(root.FullName, "ZenlaTec.sln")))
			root = root.Parent!;
		// Combined with the absolute solution root, this gives an absolute path, which the fixture
		// requires (see the refusal message below).
		var plan = Path.Combine(root.FullName, "tests/ZenlaTec.Tests/Covenant/Playtest/CommanderLab/learning-plan.json");
		var run = Play("balance-learning", "balance-learning-lab", 1000, ("COVENANT_BALANCE_PLAN", plan), ("COVENANT_BALANCE_ACCELERATE", "0"));
		Assert.True(run.Report.GetProperty("passed").GetBoolean());
		var round = run.Report.GetProperty("rounds")[0];
		Assert.Equal(4, round.GetProperty("A").GetProperty("actors").GetArrayLength());
		Assert.Equal("a-wins", round.GetProperty("winner").GetString());

		// The second run leaves out COVENANT_BALANCE_PLAN. The fixture must still end the game,
		// since Play asserts Game.Exited, and it must report the refusal in the error field.
		var refused = Play("balance-learning", "balance-learning-lab", 100, ("COVENANT_BALANCE_ACCELERATE", "0"));
		Assert.Contains("Need an absolute learning plan.", refused.Report.GetProperty("error").GetString());
	}

	[Fact]
	public void EconomyCalibrationIsConfinedToItsMap()
	{
		// Play is not used here because Start itself must throw for the twin mode on the pass map,
		// before any tick runs. The variable is deleted by hand in finally.
		Environment.SetEnvironmentVariable("COVENANT_PLAYTEST", "economy-calibration-twin");
		try
		{
			var error = Assert.Throws<InvalidOperationException>(() => GameFixture.Start("economy-calibration-pass"));
			Assert.Equal("Economy calibration is confined to its private map.", error.Message);
		}
		finally
		{
			Environment.SetEnvironmentVariable("COVENANT_PLAYTEST", null);
		}

		// The matching mode and map then run normally with economy telemetry on, and must pass all
		// 11 checks.
		var run = Play("economy-calibration-pass", "economy-calibration-pass", 2300, ("COVENANT_RECORD_ECONOMY_TELEMETRY", "1"));
		Assert.Equal(11, run.Checks);
		Assert.True(run.Check("one-native-free-cart-per-owner-before-orders") && run.Check("every-credit-conserved-every-tick"));
		Assert.True(run.Check("only-declared-buildings-and-carts") && run.Check("no-damage-owner-change-or-loss"));
		Assert.True(run.Report.GetProperty("passed").GetBoolean());
	}

	[Fact]
	public void SiegeCloseoutDestroysTheStructuresUnderThePassiveObserver()
	{
		var run = Play("commander-siege-judah", "commander-correctness-lab", 3100, ("COVENANT_SIEGE_OBSERVER", "1"));
		Assert.Equal(18, run.Checks);
		Assert.True(run.Check("both-leftover-structures-destroyed-by-native-combat") && run.Check("siege-actually-fires-at-a-structure"));
		Assert.True(run.Check("passive-observer-independent-launch-count-equality"));
	}

	[Fact]
	public void SiegeObserverKeepsOwnerSegmentsOfTransferredActors()
	{
		var run = Play("siege-observer-qualification", "commander-correctness-lab", 3100, ("COVENANT_SIEGE_OBSERVER", "1"));
		Assert.True(run.Check("exactly-five-distinct-registered-actors") && run.Check("late-tower-hooked-at-native-add"));
		Assert.True(run.Check("actual-owner-segments-retained"));
	}
}
