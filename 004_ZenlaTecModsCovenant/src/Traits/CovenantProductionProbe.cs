/*
 * Runs a tick-scripted check of one player's production rules and records pass flags as it goes.
 * The constructor captures the player's three production queues, four item definitions, a spending
 * baseline and the royal camp cell. Tick removes the muster and stable, checks that production is
 * locked and orders are refused, restores both buildings, queues units and buildings again, places
 * finished buildings near the camp and sells the placed muster at tick 1100. Passed combines every
 * flag with exit checks on produced units and an exact spending total.
 */
namespace ZenlaTec.Mods.Covenant.Traits
{
	using System.Linq;
	using ZenlaTec;
	using ZenlaTec.Mods.Common.Traits;
	using ZenlaTec.Primitives;
	using ZenlaTec.Traits;
	internal sealed class CovenantProductionProbe
	{
		/// <summary>
		/// Exact rise in economy.Spent over spentAtStart that Passed requires.
		/// </summary>
		const int ExpectedSpend = 3020;
		readonly World world;
		readonly Player player;
		readonly PlayerResources economy;
		readonly ProductionQueue infantry, buildings, defenses;
		readonly ActorInfo spearman, slinger, watchtower, repairTent;
		readonly System.Collections.Generic.Dictionary<string, CPos> placements = new();
		/// <summary>
		/// Actor IDs that existed before the test's own production; an actor of a matching type
		/// whose ID is missing here counts as produced. It is retaken at tick 25, so the muster and
		/// stable rebuilt at tick 100 fall outside it.
		/// </summary>
		uint[] initialUnits;
		readonly int spentAtStart;
		readonly CPos constructionCenter;
		bool lockedWithoutMuster, rejectedWhileLocked, unlockedWithMuster, paletteIsolated;
		bool buildingQueued, buildingPlaced, defenseQueued, defensePlaced, repairQueued, repairPlaced;
		Actor producedSoldier, producedSlinger, producedCart, soldBuilding;
		/// <summary>
		/// Empty until tick 1100, so until then SaleSurvivors counts every owned actor.
		/// </summary>
		uint[] preSaleIds = System.Array.Empty<uint>();

		public CovenantProductionProbe(World world, Player player)
		{
			this.world = world; this.player = player;
			economy = player.PlayerActor.Trait<PlayerResources>();
			spentAtStart = economy.Spent;
			// First throws if the player owns no royal camp; its cell is the center of the
			// placement search.
			constructionCenter = world.Actors.First(a => a.Owner == player && a.Info.Name == "ju_royal_camp").Location;
			infantry = player.PlayerActor.TraitsImplementing<ProductionQueue>().Single(q => q.Info.Type == "Infantry");
			buildings = player.PlayerActor.TraitsImplementing<ProductionQueue>().Single(q => q.Info.Type == "Building");
			defenses = player.PlayerActor.TraitsImplementing<ProductionQueue>().Single(q => q.Info.Type == "Defense");
			spearman = world.Map.Rules.Actors["ju_spearman"]; slinger = world.Map.Rules.Actors["ju_slinger"];
			watchtower = world.Map.Rules.Actors["ju_watchtower"]; repairTent = world.Map.Rules.Actors["ju_repair_tent"];
			initialUnits = world.Actors.Select(a => a.ActorID).ToArray();
		}

