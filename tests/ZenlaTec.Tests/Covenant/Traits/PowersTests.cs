/*
 * Tests the covenant factions' support powers. Each test charges a power's instance with
 * GameFixture.Charge, which zeroes its remaining sub-ticks so the power can fire at once, then
 * issues power orders as timed input lines. Results are read from the log's CONDITION lines, from
 * the actors alive of a type, from shroud visibility and from fields on the power traits. Tests
 * that fire a power first run one tick, then charge, then give the order at a later tick.
 */
using ZenlaTec.Mods.Common.Traits;
using ZenlaTec.Mods.Covenant.Traits;
using ZenlaTec.Traits;
using static ZenlaTec.Tests.Covenant.Traits.GameFixture;

namespace ZenlaTec.Tests.Covenant.Traits;

[Collection("covenant-game")]
public class PowersTests
{
    [Fact]
    public void BabylonDecreeOrdinanceAndLegionsCastThroughTheirOrders()
    {
        var world = Start("covenant-gameplay-lab");
        Run(world, 1);
        foreach (var power in new[] { "BabylonRoyalDecree", "BabylonIdolDecree", "BabylonLegionsOfDestiny" })
            Charge(world, "Babylon", power);
        // The ziggurat carries several CovenantBabylonPower traits; the predicate picks the one
        // with the legions order name.
        var legions = world.MapActors["ba_ziggurat"].TraitsImplementing<CovenantBabylonPower>().Single(p => p.Info.OrderName == "BabylonLegionsOfDestiny");

        // All three orders are given before tick 2, each with its own target cell.
        Run(world, 10, "2 Babylon power BabylonRoyalDecree 2,5", "2 Babylon power BabylonIdolDecree 12,4", "2 Babylon power BabylonLegionsOfDestiny 11,13");

        Assert.Contains("CONDITION royal-decree granted to ba_barracks", Log(world));
        Assert.True(world.MapActors["ba_barracks"].Trait<CovenantDecreeProducer>().AuthorizedFor(Player(world, "Babylon")));
        Assert.Single(Alive(world, "ba_legions_warning"));
        // While the legions warning stands, four originals are waiting for their copies.
        Assert.Equal(4, legions.PendingOriginalIds.Count());
        Assert.Empty(Alive(world, "ba_spearman_echo"));

        // The idol warning lasts 50 ticks, the legions warning 125; each copy stands north of its original,
        // except for originals that died or changed hands during the warning.
        world.MapActors["ba_sword"].Kill(null);
        // One original is killed and another changes hands during the warning, so only two of the
        // four pending get copies.
        world.MapActors["ba_skirm"].ChangeOwner(Player(world, "Egypt"));
        // The world is at tick 11, so 120 more ticks reach tick 131, past both warnings begun at
        // tick 2.
        Run(world, 120);
        Assert.Contains("CONDITION idol-curse granted to eg_engineer", Log(world));
        Assert.DoesNotContain("CONDITION idol-curse granted to eg_servant_cart", Log(world));
        Assert.Empty(Alive(world, "ba_legions_warning"));
        // A negative PendingTicks shows that the legions countdown has run out.
        Assert.True(legions.PendingTicks < 0);
        Assert.Equal(world.MapActors["ba_spear"].Location + new CVec(0, -1), Alive(world, "ba_spearman_echo").Single().Location);
        // Four pending, minus the killed sword and the captured skirm, leaves the bowman and
        // spearman echoes.
        Assert.Equal(new[] { "ba_bowman_echo", "ba_spearman_echo" }, world.Actors.Where(a => a.Info.Name.EndsWith("_echo")).Select(a => a.Info.Name).OrderBy(n => n));
    }

    [Fact]
    public void BabylonPowersRejectUnchargedAndUntargetableOrdersKeepingTheCharge()
    {
        var world = Start("covenant-gameplay-lab");
        // There is no Charge here, so the decree order at tick 2 must have no effect.
        Run(world, 2, "2 Babylon power BabylonRoyalDecree 2,5");
        Assert.DoesNotContain("CONDITION royal-decree", Log(world));

        var idol = Charge(world, "Babylon", "BabylonIdolDecree");
        // No enemy stands at 30,30, and Babylon cannot see it.
        Run(world, 2, "3 Babylon power BabylonIdolDecree 30,30", "3 Babylon BabylonIdolDecree @ba_hq 30,30");
        // The power stays Ready, so a rejected order does not spend the charge.
        Assert.True(idol.Ready);
        Assert.Empty(Alive(world, "ba_idol_warning"));
    }

