/*
 * A scripted playtest world trait that checks how army units draw on the water supply, which the
 * engine's PowerManager tracks as drained and provided power. It activates only when the playtest
 * environment variable names one of three faction modes and the map title matches. The tick
 * handler then drives a fixed timeline: spawn a roster, kill it, exercise wagon boarding and
 * unloading, change the wagon's owner and destroy it, deploy transforms and let temporary units
 * expire. It then creates a shortage, hands the player to a bot and times how fast wells are
 * rebuilt. Each stage writes named booleans into a shared check table, and Finish turns that table
 * into a JSON report and exits the game.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Serialization;
using ZenlaTec.Activities;
using ZenlaTec.Graphics;
using ZenlaTec.Mods.Common.Traits;
using ZenlaTec.Primitives;
using ZenlaTec.Traits;

namespace ZenlaTec.Mods.Covenant.Traits
{
	public sealed class CovenantArmyWaterFixture : IWorldLoaded, ITick
	{
		/// <summary>
		/// Maps a check name to its latest result, so a repeated name overwrites the earlier one;
		/// Finish passes only with at least 33 entries, all true.
		/// </summary>
		readonly Dictionary<string, bool> checks = new Dictionary<string, bool>();
		/// <summary>
		/// Snapshots of the supply taken every 100 ticks, serialized as-is in the final report.
		/// </summary>
		readonly List<object> samples = new List<object>();
		readonly List<Actor> roster = new List<Actor>();
		readonly List<Actor> passengers = new List<Actor>();
		/// <summary>
		/// Every infantry or vehicle item ever seen in a queue, kept after it leaves so WorkDone
		/// still counts finished items.
		/// </summary>
		readonly HashSet<ProductionItem> measuredItems = new HashSet<ProductionItem>();
		/// <summary>
		/// Building items already seen; the boolean from Add marks an item's first appearance.
		/// </summary>
		readonly HashSet<ProductionItem> observedBuildings = new HashSet<ProductionItem>();
		World world; WorldRenderer renderer; Player player, enemy;
		PowerManager water, enemyWater;
		Actor wagon, caravan, sanctuary, firstAiWell;
		ProductionQueue infantry, vehicles;
		ProductionItem normalInfantryItem, normalVehicleItem, beyondSixWellItem;
		string mode, faction, prefix, cartType, wagonType, cavalryType, caravanType, campType, granaryType, barracksType;
		/// <summary>
		/// Tick markers stay zero until their event happens, and the later conditions use zero to
		/// mean "not yet".
		/// </summary>
		int tick, firstRecovery, replacementRecovery, expectedRoster;
		int slowInfantry, slowVehicle, normalInfantry, normalVehicle;
		int capacityBeforeLoss, spentAtActivation, uncappedRecovery;
		int wellsBeforeExpansion, normalStartTick, wellLossTick;
		int beyondSixWellQueuedTick;
		bool active, finished;

		static bool Alive(Actor a) { return a != null && a.IsInWorld && !a.IsDead; }
		/// <summary>
		/// The owner defaults to the test player; an actor with an AutoTarget trait is set to
		/// HoldFire.
		/// </summary>
		Actor Spawn(string type, CPos cell, Player owner = null)
		{
			var actor = world.CreateActor(type, new TypeDictionary { new OwnerInit(owner ?? player), new LocationInit(cell) });
			actor.TraitOrDefault<AutoTarget>()?.SetStance(actor, UnitStance.HoldFire);
			return actor;
		}

		/// <summary>
		/// Matches only the exact tick and defers the action to frame end, where the ITick try
		/// block no longer covers it, so the action catches its own exceptions.
		/// </summary>
		void At(int when, Action action)
		{
			if (tick == when)
				world.AddFrameEndTask(_ =>
				{
					try { action(); }
					catch (Exception ex) { Finish(ex.ToString()); }
				});
		}

		public CovenantArmyWaterFixture() { }

		void IWorldLoaded.WorldLoaded(World w, WorldRenderer wr)
		{
			// An unset variable becomes an empty string, which matches no mode, so the trait stays
			// inactive and Tick returns at once.
			mode = Environment.GetEnvironmentVariable("COVENANT_PLAYTEST") ?? "";
			if (w.Type != WorldType.Regular || w.Map.Title != "Commander Correctness Lab" ||
					!(mode is "army-water-judah" or "army-water-egypt" or "army-water-babylon"))
				return;
			world = w; renderer = wr; active = true;
			// Takes the third hyphen segment, so "army-water-egypt" gives "egypt".
			faction = mode.Split('-')[2];
			player = w.Players.Single(p => p.InternalName == (faction == "judah" ? "Judah" : faction == "egypt" ? "Egypt" : "Babylon"));
			// The opponent is Babylon when playing Egypt and Egypt otherwise.
			enemy = w.Players.Single(p => p.InternalName == (faction == "egypt" ? "Babylon" : "Egypt"));
			prefix = faction == "judah" ? "ju" : faction == "egypt" ? "eg" : "ba";
			cartType = faction == "judah" ? "ju_grain_cart" : faction == "egypt" ? "eg_servant_cart" : "ba_tribute_cart";
			wagonType = faction == "judah" ? "ju_covered_wagon" : prefix + "_supply_wagon";
			cavalryType = faction == "egypt" ? "eg_light_chariot" : prefix + "_scout_rider";
			caravanType = faction == "judah" ? "ju_camp_wagon" : faction == "egypt" ? "eg_royal_caravan" : "ba_imperial_caravan";
			campType = faction == "judah" ? "ju_royal_camp" : faction == "egypt" ? "eg_palace" : "ba_citadel";
			granaryType = faction == "babylon" ? "ba_storehouse" : prefix + "_granary";
			barracksType = faction == "judah" ? "ju_muster" : faction == "egypt" ? "eg_levy_yard" : "ba_barracks";
			water = player.PlayerActor.Trait<PowerManager>(); enemyWater = enemy.PlayerActor.Trait<PowerManager>();
			var queues = player.PlayerActor.TraitsImplementing<ProductionQueue>().ToArray();
			infantry = queues.Single(q => q.Info.Type == "Infantry");
			vehicles = queues.Single(q => q.Info.Type == "Vehicle");
			Game.RunAfterTick(() => { renderer.Viewport.Center(w.Map.CenterOfCell(new CPos(20, 25))); });
			Console.WriteLine("COVENANT_PLAYTEST_STARTED " + mode);
		}

		void ITick.Tick(Actor self)
		{
			// Counting starts only after activation and stops after Finish; the increment happens
			// first, so the first scripted tick is 1.
			if (!active || finished) return;
			tick++;
			try { Tick(); }
			catch (Exception ex) { Finish(ex.ToString()); }
		}

		void Tick()
		{
			foreach (var q in new[] { infantry, vehicles })
				foreach (var item in q.AllQueued()) measuredItems.Add(item);
			var buildings = player.PlayerActor.TraitsImplementing<ProductionQueue>().Single(q => q.Info.Type == "Building");
			// Captures the first well order that appears after tick 4475 while six or more live
			// wells exist, once only, so later steps can tell whether the bot paid for a seventh
			// well.
			foreach (var item in buildings.AllQueued())
				if (observedBuildings.Add(item) && tick > 4475 && item.Item == prefix + "_well" &&
						world.Actors.Count(a => a.Owner == player && a.Info.Name == prefix + "_well" && !a.IsDead) >= 6 && beyondSixWellItem == null)
				{ beyondSixWellItem = item; beyondSixWellQueuedTick = tick; }
			At(25, () =>
			{
				string[] units = faction == "judah" ? CovenantRoster.Units :
					faction == "egypt" ? CovenantEgyptRoster.Units :
					CovenantBabylonRoster.Units;
				for (var u = 0; u < units.Length; u++)
				{
					// Lays units out eight per row, 3 cells apart, with rows 4 cells apart; unit 9
					// goes to (11, 16).
					roster.Add(Spawn(units[u], new CPos(8 + u % 8 * 3, 12 + u / 8 * 4)));
					expectedRoster += Expected(units[u]);
				}
			});
			// Each unit's enabled Power traits must sum to minus its Expected demand, and the
			// total must match with no supply provided; any failure here ends the run before the
			// later phases.
			if (tick == 60)
			{
				foreach (var actor in roster)
					Check("resolved-demand-" + actor.Info.Name, actor.TraitsImplementing<Power>()
						.Where(p => !p.IsTraitDisabled).Sum(p => p.GetEnabledPower()) == -Expected(actor.Info.Name));
				Check("sixteen-types-exact-aggregate", roster.Count == 16 && water.PowerDrained == expectedRoster && water.PowerProvided == 0);
				if (checks.Values.Any(ok => !ok)) { Finish("Army demand baseline failed before transport/economy phases."); return; }
			}
			// Killing the roster should drop the drained total to zero by the check at tick 100.
			At(75, () => { foreach (var actor in roster) actor.Kill(enemy.PlayerActor); });
			if (tick == 100) Check("death-releases-all-roster-demand", water.PowerDrained == 0);

			At(125, () =>
			{
				Clear();
				// An empty wagon costs 6 and four spearmen cost 1 each, which is the 10 checked at
				// tick 150.
				wagon = Spawn(wagonType, new CPos(14, 24));
				for (var i = 0; i < 4; i++)
					passengers.Add(Spawn(prefix + "_spearman", new CPos(11, 22 + i)));
			});
			if (tick == 150)
			{
				Check("empty-wagon-plus-four-soldiers", water.PowerDrained == 10);
				foreach (var p in passengers) world.IssueOrder(new Order("EnterTransport", p, Target.FromActor(wagon), false));
			}
			if (tick == 450)
			{
				// Boarded passengers leave the world but must still be charged, so the total stays
				// at 10 rather than falling to 6.
				Check("four-boarded-count-on-wagon", wagon.Trait<Cargo>().PassengerCount == 4 && passengers.All(a => !a.IsInWorld && !a.IsDead)
					&& water.PowerDrained == 10);
				world.IssueOrder(new Order("Move", wagon, Target.FromCell(world, new CPos(24, 24)), false));
			}
			if (tick == 700)
			{
				Check("shortage-does-not-stop-loaded-movement", wagon.Location == new CPos(24, 24) && water.PowerDrained == 10);
				world.IssueOrder(new Order("Unload", wagon, false));
			}
			if (tick == 1000)
			{
				// After unloading, all five actors are back in the world, and the total must still
				// be 10, not 14.
				Check("unload-preserves-demand-without-double-charge", wagon.Trait<Cargo>().PassengerCount == 0 &&
					passengers.All(Alive) && water.PowerDrained == 10);
				foreach (var p in passengers) world.IssueOrder(new Order("EnterTransport", p, Target.FromActor(wagon), false));
			}
			At(1250, () =>
			{
				Check("reboarded-before-owner-transfer", wagon.Trait<Cargo>().PassengerCount == 4);
				// The wagon is reboarded first, so changing its owner should carry the four
				// passengers to the enemy.
				wagon.ChangeOwner(enemy);
			});
			if (tick == 1275)
			{
				Check("loaded-capture-transfers-exact-demand", water.PowerDrained == 0 && enemyWater.PowerDrained == 10 &&
					passengers.All(a => a.Owner == enemy));
				// Destroying the wagon should leave only the four ejected spearmen, giving an
				// enemy total of 4.
				wagon.Kill(player.PlayerActor);
			}
			if (tick == 1350)
				Check("destroyed-wagon-ejects-counted-survivors", passengers.All(Alive) && enemyWater.PowerDrained == 4);

			At(1400, () =>
			{
				Clear();
				// Expected rates the caravan at 6 because of its "_caravan" or "_wagon" suffix.
				caravan = Spawn(caravanType, new CPos(20, 20));
			});
			if (tick == 1425)
			{
				Check("mobile-camp-demand-six", water.PowerDrained == 6 && enemyWater.PowerDrained == 0);
				world.IssueOrder(new Order("DeployTransform", caravan, false));
			}
			if (tick == 1650)
				Check("native-camp-deploy-removes-mobile-demand", !Alive(caravan) &&
					world.Actors.Any(a => a.Owner == player && a.Info.Name == campType) && water.PowerDrained == 0);
			At(1700, () =>
			{
				Clear();
				// The later stages branch by faction, so each faction records a different set of
				// checks.
				if (faction == "judah") sanctuary = Spawn("ju_tabernacle", new CPos(20, 20));
				if (faction == "egypt")
					for (var i = 0; i < 4; i++) Spawn("eg_serpent", new CPos(20 + i * 2, 20));
				if (faction == "babylon")
				{
					string[] legions = { "ba_spearman_echo", "ba_bowman_echo", "ba_swordsman_echo", "ba_skirmisher_echo" };
					for (var i = 0; i < legions.Length; i++) Spawn(legions[i], new CPos(20 + i * 2, 20));
				}
			});
			// Judah's tabernacle packs into a procession costing 3 at tick 1950, which then
			// redeploys into a tabernacle costing 20 by tick 2200.
			if (tick == 1725 && faction == "judah") world.IssueOrder(new Order("DeployTransform", sanctuary, false));
			if (tick == 1950 && faction == "judah")
			{
				var procession = world.Actors.FirstOrDefault(a => a.Owner == player && a.Info.Name == "ju_ark_procession");
				Check("packed-ark-human-crew-demand-three", Alive(procession) && water.PowerDrained == 3);
				if (Alive(procession)) world.IssueOrder(new Order("DeployTransform", procession, false));
			}
			if (tick == 2200 && faction == "judah")
				Check("redeployed-tabernacle-demand-twenty", world.Actors.Any(a => a.Owner == player && a.Info.Name == "ju_tabernacle") && water.PowerDrained == 20);
			if (tick == 1750 && faction == "babylon") Check("temporary-legions-count-while-present", water.PowerDrained == 4);
			if (tick == 1750 && faction == "egypt") Check("temporary-serpents-count-while-present", water.PowerDrained == 4);
			if (tick == 2250 && faction == "egypt")
				Check("temporary-serpent-expiry-releases-demand", water.PowerDrained == 0 && !world.Actors.Any(a => a.Info.Name == "eg_serpent"));
			if (tick == 2475 && faction == "babylon")
				Check("temporary-legion-expiry-releases-demand", water.PowerDrained == 0 &&
					!world.Actors.Any(a => a.Info.Name.EndsWith("_echo", StringComparison.Ordinal)));

			At(2500, () =>
			{
				Clear();
				Spawn(campType, new CPos(8, 8));
				Spawn(granaryType, new CPos(8, 18));
				Spawn(barracksType, new CPos(24, 18));
				Spawn(prefix + "_well", new CPos(14, 8));
				// The camp, granary, barracks, one well and a cavalry yard give 140 supply, and
				// the 32 cavalry push the drain past it.
				Spawn(faction == "judah" ? "ju_stable" : faction == "egypt" ? "eg_chariot_yard" : "ba_cavalry_yard", new CPos(24, 30));
				for (var i = 0; i < 32; i++)
					Spawn(cavalryType, new CPos(8 + i % 16 * 3, 44 + i / 16 * 3));
				player.PlayerActor.Trait<PlayerResources>().GiveCash(12000);
			});
			if (tick == 2550)
			{
				// Taking the cavalry's share away brings the drain back under 140, which shows the
				// army alone causes the shortage; for example, riders count 4 each, so 128.
				Check("army-causes-shortage-not-just-buildings", water.PowerProvided == 140 && water.PowerDrained > 140 &&
					water.PowerDrained - 32 * Expected(cavalryType) < 140);
				world.IssueOrder(Order.StartProduction(player.PlayerActor, prefix + "_spearman", 10));
				world.IssueOrder(Order.StartProduction(player.PlayerActor, cavalryType, 10));
			}
			// Start of a 40-tick window; 20 units of work across it means production runs at half
			// rate during the shortage.
			if (tick == 2580) { slowInfantry = WorkDone(infantry); slowVehicle = WorkDone(vehicles); }
			if (tick == 2620)
			{
				Check("army-shortage-halves-infantry-production", WorkDone(infantry) - slowInfantry == 20);
				Check("army-shortage-halves-vehicle-production", WorkDone(vehicles) - slowVehicle == 20);
				spentAtActivation = player.PlayerActor.Trait<PlayerResources>().Spent;
				// Records spending before the bot takes over, so tick 250's check can show it paid
				// for at least one recovery well.
				player.PlayerActor.Trait<CovenantBotTestPilot>().Activate(false);
			}
			if (tick > 2620 && firstRecovery == 0 && water.ExcessPower >= 40)
			{
				firstRecovery = tick;
				// The first bot well is any live, enabled well away from the seeded cell (14, 8).
				firstAiWell = world.Actors.FirstOrDefault(a => a.Owner == player && a.Info.Name == prefix + "_well" &&
					a.Location != new CPos(14, 8) && !a.Trait<Power>().IsTraitDisabled);
			}
			if (firstRecovery > 0 && normalStartTick == 0 && water.ExcessPower >= 40)
			{
				var workingInfantry = infantry.AllQueued().FirstOrDefault();
				var workingVehicle = vehicles.AllQueued().FirstOrDefault();
				// Both queue heads must have started and have at least 60 time left, so neither
				// can finish during the 40-tick full-rate window.
				if (workingInfantry?.Started == true && workingVehicle?.Started == true &&
						workingInfantry.RemainingTime >= 60 && workingVehicle.RemainingTime >= 60)
				{
					normalStartTick = tick; normalInfantryItem = workingInfantry; normalVehicleItem = workingVehicle;
					normalInfantry = workingInfantry.RemainingTime; normalVehicle = workingVehicle.RemainingTime;
				}
			}
			if (normalStartTick > 0 && tick == normalStartTick + 40)
			{
				// At full rate the same item loses exactly 40 remaining time in 40 ticks.
				Check("recovery-restores-infantry-rate", infantry.AllQueued().FirstOrDefault() == normalInfantryItem &&
					normalInfantry - normalInfantryItem.RemainingTime == 40);
				Check("recovery-restores-vehicle-rate", vehicles.AllQueued().FirstOrDefault() == normalVehicleItem &&
					normalVehicle - normalVehicleItem.RemainingTime == 40);
				Check("native-bot-paid-for-recovery-wells", Alive(firstAiWell) && player.PlayerActor.Trait<PlayerResources>().Spent > spentAtActivation + 300);
				wellLossTick = tick;
				capacityBeforeLoss = water.PowerProvided;
				// Every well is destroyed to see whether the bot replaces them; the capacity is
				// saved so the condition below can tell this happened.
				foreach (var well in world.Actors.Where(a => a.Owner == player && a.Info.Name == prefix + "_well").ToArray())
					well.Kill(enemy.PlayerActor);
			}
			// Waits 5 ticks so the supply has time to fall after the wells die before recovery is
			// detected.
			if (capacityBeforeLoss > 0 && tick > wellLossTick + 5 && water.ExcessPower >= 40 && replacementRecovery == 0)
				replacementRecovery = tick;

			At(4450, () =>
			{
				var wellInfo = world.Map.Rules.Actors[prefix + "_well"];
				var building = wellInfo.TraitInfo<BuildingInfo>();
				var existing = world.Actors.Count(a => a.Owner == player && a.Info.Name == prefix + "_well" && !a.IsDead);
				// Tops up to exactly six wells on the first placeable cell within 16 of (18, 18),
				// and does nothing if six already exist.
				for (var i = existing; i < 6; i++)
				{
					var cell = world.Map.FindTilesInCircle(new CPos(18, 18), 16)
						.First(c => BuildingUtils.CanPlaceBuilding(world, c, wellInfo, building, null));
					Spawn(prefix + "_well", cell);
				}
				wellsBeforeExpansion = world.Actors.Count(a => a.Owner == player && a.Info.Name == prefix + "_well" && !a.IsDead);
			});
			At(4475, () =>
			{
				// Adds enough cavalry to move from the current surplus to at least 40 short; with
				// surplus 60 and riders at 4 this gives (60+40)/4+2 = 27, and never fewer than 2.
				var target = Math.Max(2, (water.ExcessPower + 40) / Expected(cavalryType) + 2);
				for (var i = 0; i < target; i++)
					Spawn(cavalryType, new CPos(4 + i % 28 * 2, 52 + i / 28 * 2));
			});
			if (tick == 4500)
				Check("expanded-army-really-exceeds-six-well-capacity", water.ExcessPower < 0);
			// Counts as recovery beyond six wells only when the captured well order is done and
			// out of the queue, the surplus is back to 40, and more than six enabled wells exist.
			if (tick > 4500 && uncappedRecovery == 0 && beyondSixWellItem?.Done == true &&
					!buildings.AllQueued().Contains(beyondSixWellItem) && water.ExcessPower >= 40 &&
					world.Actors.Count(a => a.Owner == player && a.Info.Name == prefix + "_well" && !a.IsDead && !a.Trait<Power>().IsTraitDisabled) > 6)
				uncappedRecovery = tick;
			if (tick % 100 == 0)
				samples.Add(new { tick, water.PowerProvided, water.PowerDrained, enemy = enemyWater.PowerDrained,
					wells = world.Actors.Count(a => a.Owner == player && a.Info.Name == prefix + "_well"),
					firstRecovery, replacementRecovery });
			if (tick % 250 == 0)
			{
				// Every 250 ticks, overwrites progress.json in the report file's directory.
				Directory.CreateDirectory(Path.GetDirectoryName(Environment.GetEnvironmentVariable("COVENANT_TEST_OUTPUT"))!);
				File.WriteAllText(Path.Combine(Path.GetDirectoryName(Environment.GetEnvironmentVariable("COVENANT_TEST_OUTPUT"))!,
					"progress.json"), System.Text.Json.JsonSerializer.Serialize(new { mode, faction, tick, water.PowerProvided, water.PowerDrained,
						firstRecovery, replacementRecovery, uncappedRecovery, checks }));
			}
			if (tick is 425 or 1325 or 1950 or 3000 or 4100 or 5400) Game.RunAfterTick(Game.TakeScreenshot);
			if (tick == 4400)
			{
				// Each recovery must land inside a fixed tick window.
				Check("native-ai-army-supply-recovered", firstRecovery is > 2620 and < 3400);
				Check("native-ai-replaces-raided-wells", wellLossTick > 0 && replacementRecovery > wellLossTick &&
					replacementRecovery < 4400);
				Check("normal-simulation-timestep", world.Timestep == 40);
			}
			if (tick == 5600)
			{
				Check("seeded-six-wells-before-army-expansion", wellsBeforeExpansion == 6);
				Check("new-paid-well-queued-after-six-already-exist", beyondSixWellQueuedTick > 4475 &&
					beyondSixWellItem?.RemainingCost == 0);
				Check("native-ai-builds-beyond-six-wells", uncappedRecovery is > 4450 and < 5600);
				Finish();
			}
		}

		void Clear()
		{
			// Disposes every actor with a Health trait, whoever owns it; player actors without one
			// survive.
			foreach (var actor in world.Actors.Where(a => a.Info.HasTraitInfo<HealthInfo>()).ToArray()) actor.Dispose();
		}

		void Check(string name, bool ok) { checks[name] = ok; }
		/// <summary>
		/// Sums progress (total minus remaining time) over every item ever seen for the queue,
		/// finished ones included.
		/// </summary>
		int WorkDone(ProductionQueue q) { return measuredItems.Where(i => i.Queue == q).Sum(i => i.TotalTime - i.RemainingTime); }

		/// <summary>
		/// Tests run in order: chariots, carts, wagons and caravans cost 6, riders and "ba_lancer"
		/// cost 4, the listed siege types cost 3, and all others cost 1. For example,
		/// "ju_covered_wagon" gives 6 and "ju_spearman" gives 1.
		/// </summary>
		static int Expected(string type)
		{
			return type.Contains("chariot", StringComparison.Ordinal) || type.EndsWith("_cart", StringComparison.Ordinal) ||
				type.EndsWith("_wagon", StringComparison.Ordinal) || type.EndsWith("_caravan", StringComparison.Ordinal) ? 6 :
				(type.EndsWith("_rider", StringComparison.Ordinal) || type == "ba_lancer") ? 4 :
				(type is "ju_sling_engine" or "eg_stone_thrower" or "ba_ram" or "ba_siege_tower") ? 3 : 1;
		}

		void Finish(string error = null)
		{
			if (finished) return;
			finished = true;
			// Runs once only; it passes with no error, at least 33 checks and all of them true,
			// and a failed report write turns the result into failed.
			var passed = error == null && checks.Count >= 33 && checks.Values.All(ok => ok);
			var output = Environment.GetEnvironmentVariable("COVENANT_TEST_OUTPUT")!;
			try
			{
				Directory.CreateDirectory(Path.GetDirectoryName(output)!);
				File.WriteAllText(output, System.Text.Json.JsonSerializer.Serialize(new { mode, faction, passed, tick,
					map = world.Map.Title, timestep = world.Timestep, error, checks, expectedRoster, firstRecovery,
					normalStartTick, wellLossTick, replacementRecovery, uncappedRecovery, wellsBeforeExpansion, beyondSixWellQueuedTick, wellReissues = player.PlayerActor.Trait<CovenantWaterRecoveryBotModule>().EmergencyCancellations,
					pauseProbe = new { slowInfantry, slowVehicle, normalInfantry, normalVehicle,
						fastInfantry = WorkDone(infantry), fastVehicle = WorkDone(vehicles) },
					samples, limits = "Controlled native spawn/death, four-passenger boarding/move/unload, owner API transfer, wagon destruction/ejection, deployment and temporary expiry. Paid queues and normal faction AI build and replace wells after scripted army setup and a declared cash grant. Not natural economy progression, actual unit capture, full games or human mix approval." },
					new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
			}
			catch (Exception ex) { passed = false; Console.WriteLine(ex.ToString()); }
			Console.WriteLine("COVENANT_PLAYTEST_" + (passed ? "PASSED " : "FAILED ") + mode);
			// The exit is delayed by 2000 through RunAfterDelay after the result line is printed.
			Game.RunAfterDelay(2000, Game.Exit);
		}
	}
}
