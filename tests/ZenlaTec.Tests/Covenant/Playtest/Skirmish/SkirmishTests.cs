/*
 * Runs the skirmish harness modes, probes and observers on the skirmish maps, the DEAP startup
 * audit, and three launcher menu fixtures. With sets a dictionary of environment variables around
 * a body and deletes them afterwards, and Playtest builds on it to run a mode for a tick budget
 * and parse its report. Menu writes a fixture config file, opens the launcher menu with a variable
 * naming it, and then resets the fixture's static Config through reflection. All output files go
 * under one temporary folder shared by the class.
 */
using System.Reflection;
using System.Text.Json;
using ZenlaTec.Mods.Common.Traits;
using ZenlaTec.Mods.Covenant;
using ZenlaTec.Mods.Covenant.Traits;
using ZenlaTec.Traits;
using static ZenlaTec.Tests.Covenant.Traits.GameFixture;

namespace ZenlaTec.Tests.Covenant.Playtest.Skirmish;

/// <summary>The skirmish harness, its probes and observers, the audits and the menu fixtures, run as the launcher runs them.</summary>
[Collection("covenant-game")]
public class SkirmishTests
{
    /// <summary>
    /// One folder is created per test process and shared by every test in the class. File names
    /// below are keyed by mode or case so runs don't overwrite each other.
    /// </summary>
    static readonly string Dir = Directory.CreateTempSubdirectory("covenant-skirmish-").FullName;

    /// <summary>Runs the body with the variables set, and clears them after.</summary>
    static void With(Dictionary<string, string> env, Action body)
    {
        // Variables are set before the try, so the finally deletes every key in the dictionary,
        // including any the body itself changed.
        foreach (var (k, v) in env)
            Environment.SetEnvironmentVariable(k, v);
        try { body(); }
        finally
        {
            foreach (var k in env.Keys)
                Environment.SetEnvironmentVariable(k, null);
        }
    }

    static JsonElement Playtest(string mode, int ticks)
    {
        // A folder the run has to make itself, as progress.json is written beside the report from tick 250.
        var output = Path.Combine(Dir, mode, "report.json");
        With(new() { ["COVENANT_PLAYTEST"] = mode, ["COVENANT_TEST_OUTPUT"] = output }, () =>
        {
            // The world starts with one bot in the Opposition slot, using the judah faction.
            var world = Start("judah-skirmish", bots: "Opposition:judah");
            Run(world, ticks);
            Assert.True(Game.Exited);
        });
        return JsonDocument.Parse(File.ReadAllText(output)).RootElement;
    }

    [Theory]
    [InlineData("skirmish-protection", "protection", 400)]
    [InlineData("skirmish-ownership", "ownership", 300)]
    [InlineData("skirmish-music", "music", 1800)]
    public void ProbesPassUnderTheNativeSetup(string mode, string probe, int ticks)
    {
        var report = Playtest(mode, ticks);
        Assert.True(report.GetProperty("native").GetBoolean());
        Assert.True(report.GetProperty("passed").GetBoolean(), report.GetProperty(probe).ToString());
    }

    [Fact]
    public void MatchObserversSeeSiegeLaunchesAndAxemanDamage()
    {
        var job = Path.Combine(Dir, "job.json");
        // The job file is written to disk, and the run is pointed at it through COVENANT_DEAP_JOB.
        File.WriteAllText(job, "{\"experiment\":\"egypt-axeman-observation-v1\",\"candidateId\":\"deap-57f424b17ba5de6aa98a\",\"axemanObservation\":true,\"profile\":\"ordinary\",\"overrides\":[],\"genome\":[]}");
        With(new()
        {
            ["COVENANT_PLAYTEST"] = "skirmish-match", ["COVENANT_TEST_OUTPUT"] = Path.Combine(Dir, "match.json"),
            ["COVENANT_SIEGE_OBSERVER"] = "1", ["COVENANT_AXEMAN_OBSERVER"] = "1", ["COVENANT_DEAP_JOB"] = job
        }, () =>
        {
            var world = Start("judah-skirmish", bots: "Opposition:judah");
            // This local helper creates an actor of the given type for the named player at the
            // given cell.
            Actor Spawn(string type, string owner, int x, int y) => world.CreateActor(type, new TypeDictionary
                { new OwnerInit(Player(world, owner)), new LocationInit(new CPos(x, y)) });
            var engine = Spawn("ju_sling_engine", "Judah", 36, 15);
            var axeman = Spawn("eg_axeman", "Opposition", 20, 20);
            var spear = Spawn("ju_spearman", "Judah", 21, 20);
            // The sling engine is ordered to attack the op_hq map actor, giving the siege observer
            // a structure launch to count. The axeman is ordered onto the spearman in the next
            // cell.
            world.IssueOrder(new Order("Attack", engine, Target.FromActor(world.MapActors["op_hq"]), false));
            world.IssueOrder(new Order("Attack", axeman, Target.FromActor(spear), false));
            Run(world, 200);

            // The private siegeObserver field of the world's CovenantSkirmish trait is read
            // through reflection. If the field is renamed, GetField returns null and the test
            // fails here with a NullReferenceException.
            var siege = (CovenantSiegeObserver)typeof(CovenantSkirmish).GetField("siegeObserver", BindingFlags.Instance | BindingFlags.NonPublic)!
                .GetValue(world.WorldActor.Trait<CovenantSkirmish>())!;
            Assert.True(siege.Healthy);
            Assert.True(siege.StructureLaunches(engine) > 0);
            // The axeman observer's report is serialized so it can be read as JSON. Single picks
            // the entry for the spawned axeman by actor ID and throws if it is missing or
            // duplicated.
            var axemen = JsonSerializer.SerializeToElement(CovenantAxemanObserver.Find(world)!.Report).GetProperty("actors").EnumerateArray()
                .Single(a => a.GetProperty("id").GetUInt32() == axeman.ActorID);
            Assert.True(axemen.GetProperty("outboundHostileDamageEvents").GetInt32() > 0);
        });
    }

