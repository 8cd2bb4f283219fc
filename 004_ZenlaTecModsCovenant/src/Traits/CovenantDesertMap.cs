/*
 * When a regular world loads, this centers a playable local player's camera on their home cell,
 * and it arms a scripted smoke test only if CovenantDesertMapTest.Config is set. Each later tick
 * calls Run inside a try/catch, so any exception ends the test with that exception's text as the
 * error. At tick 10 it records named checks on players, factions, starting actors, paths and
 * building footprints, saves each harvester's cell and earned total, and orders one local
 * non-harvester unit across the map. At tick 250 it checks that this unit and the carts moved, and
 * at Config.Budget it checks income and calls Finish, which writes result.json and exits.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using ZenlaTec.Graphics;
using ZenlaTec.Mods.Common.Traits;
using ZenlaTec.Traits;

namespace ZenlaTec.Mods.Covenant.Traits
{
	[Desc("Center the local player's camera on their native multiplayer home position.")]
	public class CovenantDesertMapInfo : TraitInfo<CovenantDesertMap> { }

	public class CovenantDesertMap : IWorldLoaded, ITick
	{
		World world;
		WorldRenderer renderer;
		/// <summary>
		/// Check uses Add, so recording the same name twice throws, and Tick's catch then ends the
		/// run with that error.
		/// </summary>
		Dictionary<string, bool> checks = new();
		/// <summary>
		/// Each harvester mapped to the cell it held at tick 10.
		/// </summary>
		Dictionary<Actor, CPos> carts = new();
		/// <summary>
		/// A cart is added once it is seen far enough from its recorded cell and is never removed,
		/// so a cart that leaves and returns still counts.
		/// </summary>
		HashSet<Actor> movedCarts = new();
		Actor walker;
		CPos walkStart;
		int tick;
		bool finished;
		List<object> starts = new();
		Dictionary<Player, int> earned = new();

		void Check(string name, bool ok) { checks.Add(name, ok); }

		void IWorldLoaded.WorldLoaded(World world, WorldRenderer renderer)
		{
			if (world.Type == WorldType.Regular && (world.LocalPlayer?.Playable ?? false))
				Game.RunAfterTick(() => renderer.Viewport.Center(world.Map.CenterOfCell(world.LocalPlayer.HomeLocation)));
			// Without a config the world field stays null, which makes every Tick return at once.
			if (world.Type != WorldType.Regular || CovenantDesertMapTest.Config == null)
				return;
			this.world = world;
			this.renderer = renderer;
			CovenantDesertMapTest.Started = true;
		}

		void ITick.Tick(Actor self)
		{
			if (world == null || finished)
				return;
			tick++;
			try { Run(); }
			catch (Exception e) { Finish(e.ToString()); }
		}

		void Run()
		{
			var c = CovenantDesertMapTest.Config;
			foreach (var cart in carts)
				if (cart.Key.IsInWorld && (cart.Key.Location - cart.Value).LengthSquared > 4)
					movedCarts.Add(cart.Key);

			// Wait until the native lobby has applied RANDOMSPAWN, FACTION and team settings
			// before recording lasting assertions about the chosen bases and starts.
			if (tick == 10)
			{
				var players = world.Players.Where(p => p.Playable).ToArray();
				Check("exact-native-slot-count", players.Length == c.Slots.Length);
				Check("unique-eight-slot-colours", players.Select(p => p.Color).Distinct().Count() == players.Length);
				Check("normal-timestep", world.Timestep == 40);
				Check("no-abandoned-neutral-base-or-army", !world.Actors.Any(a => a.IsInWorld && a.Owner.NonCombatant && (a.Info.Name.StartsWith("ju_") || a.Info.Name.StartsWith("eg_") || a.Info.Name.StartsWith("ba_"))));
				// Cells of the map's mpspawn definitions in definition order; configured spawn
				// numbers are 1-based indexes into this array.
				var spawns = world.Map.ActorDefinitions.Where(n => n.Value.Value == "mpspawn")
					.Select(n => new ActorReference(n.Value.Value, n.Value.ToDictionary()).Get<LocationInit>().Value).ToArray();
				if (c.Spawns != null)
				{
					Check("native-lobby-spawns-are-selectable", world.LobbyInfo.Slots.Values.All(s => !s.LockSpawn));
					Check("native-selected-spawns-honored", players.All(p =>
					{
						var i = Array.IndexOf(c.Slots, int.Parse(p.InternalName[6..]));
						// A configured spawn of 0 means any start is accepted for that slot.
						return c.Spawns[i] == 0 || p.HomeLocation == spawns[c.Spawns[i] - 1];
					}));
					// When both players spawn randomly, the opponent must sit at the spawn
					// farthest from player 0's home, by squared distance.
					if (players.Length == 2 && c.Spawns.All(s => s == 0))
						Check("native-random-opponents-use-distant-starts", (players[0].HomeLocation - players[1].HomeLocation).LengthSquared ==
							spawns.Where(s => s != players[0].HomeLocation).Max(s => (s - players[0].HomeLocation).LengthSquared));
				}
				foreach (var p in players)
				{
					var i = Array.IndexOf(c.Slots, int.Parse(p.InternalName[6..]));
					// The persisted race must survive the native lobby and game start.
					Check(p.InternalName + "-chosen-faction", i >= 0 && p.Faction.InternalName == c.Factions[i]);
					// Any faction other than judah or egypt falls through to the ba_ names, here
					// and for camp and granary below.
					var prefix = p.Faction.InternalName == "judah" ? "ju_" : p.Faction.InternalName == "egypt" ? "eg_" : "ba_";
					// The player actor itself is excluded so that only placed starting units and
					// buildings are counted.
					var starting = world.Actors.Where(a => a.IsInWorld && ReferenceEquals(a.Owner, p) && !ReferenceEquals(a, p.PlayerActor)).ToArray();
					starts.Add(new { home = p.InternalName, location = p.HomeLocation.ToString(), actors = starting.Select(a => new { actor = a.Info.Name, location = a.Location.ToString() }).ToArray() });
					var camp = p.Faction.InternalName == "judah" ? "ju_royal_camp" : p.Faction.InternalName == "egypt" ? "eg_palace" : "ba_citadel";
					var granary = p.Faction.InternalName == "judah" ? "ju_granary" : p.Faction.InternalName == "egypt" ? "eg_granary" : "ba_storehouse";
					// For a home at (40,30), the camp must stand at (35,28) and the granary at
					// (41,28).
					Check(p.InternalName + "-base-follows-native-home", starting.Any(a => a.Info.Name == camp && a.Location == p.HomeLocation + new CVec(-5, -2))
						&& starting.Any(a => a.Info.Name == granary && a.Location == p.HomeLocation + new CVec(1, -2)));
					Check(p.InternalName + "-native-faction-starts", starting.Length == 6
						&& starting.All(a => a.Info.Name.StartsWith(prefix))
						&& starting.Count(a => a.TraitOrDefault<Building>() != null) == 2);
					// Single throws unless exactly one starting harvester exists, which ends the
					// run through Tick's catch.
					var cart = starting.Single(a => a.TraitOrDefault<Harvester>() != null);
					carts[cart] = cart.Location;
					// Baseline for the income check made at the budget tick.
					earned[p] = p.PlayerActor.Trait<PlayerResources>().Earned;
					var mobile = cart.Trait<Mobile>();
					foreach (var other in players.Where(q => !ReferenceEquals(q, p)))
						Check(p.InternalName + "-cart-route-" + other.InternalName, mobile.PathFinder
							.FindPathToTargetCell(cart, new[] { cart.Location }, other.HomeLocation + new CVec(0, 4), BlockedByActor.Immovable).Count > 0);
					foreach (var building in starting.Where(a => a.TraitOrDefault<Building>() != null))
						Check(p.InternalName + "-legal-footprint-" + building.Info.Name, building.Info.TraitInfo<BuildingInfo>().Tiles(building.Location)
							.All(cell => world.Map.Contains(cell) && building.Info.TraitInfo<BuildingInfo>().TerrainTypes.Contains(world.Map.GetTerrainInfo(cell).Type)
								&& !world.ActorMap.GetActorsAt(cell).Any(b => !ReferenceEquals(b, building) && b.TraitOrDefault<Building>() != null)));
				}

				// First throws if the local player owns no mobile non-harvester actor.
				walker = world.Actors.First(a => a.IsInWorld && a.Owner == world.LocalPlayer
					&& a.TraitOrDefault<Mobile>() != null && a.TraitOrDefault<Harvester>() == null);
				walkStart = walker.Location;
				// Destination is four rows below the home of the last playable player in world
				// order.
				var far = players.Last().HomeLocation + new CVec(0, 4);
				Check("infantry-cross-map-native-path", walker.Trait<Mobile>().PathFinder.FindPathToTargetCell(walker, new[] { walker.Location }, far, BlockedByActor.Immovable).Count > 0);
				world.IssueOrder(new Order("Move", walker, Target.FromCell(world, far), false));
				Game.RunAfterTick(Game.TakeScreenshot);
			}
			if (tick == 250)
			{
				// More than 16 squared cells means the unit moved over four cells from where it
				// started.
				Check("ordered-infantry-actually-travels", walker.IsInWorld && (walker.Location - walkStart).LengthSquared > 16);
				foreach (var cart in carts)
					Check(cart.Key.Owner.InternalName + "-automatic-cart-departs", movedCarts.Contains(cart.Key));
				Game.RunAfterTick(Game.TakeScreenshot);
			}
			// Finish runs here, so with a budget below 250 the movement checks are never recorded.
			if (tick == c.Budget)
			{
				// Only runs long enough for a harvest cycle require the carts to have paid their owners.
				if (c.Budget >= 1800)
					foreach (var e in earned)
						Check(e.Key.InternalName + "-real-harvest-income", e.Key.PlayerActor.Trait<PlayerResources>().Earned > e.Value);
				Game.RunAfterTick(Game.TakeScreenshot);
				Finish();
			}
		}

		void Finish(string error = null)
		{
			finished = true;
			var c = CovenantDesertMapTest.Config;
			// Passing needs no error, more than ten recorded checks, and every check true.
			File.WriteAllText(Path.Combine(c.Output, "result.json"), JsonSerializer.Serialize(new
			{
				passed = error == null && checks.Count > 10 && checks.Values.All(b => b),
				error,
				map = world.Map.Title,
				game_tick = tick,
				timestep_ms = world.Timestep,
				checks,
				starts,
				resources = earned.Keys.Select(p => new { player = p.InternalName, faction = p.Faction.InternalName, earned = p.PlayerActor.Trait<PlayerResources>().Earned }),
				scope = "Local real-server native-slot, faction, footprint, path, movement and early-economy smoke. Not a complete match, two-human networking test or long-term balance certification."
			}, new JsonSerializerOptions { WriteIndented = true }));
			// The delay leaves time for the screenshot queued just before to be taken.
			Game.RunAfterDelay(1000, Game.Exit);
		}
	}
}
