/*
 * Drives covenant games end to end: each test starts a map through GameFixture.Start, ticks it
 * with Run, and checks the result through the world's log text, counters on player or actor
 * traits, or calls made straight on a trait. Bot tests give a slot to a bot type through the bots
 * string. Playtest behaviour is switched on by process environment variables, which a test sets
 * before Start and clears in finally so that the next test starts without them. Both those
 * variables and the engine's static Game state are process-wide, so every class here joins the
 * covenant-game collection, whose tests run one at a time.
 */
using ZenlaTec.Mods.Common.Traits;
using ZenlaTec.Mods.Covenant.Traits;
using static ZenlaTec.Tests.Covenant.Traits.GameFixture;

namespace ZenlaTec.Tests.Covenant.Traits;

[Collection("covenant-game")]
public class BotsAndLobbyTests
{
    [Fact]
    public void BotModulesChooseObjectivesGuardWithSupportsAndCancelOnWaterDeficit()
    {
        // Start splits the bots string on commas, then on colons, so Egypt's slot gets bot type
        // egypt; the local player stays null.
        var world = Start("covenant-water-lab", bots: "Egypt:egypt");
        // The log assertions below hold only for this map and this fixed run, which stops after
        // 1300 ticks or as soon as the game exits.
        Run(world, 1300);
        var bot = Player(world, "Egypt").PlayerActor;
        var log = Log(world);

        // Judah's spearmen destroy a well while the levy yard is being built: the yard is cancelled for a new well.
        Assert.Equal(1, bot.Trait<CovenantWaterRecoveryBotModule>().EmergencyCancellations);
        // Log lines are matched exactly, so the player and actor numbers such as #3 and #13 and
        // the log wording must stay as they are.
        Assert.Contains("ORDER CancelProduction player #3 (Egypt) eg_levy_yard", log);
        Assert.Contains("PRODUCTION Building queued eg_well for Egypt", log);
        // The squad goes for the nearest structure, the royal camp.
        Assert.Contains("SQUAD Assault of 3 for Egypt -> ju_royal_camp", log);
        // The physician guards the palace until a squad exists, then a squad member.
        var support = bot.Trait<CovenantSupportBotModule>();
        Assert.Contains("ORDER Guard eg_physician #13 (Egypt) -> eg_palace", log);
        // Assignments holds actor ids. If a guarded actor has left the world, GetActorById may
        // give null, and ?. turns that into a non-match rather than an exception.
        Assert.Contains(support.Assignments.Values, id => world.GetActorById(id)?.Info.Name is "eg_spearman" or "eg_archer");
    }

    [Fact]
    public void ObjectivePriorityPrefersTheTableThenMustBeDestroyedStructures()
    {
        var world = Start("covenant-gameplay-lab");
        var info = Player(world, "Babylon").PlayerActor.Info.TraitInfo<CovenantObjectiveBotModuleInfo>();
        // TargetPriority is static and reads only the info and the map actor, so no ticking is
        // needed. The three values put the ziggurat above the barracks and leave an ordinary unit
        // at zero.
        Assert.Equal(12, CovenantObjectiveBotModule.TargetPriority(info, world.MapActors["ba_ziggurat"]));
        Assert.Equal(5, CovenantObjectiveBotModule.TargetPriority(info, world.MapActors["ba_barracks"]));
        Assert.Equal(0, CovenantObjectiveBotModule.TargetPriority(info, world.MapActors["ba_spear"]));
    }

    [Fact]
    public void TheWaterWarningSpeaksOnceAfterTheDebounceAndNotAgainInsideTheCooldown()
    {
        // CreateTempSubdirectory gives a fresh directory on every run, so a report left by an
        // earlier run cannot satisfy the success check.
        var output = Path.Combine(Directory.CreateTempSubdirectory("covenant-water-").FullName, "report.json");
        Environment.SetEnvironmentVariable("COVENANT_PLAYTEST", "water-warning");
        Environment.SetEnvironmentVariable("COVENANT_TEST_OUTPUT", output);
        try
        {
            var world = Start("covenant-water-lab");
            Run(world, 400);
            // Run stops as soon as Game.Exited is set, so this checks that the playtest ended the
            // game by itself within 400 ticks.
            Assert.True(Game.Exited);
            Assert.Equal(1, Player(world, "Judah").PlayerActor.Trait<CovenantWaterWarning>().NotificationsPlayed);
            // The report is matched as raw text, so the JSON must be written with a space after
            // the colon.
            Assert.Contains("\"success\": true", File.ReadAllText(output));
        }
        finally
        {
            Environment.SetEnvironmentVariable("COVENANT_PLAYTEST", null);
            Environment.SetEnvironmentVariable("COVENANT_TEST_OUTPUT", null);
        }
    }