    [Fact]
    public void DecreeAuthorisedProductionTakesEightyPercentOfTheBuildTime()
    {
        var world = Start("covenant-gameplay-lab");
        var queue = Player(world, "Babylon").PlayerActor.Trait<CovenantDecreeProductionQueue>();
        var bowman = world.Map.Rules.Actors["ba_bowman"];
        // Build time is asked of the player's decree queue for the bowman's rules, so it shows
        // whether a decree is in force.
        int BuildTime() => queue.GetBuildTime(bowman, bowman.TraitInfo<BuildableInfo>());
        Assert.Equal(120, BuildTime());

        Run(world, 1);
        Charge(world, "Babylon", "BabylonRoyalDecree");
        Run(world, 2, "2 Babylon power BabylonRoyalDecree 2,5", "3 Babylon build ba_bowman");
        // With the decree in force, the build time becomes 120 × 80 / 100 = 96.
        Assert.Equal(96, BuildTime());
        Run(world, 100);
        // Both the produced bowman's id and the 96-tick time are matched exactly in the log.
        Assert.Contains("PRODUCED ba_bowman #41 at ba_barracks #9 after 96 ticks", Log(world));

        // A captured producer loses the decree; the decree also ends after its 375 ticks.
        world.MapActors["ba_barracks"].ChangeOwner(Player(world, "Egypt"));
        // Changing the barracks' owner brings the build time back to 120 at once, without a tick.
        Assert.Equal(120, BuildTime());
    }

    [Fact]
    public void LaborSpeedsOnlyTheAlliedServantCart()
    {
        var world = Start("covenant-gameplay-lab", "Egypt");
        Run(world, 1);
        Charge(world, "Egypt", "EgyptLaborLevy");
        // The levy and the cart's move to 12,8 are both given before tick 2; 48 ticks later the
        // cart must stand on 12,8.
        Run(world, 48, "2 Egypt power EgyptLaborLevy 12,4", "2 Egypt Move @eg_cart 12,8");
        Assert.Contains("CONDITION egypt-labor granted to eg_servant_cart", Log(world));
        Assert.DoesNotContain("CONDITION egypt-labor granted to eg_engineer", Log(world));
        // At 70 world units a tick the cart would be three cells on; at 125% it is four.
        Assert.Equal(new CPos(12, 8), world.MapActors["eg_cart"].Location);
    }

    [Fact]
    public void EgyptSummonsOnVisibleCellsAndTheEyeOfRaChargesItself()
    {
        var world = Start("covenant-gameplay-lab", "Egypt");
        Run(world, 1);
        Charge(world, "Egypt", "EgyptFalseSigns");
        // Egypt cannot see 4,28, so the False Signs order there summons nothing.
        Run(world, 30, "2 Egypt power EgyptFalseSigns 4,28");
        Assert.Empty(Alive(world, "eg_phantom"));

        // The second attempt is given before tick 32, at 24,12.
        Run(world, 30, "32 Egypt power EgyptFalseSigns 24,12");
        Assert.Equal(5, Alive(world, "eg_phantom").Length);
        // Each phantom stands within two cells of 24,12 on both axes, so inside a 5 by 5 square.
        Assert.All(Alive(world, "eg_phantom"), p => Assert.True(Math.Abs(p.Location.X - 24) <= 2 && Math.Abs(p.Location.Y - 12) <= 2));
        Assert.All(Alive(world, "eg_phantom"), p => Assert.Empty(p.OccupiesSpace.OccupiedCells()));

        var egypt = Player(world, "Egypt");
        Assert.False(egypt.Shroud.IsVisible(new CPos(4, 28)));
        var eye = Charge(world, "Egypt", "EgyptEyeOfRa");
        // No order is given: one tick after charging, the Eye of Ra is active and reveals 4,28.
        Run(world, 1);
        Assert.True(world.MapActors["eg_temple"].Trait<CovenantEyeOfRaPower>().EyeActive);
        Assert.True(egypt.Shroud.IsVisible(new CPos(4, 28)));
        Assert.Equal(0, eye.RemainingTicks);

        // Losing the temple ends the Eye.
        world.MapActors["eg_temple"].Kill(null);
        Run(world, 1);
        // One tick after the temple dies, 4,28 is hidden again.
        Assert.False(egypt.Shroud.IsVisible(new CPos(4, 28)));
    }
}
