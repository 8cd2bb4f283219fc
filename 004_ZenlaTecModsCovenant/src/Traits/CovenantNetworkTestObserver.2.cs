/*
 * Watches a two-player network or replay test from the world actor and reports its outcome through
 * CovenantNetworkTest's shared Config, Evidence and Write. WorldLoaded checks that the map, slots,
 * timestep and connection match the test fixture, records the starting evidence, and in live games
 * issues one pilot order. Tick samples the sync hash, eye power states and seen actor IDs every
 * 100 ticks. It ends the run on desync, on a mode-specific disconnect condition, on a decided
 * match or when the tick budget runs out. Finish writes the result, takes a screenshot and
 * schedules the exit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZenlaTec.Graphics;
using ZenlaTec.Mods.Common.Traits;
using ZenlaTec.Network;
using ZenlaTec.Traits;

namespace ZenlaTec.Mods.Covenant.Traits;

[TraitLocation(SystemActors.World)]
[Desc("Read-only network/replay acceptance observations; opt-in local native-order pilot.")]
public sealed class CovenantNetworkTestObserverInfo : TraitInfo<CovenantNetworkTestObserver> { }

public sealed class CovenantNetworkTestObserver : IWorldLoaded, ITick, INotifyPlayerDisconnected
{
	readonly List<object> hashes = [];
	readonly Dictionary<string, HashSet<uint>> produced = new();
	World world;
	Player[] players;
	bool done;
	int peerDisconnectTick;
	int localEconomyAtDisconnect;
	void INotifyPlayerDisconnected.PlayerDisconnected(Actor self, Player player)
	{
		// Skips the local player's own disconnect and replays, and does nothing before a valid
		// WorldLoaded has set world.
		if (world == null || player == world.LocalPlayer || world.IsReplay) return;
		peerDisconnectTick = world.WorldTick;
		var resources = world.LocalPlayer.PlayerActor.Trait<PlayerResources>();
		// Stores earned plus spent as a baseline. The survivor check compares against it 500 ticks
		// later.
		localEconomyAtDisconnect = resources.Earned + resources.Spent;
		CovenantNetworkTest.Evidence["nativePeerDisconnectTick"] = peerDisconnectTick;
	}

	void IWorldLoaded.WorldLoaded(World w, WorldRenderer renderer)
	{
		// With no test config or a non-regular world, world stays null, so Tick never does
		// anything.
		if (CovenantNetworkTest.Config == null || w.Type != WorldType.Regular)
			return;
		world = w;
		CovenantNetworkTest.WorldStarted = true;
		// Sorted by internal name, so Judah always comes before Opposition in every report.
		players = w.Players.Where(p => p.InternalName is "Judah" or "Opposition").OrderBy(p => p.InternalName).ToArray();
		// Needs exactly two non-bot slots, the exact 1v1 map title and a timestep of 40. Otherwise
		// the run fails once and done blocks any further ticks.
		if (players.Length != 2 || players.Any(p => p.IsBot) || w.Map.Title != "Covenant Skirmish - 1v1" || w.Timestep != 40)
		{
			CovenantNetworkTest.Fail("Not the expected two-human ordinary network map");
			done = true;
			return;
		}

		foreach (var player in players)
			produced[player.InternalName] = [];

		if (!w.IsReplay)
		{
			// A live run needs a local player and a NetworkConnection. A local or other connection
			// type fails.
			if (w.LocalPlayer == null || CovenantNetworkTest.Manager?.Connection is not NetworkConnection)
			{
				CovenantNetworkTest.Fail("Not a real remote game connection");
				done = true;
				return;
			}
			// Issue one ordinary order: a native bounded pilot, not hash mutation.
			w.IssueOrder(new Order("CovenantNativeTestPilot", w.LocalPlayer.PlayerActor, false));
		}
		CovenantNetworkTest.Evidence["twoRealHumanSlots"] = true;
		CovenantNetworkTest.Evidence["replay"] = w.IsReplay;
		CovenantNetworkTest.Write("started", new { map = w.Map.Title, timestep = w.Timestep, replay = w.IsReplay, local = w.LocalPlayer?.InternalName, slots = players.Select(p => new { p.InternalName, Faction = p.Faction.InternalName, p.IsBot }) });
	}

	/// <summary>
	/// Produced counts distinct actor IDs seen alive at the 100-tick samples, so actors that live
	/// and die between two samples are not counted.
	/// </summary>
	object Outcomes() => players.Select(p => new { Slot = p.InternalName, Faction = p.Faction.InternalName, WinState = p.WinState.ToString(), Earned = p.PlayerActor.Trait<PlayerResources>().Earned,
		Spent = p.PlayerActor.Trait<PlayerResources>().Spent, KillsCost = p.PlayerActor.Trait<PlayerStatistics>().KillsCost,
		DeathsCost = p.PlayerActor.Trait<PlayerStatistics>().DeathsCost, Produced = produced[p.InternalName].Count }).ToArray();

	/// <summary>
	/// Lists every live, in-world actor that has the eye power trait, in actor ID order, with its
	/// owner and whether the effect is active.
	/// </summary>
	object Eyes() => world.Actors.Where(a => a.IsInWorld && !a.IsDead).Select(a => new { Actor = a, Eye = a.TraitOrDefault<CovenantEyeOfRaPower>() })
		.Where(p => p.Eye != null).OrderBy(p => p.Actor.ActorID).Select(p => new { ActorId = p.Actor.ActorID, Owner = p.Actor.Owner.InternalName, Effect = p.Eye.EyeActive }).ToArray();

	void Finish(bool passed, string reason)
	{
		// Set first, so later ticks, including those during the exit delay, return at once.
		done = true;
		CovenantNetworkTest.Write("result", new { passed, reason, world.WorldTick, world.Timestep, evidence = CovenantNetworkTest.Evidence, outcomes = Outcomes(), hashes });
		Game.TakeScreenshot();
		Game.RunAfterDelay(500, Game.Exit);
	}

	void ITick.Tick(Actor self)
	{
		if (world == null || done) return;
		var tick = world.WorldTick;
		var config = CovenantNetworkTest.Config;
		// Desync is checked before everything else, so it overrides any other way of finishing on
		// the same tick.
		if (CovenantNetworkTest.Manager?.IsOutOfSync == true)
		{
			Finish(false, "Native out-of-sync detected");
			return;
		}
		// On every multiple of 100 the run records a hash entry and a progress line. The produced
		// sets use HashSet, so an actor seen in many samples counts once.
		if (tick % 100 == 0)
		{
			hashes.Add(new { tick, hash = world.SyncHash(), eyes = Eyes() });
			foreach (var player in players)
				foreach (var actor in world.Actors.Where(a => a.Owner == player && !a.IsDead))
					produced[player.InternalName].Add(actor.ActorID);
			CovenantNetworkTest.Write("progress", new { tick, outcomes = Outcomes() });
		}
		if (tick is 250 or 7500 or 22500)
			Game.TakeScreenshot();
		// Disconnect mode always passes at tick 500, whatever the match state.
		if (config.Mode == "disconnect" && tick >= 500)
		{
			Finish(true, "Intentional native disconnect at 500 ticks");
			return;
		}
		// A zero tick means no peer disconnect was seen. For example, a disconnect at tick 3000 is
		// judged at tick 3500, and the run passes only if local earned plus spent has grown since
		// the disconnect.
		if (config.Mode == "survivor" && peerDisconnectTick > 0 && tick >= peerDisconnectTick + 500)
		{
			var resources = world.LocalPlayer.PlayerActor.Trait<PlayerResources>();
			var stillProducing = resources.Earned + resources.Spent > localEconomyAtDisconnect;
			CovenantNetworkTest.Evidence["economyContinuedAfterDisconnect"] = stillProducing;
			Finish(stillProducing, "Abrupt disconnect retains the army; remaining client continues native play");
			return;
		}
		// A natural end needs one player Won and another Lost. Otherwise, reaching config.Budget
		// fails the run.
		if (players.Any(p => p.WinState == WinState.Won) && players.Any(p => p.WinState == WinState.Lost))
			Finish(true, config.Mode == "survivor" ? "Native victory after peer disconnect" : "Natural complete match");
		else if (tick >= config.Budget)
			Finish(false, "Native game exceeded the retained test budget");
	}
}
