/*
 * Runs the harness playtest modes on the Judah lab maps and checks their reports. Each run turns
 * economy telemetry on as well as the mode and report path, and deletes all three in finally. The
 * tests cover movement with an unknown-mode refusal, cart repair, harvest edge cases, the gate
 * fixture and audio coverage.
 */
using System.Text.Json;
using static ZenlaTec.Tests.Covenant.Traits.GameFixture;

namespace ZenlaTec.Tests.Covenant.Playtest.Harness;

/// <summary>The playtest harness and the harvest gate fixture run through the game loop as the launcher runs them.</summary>
[Collection("covenant-game")]
public class PlaytestTests
{
    /// <summary>Runs the mode on the map until the fixture exits; returns the report it wrote.</summary>
    static JsonElement RunMode(string mode, string map, int ticks = 3000)
    {
        // Every call gets its own new temporary folder, so a stale report is never read.
        var output = Path.Combine(Directory.CreateTempSubdirectory("covenant-harness-").FullName, "report.json");
        Environment.SetEnvironmentVariable("COVENANT_PLAYTEST", mode);
        Environment.SetEnvironmentVariable("COVENANT_TEST_OUTPUT", output);
        // Telemetry is on for every mode run through here, not only for the economy-related ones.
        Environment.SetEnvironmentVariable("COVENANT_RECORD_ECONOMY_TELEMETRY", "1");
        try
        {
            Run(Start(map), ticks);
            Assert.True(Game.Exited);
            return JsonDocument.Parse(File.ReadAllText(output)).RootElement;
        }
        finally
        {
            Environment.SetEnvironmentVariable("COVENANT_PLAYTEST", null);
            Environment.SetEnvironmentVariable("COVENANT_TEST_OUTPUT", null);
            Environment.SetEnvironmentVariable("COVENANT_RECORD_ECONOMY_TELEMETRY", null);
        }
    }

    [Fact]
    public void MovementModeSendsTheSixSoldiersToTheirCellsAndAnUnknownModeIsRefused()
    {
        var report = RunMode("movement", "judah-playtest-lab");
        Assert.True(report.GetProperty("passed").GetBoolean());
        Assert.Equal(6, report.GetProperty("destinations").GetInt32());

        // An unknown mode must make Start throw before any tick runs. The variable is deleted by
        // hand because RunMode is not used.
        Environment.SetEnvironmentVariable("COVENANT_PLAYTEST", "no-such-mode");
        try
        {
            Assert.Throws<InvalidOperationException>(() => Start("judah-playtest-lab"));
        }
        finally
        {
            Environment.SetEnvironmentVariable("COVENANT_PLAYTEST", null);
        }
    }

    [Fact]
    public void RepairModeMakesThePaidCartWholeForItsShareAndSendsItBackToHarvest()
    {
        var report = RunMode("repair", "judah-playtest-lab");
        var repair = report.GetProperty("repair");
        Assert.True(report.GetProperty("passed").GetBoolean());
        // The repair must cost exactly 30. The completion tick must fall within 251 to 1500, and
        // both bounds are inclusive in Assert.InRange.
        Assert.Equal(30, repair.GetProperty("repairCost").GetInt32());
        Assert.InRange(repair.GetProperty("fullTick").GetInt32(), 251, 1500);
    }

    [Fact]
    public void HarvestEdgeCartHonoursItsFieldWaitsAtABlockedDockAndPaysThePremium()
    {
        var edge = RunMode("harvest-edge", "judah-playtest-lab").GetProperty("harvestEdge");
        Assert.True(edge.GetProperty("explicitFieldHonored").GetBoolean());
        Assert.True(edge.GetProperty("autoUnloaded").GetBoolean());
        Assert.True(edge.GetProperty("recoveredAfterUnblock").GetBoolean());
        Assert.True(edge.GetProperty("correctPremiumValue").GetBoolean());
        Assert.True(edge.GetProperty("exhaustedWaitStable").GetBoolean());
    }

    [Fact]
    public void GateFixtureCartTakesBothLoadsThroughTheFriendlyGateThatStaysShutToEgypt()
    {
        var report = RunMode("harvest-gate", "judah-gate-lab");
        Assert.True(report.GetProperty("passed").GetBoolean());
        // At least four gate crossings are required, no cart may stand on the wall, and the enemy
        // must be blocked.
        Assert.True(report.GetProperty("gateCrossings").GetInt32() >= 4);
        Assert.False(report.GetProperty("stoodOnWall").GetBoolean());
        Assert.True(report.GetProperty("enemyBlocked").GetBoolean());
    }

    [Fact]
    public void AudioModePlaysEveryManifestClipAndKeepsTheLegacyCuesSilent()
    {
        var audio = RunMode("judah-audio", "judah-playtest-lab", 1000).GetProperty("audio");
        Assert.True(audio.GetProperty("ok").GetBoolean());
        // The number of clips covered must equal the manifest count, so every clip listed was
        // played.
        Assert.Equal(audio.GetProperty("manifest").GetInt32(), audio.GetProperty("covered").GetInt32());
        Assert.True(audio.GetProperty("legacySilent").GetBoolean());
    }
}
