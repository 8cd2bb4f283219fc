/*
 * Runs a scripted bot playtest on one named map when the COVENANT_PLAYTEST variable asks for a
 * commander-support mode, then records pass/fail checks and exits the game. WorldLoaded decides
 * whether the fixture is active and picks the player and enemy. Each tick then drives a fixed
 * timeline: setup at tick 25, scans of squads, auras, cloaking and positions every tick, and named
 * checks at set ticks. At 650 the fixture removes some infantry, at 1400 it clears the army, and
 * at 3000 it stops. Finish writes every check and sample as JSON to the COVENANT_TEST_OUTPUT path
 * and prints PASSED or FAILED.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZenlaTec.Graphics;
using ZenlaTec.Mods.Common.Traits;
using ZenlaTec.Mods.Common.Traits.BotModules.Squads;
using ZenlaTec.Primitives;
using ZenlaTec.Traits;

namespace ZenlaTec.Mods.Covenant.Traits
{
	/// <summary>
	/// Stays inert unless WorldLoaded sets active; all other state is filled by the tick-25 setup
	/// and read by later ticks and by Finish.
	/// </summary>
	public sealed class CovenantSupportFixture : IWorldLoaded, ITick
	{
		/// <summary>
		/// Flags for the reflection lookups of the squad manager's non-public instance fields and
		/// methods.
		/// </summary>
		const System.Reflection.BindingFlags Private = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic;
		readonly List<Actor> soldiers = new(), supports = new();
		readonly Dictionary<Actor, WPos> starts = new();
		readonly Dictionary<Actor, CovenantAttackTelemetry> shots = new();
		readonly HashSet<uint> removed = new();
		readonly Dictionary<string, bool> checks = new();
		readonly List<object> samples = new();
		World world;
		WorldRenderer renderer;
		Player player, enemy;
		SquadManagerBotModule manager;
		Squad squad;
		Actor home, fieldEnemy;
		Cloak fieldCloak;
		string mode, faction;
		/// <summary>
		/// overlap and supportMembership keep the highest value seen on any tick, so a single bad
		/// tick fails the run even if it later clears.
		/// </summary>
		int tick, overlap, supportMembership, fieldAuraTicks, disruptionTicks;
		bool hiddenEnemyObserved, detectorRevealedEnemy, active, finished, choke;
		static bool Alive(Actor a) => a.IsInWorld && !a.IsDead;

		/// <summary>
		/// Soldiers are spawned with 80 in place of the default 100, and the care check at tick
		/// 1400 reads their HP against MaxHP.
		/// </summary>
		Actor Spawn(string type, CPos cell, Player owner, int health = 100)
			=> world.CreateActor(type, new TypeDictionary
			{
				new OwnerInit(owner), new LocationInit(cell), new HealthInit(health)
			});

		void IWorldLoaded.WorldLoaded(World w, WorldRenderer wr)
		{
			mode = System.Environment.GetEnvironmentVariable("COVENANT_PLAYTEST") ?? "";
			if (w.Type != WorldType.Regular || w.Map.Title != "Commander Correctness Lab" ||
				!mode.StartsWith("commander-support-", StringComparison.Ordinal))
				return;
			// For example "commander-support-judah-choke" splits into commander, support, judah,
			// choke, so index 2 gives "judah".
			faction = mode.Split('-')[2];
			if (faction is not "judah" and not "egypt" and not "babylon")
				return;
			world = w;
			renderer = wr;
			active = true;
			choke = mode.EndsWith("-choke", StringComparison.Ordinal);
			// Single throws unless exactly one player matches. An Egypt run fights Babylon, and
			// any other faction fights Egypt.
			player = w.Players.Single(p => p.InternalName.Equals(faction, StringComparison.OrdinalIgnoreCase));
			enemy = w.Players.Single(p => p.InternalName == (faction == "egypt" ? "Babylon" : "Egypt"));
			player.PlayerActor.Trait<CovenantBotTestPilot>().Activate(true);
			Game.RunAfterTick(() => renderer.Viewport.Center(w.Map.CenterOfCell(new CPos(24, 20))));
			System.Console.WriteLine("COVENANT_PLAYTEST_STARTED " + mode);
		}

		/// <summary>
		/// Runs the action once, at the end of the frame whose tick equals when. An exception there
		/// ends the run through Finish with the error text.
		/// </summary>
		void At(int when, System.Action action)
		{
			if (tick == when)
				world.AddFrameEndTask(_ => { try { action(); } catch (System.Exception ex) { Finish(ex.ToString()); } });
		}

		void ITick.Tick(Actor self)
		{
			// Finish sets finished, so nothing runs after the first result is reported.
			if (!active || finished)
				return;
			tick++;
			try { Tick(); } catch (System.Exception ex) { Finish(ex.ToString()); }
		}

		void Tick()
		{
			At(25, () =>
			{
				manager = player.PlayerActor.TraitsImplementing<SquadManagerBotModule>()
					.Single(m => !m.IsTraitDisabled);
				// If a named field is missing, GetField returns null and SetValue throws, which At
				// reports through Finish.
				foreach (var field in new[] { "rushTicks", "minAttackForceDelayTicks", "assignRolesTicks" })
					typeof(SquadManagerBotModule).GetField(field, Private).SetValue(manager, 1000000);
				var prefix = faction == "judah" ? "ju" : faction == "egypt" ? "eg" : "ba";
				home = Spawn(faction == "judah" ? "ju_royal_camp" : faction == "egypt" ? "eg_palace" : "ba_citadel", new CPos(7, 15), player);
				for (var i = 0; i < 6; i++)
					soldiers.Add(Spawn(prefix + "_spearman", new CPos(20 + i % 3, 20 + i / 3), player, 80));
				soldiers.Add(Spawn(faction == "judah" ? "ju_sling_engine" : faction == "egypt" ? "eg_stone_thrower" : "ba_siege_tower", new CPos(19, 23), player));
				var supportTypes = faction == "judah" ? new[] { "ju_healer", "ju_priest" } :
					faction == "egypt" ? new[] { "eg_physician", "eg_magician_priest", "eg_royal_sorcerer" } : new[] { "ba_physician", "ba_idol_priest", "ba_diviner" };
				for (var i = 0; i < supportTypes.Length; i++)
				{
					var s = Spawn(supportTypes[i], new CPos(8, 20 + i * 2), player);
					supports.Add(s);
					starts[s] = s.CenterPosition;
					var fire = s.TraitOrDefault<CovenantAttackTelemetry>();
					if (fire != null)
						shots[s] = fire;
				}
				if (choke)
				{
					var wallOwner = world.Players.Single(p => p.InternalName == "Neutral");
					// Walls fill column 30 from y 1 to 70 but skip rows 20 and 21, which leaves a
					// two-cell gap for the choke check at tick 900.
					for (var y = 1; y <= 70; y++)
						if (y is not (20 or 21))
							Spawn("ju_wall", new CPos(30, y), wallOwner);
				}
				if (faction != "judah")
				{
					var type = faction == "babylon" ? "ju_ambusher" : "ju_shield_guard";
					if (faction == "babylon")
						world.WorldActor.Trait<IResourceLayer>().AddResource("Ore", new CPos(55, 25), 11);
					var stance = world.Map.Rules.Actors[type].TraitInfo<AutoTargetInfo>();
					fieldEnemy = world.CreateActor(type, new TypeDictionary
					{
						new OwnerInit(enemy),
						new LocationInit(new CPos(55, 25)),
						new StanceInit(stance, UnitStance.HoldFire)
					});
					fieldCloak = fieldEnemy.TraitOrDefault<Cloak>();
				}
				var commandCentre = Spawn("ba_citadel", new CPos(64, 20), enemy);
				// The squad targets an enemy citadel spawned for this purpose, and the seven
				// soldiers are put into it through the manager's non-public AssignUnitsToSquad.
				squad = new Squad(player.PlayerActor.Trait<ModularBot>(), manager, SquadType.Assault, (commandCentre, WVec.Zero));
				manager.Squads.Add(squad);
				typeof(SquadManagerBotModule).GetMethod("AssignUnitsToSquad", Private).Invoke(manager, new object[] { squad, soldiers });
				typeof(SquadManagerBotModule).GetField("attackForceTicks", Private).SetValue(manager, 1);
			});

			// Setup runs at the end of frame 25, so squad is still null on that tick, and the
			// per-tick scans begin at tick 26.
			if (squad == null)
				return;
			var living = soldiers.Where(Alive).ToArray();
			// Counts actor IDs that appear in more than one squad's unit list.
			overlap = Math.Max(overlap, manager.Squads.SelectMany(s => s.Units).GroupBy(a => a.ActorID).Count(g => g.Count() > 1));
			supportMembership = Math.Max(supportMembership, manager.Squads.SelectMany(s => s.Units).Count(supports.Contains));
			if (tick < 1400)
			{
				// Counts a tick only while every support is past X 20480 and some living soldier
				// has the faction's aura multiplier enabled: Judah uses the priest damage
				// condition, the others the Babylon firepower condition.
				if (supports.All(a => a.CenterPosition.X > 20480) && living.Any(a => faction != "judah" ?
						a.TraitsImplementing<FirepowerMultiplier>().Any(t => !t.IsTraitDisabled && ((ConditionalTraitInfo)t.Info).RequiresCondition?.Expression == "babylon-exhortation") :
						a.TraitsImplementing<DamageMultiplier>().Any(t => !t.IsTraitDisabled && ((ConditionalTraitInfo)t.Info).RequiresCondition?.Expression == "priest-encouragement")))
					fieldAuraTicks++;
			}
			if (fieldEnemy != null && Alive(fieldEnemy))
			{
				if (fieldCloak != null && fieldCloak.Cloaked)
				{
					// Both flags latch through |=. The first records that the player could not see
					// the cloaked enemy, the second that the player later could while it stayed
					// cloaked.
					hiddenEnemyObserved |= !fieldCloak.IsVisible(fieldEnemy, player);
					detectorRevealedEnemy |= fieldCloak.IsVisible(fieldEnemy, player);
				}
				if (fieldEnemy.TraitsImplementing<ReloadDelayMultiplier>().Any(t => !t.IsTraitDisabled && ((ConditionalTraitInfo)t.Info).RequiresCondition?.Expression == "egypt-disrupted"))
					disruptionTicks++;
			}
			if (tick == 600)
			{
				// Each support's X must have grown by at least 8192 from its spawn position.
				checks["all-supports-march-eight-cells"] = supports.All(a => a.CenterPosition.X - starts[a].X >= 8192);
				checks["all-supports-within-six-cells-of-army"] = supports.All(a => living.Any(b => (a.CenterPosition - b.CenterPosition).HorizontalLength <= 7168));
			}
			// These checks read the army before the At(1400) disposal, which only runs at the end
			// of this frame.
			if (tick == 1400)
			{
				// Passes only when a healer or physician has recorded a shot at some soldier and
				// at least one of the first six spearmen is alive above 80 percent of MaxHP.
				checks["native-care-in-the-field"] = shots.Any(kv => kv.Key.Info.Name.EndsWith("healer", StringComparison.Ordinal) || kv.Key.Info.Name.EndsWith("physician", StringComparison.Ordinal)) &&
					shots.Any(kv => (kv.Key.Info.Name.EndsWith("healer", StringComparison.Ordinal) || kv.Key.Info.Name.EndsWith("physician", StringComparison.Ordinal)) &&
						kv.Value.Shots.Any(s => soldiers.Any(a => a.ActorID == s.Target))) &&
					soldiers.Take(6).Any(a => Alive(a) && a.Trait<Health>().HP > a.Trait<Health>().MaxHP * 80 / 100);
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
				// The survivor is the first spearman no support is anchored to. First throws if
				// all six are anchors, and the run then ends with that error.
				var survivor = soldiers.Take(6).First(a => !controller.Assignments.Values.Contains(a.ActorID));
				foreach (var anchor in soldiers.Take(6).Where(a => a != survivor && Alive(a)))
				{
					removed.Add(anchor.ActorID);
					anchor.Dispose();
				}
			});
			if (tick == 900)
			{
				checks["support-stays-with-surviving-infantry-and-siege"] = supports.All(a => living.Any(b => (a.CenterPosition - b.CenterPosition).HorizontalLength <= 8192));
				var assignments = player.PlayerActor.Trait<CovenantSupportBotModule>().Assignments;
				// Every support must have exactly one assignment, and each must point to a
				// spearman that is still alive and was not removed at 650.
				checks["all-removed-anchors-reassigned-to-surviving-infantry"] = assignments.Count == supports.Count &&
					assignments.Values.All(id => !removed.Contains(id) && soldiers.Take(6).Any(a => Alive(a) && a.ActorID == id));
				if (choke)
					checks["all-supports-cross-two-cell-choke"] = supports.All(a => a.Location.X > 30);
			}
			At(1400, () =>
			{
				foreach (var a in soldiers.Where(Alive))
					a.Dispose();
				if (fieldEnemy != null && Alive(fieldEnemy))
					fieldEnemy.Dispose();
			});
			// Each screenshot comes 25 ticks before the checks at 600, 1400 and 3000, centred on
			// the mean support position.
			if (tick is 575 or 1375 or 2975)
				Game.RunAfterTick(() =>
				{
					renderer.Viewport.Center(supports.Select(a => a.CenterPosition).Average());
					Game.TakeScreenshot();
				});
			// Every 50 ticks stores living soldier IDs and each support's position, idle state and
			// activity type for the JSON report.
			if (tick % 50 == 0)
				samples.Add(new { tick, living = living.Select(a => a.ActorID).ToArray(), supports = supports.Select(a => new { a.ActorID, a.Info.Name, a.CenterPosition.X, a.CenterPosition.Y, a.IsIdle, activity = a.CurrentActivity?.GetType().Name }).ToArray() });
			if (tick == 3000)
			{
				// Compares squared distances, so the radius is 12288 from the home building.
				checks["all-supports-return-to-owned-camp-after-army-loss"] = supports.All(a => (a.CenterPosition - home.CenterPosition).HorizontalLengthSquared <= 12288 * 12288);
				checks["no-supports-in-combat-squads"] = supportMembership == 0;
				checks["exclusive-squad-ownership"] = overlap == 0;
				checks["normal-timestep"] = world.Timestep == 40;
				var controller = player.PlayerActor.Trait<CovenantSupportBotModule>();
				// Allows at most four orders per support over the whole run.
				checks["bounded-guard-orders-not-reissued-every-scan"] = controller.OrdersIssued <= supports.Count * 4;
				checks["all-final-assignments-belong-to-owned-camp"] = controller.Assignments.Count == supports.Count && controller.Assignments.Values.All(id => id == home.ActorID);
				Finish();
			}
		}

		void Finish(string error = null)
		{
			if (finished)
				return;
			finished = true;
			// The expected count is 12 checks for Judah or Egypt and 14 for Babylon, which adds
			// its two camouflage checks, plus one with the choke. A missing check therefore fails
			// the run as surely as a false one.
			var complete = error == null && checks.Count == (faction == "babylon" ? 14 : 12) + (choke ? 1 : 0) && checks.Values.All(v => v);
			var output = System.Environment.GetEnvironmentVariable("COVENANT_TEST_OUTPUT");
			try
			{
				// A null or unwritable output path throws here, and the catch below turns the
				// result into a failure.
				System.IO.File.WriteAllText(output, System.Text.Json.JsonSerializer.Serialize(new
				{
					mode, faction, choke, complete, error, tick, map = world.Map.Title,
					timestep = world.Timestep, checks, fieldAuraTicks, disruptionTicks,
					hiddenEnemyObserved, detectorRevealedEnemy, overlap, supportMembership,
					samples, ordersIssued = player.PlayerActor.TraitOrDefault<CovenantSupportBotModule>()?.OrdersIssued,
					attacks = shots.ToDictionary(kv => kv.Key.Info.Name, kv => kv.Value.Shots),
					notClaimed = "Prepared native mixed-speed assault with initially wounded infantry. Controlled anchor removals at 650 and combatant cleanup after native field engagement at 1400, not combat casualties; no fixture movement, guard, healing, cash, stat/cost or tactical-cadence overrides. Optional neutral two-cell choke. A real terrain-camouflaged ambusher checks Babylon detection; a HoldFire shield guard checks Egypt disruption. Not paid recruitment, hostile-fire survival, save/reload, full games or AI-strength acceptance."
				}, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
			}
			catch (System.Exception ex) { complete = false; System.Console.WriteLine(ex.ToString()); }
			System.Console.WriteLine("COVENANT_PLAYTEST_" + (complete ? "PASSED " : "FAILED ") + mode);
			// Exits after a delay so the console line is printed before shutdown.
			Game.RunAfterDelay(2000, Game.Exit);
		}
	}
}
