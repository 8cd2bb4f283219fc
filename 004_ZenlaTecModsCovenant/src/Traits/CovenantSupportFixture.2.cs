/*
 * Runs a scripted support-unit playtest for one bot player, and only when an environment variable
 * selects a commander-support mode on one particular map. WorldLoaded checks that gate, picks the
 * faction and sets the fixture active. From then on each world tick increments a counter and calls
 * the private Tick. Tick spawns the scenario at tick 25 and records running maxima and sticky
 * flags every tick. It fills named pass/fail checks at ticks 600, 900, 1400 and 3000. Finish,
 * reached at tick 3000 or on any exception, writes everything as JSON and exits the game.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using ZenlaTec;
using ZenlaTec.Graphics;
using ZenlaTec.Mods.Common.Orders;
using ZenlaTec.Mods.Common.Traits;
using ZenlaTec.Mods.Common.Traits.BotModules.Squads;
using ZenlaTec.Primitives;
using ZenlaTec.Traits;

namespace ZenlaTec.Mods.Covenant.Traits
{
	public sealed class CovenantSupportFixture : IWorldLoaded, ITick
	{
		readonly List<Actor> soldiers = new List<Actor>();
		readonly List<Actor> supports = new List<Actor>();
		/// <summary>
		/// Each support's spawn position, so the tick-600 march distance is measured from where
		/// that unit started.
		/// </summary>
		readonly Dictionary<Actor, WPos> starts = new Dictionary<Actor, WPos>();
		/// <summary>
		/// Only supports that carry attack telemetry get an entry here, so the healing and
		/// disruption checks only see those units.
		/// </summary>
		readonly Dictionary<Actor, CovenantAttackTelemetry> shots = new Dictionary<Actor, CovenantAttackTelemetry>();
		/// <summary>
		/// Actor IDs of the spearmen disposed at tick 650; the tick-900 check requires that no
		/// assignment still points at one of them.
		/// </summary>
		readonly HashSet<uint> removed = new HashSet<uint>();
		readonly Dictionary<string, bool> checks = new Dictionary<string, bool>();
		readonly List<object> samples = new List<object>();
		/// <summary>
		/// Reaches private members of SquadManagerBotModule through reflection.
		/// </summary>
		const BindingFlags Private = BindingFlags.Instance | BindingFlags.NonPublic;
		World world;
		WorldRenderer renderer;
		Player player, enemy;
		SquadManagerBotModule manager;
		Squad squad;
		Actor home, fieldEnemy;
		Cloak fieldCloak;
		string mode, faction;
		int tick, overlap, supportMembership, fieldAuraTicks, disruptionTicks;
		bool hiddenEnemyObserved, detectorRevealedEnemy, active, finished, choke;

		static bool Alive(Actor a) { return a.IsInWorld && !a.IsDead; }
		Actor Spawn(string type, CPos cell, Player owner, int health = 100)
		{
			return world.CreateActor(type, new TypeDictionary { new OwnerInit(owner), new LocationInit(cell),
				new HealthInit(health) });
		}

		void IWorldLoaded.WorldLoaded(World w, WorldRenderer wr)
		{
			// A missing variable becomes an empty string, which fails the prefix test below and
			// leaves the fixture inactive.
			mode = Environment.GetEnvironmentVariable("COVENANT_PLAYTEST") ?? "";
			if (w.Type != WorldType.Regular || w.Map.Title != "Commander Correctness Lab" ||
			    !mode.StartsWith("commander-support-", StringComparison.Ordinal))
				return;
			// Index 2 of the dash-split mode is the faction. For example,
			// "commander-support-babylon-choke" gives "babylon", and the "-choke" suffix turns on
			// the wall.
			faction = mode.Split('-')[2];
			if (faction is not ("judah" or "egypt" or "babylon"))
				return;
			world = w; renderer = wr; active = true; choke = mode.EndsWith("-choke", StringComparison.Ordinal);
			player = w.Players.Single(p => p.InternalName.Equals(faction, StringComparison.OrdinalIgnoreCase));
			// Egypt faces Babylon, while both Judah and Babylon face Egypt.
			enemy = w.Players.Single(p => p.InternalName == (faction == "egypt" ? "Babylon" : "Egypt"));
			player.PlayerActor.Trait<CovenantBotTestPilot>().Activate(true);
			Game.RunAfterTick(() => { renderer.Viewport.Center(w.Map.CenterOfCell(new CPos(24, 20))); });
			Console.WriteLine("COVENANT_PLAYTEST_STARTED " + mode);
		}

		/// <summary>
		/// Fires only on the exact tick given, and the action runs as a frame-end task rather than
		/// inline. Any exception inside it ends the run through Finish with the error text.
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

		void ITick.Tick(Actor self)
		{
			if (!active || finished)
				return;
			tick++;
			// Failures in the checks themselves also end the run with an error instead of escaping
			// the trait.
			try { Tick(); }
			catch (Exception ex) { Finish(ex.ToString()); }
		}

		void Tick()
		{
			At(25, () =>
			{
				// Single throws unless exactly one enabled squad manager exists, and that
				// exception ends the run.
				manager = player.PlayerActor.TraitsImplementing<SquadManagerBotModule>()
					.Single(m => !m.IsTraitDisabled);
				foreach (var f in new[] { "rushTicks", "minAttackForceDelayTicks", "assignRolesTicks" })
					typeof(SquadManagerBotModule).GetField(f, Private).SetValue(manager, 1000000);
				string p = faction == "judah" ? "ju" : faction == "egypt" ? "eg" : "ba";
				home = Spawn(faction == "judah" ? "ju_royal_camp" : faction == "egypt" ?
					"eg_palace" : "ba_citadel", new CPos(7, 15), player);
				// Wounded infantry start at 80% health.
				for (int i = 0; i < 6; i++)
					soldiers.Add(Spawn(p + "_spearman", new CPos(20 + i % 3, 20 + i / 3), player, 80));
				// The siege anchor starts undamaged.
				soldiers.Add(Spawn(faction == "judah" ? "ju_sling_engine" : faction == "egypt" ?
					"eg_stone_thrower" : "ba_siege_tower", new CPos(19, 23), player));
				string[] names = faction == "judah" ? new[] { "ju_healer", "ju_priest" } : faction == "egypt" ?
					new[] { "eg_physician", "eg_magician_priest", "eg_royal_sorcerer" } :
					new[] { "ba_physician", "ba_idol_priest", "ba_diviner" };
				for (int i = 0; i < names.Length; i++)
				{
					var a = Spawn(names[i], new CPos(8, 20 + i * 2), player);
					supports.Add(a); starts[a] = a.CenterPosition;
					var t = a.TraitOrDefault<CovenantAttackTelemetry>();
					if (t != null) shots[a] = t;
				}

				if (choke)
				{
					// A neutral wall column at x=30 with only rows 20..21 open.
					var neutral = world.Players.Single(pl => pl.InternalName == "Neutral");
					for (int y = 1; y <= 70; y++)
						if (y != 20 && y != 21)
							Spawn("ju_wall", new CPos(30, y), neutral);
				}

				if (faction != "judah")
				{
					// Babylon faces a hidden ambusher its Diviner must reveal; Egypt faces a
					// HoldFire shield guard for its sorcerer to disrupt.
					string ambusher = faction == "babylon" ? "ju_ambusher" : "ju_shield_guard";
					var field = new CPos(55, 25);
					if (faction == "babylon")
						world.WorldActor.Trait<IResourceLayer>().AddResource("Ore", field, 11);
					var stance = world.Map.Rules.Actors[ambusher].TraitInfo<AutoTargetInfo>();
					fieldEnemy = world.CreateActor(ambusher, new TypeDictionary {
						new OwnerInit(enemy), new LocationInit(field), new StanceInit(stance,
							UnitStance.HoldFire) });
					fieldCloak = fieldEnemy.TraitOrDefault<Cloak>();
				}

				var e = Spawn("ba_citadel", new CPos(64, 20), enemy);
				// The squad's target is the enemy citadel spawned just above.
				squad = new Squad(player.PlayerActor.Trait<ModularBot>(), manager, SquadType.Assault, (e, WVec.Zero));
				manager.Squads.Add(squad);

				// No attack order is issued; the soldiers join the squad through the manager itself.
				typeof(SquadManagerBotModule).GetMethod("AssignUnitsToSquad", Private)
					.Invoke(manager, new object[] { squad, soldiers });
				// Setting this private field to 1 is the only change made to the attack-force
				// timing.
				typeof(SquadManagerBotModule).GetField("attackForceTicks", Private).SetValue(manager, 1);
			});

			// The tick-25 setup runs at frame end, so on tick 25 itself squad is still null and
			// recording starts on tick 26.
			if (squad == null)
				return;

			var living = soldiers.Where(Alive).ToArray();
			// Counts actor IDs that appear more than once across all squads' units and keeps the
			// largest count seen. It must still be 0 at tick 3000.
			overlap = Math.Max(overlap, manager.Squads.SelectMany(s => s.Units).GroupBy(a => a.ActorID)
				.Count(g => g.Count() > 1));
			supportMembership = Math.Max(supportMembership, manager.Squads.SelectMany(s => s.Units)
				.Count(supports.Contains));

			// 20480 is 20 * 1024, the same 1024-per-cell scale the code uses elsewhere. Aura time
			// only counts before tick 1400, while every support is east of that line and some
			// living soldier has the faction's aura multiplier enabled.
			if (tick < 1400 && supports.All(a => a.CenterPosition.X > 20480) && living.Any(a =>
				faction == "judah" ? a.TraitsImplementing<DamageMultiplier>().Any(t =>
					!t.IsTraitDisabled && t.Info.RequiresCondition?.Expression
						== "priest-encouragement") :
				a.TraitsImplementing<FirepowerMultiplier>().Any(t => !t.IsTraitDisabled &&
					t.Info.RequiresCondition?.Expression == "babylon-exhortation")))
				fieldAuraTicks++;
			// Both flags are sticky through |= and are only sampled while the cloak is engaged.
			// Babylon needs one tick hidden and one tick visible to pass.
			if (fieldEnemy != null && Alive(fieldEnemy) && fieldCloak?.Cloaked == true)
			{
				hiddenEnemyObserved |= !fieldCloak.IsVisible(fieldEnemy, player);
				detectorRevealedEnemy |= fieldCloak.IsVisible(fieldEnemy, player);
			}
			if (fieldEnemy != null && Alive(fieldEnemy) && fieldEnemy.TraitsImplementing<ReloadDelayMultiplier>().Any(
				t => !t.IsTraitDisabled && t.Info.RequiresCondition?.Expression == "egypt-disrupted"))
				disruptionTicks++;

			if (tick == 600)
			{
				checks["all-supports-march-eight-cells"] = supports.All(a => a.CenterPosition.X - starts[a].X >= 8 * 1024);
				checks["all-supports-within-six-cells-of-army"] = supports.All(a => living.Any(s => (a.CenterPosition - s.CenterPosition).Length <= 6 * 1024));
			}
			if (tick == 1400)
			{
				// At least one healer or physician must have shot at a fixture soldier. At least
				// one of the first six spearmen, which spawned at 80 health, must also be alive
				// above 80% of MaxHP. With MaxHP 100 that means HP must exceed 80.
				checks["native-care-in-the-field"] = shots.Any(kv => kv.Key.Info.Name.EndsWith("healer", StringComparison.Ordinal) ||
					kv.Key.Info.Name.EndsWith("physician", StringComparison.Ordinal)) &&
					shots.Where(kv => kv.Key.Info.Name.EndsWith("healer", StringComparison.Ordinal) ||
						kv.Key.Info.Name.EndsWith("physician", StringComparison.Ordinal)).Any(kv =>
						kv.Value.Shots.Any(s => soldiers.Any(a => a.ActorID == s.Target)))
					&& soldiers.Take(6).Any(a => Alive(a) && a.Trait<Health>().HP > a.Trait<Health>().MaxHP * 80 / 100);
				if (faction != "egypt")
					checks["native-field-aura-active"] = fieldAuraTicks > 0;
				if (faction == "egypt")
					checks["native-sorcerer-disruption-in-the-field"] = disruptionTicks > 0 &&
						shots.Any(kv => kv.Key.Info.Name == "eg_royal_sorcerer" && kv.Value.Shots.Any(s => s.Target == fieldEnemy.ActorID));
				if (faction == "babylon")
				{
					checks["camouflaged-enemy-initially-hidden"] = hiddenEnemyObserved;
					checks["native-diviner-reveals-camouflaged-enemy"] = detectorRevealedEnemy;
				}
			}
			At(650, () =>
			{
				var controller = player.PlayerActor.Trait<CovenantSupportBotModule>();
				// The survivor is the first of the six spearmen that no support is assigned to. If
				// every spearman is assigned, First throws and the run ends with that error.
				var survivor = soldiers.Take(6).First(a => !controller.Assignments.Values.Contains(a.ActorID));
				foreach (var doomed in soldiers.Take(6).Where(a => a != survivor && Alive(a)))
				{
					// Removals happen at frame end, so the living list excludes these spearmen
					// from tick 651 onward.
					removed.Add(doomed.ActorID); doomed.Dispose();
				}
			});
			// These locals start out null on every tick and are only filled on the ticks that read
			// the support module.
			CovenantSupportBotModule controller = null;
			IReadOnlyDictionary<uint, uint> assignments = null;
			if (tick == 900)
			{
				checks["support-stays-with-surviving-infantry-and-siege"] = supports.All(a => living
					.Any(s => (a.CenterPosition - s.CenterPosition).Length <= 7 * 1024));
				controller = player.PlayerActor.Trait<CovenantSupportBotModule>();
				assignments = controller.Assignments;
				// Each support must hold exactly one assignment, and every assigned actor must be
				// an alive, unremoved spearman.
				checks["all-removed-anchors-reassigned-to-surviving-infantry"] = assignments.Count == supports.Count &&
					assignments.Values.All(id => !removed.Contains(id) && soldiers.Take(6).Any(a => Alive(a) && a.ActorID == id));
				if (choke)
					checks["all-supports-cross-two-cell-choke"] = supports.All(a => a.Location.X > 30);
			}
			// The tick-1400 checks above are read in the same tick, before this frame-end cleanup
			// disposes the soldiers and the field enemy.
			At(1400, () =>
			{
				// Clean up the fixture's combatants after the field engagement.
				foreach (var a in soldiers.Where(Alive))
					a.Dispose();
				if (fieldEnemy != null && Alive(fieldEnemy))
					fieldEnemy.Dispose();
			});
			// Each screenshot is taken after the tick completes, with the view centred on the mean
			// position of the supports.
			if (tick is 575 or 1375 or 2975)
				Game.RunAfterTick(() =>
				{
					renderer.Viewport.Center(supports.Select(a => a.CenterPosition).Average());
					Game.TakeScreenshot();
				});
			// A snapshot is added every 50 ticks, and all of them end up in the JSON report.
			if (tick % 50 == 0)
				samples.Add(new { tick, living = living.Select(a => a.ActorID).ToArray(),
					supports = supports.Select(a => new { id = a.ActorID, name = a.Info.Name,
						x = a.CenterPosition.X, y = a.CenterPosition.Y, idle = a.IsIdle,
						activity = a.CurrentActivity?.GetType().Name }).ToArray() });
			if (tick == 3000)
			{
				// After the army is gone, every support must be within six cells of the player's
				// own base building.
				checks["all-supports-return-to-owned-camp-after-army-loss"] = supports.All(a =>
					(a.CenterPosition - home.CenterPosition).Length <= 6 * 1024);
				checks["no-supports-in-combat-squads"] = supportMembership == 0;
				checks["exclusive-squad-ownership"] = overlap == 0;
				checks["normal-timestep"] = world.Timestep == 40;
				controller = player.PlayerActor.Trait<CovenantSupportBotModule>();
				// For example, three supports allow at most 12 orders over the whole run.
				checks["bounded-guard-orders-not-reissued-every-scan"] =
					controller.OrdersIssued <= supports.Count * 4;
				checks["all-final-assignments-belong-to-owned-camp"] = controller.Assignments.Count == supports.Count &&
					controller.Assignments.Values.All(id => id == home.ActorID);
				Finish();
			}
		}

		void Finish(string error = null)
		{
			// Only the first call writes the report, whether it comes from tick 3000 or from an
			// exception.
			if (finished) return;
			finished = true;
			// The expected count follows from the checks set above. Judah and Egypt each fill 2 +
			// 2 + 2 + 6 = 12, Babylon adds two detection checks for 14, and choke mode adds one. A
			// missing check fails the run just as a false one does.
			bool ok = error == null && checks.Count == (faction == "babylon" ? 14 : 12) + (choke ? 1 : 0) &&
				checks.Values.All(v => v);
			string path = Environment.GetEnvironmentVariable("COVENANT_TEST_OUTPUT");
			File.WriteAllText(path, JsonSerializer.Serialize(new { mode, faction, choke, ok, error,
				tick, map = world.Map.Title, timestep = world.Timestep, checks, fieldAuraTicks, disruptionTicks,
				hiddenEnemyObserved, detectorRevealedEnemy, overlap, supportMembership, samples,
				ordersIssued = player.PlayerActor.TraitOrDefault<CovenantSupportBotModule>()?.OrdersIssued,
				shots = shots.ToDictionary(kv => kv.Key.Info.Name, kv => kv.Value.Shots),
				note = "Prepared native mixed-speed assault with initially wounded infantry. " +
					"Controlled anchor removals at 650 and combatant cleanup after native " +
					"field engagement at 1400, not combat casualties; no fixture movement, guard, " +
					"healing, cash, stat/cost or tactical-cadence overrides. Optional neutral " +
					"two-cell choke. A real terrain-camouflaged ambusher checks Babylon detection; " +
					"a HoldFire shield guard checks Egypt disruption. Not paid recruitment, hostile-fire " +
					"survival, save/reload, " +
					"full games or AI-strength acceptance." }, new JsonSerializerOptions { WriteIndented = true }));
			Console.WriteLine("COVENANT_PLAYTEST_" + (ok ? "PASSED " : "FAILED ") + mode);
			// The report and the pass/fail console line are already out before the delayed exit.
			Game.RunAfterDelay(2000, Game.Exit);
		}
	}
}
