/*
 * Plays short covenant games and checks their visible effects: passengers ejected from destroyed
 * wagons, the actors each start slot receives, and construction sounds. Orders go in as timed
 * input lines through Run. Results are read from the log, from actor owners and names, from the
 * CovenantConstructionSounds counters and from the global Game.Sound.Log.
 */
using ZenlaTec.Mods.Covenant.Traits;
using static ZenlaTec.Tests.Covenant.Traits.GameFixture;

namespace ZenlaTec.Tests.Covenant.Traits;

[Collection("covenant-game")]
public class GameplayTests
{
    [Fact]
    public void KilledWagonsEjectTheirPassengers()
    {
        var world = Start("covenant-gameplay-lab", "Judah");
        // All four attacks are given before tick 1, two against each wagon.
        Run(world, 360, "1 Judah Attack @ju_spear1 @eg_wagon", "1 Judah Attack @ju_spear2 @eg_wagon",
            "1 Babylon Attack @ba_raider1 @ju_wagon", "1 Babylon Attack @ba_raider2 @ju_wagon");
        var log = Log(world);

        // Judah's covered wagon ejects each passenger into its own free subcell of the wagon's cell.
        Assert.Contains("EJECTED ju_slinger #31 at 20,34 subcell 1", log);
        Assert.Contains("EJECTED ju_spearman #30 at 20,34 subcell 2", log);
        // Egypt's supply wagon ejects its passengers the same way.
        Assert.Contains("EJECTED eg_archer #25 at 24,16 subcell 1", log);
        Assert.Contains("EJECTED eg_spearman #24 at 24,16 subcell 2", log);
    }

    [Fact]
    public void FactionStartsReplaceTemplatesAndFollowTheStartSlot()
    {
        var world = Start("covenant-match-test");
        var opposition = Player(world, "Opposition");
        // The names are sorted before the comparison, so only the set of Opposition's in-world
        // actor types matters, not the order in which they were created.
        Assert.Equal(new[] { "eg_archer", "eg_granary", "eg_palace", "eg_servant_cart", "eg_spearman" },
            world.Actors.Where(a => a.Owner == opposition && a.IsInWorld).Select(a => a.Info.Name).OrderBy(n => n));
        Assert.Equal("ju_royal_camp", world.MapActors["ju_hq"].Info.Name);
        // The cart is authored for Judah but tagged with the Opposition start slot.
        Assert.Equal(opposition, world.MapActors["op_cart"].Owner);
    }

    [Fact]
    public void ConstructionSoundsPlayOnceForABuiltBuildingOnly()
    {
        var world = Start("covenant-gameplay-lab");
        // The well is queued at tick 2 and placed at tick 510, so the run ends on the tick of
        // placement.
        Run(world, 510, "2 Babylon build ba_well", "510 Babylon place ba_well 12,2");
        var well = world.Actors.Single(a => a.Info.Name == "ba_well" && a.Location == new CPos(12, 2));
        var sounds = well.Trait<CovenantConstructionSounds>();
        // Right after placement the build sound has started but not finished.
        Assert.Equal((1, 0), (sounds.Starts, sounds.Completions));
        Run(world, 45);
        Assert.Equal((1, 1, true), (sounds.Starts, sounds.Completions, sounds.CompletionPlaybackAccepted));
        // The global sound log must hold exactly these two files, in this order.
        Assert.Equal(new[] { "cc-build-handtools-v1.wav", "cc-build-finished-v1.wav" }, Game.Sound.Log);
        // Map actors start built: no sounds.
        Assert.Equal(0, world.MapActors["ba_well1"].Trait<CovenantConstructionSounds>().Starts);
    }

    [Fact]
    public void ConstructionSoundsStopWithoutCompletionWhenTheBuildingDiesFirst()
    {
        var world = Start("covenant-gameplay-lab");
        Run(world, 510, "2 Babylon build ba_well", "510 Babylon place ba_well 12,2");
        var well = world.Actors.Single(a => a.Info.Name == "ba_well" && a.Location == new CPos(12, 2));
        // Killing the well before the next 45 ticks stops its build sound, and no completion is
        // counted.
        well.Kill(null);
        Run(world, 45);
        Assert.Equal((1, 0), (well.Trait<CovenantConstructionSounds>().Starts, well.Trait<CovenantConstructionSounds>().Completions));
        Assert.Contains("SOUND stopped cc-build-handtools-v1.wav", Log(world));
    }
}