    [Theory]
    [InlineData("control", "{\"requestSha256\":\"0\",\"candidateId\":\"control\",\"caseId\":\"startup\",\"overrides\":[]}")]
    [InlineData("archer-price", "{\"experiment\":\"egypt-archer-price-v1\",\"profile\":\"ordinary\",\"archerBowDamage\":850,\"archerCost\":160,\"requestSha256\":\"0\",\"candidateId\":\"deap-52dc35879ad95f466818\",\"caseId\":\"startup\",\"overrides\":[]}")]
    public void DeapAuditFindsTheResolvedRulesUnchangedAtStartup(string name, string content)
    {
        // Each case gets its own job and output file, named after it, inside the shared folder.
        var job = Path.Combine(Dir, name + ".json");
        File.WriteAllText(job, content);
        var output = Path.Combine(Dir, name + "-startup.json");
        With(new()
        {
            ["COVENANT_PLAYTEST"] = "skirmish-match", ["COVENANT_DEAP_JOB"] = job, ["COVENANT_DEAP_STARTUP_ONLY"] = "1",
            ["COVENANT_DEAP_STARTUP_OUTPUT"] = output
        }, () => Run(Start("covenant-match-test", bots: "Opposition:judah"), 200));
        // This is checked after With has deleted the variables; the audit is read from the startup
        // output file, not from a playtest report.
        Assert.True(Game.Exited);
        var audit = JsonDocument.Parse(File.ReadAllText(output)).RootElement.GetProperty("audit");
        Assert.True(audit.GetProperty("simulationSound").GetBoolean(), audit.ToString());
    }

    [Fact]
    public void SupportSaveFixtureRefusesASaveIdThatCouldLeaveItsFolder()
    {
        // A save ID containing ".." must make Start throw with this exact message before the world
        // runs.
        With(new() { ["COVENANT_PLAYTEST"] = "commander-support-save-write", ["COVENANT_SAVE_ID"] = "../x" }, () =>
            Assert.Equal("Invalid isolated save ID", Assert.Throws<InvalidOperationException>(() => Start("judah-skirmish", bots: "Opposition:egypt")).Message));
    }

    /// <summary>Opens the launcher's main menu with the variable naming a fixture config; the config is cleared after.</summary>
    static void Menu(string variable, string config, Type fixture)
    {
        // The config file is named after the variable, so each fixture has one file in the shared
        // folder.
        var file = Path.Combine(Dir, variable + ".json");
        File.WriteAllText(file, config);
        With(new() { [variable] = file }, () => ZenlaTec.Launcher.Program.RunMenu(new Dictionary<string, string> { ["Game.Mod"] = "covenant", ["Launch.Ticks"] = "400",
            ["Engine.ModSearchPaths"] = Path.GetDirectoryName(Game.ModData.Manifest.ModFolder)! }, Array.Empty<string>()));
        // The fixture's static Config property is reset to null so the next menu run does not see
        // this config. This only happens if RunMenu returns.
        fixture.GetProperty("Config")!.SetValue(null, null);
    }