		public void Tick(int tick)
		{
			if (tick == 25)
			{
				// Retaken just before removal so that anything spawned since construction is not
				// counted as produced.
				initialUnits = world.Actors.Select(a => a.ActorID).ToArray();
				var muster = world.Actors.Single(a => a.Owner == player && a.Info.Name == "ju_muster");
				var stable = world.Actors.Single(a => a.Owner == player && a.Info.Name == "ju_stable");
				world.AddFrameEndTask(_ =>
				{
					muster.Dispose(); stable.Dispose();
				});
			}
			if (tick == 50)
			{
				// With the muster and stable gone, none of the four items may be buildable; the
				// orders below then check that the queues refuse them.
				lockedWithoutMuster = !infantry.CanBuild(spearman) && !infantry.CanBuild(slinger)
					&& !defenses.CanBuild(watchtower) && !buildings.CanBuild(repairTent);
				world.IssueOrder(Order.StartProduction(player.PlayerActor, "ju_spearman", 1, true));
				world.IssueOrder(Order.StartProduction(player.PlayerActor, "ju_slinger", 1, true));
				world.IssueOrder(Order.StartProduction(player.PlayerActor, "ju_watchtower", 1, true));
				world.IssueOrder(Order.StartProduction(player.PlayerActor, "ju_repair_tent", 1, true));
			}
			// True only if the tick-50 orders left all three queues empty and charged nothing.
			if (tick == 75) rejectedWhileLocked = !infantry.AllQueued().Any() && !defenses.AllQueued().Any()
				&& !buildings.AllQueued().Any() && economy.Spent == spentAtStart;
			if (tick == 100) world.AddFrameEndTask(w =>
			{
				w.CreateActor("ju_muster", new TypeDictionary {
					new OwnerInit(player), new LocationInit(new CPos(13, 28)) });
				w.CreateActor("ju_stable", new TypeDictionary {
					new OwnerInit(player), new LocationInit(new CPos(5, 34)) });
			});
			if (tick == 125)
			{
				unlockedWithMuster = infantry.CanBuild(spearman) && infantry.CanBuild(slinger)
					&& defenses.CanBuild(watchtower) && buildings.CanBuild(repairTent);
				// Every item offered by any of the player's queues must appear in the roster's
				// unit or building lists.
				var allowed = CovenantRoster.Units.Concat(CovenantRoster.Buildings).ToArray();
				paletteIsolated = player.PlayerActor.TraitsImplementing<ProductionQueue>()
					.SelectMany(q => q.AllItems()).All(a => allowed.Contains(a.Name));
				world.IssueOrder(Order.StartProduction(player.PlayerActor, "ju_spearman", 1, true));
				world.IssueOrder(Order.StartProduction(player.PlayerActor, "ju_slinger", 1, true));
				world.IssueOrder(Order.StartProduction(player.PlayerActor, "ju_grain_cart", 1, true));
				world.IssueOrder(Order.StartProduction(player.PlayerActor, "ju_muster", 1, true));
				world.IssueOrder(Order.StartProduction(player.PlayerActor, "ju_repair_tent", 1, true));
				world.IssueOrder(Order.StartProduction(player.PlayerActor, "ju_watchtower", 1, true));
			}
			if (tick == 150)
			{
				// The muster and the repair tent share the building queue.
				buildingQueued = buildings.AllQueued().Any(i => i.Item == "ju_muster");
				defenseQueued = defenses.AllQueued().Any(i => i.Item == "ju_watchtower");
				repairQueued = buildings.AllQueued().Any(i => i.Item == "ju_repair_tent");
			}
			if (tick > 150)
			{
				// Called every tick after 150; each call returns early once its type is placed,
				// while it is throttled, or until the queued item is done.
				PlaceQueuedBuilding("ju_muster", buildings, tick);
				PlaceQueuedBuilding("ju_watchtower", defenses, tick);
				PlaceQueuedBuilding("ju_repair_tent", buildings, tick);
			}
			// ??= keeps the first match, so later spawns of the same type are ignored once one is
			// found.
			producedSoldier ??= world.Actors.FirstOrDefault(a => a.Owner == player
				&& a.Info.Name == "ju_spearman" && !initialUnits.Contains(a.ActorID));
			// The lookup stops before tick 1000, so slingers appearing from the tick-1100 sale
			// cannot be taken for the queued one.
			if (tick < 1000) producedSlinger ??= world.Actors.FirstOrDefault(a => a.Owner == player
				&& a.Info.Name == "ju_slinger" && !initialUnits.Contains(a.ActorID));
			producedCart ??= world.Actors.FirstOrDefault(a => a.Owner == player
				&& a.Info.Name == "ju_grain_cart" && !initialUnits.Contains(a.ActorID) && tick > 125);
			// Two musters means the rebuilt one plus a placed one; |= keeps the flag set after the
			// sale brings the count back to one.
			buildingPlaced |= world.Actors.Count(a => a.Owner == player && a.Info.Name == "ju_muster") == 2;
			defensePlaced |= world.Actors.Count(a => a.Owner == player && a.Info.Name == "ju_watchtower") == 2;
			repairPlaced |= world.Actors.Count(a => a.Owner == player && a.Info.Name == "ju_repair_tent") == 2;
			// The muster sold is the one at the confirmed placement cell, never the one rebuilt at
			// tick 100.
			if (tick == 1100 && placements.TryGetValue("ju_muster", out var placedAt))
			{
				soldBuilding = world.Actors.SingleOrDefault(a => a.Owner == player && a.Info.Name == "ju_muster" && a.Location == placedAt);
				preSaleIds = world.Actors.Select(a => a.ActorID).ToArray();
				if (soldBuilding != null) world.IssueOrder(new Order("Sell", soldBuilding, false));
			}
		}

