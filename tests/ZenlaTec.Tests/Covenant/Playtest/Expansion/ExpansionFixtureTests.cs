/*
 * Runs the expansion playtest modes for the Egypt, Babylon and Judah units, powers and proving
 * grounds, plus a save/load round trip. RunMode sets the mode and report path, starts the map,
 * runs the tick budget, requires Game.Exited and parses the report, deleting both variables in
 * finally. The save test chains two runs through one artifacts folder: a write run in the game
 * loop, then a load through the launcher's main menu with the save variables still set.
 */
using System.Text.Json;
using static ZenlaTec.Tests.Covenant.Traits.GameFixture;

namespace ZenlaTec.Tests.Covenant.Playtest.Expansion;

/// <summary>
/// Test classes in the same xUnit collection do not run in parallel with each other, which these
/// tests need because they share environment variables and static Game state.
/// </summary>
[Collection("covenant-game")]
public class ExpansionFixtureTests
{
    /// <summary>Runs a playtest mode on a map until the fixture exits and returns its JSON report.</summary>
    static JsonElement RunMode(string mode, string map, int ticks)
    {
        // CreateTempSubdirectory gives a new, randomly suffixed folder on each call, named after
        // the mode.
        var output = Path.Combine(Directory.CreateTempSubdirectory("covenant-" + mode + "-").FullName, "report.json");
        Environment.SetEnvironmentVariable("COVENANT_PLAYTEST", mode);
        Environment.SetEnvironmentVariable("COVENANT_TEST_OUTPUT", output);
        try
        {
            var world = Start(map);
            Run(world, ticks);
            // A fixture that has not exited may not have written its report yet.
            Assert.True(Game.Exited);
            return JsonDocument.Parse(File.ReadAllText(output)).RootElement;
        }
        finally
        {
            Environment.SetEnvironmentVariable("COVENANT_PLAYTEST", null);
            Environment.SetEnvironmentVariable("COVENANT_TEST_OUTPUT", null);
        }
    }

    /// <summary>
    /// Only the lower-case "checks" object is read. A missing check throws, so it fails the test
    /// instead of passing silently.
    /// </summary>
    static bool Check(JsonElement report, string name) => report.GetProperty("checks").GetProperty(name).GetBoolean();

    [Fact]
    public void EveryEgyptUnitWalksEightLegsFacingItsWayAndRestsStill()
    {
        var report = RunMode("egypt-movement", "covenant-expansion-lab", 1500);
        Assert.True(report.GetProperty("passed").GetBoolean());
        // Only the last event is inspected, and Last throws if the events array is empty.
        var result = report.GetProperty("events").EnumerateArray().Last();
        Assert.Equal(8, result.GetProperty("arrivedLegs").GetInt32());
        // Every unit entry must list 8 sectors, not just the aggregate leg count above.
        Assert.All(result.GetProperty("units").EnumerateArray(), u => Assert.Equal(8, u.GetProperty("Sectors").GetArrayLength()));
    }

    [Fact]
    public void EgyptProvingGroundLocksRestoresBuysWalksAndHarvests()
    {
        var report = RunMode("egypt-core", "egypt-proving-ground", 3500);
        Assert.Equal("Egypt Proving Ground", report.GetProperty("map").GetString());
        foreach (var name in new[] { "prerequisite-loss", "rejected-locked-orders", "prerequisite-restoration", "palette-isolated",
            "paid-production-spend", "paid-buildings-placed", "produced-units-exit", "eight-way-travel", "no-idle-jitter", "harvest-deliveries" })
            Assert.True(Check(report, name), name);
        Assert.Equal(8, report.GetProperty("arrivedLegs").GetInt32());
    }

    [Fact]
    public void BabylonProvingGroundRefusesForeignAndLockedOrdersWithoutCharge()
    {
        var report = RunMode("babylon-core", "babylon-proving-ground", 3500);
        Assert.Equal("babylon-core", report.GetProperty("scenario").GetString());
        foreach (var name in new[] { "prerequisite-loss", "rejected-locked-orders", "paid-production-spend", "produced-units-exit", "harvest-deliveries" })
            Assert.True(Check(report, name), name);
    }