    [Fact]
    public void DesertSelfTestRunsThroughTheLobbyToItsChecks()
    {
        // A world is started first; Menu reads the mod folder from Game.ModData.
        Start("judah-skirmish");
        var output = Directory.CreateTempSubdirectory("covenant-desert-").FullName;
        Menu("COVENANT_DESERT_TEST_CONFIG", $"{{\"Map\":\"wilderness-of-zin\",\"Output\":\"{output}\",\"Slots\":[1,2],\"Factions\":[\"judah\",\"egypt\"],\"Budget\":400}}",
            typeof(CovenantDesertMapTest));
        // The fixture's static Started flag is cleared so a later run starts fresh.
        CovenantDesertMapTest.Started = false;
        var lobby = JsonDocument.Parse(File.ReadAllText(Path.Combine(output, "lobby.json"))).RootElement;
        Assert.Equal(new[] { "judah", "egypt" }, lobby.GetProperty("clients").EnumerateArray().Select(c => c.GetProperty("faction").GetString()));
        var checks = JsonDocument.Parse(File.ReadAllText(Path.Combine(output, "result.json"))).RootElement.GetProperty("checks");
        Assert.True(checks.GetProperty("exact-native-slot-count").GetBoolean());
        Assert.True(checks.GetProperty("Player1-chosen-faction").GetBoolean());
        Assert.True(checks.GetProperty("Player1-native-faction-starts").GetBoolean() && checks.GetProperty("Player2-native-faction-starts").GetBoolean());
    }

    [Fact]
    public void NetworkObserverFollowsARecordedReplayToItsWinner()
    {
        Start("judah-skirmish");
        var output = Directory.CreateTempSubdirectory("covenant-replay-").FullName;
        var replay = Path.Combine(output, "1v1.replay");
        // A one-tick game on judah-1v1 is recorded to a replay file with the single scripted order
        // line. TextWriter.Null discards its output.
        ZenlaTec.Launcher.Program.RunGame(new Dictionary<string, string> { ["Game.Mod"] = "covenant", ["Launch.Map"] = "judah-1v1",
            ["Launch.Ticks"] = "1", ["Launch.Record"] = replay, ["Engine.ModSearchPaths"] = Path.GetDirectoryName(Game.ModData.Manifest.ModFolder)! },
            new[] { "1 Judah Attack @ju_spear1 @op_hq" }, TextWriter.Null);
        // The network fixture runs in replay mode on the recording just made, with a budget of
        // 600.
        Menu("COVENANT_NETWORK_TEST_CONFIG", $"{{\"Output\":\"{output}\",\"Budget\":600,\"Slot\":\"Judah\",\"Faction\":\"judah\",\"Mode\":\"replay\",\"Replay\":\"{replay}\"}}",
            typeof(CovenantNetworkTest));
        // As with the desert fixture, the static flag is cleared so a later network test starts
        // fresh.
        CovenantNetworkTest.WorldStarted = false;
        var result = JsonDocument.Parse(File.ReadAllText(Path.Combine(output, "result.json"))).RootElement;
        Assert.True(result.GetProperty("passed").GetBoolean());
        Assert.True(result.GetProperty("evidence").GetProperty("replay").GetBoolean());
        Assert.Equal("Won", result.GetProperty("outcomes")[0].GetProperty("WinState").GetString());
        Assert.NotEmpty(result.GetProperty("hashes").EnumerateArray());
    }

    [Fact]
    public void AutomaticLobbyGivesABabylonMirrorTwoColoursAndPassesTheStartupCheck()
    {
        Start("judah-skirmish");
        var output = Directory.CreateTempSubdirectory("covenant-lobby-").FullName;
        // The automatic lobby sets up judah-1v1 with Babylon on both sides. Both the lobby fixture
        // and the startup mode write into the same output folder.
        With(new()
        {
            ["COVENANT_AUTO_LOBBY"] = "1", ["COVENANT_PLAYTEST"] = "skirmish-startup", ["COVENANT_TEST_MAP"] = "judah-1v1",
            ["COVENANT_TEST_HUMAN_FACTION"] = "babylon", ["COVENANT_TEST_ENEMY_FACTION"] = "babylon", ["COVENANT_TEST_OUTPUT"] = Path.Combine(output, "report.json")
        }, () => ZenlaTec.Launcher.Program.RunMenu(new Dictionary<string, string> { ["Game.Mod"] = "covenant",
            ["Engine.ModSearchPaths"] = Path.GetDirectoryName(Game.ModData.Manifest.ModFolder)! }, Array.Empty<string>()));
        var lobby = JsonDocument.Parse(File.ReadAllText(Path.Combine(output, "lobby-config.json"))).RootElement;
        Assert.True(lobby.GetProperty("mapChanged").GetBoolean() && lobby.GetProperty("startEnabled").GetBoolean());
        // The human and the AI must receive these two distinct colours even though both picked the
        // same faction.
        Assert.Equal("28994A", lobby.GetProperty("human").GetProperty("color").GetString());
        Assert.Equal("F50606", lobby.GetProperty("ai").GetProperty("color").GetString());
        Assert.True(JsonDocument.Parse(File.ReadAllText(Path.Combine(output, "report.json"))).RootElement.GetProperty("passed").GetBoolean());
    }
}