		readonly System.Collections.Generic.Dictionary<string, CPos> requestedPlacements = new();
		readonly System.Collections.Generic.Dictionary<string, int> nextPlacementTick = new();
		readonly System.Collections.Generic.Dictionary<string, int> placementAttempts = new();

		/// <summary>
		/// Places one finished building per type across several ticks. A new actor of that type on
		/// the requested cell confirms the placement. Otherwise, once the wait is over and the
		/// queue holds a finished item, it orders the first acceptable cell within radius 16 of the
		/// camp. For example, an order at tick 160 blocks a retry until tick 170.
		/// </summary>
		void PlaceQueuedBuilding(string type, ProductionQueue queue, int tick)
		{
			if (placements.ContainsKey(type)) return;
			if (requestedPlacements.TryGetValue(type, out var requested))
			{
				// Pre-existing actors on the same cell do not confirm a placement.
				if (world.Actors.Any(a => a.Owner == player && a.Info.Name == type
					&& a.Location == requested && !initialUnits.Contains(a.ActorID)))
				{
					placements[type] = requested;
					return;
				}
			}
			if (nextPlacementTick.TryGetValue(type, out var next) && tick < next) return;
			if (!queue.AllQueued().Any(i => i.Item == type && i.Done)) return;
			var actor = world.Map.Rules.Actors[type];
			var info = actor.TraitInfo<Common.Traits.BuildingInfo>();
			foreach (var cell in world.Map.FindTilesInCircle(constructionCenter, 16))
			{
				if (!Common.Traits.BuildingUtils.CanPlaceBuilding(world, cell, actor, info, null)
					|| !info.IsCloseEnoughToBase(world, player, actor, cell)) continue;
				// If no cell passes, nothing is recorded and the search runs again next tick
				// without waiting.
				requestedPlacements[type] = cell;
				nextPlacementTick[type] = tick + 10;
				placementAttempts[type] = placementAttempts.GetValueOrDefault(type) + 1;
				world.IssueOrder(new Order("PlaceBuilding", player.PlayerActor,
					Target.FromCell(world, cell), false) { TargetString = type, ExtraData = player.PlayerActor.ActorID });
				break;
			}
		}
		/// <summary>
		/// A unit counts as exited when it is alive in the world, its cell is valid for it, and no
		/// building stands on that cell.
		/// </summary>
		bool Exited(Actor actor) => actor != null && actor.IsInWorld && !actor.IsDead
			&& actor.Trait<Mobile>().CanStayInCell(actor.Location)
			&& !world.ActorMap.GetActorsAt(actor.Location).Any(a => a.Info.HasTraitInfo<Common.Traits.BuildingInfo>());
		Actor[] SaleSurvivors => world.Actors.Where(a => a.Owner == player
			&& !preSaleIds.Contains(a.ActorID)).ToArray();
		/// <summary>
		/// Requires the sold muster to be gone and exactly two new owned actors, both slingers.
		/// </summary>
		bool SaleUsesBiblicalUnits => soldBuilding != null && !soldBuilding.IsInWorld
			&& SaleSurvivors.Length == 2 && SaleSurvivors.All(a => a.Info.Name == "ju_slinger");
		public bool Passed => lockedWithoutMuster && rejectedWhileLocked && unlockedWithMuster
			&& paletteIsolated && buildingQueued && buildingPlaced && defenseQueued && defensePlaced
			&& repairQueued && repairPlaced
			&& SaleUsesBiblicalUnits
			&& Exited(producedSoldier) && Exited(producedSlinger) && Exited(producedCart)
			&& economy.Spent - spentAtStart == ExpectedSpend;
		/// <summary>
		/// SaleSurvivors and the exit checks are recomputed each time this is read.
		/// </summary>
		public object Report => new { lockedWithoutMuster, rejectedWhileLocked, unlockedWithMuster, paletteIsolated,
			buildingQueued, buildingPlaced, defenseQueued, defensePlaced, repairQueued, repairPlaced,
			SaleUsesBiblicalUnits, SaleSurvivors = SaleSurvivors.Select(a => a.Info.Name),
			producedSoldierExited = Exited(producedSoldier), producedSlingerExited = Exited(producedSlinger),
			cartExited = Exited(producedCart), spentDelta = economy.Spent - spentAtStart, ExpectedSpend,
			producedSoldier = producedSoldier?.ActorID, producedSlinger = producedSlinger?.ActorID,
			producedCart = producedCart?.ActorID,
			placements = placements.ToDictionary(p => p.Key, p => p.Value.ToString()),
			placementAttempts };
	}
}