    [Fact]
    public void BabylonPowersDecreeIdolAndTabletPassEveryCheck()
    {
        var report = RunMode("babylon-powers", "covenant-expansion-lab", 15400);
        Assert.True(report.GetProperty("passed").GetBoolean(), report.GetProperty("error").ToString());
        Assert.True(Check(report, "tablet-six-of-eight-ordinary-originals-only"));
        Assert.True(Check(report, "copies-expire-without-permanent-army"));
    }

    [Fact]
    public void EgyptPowersRunThroughPhantomLaborFalseSignsAndTheEyeOfRaToTheirClose()
    {
        var report = RunMode("egypt-powers", "covenant-expansion-lab", 16000);
        Assert.Equal(JsonValueKind.Null, report.GetProperty("error").ValueKind);
        // This counts checks whose value is true, not all entries, so exactly 36 must pass.
        Assert.Equal(36, report.GetProperty("checks").EnumerateObject().Count(c => c.Value.GetBoolean()));
        Assert.True(report.GetProperty("passed").GetBoolean());
    }

    [Fact]
    public void CampWagonIsRefusedOnItsBlockedFootprintThenDeploysAndPacksBack()
    {
        var report = RunMode("judah-expansion-units", "covenant-expansion-lab", 8300);
        foreach (var name in new[] { "camp-deploy-rejects-blocked-footprint", "camp-native-deploy", "camp-selection-survives-deployment",
            "camp-native-pack", "camp-selection-survives-packing", "packed-camp-accepts-move" })
            Assert.True(Check(report, name), name);
    }

    [Fact]
    public void BabylonSaveWrittenDuringTheWarningLoadsFromTheMenuWithItsPendingCast()
    {
        var artifacts = Directory.CreateTempSubdirectory("covenant-babylon-save-").FullName;
        // A new save ID per run keeps this save apart from saves written by earlier runs.
        Environment.SetEnvironmentVariable("COVENANT_SAVE_ID", "t" + Guid.NewGuid().ToString("N"));
        Environment.SetEnvironmentVariable("COVENANT_SAVE_ARTIFACTS", artifacts);
        try
        {
            var report = RunMode("babylon-save-write", "babylon-save-lab", 7600);
            Assert.True(report.GetProperty("success").GetBoolean(), report.GetProperty("error").ToString());
            // The write run must leave a checkpoint in the artifacts folder before the menu tries
            // to load it.
            Assert.True(File.Exists(Path.Combine(artifacts, "warning-checkpoint.json")));

            var output = Path.Combine(artifacts, "warning.json");
            // RunMode deleted the mode and output variables in its finally, so they are set again
            // by hand. COVENANT_SAVE_ID and COVENANT_SAVE_ARTIFACTS are still set, so the load
            // looks at the same save.
            Environment.SetEnvironmentVariable("COVENANT_PLAYTEST", "babylon-save-warning");
            Environment.SetEnvironmentVariable("COVENANT_TEST_OUTPUT", output);
            // The mod search path is the parent of the mod folder already loaded by the write run,
            // so the menu loads the same covenant mod, here with a 400-tick budget.
            ZenlaTec.Launcher.Program.RunMenu(new Dictionary<string, string> { ["Game.Mod"] = "covenant", ["Launch.Ticks"] = "400",
                ["Engine.ModSearchPaths"] = Path.GetDirectoryName(Game.ModData.Manifest.ModFolder)! }, Array.Empty<string>());
            var load = JsonDocument.Parse(File.ReadAllText(output)).RootElement;
            Assert.True(Check(load, "pending-warning-restored-not-restarted"));
            Assert.True(Check(load, "exact-original-identities-restored"));
            Assert.True(load.GetProperty("success").GetBoolean(), load.GetProperty("error").ToString());
        }
        finally
        {
            // All four variables are deleted here, whether the load passed or threw.
            foreach (var name in new[] { "COVENANT_SAVE_ID", "COVENANT_SAVE_ARTIFACTS", "COVENANT_PLAYTEST", "COVENANT_TEST_OUTPUT" })
                Environment.SetEnvironmentVariable(name, null);
        }
    }
}
