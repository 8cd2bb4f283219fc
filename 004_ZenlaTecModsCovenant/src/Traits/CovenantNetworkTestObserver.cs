/*
 * Watches a networked two-human match and records evidence through CovenantNetworkTest, ending the
 * run with a pass or fail result. WorldLoaded checks the map, timestep, player slots and
 * connection, then sets `world`, which arms both other callbacks. Tick samples sync hashes and
 * per-player stats every 100 ticks, then tests end conditions in a fixed order: out-of-sync, the
 * disconnect mode, the survivor mode, a decided match, and finally the tick budget.
 * PlayerDisconnected stores the tick and the local economy total, which the survivor branch of
 * Tick later compares against. Finish sets `done`, so every later tick returns at once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using ZenlaTec;
using ZenlaTec.Graphics;
using ZenlaTec.Network;
using ZenlaTec.Primitives;
using ZenlaTec.Traits;
using ZenlaTec.Mods.Common.Traits;

namespace ZenlaTec.Mods.Covenant.Traits
{
    public sealed class CovenantNetworkTestObserver : IWorldLoaded, ITick, INotifyPlayerDisconnected
    {
        /// <summary>
        /// Stays null until WorldLoaded accepts a regular world with a config, and Tick returns
        /// while it is null, so nothing is sampled before then.
        /// </summary>
        World world;
        Player[] players;
        bool done;
        /// <summary>
        /// Stays 0 until a remote player disconnects, and the survivor check treats 0 as "no
        /// disconnect yet".
        /// </summary>
        int peerDisconnectTick;
        int localEconomyAtDisconnect;
        /// <summary>
        /// One entry per sampled tick (every 100th), emitted as-is in the final result.
        /// </summary>
        readonly List<object> hashes = new();
        /// <summary>
        /// Per-player set of every actor ID seen alive at a sample, so its Count is distinct actors
        /// ever owned, not the current army size; keys exist only for the two validated players.
        /// </summary>
        readonly Dictionary<string, HashSet<uint>> produced = new();

        void INotifyPlayerDisconnected.PlayerDisconnected(Actor self, Player player)
        {
            // Ignores the local player leaving and replays; a later remote disconnect overwrites
            // the tick, so the survivor timer counts from the last one.
            if (world == null || player == world.LocalPlayer || world.IsReplay)
                return;
            peerDisconnectTick = world.WorldTick;
            var resources = world.LocalPlayer.PlayerActor.Trait<PlayerResources>();
            // Earned plus Spent is a single activity measure, e.g. 1200 earned and 800 spent gives
            // 2000; the survivor check passes only if this sum has grown by its deadline.
            localEconomyAtDisconnect = resources.Earned + resources.Spent;
            CovenantNetworkTest.Evidence["nativePeerDisconnectTick"] = peerDisconnectTick;
        }

        void IWorldLoaded.WorldLoaded(World w, WorldRenderer renderer)
        {
            if (CovenantNetworkTest.Config == null || w.Type != WorldType.Regular) return;
            world = w;
            CovenantNetworkTest.WorldStarted = true;
            // Ordering by internal name makes "Judah" come before "Opposition", so every output
            // lists players in the same order on both clients.
            players = w.Players.Where(p => p.InternalName is "Judah" or "Opposition").OrderBy(p => p.InternalName).ToArray();
            // Requires exactly the two named slots, no bots, this map title and a timestep of 40;
            // on failure `done` keeps Tick from doing anything.
            if (players.Length != 2 || players.Any(p => p.IsBot) || w.Map.Title != "Covenant Skirmish - 1v1" || w.Timestep != 40)
            {
                CovenantNetworkTest.Fail("Not the expected two-human ordinary network map");
                done = true;
                return;
            }
            // Keys are created only after validation, so Outcomes and the sampling loop can index
            // `produced` by name without a missing key.
            foreach (var player in players) produced[player.InternalName] = new HashSet<uint>();

            if (!w.IsReplay)
            {
                // Live games must have a local player and a NetworkConnection from the manager;
                // replays skip this check and the order below.
                if (w.LocalPlayer == null || CovenantNetworkTest.Manager?.Connection is not NetworkConnection)
                {
                    CovenantNetworkTest.Fail("Not a real remote game connection");
                    done = true;
                    return;
                }
                w.IssueOrder(new Order("CovenantNativeTestPilot", w.LocalPlayer.PlayerActor, false));
            }
            CovenantNetworkTest.Evidence["twoRealHumanSlots"] = true;
            CovenantNetworkTest.Evidence["replay"] = w.IsReplay;
            CovenantNetworkTest.Write("started", new
            {
                map = w.Map.Title,
                timestep = w.Timestep,
                replay = w.IsReplay,
                local = w.LocalPlayer?.InternalName,
                players = players.Select(p => new
                {
                    id = p.InternalName,
                    faction = p.Faction.InternalName,
                    bot = p.IsBot
                })
            });
        }

        /// <summary>
        /// Builds one summary per tracked player from the resource and statistics traits plus the
        /// size of its `produced` set.
        /// </summary>
        object Outcomes()
        {
            return players.Select(p => new
            {
                p.InternalName,
                faction = p.Faction.InternalName,
                win = p.WinState.ToString(),
                earned = p.PlayerActor.Trait<PlayerResources>().Earned,
                spent = p.PlayerActor.Trait<PlayerResources>().Spent,
                kills = p.PlayerActor.Trait<PlayerStatistics>().KillsCost,
                losses = p.PlayerActor.Trait<PlayerStatistics>().DeathsCost,
                unique = produced[p.InternalName].Count
            }).ToArray();
        }

        /// <summary>
        /// Lists living actors that carry CovenantEyeOfRaPower, ordered by ActorID so snapshots
        /// from different clients line up entry by entry.
        /// </summary>
        object Eyes()
        {
            return world.Actors.Where(a => a.IsInWorld && !a.IsDead)
                .Select(a => new { actor = a, eye = a.TraitOrDefault<CovenantEyeOfRaPower>() })
                .Where(p => p.eye != null)
                .OrderBy(p => p.actor.ActorID)
                .Select(p => new { id = p.actor.ActorID, owner = p.actor.Owner.InternalName, active = p.eye.EyeActive })
                .ToArray();
        }

        /// <summary>
        /// Sets `done` before writing so later ticks return early, then takes a screenshot and
        /// schedules Game.Exit after a 500 delay.
        /// </summary>
        void Finish(bool passed, string reason)
        {
            done = true;
            CovenantNetworkTest.Write("result", new
            {
                passed,
                reason,
                tick = world.WorldTick,
                timestep = world.Timestep,
                checks = CovenantNetworkTest.Evidence,
                players = Outcomes(),
                hashes
            });
            Game.TakeScreenshot();
            Game.RunAfterDelay(500, Game.Exit);
        }

        void ITick.Tick(Actor self)
        {
            if (world == null || done) return;
            int tick = world.WorldTick;
            var config = CovenantNetworkTest.Config;

            // Checked first, so a desync fails the run even on a tick where another end condition
            // also holds.
            if (CovenantNetworkTest.Manager?.IsOutOfSync == true)
            {
                Finish(false, "Native out-of-sync detected");
                return;
            }
            // Every 100th tick records the sync hash and eye states and adds every living actor of
            // each player to `produced`; an actor alive at tick 100 but dead by 200 still counts.
            if (tick % 100 == 0)
            {
                hashes.Add(new { tick, hash = world.SyncHash(), eyes = Eyes() });
                foreach (var player in players)
                    foreach (var actor in world.Actors.Where(a => a.Owner == player && !a.IsDead))
                        produced[player.InternalName].Add(actor.ActorID);
                CovenantNetworkTest.Write("progress", new { tick, players = Outcomes() });
            }
            if (tick is 250 or 7500 or 22500) Game.TakeScreenshot();
            // Disconnect mode passes unconditionally once tick 500 is reached; this client then
            // exits on its own.
            if (config.Mode == "disconnect" && tick >= 500)
            {
                Finish(true, "Intentional native disconnect at 500 ticks");
                return;
            }
            // Survivor mode decides 500 ticks after the peer left, e.g. a disconnect at tick 1200
            // is judged at tick 1700.
            if (config.Mode == "survivor" && peerDisconnectTick > 0 && tick >= peerDisconnectTick + 500)
            {
                var resources = world.LocalPlayer.PlayerActor.Trait<PlayerResources>();
                bool continued = resources.Earned + resources.Spent > localEconomyAtDisconnect;
                CovenantNetworkTest.Evidence["economyContinuedAfterDisconnect"] = continued;
                Finish(continued, "Abrupt disconnect retains the army; remaining client continues native play");
                return;
            }
            // Needs one player Won and another Lost at the same time; either state on its own does
            // not end the run.
            if (players.Any(p => p.WinState == WinState.Won) && players.Any(p => p.WinState == WinState.Lost))
            {
                Finish(true, config.Mode == "survivor" ? "Native victory after peer disconnect" : "Natural complete match");
                return;
            }
            // Checked last, so a match decided on the budget tick still counts as a pass.
            if (tick >= config.Budget)
                Finish(false, "Native game exceeded the retained test budget");
        }
    }
}