    [Fact]
    public void MatchMapLocksNativeBotsAndMakesTheWestSlotABot()
    {
        Environment.SetEnvironmentVariable("COVENANT_PLAYTEST", "skirmish-match");
        Environment.SetEnvironmentVariable("COVENANT_TEST_NATIVE_BOTS", "1");
        try
        {
            var world = Start("covenant-match-test");
            Assert.True(world.LobbyInfo.GlobalSettings.LobbyOptions["covenant-test-native-bots"].IsLocked);
            var judah = Player(world, "Judah");
            Assert.Equal((true, "judah"), (judah.IsBot, judah.BotType));
            // The Judah slot's client carries no Bot, yet the player is a bot: the bot comes from
            // player creation, not from a lobby bot client.
            Assert.Null(world.LobbyInfo.ClientInSlot("Judah").Bot);
            Assert.True(judah.PlayerActor.Trait<ModularBot>().IsEnabled);
        }
        finally
        {
            Environment.SetEnvironmentVariable("COVENANT_PLAYTEST", null);
            Environment.SetEnvironmentVariable("COVENANT_TEST_NATIVE_BOTS", null);
        }

        // Without the option the map's players are created as they stand; elsewhere the trait refuses.
        Assert.False(Player(Start("covenant-match-test"), "Judah").IsBot);
        var lab = Start("covenant-gameplay-lab");
        // CreatePlayers is called straight through ICreatePlayers with a seeded MersenneTwister;
        // on the lab map it must throw InvalidOperationException.
        Assert.Throws<InvalidOperationException>(() => ((ZenlaTec.Traits.ICreatePlayers)new CovenantMatchPlayers()).CreatePlayers(lab, new ZenlaTec.Support.MersenneTwister(0)));
    }
}

[Collection("covenant-game")]
public class TelemetryTests
{
    [Fact]
    public void TelemetryRecordsShotsAndMatchDamageOnlyInPlaytests()
    {
        // Input lines read as tick, player, command and @-named map actors; this one is given
        // before tick 1.
        string[] input = { "1 Judah Attack @ju_spear1 @eg_wagon" };
        var quiet = Start("covenant-gameplay-lab", "Judah");
        Run(quiet, 360, input);
        // Without COVENANT_PLAYTEST the shot list stays empty, even though the same attack runs
        // for 360 ticks.
        Assert.Empty(quiet.MapActors["ju_spear1"].Trait<CovenantAttackTelemetry>().Shots);

        Environment.SetEnvironmentVariable("COVENANT_PLAYTEST", "skirmish-match");
        try
        {
            var world = Start("covenant-gameplay-lab", "Judah");
            var judah = Player(world, "Judah").PlayerActor.Trait<CovenantMatchTelemetry>();
            // Observe is called once by hand before any ticking, with an empty squad array.
            judah.Observe(world, Player(world, "Judah"), Array.Empty<ZenlaTec.Mods.Common.Traits.BotModules.Squads.Squad>());
            Run(world, 360, input);
            var shot = world.MapActors["ju_spear1"].Trait<CovenantAttackTelemetry>().Shots.First();
            // The target cell 24,16 is the wagon's cell, the same cell at which its passengers are
            // ejected in GameplayTests.
            Assert.Equal((Player(world, "Egypt"), new CPos(24, 16), true), (shot.PrimaryOwner, shot.TargetLocation, shot.InRange));
            // The wagon's 1000 damage is credited to Judah, the attacker; its two passengers are ejected unhurt.
            var report = System.Text.Json.JsonSerializer.SerializeToElement(judah.Report);
            Assert.Equal(1000, report.GetProperty("hostileDamage").GetInt64());
            Assert.Equal(1, report.GetProperty("water").GetProperty("samples").GetInt32());
        }
        finally
        {
            Environment.SetEnvironmentVariable("COVENANT_PLAYTEST", null);
        }
    }

    [Fact]
    public void ShotsRecordHowFarTheAttackerFacesFromItsTarget()
    {
        Environment.SetEnvironmentVariable("COVENANT_PLAYTEST", "ranged");
        try
        {
            var world = Start("covenant-gameplay-lab", "Judah");
            var spear = world.MapActors["ju_spear1"];
            var wagon = world.MapActors["eg_wagon"];
            // The wagon is moved three cells east on the same row, so the direction from spearman
            // to wagon is the same for all three calls.
            wagon.Trait<IPositionable>().SetPosition(wagon, spear.Location + new CVec(3, 0), ZenlaTec.Traits.SubCell.Any);
            var telemetry = spear.Trait<CovenantAttackTelemetry>();
            // The wagon lies east (768); facing north (0) is a quarter turn off, west (256) a half.
            foreach (var facing in new[] { 768, 0, 256 })
            {
                // Each pass sets the facing and reports one attack straight through INotifyAttack,
                // without ticking. With 1024 units a turn, the errors are 768 against 768 = 0, 0
                // against 768 wrapping to 256, and 256 against 768 = 512.
                spear.Trait<IFacing>().Facing = new WAngle(facing);
                ((INotifyAttack)telemetry).Attacking(spear, ZenlaTec.Traits.Target.FromActor(wagon), spear.Trait<Armament>(), null);
            }

            // Shots keep call order, so the errors line up with the facings 768, 0 and 256.
            Assert.Equal(new[] { 0, 256, 512 }, telemetry.Shots.Select(s => s.FacingError));
        }
        finally
        {
            Environment.SetEnvironmentVariable("COVENANT_PLAYTEST", null);
        }
    }
}

