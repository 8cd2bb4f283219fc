/*
 * Scripts a harvesting scenario on a live world and then scores it. Tick runs the script: at tick
 * 25 it removes carts, soldiers and wheat fields and clears every resource, and at tick 50 it
 * spawns a grain cart, lays out a 12-unit Ore field and a 12-unit Gems field, and orders the cart
 * onto the Gems field. Later ticks read the cart and granary telemetry. They wall off the dock
 * once the Gems are gone and the cart holds 6 Ore, free the dock 240 ticks later, and log the
 * cart's idle pose after tick 2250. Passed and Report judge only the state those ticks recorded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using ZenlaTec.Mods.Common.Orders;
using ZenlaTec.Mods.Common.Traits;
using ZenlaTec.Mods.Common.Warheads;
using ZenlaTec.Network;
using ZenlaTec.Primitives;
using ZenlaTec.Support;
using ZenlaTec.Traits;
using ZenlaTec.Widgets;

namespace ZenlaTec.Mods.Covenant.Traits
{
	sealed class CovenantHarvestEdgeProbe
	{
		readonly World world;
		readonly Player player;
		readonly IResourceLayer resources;
		readonly Actor granary;
		Actor cart, barrier;
		/// <summary>
		/// AddField fills barley with the Gems cells and wheat with the Ore cells.
		/// </summary>
		readonly List<CPos> barley = new(), wheat = new();
		readonly List<object> samples = new();
		/// <summary>
		/// These sets fill while nothing is left to harvest; one entry in each shows the cart stood
		/// still.
		/// </summary>
		readonly HashSet<CPos> exhaustedWaitCells = new();
		readonly HashSet<WPos> exhaustedWaitPositions = new();
		readonly HashSet<int> exhaustedWaitFacings = new();
		CPos dock;
		/// <summary>
		/// Zero means the event has not happened yet; blockedTick holds the tick argument, while
		/// releasedTick and firstDeliveryTick hold world.WorldTick.
		/// </summary>
		int blockedTick, releasedTick, deliveredAtBlock, firstDeliveryTick;
		bool blockedHeldCargo, barrierRemoved;
		public CovenantHarvestEdgeProbe(World world, Player player)
		{
			this.world = world;
			this.player = player;
			resources = world.WorldActor.Trait<IResourceLayer>();
			// Single throws unless the player owns exactly one ju_granary.
			granary = world.Actors.Single(a => a.Info.Name == "ju_granary" && a.Owner == player);
			// The barrier is later placed on this cell.
			dock = world.Map.CellContaining(granary.Trait<DockHost>().DockPosition);
		}

		/// <summary>
		/// Collects crop sites within 3 cells of center until they hold 12 units; cart must already
		/// exist, since its movement and pathing decide which cells qualify.
		/// </summary>
		void AddField(string type, CPos center, List<CPos> cells)
		{
			var density = Math.Min(6, resources.GetMaxDensity(type));
			foreach (var cell in world.Map.FindTilesInCircle(center, 3))
			{
				// Skips cells that already hold a resource, refuse this type, cannot hold the
				// cart, or have no path from the cart past stationary actors.
				if (resources.GetResource(cell).Type != null || !resources.CanAddResource(type, cell, density)
					|| !cart.Trait<Mobile>().CanStayInCell(cell)
					|| cart.Trait<Mobile>().PathFinder.FindPathToTargetCell(cart, new[] { cart.Location }, cell, BlockedByActor.Stationary).Count == 0)
					continue;
				resources.AddResource(type, cell, density - 1);
				// The cell must read back at the target density, or the fixture aborts.
				if (resources.GetResource(cell).Density != density)
					throw new InvalidOperationException("Fixture crop density mismatch");
				cells.Add(cell);
				// Stops at exactly 12 units: density 6 gives two cells, density 4 gives three.
				if (cells.Count * density == 12)
					return;
			}
			// Reached when the circle runs out of cells before the total reaches 12.
			throw new InvalidOperationException("Fixture has no legal crop sites");
		}

		public void Tick(int tick)
		{
			if (tick == 25) world.AddFrameEndTask(w =>
			{
				foreach (var actor in w.Actors.Where(a => a.Info.Name is "ju_grain_cart" or "ju_spearman" or "ju_slinger" or "wheat_field").ToArray())
					actor.Dispose();
				foreach (var cell in w.Map.AllCells)
					resources.ClearResources(cell);
			});
			if (tick == 50) world.AddFrameEndTask(w =>
			{
				cart = w.CreateActor("ju_grain_cart", new TypeDictionary { new OwnerInit(player), new LocationInit(new CPos(12, 34)) });
				// Moves the cart from its spawn cell to the nearest cell it can occupy.
				cart.Trait<IPositionable>().SetPosition(cart, cart.Trait<IMove>().NearestMoveableCell(cart.Location));
				AddField("Ore", new CPos(15, 35), wheat);
				AddField("Gems", new CPos(22, 36), barley);
				// Targets barley, so the first gathers should all be Gems.
				w.IssueOrder(new Order("Harvest", cart, Target.FromCell(w, barley[0]), false));
			});
			// cart stays null until the tick-50 task has run, so nothing is measured before then.
			if (cart == null) return;
			var trace = cart.Trait<CovenantEconomyTelemetry>();
			var deliveries = granary.Trait<CovenantEconomyTelemetry>();
			var delivered = deliveries.Delivered.Sum(d => d.Count);
			if (firstDeliveryTick == 0 && delivered >= 6) firstDeliveryTick = world.WorldTick;
			// Fires once, when all 12 Gems are gathered and the hold has exactly 6 Ore, which
			// means partway through an Ore load.
			if (blockedTick == 0 && trace.Gathered.Count(g => g.Type == "Gems") == 12
				&& cart.Trait<IStoresResources>().Contents.TryGetValue("Ore", out var orePartial)
				&& orePartial == 6)
			{
				blockedTick = tick;
				deliveredAtBlock = delivered;
				// A neutral brik on the dock cell keeps the cart from unloading.
				world.AddFrameEndTask(w => barrier = w.CreateActor("brik", new TypeDictionary
				{
					new OwnerInit(w.Players.Single(p => p.InternalName == "Neutral")),
					new LocationInit(dock)
				}));
			}
			if (blockedTick > 0 && tick == blockedTick + 240)
			{
				// True only if, 240 ticks into the block, the barrier stands, the cart still holds
				// 6, the granary total has not moved and the dock cell refuses the cart.
				blockedHeldCargo = barrier != null && barrier.IsInWorld
					&& cart.Trait<IStoresResources>().ContentsSum == 6
					&& delivered == deliveredAtBlock
					&& !cart.Trait<Mobile>().CanEnterCell(dock, null, BlockedByActor.All);
				releasedTick = world.WorldTick;
				world.AddFrameEndTask(_ =>
				{
					// barrierRemoved gates RecoveredAfterUnblock.
					barrier.Dispose();
					barrierRemoved = true;
				});
			}
			// Screenshots at 120 ticks into the block and 60 ticks after release.
			if (blockedTick > 0 && (tick == blockedTick + 120 || tick == blockedTick + 300))
				Game.RunAfterTick(Game.TakeScreenshot);
			if (tick >= 2250 && resources.IsEmpty && cart.Trait<Harvester>().IsEmpty)
			{
				exhaustedWaitCells.Add(cart.Location);
				exhaustedWaitPositions.Add(cart.CenterPosition);
				exhaustedWaitFacings.Add(cart.Trait<IFacing>().Facing.Angle);
			}
			// A snapshot every 100 ticks for Report; remainingBarley sums the density left on the
			// Gems cells.
			if (tick % 100 == 0)
				samples.Add(new
				{
					tick,
					cell = cart.Location.ToString(),
					activity = cart.CurrentActivity?.GetType().Name,
					held = cart.Trait<IStoresResources>().ContentsSum,
					delivered,
					remainingBarley = barley.Sum(c => resources.GetResource(c).Density)
				});
		}
		CovenantEconomyTelemetry Trace => cart?.Trait<CovenantEconomyTelemetry>();
		CovenantEconomyTelemetry Deliveries => granary.Trait<CovenantEconomyTelemetry>();
		/// <summary>
		/// The first 12 gathers must all be Gems taken from barley cells.
		/// </summary>
		bool ExplicitFieldHonored => Trace != null && Trace.Gathered.Count >= 12
			&& Trace.Gathered.Take(12).All(g => g.Type == "Gems" && barley.Contains(g.Cell));
		bool ReturnedToDirectedField => firstDeliveryTick > 0 && Trace.Gathered.Any(g => g.Type == "Gems" && g.Tick > firstDeliveryTick);
		/// <summary>
		/// Exactly 12 Gems with every barley cell empty, plus at least 12 Ore, shows the cart moved
		/// on to the Ore field without a new order.
		/// </summary>
		bool DepletedAndForaged => Trace != null && Trace.Gathered.Count(g => g.Type == "Gems") == 12 && barley.All(c => resources.GetResource(c).Type == null)
			&& Trace.Gathered.Count(g => g.Type == "Ore") >= 12;
		bool RecoveredAfterUnblock => barrierRemoved && releasedTick > 0
			&& Deliveries.Delivered.Where(d => d.Tick > releasedTick && d.Type == "Ore").Sum(d => d.Count) >= 6
			&& Trace.Gathered.Any(g => g.Tick > releasedTick && g.Type == "Ore");
		bool CorrectPremiumValue
		{
			get { return Deliveries.Delivered.Where(d => d.Type == "Gems").Sum(d => d.Value) == 600; }
		}

		/// <summary>
		/// The waiting cart must have shown one cell other than the dock, one position and one
		/// facing.
		/// </summary>
		bool ExhaustedWaitIsStable => resources.IsEmpty
			&& cart != null && cart.Trait<Harvester>().IsEmpty
			&& exhaustedWaitCells.Count == 1 && !exhaustedWaitCells.Contains(dock)
			&& exhaustedWaitPositions.Count == 1 && exhaustedWaitFacings.Count == 1;
		/// <summary>
		/// Every check must hold; blockedHeldCargo stays false unless the block test at blockedTick
		/// + 240 ran.
		/// </summary>
		public bool Passed { get { return ExplicitFieldHonored && ReturnedToDirectedField
			&& DepletedAndForaged && blockedHeldCargo && RecoveredAfterUnblock
			&& CorrectPremiumValue && ExhaustedWaitIsStable; } }
		public object Report => new
		{
			explicitFieldHonored = ExplicitFieldHonored,
			returnedToDirectedField = ReturnedToDirectedField,
			routineDepletionForaged = DepletedAndForaged,
			autoUnloaded = blockedHeldCargo,
			recoveredAfterUnblock = RecoveredAfterUnblock,
			correctPremiumValue = CorrectPremiumValue,
			blockedTick,
			releasedTick,
			firstDeliveryTick,
			exhaustedWaitStable = ExhaustedWaitIsStable,
			exhaustedWaitCells = exhaustedWaitCells.Select(c => c.ToString()),
			exhaustedWaitPositions = exhaustedWaitPositions.Count,
			exhaustedWaitFacings = exhaustedWaitFacings.Count,
			dock = dock.ToString(),
			barley = barley.Select(c => c.ToString()),
			wheat = wheat.Select(c => c.ToString()),
			gathered = Trace?.Gathered.Select(g => new { g.Tick, g.Type, cell = g.Cell.ToString() }),
			deliveries = Deliveries.Delivered,
			samples
		};
	}

	/// <summary>
	/// Has no fields; the TraitInfo base binds it to CovenantHarvestGateFixture.
	/// </summary>
	[Desc("Opt-in native cart harvesting through offset friendly gates.")]
	public sealed class CovenantHarvestGateFixtureInfo : TraitInfo<CovenantHarvestGateFixture>
	{
	}
}
