/*
 * Runs a scripted economy playtest on a dedicated map when COVENANT_PLAYTEST names the pass or
 * twin calibration mode. WorldLoaded checks the map, places a camp, well and granary for two fixed
 * players, subscribes Added to track their telemetry-bearing actors, and seeds the check table.
 * Tick then counts frames and folds per-tick invariants into the checks. It records the free carts
 * at tick 25, orders two carts at 50, takes four screenshots, samples reports every 25 ticks and
 * ends at 2250. Finish runs once, after a normal end or any exception, unsubscribes and hands a
 * JSON report to the report writer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using ZenlaTec;
using ZenlaTec.Mods.Common.Traits;
using ZenlaTec.Primitives;
using ZenlaTec.Graphics;
using ZenlaTec.Traits;

namespace ZenlaTec.Mods.Covenant.Traits
{
    public sealed class CovenantEconomyCalibration : IWorldLoaded, ITick
    {
        /// <summary>
        /// Set only in an active calibration run; Tick treats a null world as inactive and does
        /// nothing.
        /// </summary>
        World world;
        WorldRenderer renderer;
        /// <summary>
        /// Index order is shared with granaries and homes: index 0 is Judah and 1 is East, and
        /// PlayerReport and Capture rely on that pairing.
        /// </summary>
        Player[] players;
        Actor[] granaries;
        CPos[] homes;
        string mode;
        /// <summary>
        /// Counts Tick calls since activation, not world ticks; every scheduled step keys off this
        /// counter.
        /// </summary>
        int tick;
        bool finished;
        /// <summary>
        /// Finish requires exactly 11 keys here, so a run that stops before tick 2250 cannot pass.
        /// </summary>
        readonly Dictionary<string, bool> checks = new Dictionary<string, bool>();
        readonly List<object> samples = new List<object>();
        readonly List<object> captures = new List<object>();
        readonly List<object> orders = new List<object>();
        /// <summary>
        /// Keyed by ActorID. owners keeps the owner at the moment of addition, so a later owner
        /// change can be detected, and added keeps the world tick of arrival.
        /// </summary>
        readonly Dictionary<uint, Actor> actors = new Dictionary<uint, Actor>();
        readonly Dictionary<uint, string> owners = new Dictionary<uint, string>();
        readonly Dictionary<uint, int> added = new Dictionary<uint, int>();
        /// <summary>
        /// Player name to the ActorID of the single cart present at tick 25, before any order is
        /// issued.
        /// </summary>
        readonly Dictionary<string, uint> freeCarts = new Dictionary<string, uint>();
        /// <summary>
        /// Keeps only actors owned by a tracked player that carry the telemetry trait.
        /// Dictionary.Add throws on a repeated ActorID.
        /// </summary>
        void Added(Actor a)
        {
            if (!players.Contains(a.Owner) || a.TraitOrDefault<CovenantEconomyTelemetry>() == null) return;
            actors.Add(a.ActorID, a);
            owners.Add(a.ActorID, a.Owner.InternalName);
            added.Add(a.ActorID, world.WorldTick);
        }

        Actor Spawn(string type, Player p, CPos cell)
        {
            // A site that fails native placement throws with the type and cell rather than
            // creating the actor.
            var info = world.Map.Rules.Actors[type];
            if (!BuildingUtils.CanPlaceBuilding(world, cell, info, info.TraitInfo<BuildingInfo>(), null))
                throw new System.InvalidOperationException("Declared economy building site fails native placement: " + type + " " + cell);
            return world.CreateActor(type, new TypeDictionary { new OwnerInit(p), new LocationInit(cell) });
        }

        void IWorldLoaded.WorldLoaded(World w, WorldRenderer wr)
        {
            mode = System.Environment.GetEnvironmentVariable("COVENANT_PLAYTEST");
            // Any other world type or mode leaves world null, which keeps Tick inert.
            if (w.Type != WorldType.Regular || (mode != "economy-calibration-pass" && mode != "economy-calibration-twin"))
                return;
            // The expected title follows from the mode suffix: economy-calibration-pass requires
            // "Economy Calibration - Pass", and the twin mode requires "Economy Calibration -
            // Twin".
            if (w.Map.Title != "Economy Calibration - " + (mode.EndsWith("pass", System.StringComparison.Ordinal) ? "Pass" : "Twin"))
                throw new System.InvalidOperationException("Economy calibration is confined to its private map.");
            world = w;
            renderer = wr;
            // Single throws unless exactly one player has each name.
            players = new[] { w.Players.Single(p => p.InternalName == "Judah"), w.Players.Single(p => p.InternalName == "East") };
            homes = mode.EndsWith("pass", System.StringComparison.Ordinal) ? new[] { new CPos(12, 10), new CPos(86, 61) } : new[] { new CPos(24, 32), new CPos(96, 32) };
            // Subscribed before the buildings are spawned, so they and every later cart reach
            // Added.
            world.ActorAdded += Added;
            // Each player gets buildings at fixed offsets from its home. For the pass home (12,10)
            // that gives camp (7,8), well (8,5) and granary (13,8). Only the granaries are kept,
            // in player order.
            granaries = players.Select((p,i) => { Spawn("ju_royal_camp", p, homes[i] + new CVec(-5, -2)); Spawn("ju_well", p, homes[i] + new CVec(-4, -5)); return Spawn("ju_granary", p, homes[i] + new CVec(1, -2)); }).ToArray();
            // The baseline is 5000 cash and nothing else, which lets the per-tick conservation
            // check use 5000 as the starting total.
            checks["initial-5000-grain-no-receipts-or-spending"] = players.All(p => { var r = p.PlayerActor.Trait<PlayerResources>(); return r.Cash == 5000 && r.Resources == 0 && r.Earned == 0 && r.Spent == 0; });
            checks["two-Judah-owners-without-native-bots"] = players.All(p => p.Faction.InternalName == "judah" && !p.IsBot);
            // This cost is what the tick 2250 check relies on: two carts at 600 give Spent 1200.
            checks["ordinary-600-grain-250-work-cart"] = world.Map.Rules.Actors["ju_grain_cart"].TraitInfo<ValuedInfo>().Cost == 600 && world.Map.Rules.Actors["ju_grain_cart"].TraitInfo<BuildableInfo>().BuildDuration == 250;
            checks["normal-fog-and-timestep"] = world.Timestep == 40 && players.All(p => p.Shroud.FogEnabled && !p.Shroud.ExploreMapEnabled);
            // These three start true and are ANDed every tick, so a single failing tick makes them
            // false for good.
            checks["no-damage-owner-change-or-loss"] = true;
            checks["water-never-short"] = true;
            checks["every-credit-conserved-every-tick"] = true;
            System.Console.WriteLine("COVENANT_PLAYTEST_STARTED " + mode);
        }

        object PlayerReport(Player p, int index)
        {
            var r = p.PlayerActor.Trait<PlayerResources>();
            var power = p.PlayerActor.Trait<PowerManager>();
            var t = granaries[index].Trait<CovenantEconomyTelemetry>();
            return new { p.InternalName, Cash = r.Cash, Resources = r.Resources, Credits = r.GetCashAndResources(), r.Earned, r.Spent, Power = new { power.PowerProvided, power.PowerDrained }, Refinery = t.DeliveryEvents, Accepted = t.AcceptedCount, CreditedValue = t.CreditedValue, Overflow = t.DeliveryOverflow, Deliveries = t.DeliveryExamples.ToArray(), Produced = t.Produced.ToArray(), Queue = p.PlayerActor.TraitsImplementing<ProductionQueue>().SelectMany(q => q.AllQueued()).Select(q => new { q.Item, q.TotalCost, RemainingCost = q.RemainingCost, q.TotalTime, RemainingTime = q.RemainingTime }).ToArray(), Actors = actors.Values.Where(a => owners[a.ActorID] == p.InternalName).Select(a => new { id = a.ActorID, type = a.Info.Name, owner = a.Owner.InternalName, tick = added[a.ActorID], alive = a.IsInWorld && !a.IsDead, cell = a.Location.ToString(), hp = a.Trait<Health>().HP, activity = a.CurrentActivity?.GetType().Name, gathered = a.Trait<CovenantEconomyTelemetry>().GatherEvents }).ToArray() };
        }

        void Capture(int index)
        {
            var p = players[index];
            var cell = homes[index];
            captures.Add(new { tick = tick, player = p.InternalName, cell = cell.ToString(), captured = true });
            // The capture entry is logged at once, while the view switch and screenshot are
            // deferred until after the current tick.
            Game.RunAfterTick(() => { world.RenderPlayer = p; renderer.Viewport.Center(world.Map.CenterOfCell(cell)); Game.TakeScreenshot(); });
        }

        void ITick.Tick(Actor self)
        {
            if (world == null || finished) return;
            tick++;
            try
            {
                foreach (var a in actors.Values)
                {
                    var t = a.Trait<CovenantEconomyTelemetry>();
                    // Compares against the owner recorded in Added, so a change of hands fails
                    // this even if the trait's own counter stayed at zero.
                    checks["no-damage-owner-change-or-loss"] &= a.IsInWorld && !a.IsDead && owners[a.ActorID] == a.Owner.InternalName && t.DamageEvents == 0 && t.OwnerChanges == 0;
                }
                for (var i = 0; i < players.Length; i++)
                {
                    var p = players[i];
                    var r = p.PlayerActor.Trait<PlayerResources>();
                    var g = granaries[i].Trait<CovenantEconomyTelemetry>();
                    checks["water-never-short"] &= p.PlayerActor.Trait<PowerManager>().ExcessPower >= 0;
                    // Example: with CreditedValue 300 and Spent 600, Earned must be 300 and cash
                    // plus resources must be 5000 + 300 - 600 = 4700.
                    checks["every-credit-conserved-every-tick"] &= r.Earned == g.CreditedValue && r.GetCashAndResources() == 5000 + g.CreditedValue - r.Spent;
                }
                if (tick == 25)
                {
                    // Before the order at tick 50, each owner must have exactly one cart, the free
                    // one. If not, Single on the next line throws and the run ends through Finish
                    // with an error.
                    checks["one-native-free-cart-per-owner-before-orders"] = players.All(p => actors.Values.Count(a => a.Owner == p && a.Info.Name == "ju_grain_cart") == 1);
                    foreach (var p in players) freeCarts[p.InternalName] = actors.Values.Single(a => a.Owner == p && a.Info.Name == "ju_grain_cart").ActorID;
                }
                // One order per player for quantity 2. The final check expects both completed,
                // 1200 spent and the queue empty.
                if (tick == 50) foreach (var p in players) { world.IssueOrder(Order.StartProduction(p.PlayerActor, "ju_grain_cart", 2, true)); orders.Add(new { tick = tick, player = p.InternalName, kind = "native-StartProduction", item = "ju_grain_cart", quantity = 2 }); }
                switch (tick)
                {
                    case 30: Capture(0); break;
                    case 55: Capture(1); break;
                    case 2200: Capture(0); break;
                    case 2225: Capture(1); break;
                }
                // At this interval a full run collects 90 samples.
                if (tick % 25 == 0) samples.Add(new { tick = tick, players = players.Select((p, i) => PlayerReport(p, i)).ToArray() });
                // progress.json is written beside the output file every 250 ticks, nine times in a
                // full run, including tick 2250 because this runs before the exit test.
                if (tick % 250 == 0) File.WriteAllText(Path.Combine(Path.GetDirectoryName(Environment.GetEnvironmentVariable("COVENANT_TEST_OUTPUT"))!, "progress.json"), JsonSerializer.Serialize(new { tick, mode }));
                if (tick != 2250) return;
                // Three live carts means the free one plus the two produced.
                checks["exactly-two-paid-native-completions-and-three-live-carts"] = players.Select((p, i) => { var t = granaries[i].Trait<CovenantEconomyTelemetry>(); return t.Produced.Count == 2 && actors.Values.Count(a => a.Owner == p && a.Info.Name == "ju_grain_cart") == 3 && p.PlayerActor.Trait<PlayerResources>().Spent == 1200 && !p.PlayerActor.TraitsImplementing<ProductionQueue>().Any(q => q.AllQueued().Any()); }).All(v => v);
                checks["both-native-refineries-credit-deliveries"] = granaries.All(a => a.Trait<CovenantEconomyTelemetry>().CreditedValue > 0);
                // Any Health-bearing actor of another type fails this, including actors that Added
                // did not track.
                checks["only-declared-buildings-and-carts"] = players.All(p => world.Actors.Where(a => a.Owner == p && a.TraitOrDefault<Health>() != null).All(a => (a.Info.Name is "ju_royal_camp" or "ju_well" or "ju_granary" or "ju_grain_cart")));
                Finish();
            }
            catch (System.Exception e) { Finish(e.ToString()); }
        }

        void Finish(string error = null)
        {
            // Guards against a second call, which would otherwise unsubscribe again and rewrite
            // the report.
            if (finished) return;
            finished = true;
            world.ActorAdded -= Added;
            // The count of 11 is the seven keys set at load, one at tick 25 and three at tick
            // 2250. On the exception path, error alone fails the run.
            bool passed = error == null && checks.Count == 11 && checks.Values.All(v => v);
            string output = System.Environment.GetEnvironmentVariable("COVENANT_TEST_OUTPUT");
            // The delegates serialize the report, write it to COVENANT_TEST_OUTPUT and print the
            // verdict, print and write output plus .failure.json on an error, and schedule
            // Game.Exit after 2000. The writer decides when each one runs.
            CovenantFixtureReportWriter.Write(
                () => JsonSerializer.Serialize(new { mode, passed, error, tick, timestep = world.Timestep, map = world.Map.Title, checks, orders, freeCarts, captures, samples, final = players.Select((p,i) => PlayerReport(p,i)).ToArray(), limit = "Two same-faction owners, spawned HQ/granary/well, native FreeActor and one native order for two paid carts at\u2009250. No AI, combat, refunds or harvesting/movement micro. Native callback value is already a credited total. RenderPlayer switches only for four captures. Instrumentation checks do not require Pass disadvantage or Twin parity. Not full-match, mixed-audio, causal faction balance or promotion evidence." }, new JsonSerializerOptions { WriteIndented = true }),
                json => { File.WriteAllText(output, json); System.Console.WriteLine("COVENANT_PLAYTEST_" + (passed ? "PASSED " : "FAILED ") + mode); },
                e => { System.Console.WriteLine("COVENANT_PLAYTEST_FAILED " + mode + " " + e); File.WriteAllText(output + ".failure.json", e.ToString()); },
                () => Game.RunAfterDelay(2000, Game.Exit));
        }
    }
}
