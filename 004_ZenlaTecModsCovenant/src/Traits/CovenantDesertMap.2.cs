/*
 * Runs a scripted smoke test of a map, but only when CovenantDesertMapTest.Config is set.
 * WorldLoaded stores the world and marks the test as started, then each world tick advances a
 * counter, and Run performs checks at tick 10, tick 250 and the configured budget tick. Check
 * records named pass or fail results, while carts, movedCarts, earned and starts carry per-player
 * data from the tick-10 survey to the later checks and to the report. Any exception during a tick
 * ends the run, and Finish writes every result to result.json before scheduling the game to exit.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using ZenlaTec;
using ZenlaTec.Graphics;
using ZenlaTec.Mods.Common.Traits;
using ZenlaTec.Primitives;
using ZenlaTec.Traits;

namespace ZenlaTec.Mods.Covenant.Traits;

public class CovenantDesertMap : IWorldLoaded, ITick
{
    World world;
    WorldRenderer renderer;
    Actor walker;
    CPos walkStart;
    int tick;
    bool finished;
    readonly Dictionary<string, bool> checks = [];
    /// <summary>
    /// Holds each harvester's cell as recorded at tick 10, and Run compares it on every tick to
    /// detect when the cart has left.
    /// </summary>
    readonly Dictionary<Actor, CPos> carts = [];
    readonly HashSet<Actor> movedCarts = [];
    readonly List<object> starts = [];
    readonly Dictionary<Player, int> earned = [];

    void Check(string name, bool ok)
    {
        // Check names must be unique, because Dictionary.Add throws on a repeated name and that
        // exception ends the run through the catch in Tick.
        checks.Add(name, ok);
    }

    void IWorldLoaded.WorldLoaded(World world, WorldRenderer renderer)
    {
        if (world.Type == WorldType.Regular)
        {
            // Centring the camera on the home cell happens for any regular world with a playable
            // local player, even when no test is configured, and it waits until the current tick
            // is over.
            if (world.LocalPlayer?.Playable ?? false)
            {
                Game.RunAfterTick(() =>
                {
                    renderer.Viewport.Center(world.Map.CenterOfCell(world.LocalPlayer.HomeLocation));
                });
            }
        }

        // Without a config, world stays null, so Tick returns at once and no test runs.
        if (world.Type != WorldType.Regular || CovenantDesertMapTest.Config == null)
        {
            return;
        }

        this.world = world;
        this.renderer = renderer;
        CovenantDesertMapTest.Started = true;
    }

    void ITick.Tick(Actor self)
    {
        if (world == null || finished)
        {
            return;
        }

        // tick counts only ticks after a configured load, so the thresholds in Run are measured
        // from the start of the test.
        tick++;
        try
        {
            Run();
        }
        catch (Exception exception)
        {
            // Any exception, such as a repeated check name, an int.Parse failure or a Single call
            // that finds no harvester or several, stops the test and is reported as the error.
            Finish(exception.ToString());
        }
    }

    void Run()
    {
        var config = CovenantDesertMapTest.Config!;
        foreach (var (cart, origin) in carts)
        {
            // A cart counts as moved once it is more than two cells away: an offset of (2,1)
            // squares to 5 and qualifies, while (2,0) gives 4 and does not. Once added, a cart
            // stays marked as moved.
            if (cart.IsInWorld && (cart.Location - origin).LengthSquared > 4)
            {
                movedCarts.Add(cart);
            }
        }

        if (tick == 10)
        {
            var players = world.Players.Where(p => p.Playable).ToArray();
            Check("exact-native-slot-count", players.Length == config.Slots.Length);
            Check("unique-eight-slot-colours", players.Select(p => p.Color).Distinct().Count() == players.Length);
            Check("normal-timestep", world.Timestep == 40);
            Check("no-abandoned-neutral-base-or-army",
                !world.Actors.Any(a => a.IsInWorld && a.Owner.NonCombatant && (a.Info.Name.StartsWith("ju_") || a.Info.Name.StartsWith("eg_") || a.Info.Name.StartsWith("ba_"))));

            foreach (var player in players)
            {
                // The slot number is parsed from the text after the "Multi" prefix and looked up
                // in config.Slots; an index of -1 means the slot is not configured, so the faction
                // check fails.
                var slot = Array.IndexOf(config.Slots, int.Parse(player.InternalName.Substring("Multi".Length)));
                Check($"{player.InternalName}-chosen-faction", slot >= 0 && player.Faction.InternalName == config.Factions[slot]);
                // Judah and Egypt map to their own prefixes, and any other faction is expected to
                // use ba_.
                var prefix = player.Faction.InternalName == "judah" ? "ju_" : player.Faction.InternalName == "egypt" ? "eg_" : "ba_";
                var actors = world.Actors.Where(a => a.IsInWorld && a.Owner == player && a != player.PlayerActor).ToArray();
                starts.Add(new { player = player.InternalName, actors = actors.Select(a => new { type = a.Info.Name, cell = a.Location.ToString() }).ToArray() });
                // This check expects exactly six owned actors, all carrying the faction prefix, of
                // which exactly two are buildings.
                Check($"{player.InternalName}-native-faction-starts",
                    actors.Length == 6 && actors.All(a => a.Info.Name.StartsWith(prefix)) &&
                    actors.Count(a => a.TraitOrDefault<Building>() != null) == 2);
                var cart = actors.Single(a => a.TraitOrDefault<Harvester>() != null);
                // Single throws unless exactly one harvester is owned, which aborts the test.
                carts[cart] = cart.Location;
                earned[player] = player.PlayerActor.Trait<PlayerResources>().Earned;
                var path = cart.Trait<Mobile>();
                foreach (var other in players.Where(q => q != player))
                {
                    // The route target is offset (0, 4) from each other player's home, and actor
                    // blocking is ignored, so only terrain decides whether the cell can be
                    // reached.
                    Check($"{player.InternalName}-cart-route-{other.InternalName}",
                        path.PathFinder.FindPathToTargetCell(cart, new[] { cart.Location },
                            other.HomeLocation + new CVec(0, 4), BlockedByActor.None).Count > 0);
                }

                foreach (var building in actors.Where(a => a.TraitOrDefault<Building>() != null))
                {
                    // Every footprint cell must lie on the map, be on terrain the building
                    // accepts, and hold no other building.
                    Check($"{player.InternalName}-legal-footprint-{building.Info.Name}",
                        building.Info.TraitInfo<BuildingInfo>().Tiles(building.Location).All(cell =>
                            world.Map.Contains(cell) && building.Info.TraitInfo<BuildingInfo>().TerrainTypes.Contains(world.Map.GetTerrainInfo(cell).Type) &&
                            !world.ActorMap.GetActorsAt(cell).Any(b => b != building && b.TraitOrDefault<Building>() != null)));
                }
            }

            // This takes the first local-player unit that can move and is not a harvester, and
            // First throws if no such unit exists.
            walker = world.Actors.First(a => a.IsInWorld && a.Owner == world.LocalPlayer &&
                a.TraitOrDefault<Mobile>() != null && a.TraitOrDefault<Harvester>() == null);
            walkStart = walker.Location;
            // The target sits beside the last playable player's home, using the same offset as the
            // cart routes.
            var destination = players.Last().HomeLocation + new CVec(0, 4);
            Check("infantry-cross-map-native-path", walker.Trait<Mobile>().PathFinder.FindPathToTargetCell(
                walker, [walker.Location], destination, BlockedByActor.None).Count > 0);
            // The order is issued right after the path check, so by tick 250 the walker should
            // have moved more than four cells, which is a squared distance over 16.
            world.IssueOrder(new Order("Move", walker, Target.FromCell(world, destination), false));
            Game.RunAfterTick(Game.TakeScreenshot);
        }

        if (tick == 250)
        {
            Check("ordered-infantry-actually-travels", walker.IsInWorld && (walker.Location - walkStart).LengthSquared > 16);
            foreach (var (cart, _) in carts)
            {
                Check($"{cart.Owner.InternalName}-automatic-cart-departs", movedCarts.Contains(cart));
            }
            Game.RunAfterTick(Game.TakeScreenshot);
        }

        if (tick == config.Budget)
        {
            // Income is checked only for budgets of at least 1800 ticks, and shorter runs skip
            // this check.
            if (config.Budget >= 1800)
            {
                foreach (var (player, earnedAtStart) in earned)
                {
                    Check($"{player.InternalName}-real-harvest-income",
                        player.PlayerActor.Trait<PlayerResources>().Earned > earnedAtStart);
                }
            }

            Game.RunAfterTick(Game.TakeScreenshot);
            Finish();
        }
    }

    void Finish(string? error = null)
    {
        finished = true;
        var config = CovenantDesertMapTest.Config!;
        // passed requires no error, more than ten checks, and every check true, so a run that
        // aborts before the tick-10 survey fails even though no check is false.
        File.WriteAllText(Path.Combine(config.Output, "result.json"), JsonSerializer.Serialize(new
        {
            passed = error == null && checks.Count > 10 && checks.Values.All(b => b),
            error,
            map = world.Map.Title,
            tick,
            timestep = world.Timestep,
            checks,
            players = starts,
            earnedByFaction = earned.Keys.Select(p => new
            {
                player = p.InternalName,
                faction = p.Faction.InternalName,
                harvestedCredits = p.PlayerActor.Trait<PlayerResources>().Earned,
            }),
            scope = "Local real-server native-slot, faction, footprint, path, movement and early-economy smoke. Not a complete match, two-human networking test or long-term balance certification.",
        }, new JsonSerializerOptions { WriteIndented = true }));
        Game.RunAfterDelay(1000, Game.Exit);
    }
}
