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
	/// <summary>
	/// World trait for COVENANT_PLAYTEST=harvest-gate: a wall of Judah walls stands between the granary and a
	/// wheat field, with one Judah gate offset from the straight line. A grain cart ordered to the field must
	/// take both loads home through the gate, never standing on a wall, while the gate stays shut to an Egypt
	/// spearman. Any other mode leaves it idle.
	/// </summary>
	public sealed class CovenantHarvestGateFixture : IWorldLoaded, ITick
	{
		const string Mode = "harvest-gate";
		const int EndTick = 1500;
		readonly HashSet<CPos> gateCells = new(), wallCells = new();
		readonly List<object> samples = new();
		World world;
		Player player, enemy;
		PlayerResources economy;
		Actor granary, cart, gate, intruder;
		CPos field;
		int ticks, earnedAtStart, crossings;
		bool active, onGate, stoodOnWall, enemyBlocked, finished;

		void IWorldLoaded.WorldLoaded(World w, WorldRenderer wr)
		{
			if (w.Type != WorldType.Regular || Environment.GetEnvironmentVariable("COVENANT_PLAYTEST") != Mode)
				return;
			world = w;
			player = w.Players.Single(p => p.InternalName == "Judah");
			enemy = w.Players.Single(p => p.InternalName == "Egypt");
			economy = player.PlayerActor.Trait<PlayerResources>();
			granary = w.Actors.Single(a => a.Owner == player && a.Info.Name == "ju_granary");
			active = true;
			Console.WriteLine("COVENANT_PLAYTEST_STARTED " + Mode);
		}

		Actor Build(string type, Player owner, CPos cell, HashSet<CPos> cells)
		{
			var actor = world.CreateActor(type, new TypeDictionary { new OwnerInit(owner), new LocationInit(cell) });
			foreach (var c in actor.Trait<Building>().OccupiedCells())
				cells.Add(c.Cell);
			return actor;
		}

		/// <summary>
		/// The wall runs down the whole map four cells east of the granary; the gate takes the segment that covers the row four cells
		/// below the dock's row and the field lies on the dock's row beyond the wall.
		/// </summary>
		void Prepare(World w)
		{
			foreach (var a in w.Actors.Where(a => a.Info.HasTraitInfo<MobileInfo>()).ToArray())
				a.Dispose();
			var resources = w.WorldActor.Trait<IResourceLayer>();
			foreach (var c in w.Map.AllCells)
				resources.ClearResources(c);
			var dock = w.Map.CellContaining(granary.Trait<DockHost>().DockPosition);
			var x = granary.Location.X + 6;
			var gateRow = dock.Y + 4;
			var wallHeight = w.Map.Rules.Actors["ju_wall"].TraitInfo<BuildingInfo>().Height;
			for (var y = w.Map.Bounds.Top; y < w.Map.Bounds.Bottom;)
			{
				// The gate takes the segment that would cover the gate row.
				if (gate == null && y + wallHeight > gateRow)
				{
					gate = Build("ju_gate", player, new CPos(x, y), gateCells);
					y += gate.Info.TraitInfo<BuildingInfo>().Height;
				}
				else
				{
					Build("ju_wall", player, new CPos(x, y), wallCells);
					y += wallHeight;
				}
			}

			field = new CPos(x + 5, dock.Y);
			resources.AddResource("Ore", field, resources.GetMaxDensity("Ore") - 1);
			cart = w.CreateActor("ju_grain_cart", new TypeDictionary { new OwnerInit(player), new LocationInit(dock + new CVec(1, 0)) });
			intruder = w.CreateActor("eg_spearman", new TypeDictionary { new OwnerInit(enemy), new LocationInit(new CPos(x + 3, gateRow)) });
			intruder.Trait<AutoTarget>().SetStance(intruder, UnitStance.HoldFire);
			earnedAtStart = economy.Earned;
			w.IssueOrder(new Order("Harvest", cart, Target.FromCell(w, field), false));
		}

		void ITick.Tick(Actor self)
		{
			if (!active || finished)
				return;
			ticks++;
			if (ticks == 25)
				world.AddFrameEndTask(Prepare);
			if (cart == null)
				return;
			var nowOnGate = gateCells.Contains(cart.Location);
			if (nowOnGate && !onGate)
				crossings++;
			onGate = nowOnGate;
			stoodOnWall |= wallCells.Contains(cart.Location);
			if (ticks == 50)
				enemyBlocked = gateCells.All(c => !intruder.Trait<Mobile>().CanEnterCell(c)) && gateCells.All(c => cart.Trait<Mobile>().CanEnterCell(c, cart));
			if (ticks % 100 == 0)
				samples.Add(new { tick = ticks, cell = cart.Location.ToString(), held = cart.Trait<IStoresResources>().ContentsSum, earned = economy.Earned - earnedAtStart });
			if (ticks < EndTick)
				return;

			finished = true;
			var capacity = cart.Info.TraitInfo<HarvesterInfo>().Capacity;
			var earned = economy.Earned - earnedAtStart;
			var value = player.PlayerActor.Info.TraitInfo<PlayerResourcesInfo>().ResourceValues.GetValueOrDefault("Ore");
			var passed = earned >= 2 * capacity * value && crossings >= 4 && !stoodOnWall && enemyBlocked && gate.IsInWorld;
			var output = Environment.GetEnvironmentVariable("COVENANT_TEST_OUTPUT");
			if (string.IsNullOrEmpty(output))
				throw new InvalidOperationException("COVENANT_TEST_OUTPUT must name a local report path.");
			if (!string.IsNullOrEmpty(Path.GetDirectoryName(output)))
				Directory.CreateDirectory(Path.GetDirectoryName(output));
			File.WriteAllText(output, JsonSerializer.Serialize(new
			{
				mode = Mode, passed, ticks, earned, expectedEarned = 2 * capacity * value, gateCrossings = crossings, stoodOnWall, enemyBlocked,
				gate = gate.Location.ToString(), field = field.ToString(), samples
			}, new JsonSerializerOptions { WriteIndented = true }));
			Console.WriteLine("COVENANT_PLAYTEST_" + (passed ? "PASSED " : "FAILED ") + Mode);
			Game.RunAfterTick(Game.Exit);
		}
	}
}