[Collection("covenant-game")]
public class LobbyLocksTests
{
    [Fact]
    public void OneVersusOneLobbyKeepsSlotColoursDistinctJudahFirst()
    {
        var map = Start("covenant-match-test").Map;
        map.Title = "Covenant Skirmish - 1v1";
        var server = new ZenlaTec.Server.Server(ZenlaTec.Server.ServerType.Multiplayer, map, new[] { new ZenlaTec.Mods.Covenant.CovenantLobbyLocks() });
        // Both clients pick the judah faction and the Opposition client joins first; the colours
        // below must still be told apart by slot.
        server.Join(new ZenlaTec.Network.Session.Client { Index = 0, Slot = "Opposition", Faction = "judah" });
        server.Join(new ZenlaTec.Network.Session.Client { Index = 1, Slot = "Judah", Faction = "judah" });

        // Judah keeps the Judah blue; the other Judah-faction client takes its slot's own colour.
        var colours = server.LobbyInfo.Clients.ToDictionary(c => c.Slot!, c => (c.Color.R, c.Color.G, c.Color.B));
        Assert.Equal(((byte)47, (byte)134, (byte)242), colours["Judah"]);
        Assert.Equal(((byte)128, (byte)128, (byte)128), colours["Opposition"]);
    }

    [Fact]
    public void MatchSeedMustBeAnInteger()
    {
        var map = Start("covenant-match-test").Map;
        // This server is Local, and the seed variable is set only after the server exists, so the
        // seed is read when a client joins.
        var server = new ZenlaTec.Server.Server(ZenlaTec.Server.ServerType.Local, map, new[] { new ZenlaTec.Mods.Covenant.CovenantLobbyLocks() });
        Environment.SetEnvironmentVariable("COVENANT_PLAYTEST", "skirmish-match");
        try
        {
            Environment.SetEnvironmentVariable("COVENANT_TEST_SEED", "42");
            server.Join(new ZenlaTec.Network.Session.Client { Index = 0, Slot = "Judah", Faction = "judah" });
            Assert.Equal(42, server.LobbyInfo.GlobalSettings.RandomSeed);
            Environment.SetEnvironmentVariable("COVENANT_TEST_SEED", "forty-two");
            // A non-integer seed makes the next Join throw.
            Assert.Throws<InvalidOperationException>(() => server.Join(new ZenlaTec.Network.Session.Client { Index = 1, Slot = "Opposition" }));
        }
        finally
        {
            Environment.SetEnvironmentVariable("COVENANT_PLAYTEST", null);
            Environment.SetEnvironmentVariable("COVENANT_TEST_SEED", null);
        }
    }
}

[Collection("covenant-game")]
public class SiegeAutoTargetTests
{
    [Fact]
    public void BotArtilleryPicksTheMostValuableVisibleStructureOthersKeepDefaultTargeting()
    {
        var world = Start("covenant-water-lab", bots: "Egypt:egypt");
        // At builds the init set that places a new actor for the given owner at the given cell.
        TypeDictionary At(Player owner, int x, int y) => new() { new ZenlaTec.Traits.OwnerInit(owner), new LocationInit(new CPos(x, y)) };
        var thrower = world.CreateActor("eg_stone_thrower", At(Player(world, "Egypt"), 20, 21));
        var engine = world.CreateActor("ju_sling_engine", At(Player(world, "Judah"), 12, 20));

        // Single demands exactly one IOverrideAutoTarget trait per actor; a second one would make
        // these calls throw.
        IOverrideAutoTarget Override(Actor a) => a.TraitsImplementing<IOverrideAutoTarget>().Single();
        // The royal camp (priority 10) beats the nearer muster (5); both are in view of Egypt's granary and well.
        Assert.True(Override(thrower).TryGetAutoTargetOverride(thrower, out var target));
        // Egypt counts as a bot here only because Start gave its slot the egypt bot type.
        Assert.Equal(world.MapActors["ju_hq"], target.Actor);
        // Judah is no bot: its engine's siege focus stays off.
        Assert.False(Override(engine).TryGetAutoTargetOverride(engine, out _));
    }
}
