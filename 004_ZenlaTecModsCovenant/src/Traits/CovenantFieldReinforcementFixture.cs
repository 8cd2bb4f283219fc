/*
 * Drives a scripted bot playtest on one lab map. When the world loads with a matching
 * COVENANT_PLAYTEST mode, it picks the tested and enemy players, and each game tick then runs a
 * per-tick step with the tick counter advanced. Seeding places six front units and an enemy
 * citadel, builds a Rush squad from them inside the player's squad manager and freezes its
 * recruitment timers through reflection. Reinforcement later spawns six spearmen and calls the
 * manager's private discovery and rush methods. Results gather in the checks, samples and HP
 * fields, and Finish writes them once as indented JSON to the COVENANT_TEST_OUTPUT path, then
 * schedules the game to exit; CovenantFixtureReportWriter separately wraps a serialize-and-write
 * pair and reports its outcome.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using ZenlaTec.Graphics;
using ZenlaTec.Mods.Common.Traits;
using ZenlaTec.Mods.Common.Traits.BotModules.Squads;
using ZenlaTec.Primitives;
using ZenlaTec.Traits;

namespace ZenlaTec.Mods.Covenant.Traits
{
	// Lab-map playtest, armed only through the COVENANT_PLAYTEST environment
	// variable. A controlled native rush Squad is seeded in the field, fresh
	// recruits are added at home or nearby, and the native squad manager's
	// handling of them is reported as JSON.
	public class CovenantFieldReinforcementFixtureInfo : TraitInfo<CovenantFieldReinforcementFixture> { }
	public sealed partial class CovenantFieldReinforcementFixture : IWorldLoaded, ITick
	{
		/// <summary>
		/// Binding flags for the manager, squad and state machine members this fixture reads, sets
		/// or calls by reflection; all of them are private instance members.
		/// </summary>
		const System.Reflection.BindingFlags Private = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic;
		World world;
		WorldRenderer renderer;
		Player player, enemy;
		SquadManagerBotModule manager;
		Squad fieldSquad;
		Actor target;
		Health targetHealth;
		readonly List<Actor> front = new List<Actor>();
		readonly List<Actor> recruits = new List<Actor>();
		readonly Dictionary<Actor, WPos> starts = new Dictionary<Actor, WPos>();
		readonly Dictionary<Actor, WPos> last = new Dictionary<Actor, WPos>();
		readonly Dictionary<Actor, int> stationary = new Dictionary<Actor, int>();
		readonly Dictionary<string, bool> checks = new Dictionary<string, bool>();
		readonly List<object> samples = new List<object>();
		string mode, faction;
		/// <summary>
		/// tick counts ticks since activation and stamps reinforcedAt; Finish reports these
		/// counters as they stand.
		/// </summary>
		int tick, maximumOverlap, initialHP, lowestHP, damageAt, longestPause, reinforcedAt, crossedAt;
		/// <summary>
		/// active is set only when the map, mode and faction all match; finished latches on the
		/// first Finish, so later ticks and later errors are ignored.
		/// </summary>
		bool active, finished, choke, control, near, reinforcing;

		static bool Alive(Actor a) => a != null && a.IsInWorld && !a.IsDead;

		Actor Spawn(string type, CPos cell, Player owner)
		{
			return world.CreateActor(type, new TypeDictionary
			{
				new OwnerInit(owner),
				new LocationInit(cell)
			});
		}

		/// <summary>
		/// Defers an action to the end of the current frame; an exception there ends the run with
		/// its text as the error instead of escaping the frame task.
		/// </summary>
		void Frame(Action action)
		{
			world.AddFrameEndTask(_ =>
			{
				try { action(); }
				catch (Exception exception) { Finish(exception.ToString()); }
			});
		}

		/// <summary>
		/// Calls a private SquadManagerBotModule method by name on the seeded manager, so manager
		/// must already be set by SeedFieldSquad; a wrong name makes GetMethod return null and the
		/// call throw.
		/// </summary>
		void Invoke(string name, params object[] args)
		{
			typeof(SquadManagerBotModule).GetMethod(name, Private).Invoke(manager, args);
		}

		/// <summary>
		/// Reads the squad's private state machine, then its current state, and returns the state's
		/// type name, or null when no state is set.
		/// </summary>
		static string State(Squad squad)
		{
			var machine = typeof(Squad).GetField("FuzzyStateMachine", Private).GetValue(squad);
			return machine.GetType().GetField("currentState", Private).GetValue(machine)?.GetType().Name;
		}

		void IWorldLoaded.WorldLoaded(World w, WorldRenderer wr)
		{
			// A missing variable becomes empty, which fails the prefix test below.
			mode = Environment.GetEnvironmentVariable("COVENANT_PLAYTEST") ?? "";
			if (w.Type != WorldType.Regular || w.Map.Title != "Commander Correctness Lab" || !mode.StartsWith("commander-field-", StringComparison.Ordinal))
				return;

			// For example commander-field-egypt-near splits into commander, field, egypt and near,
			// so index 2 is the faction.
			faction = mode.Split('-')[2];
			if (faction != "judah" && faction != "egypt" && faction != "babylon")
				return;

			world = w;
			renderer = wr;
			active = true;
			// Suffixes pick the variant: choke adds a wall line, control spawns no recruits, and
			// near spawns recruits beside the field squad instead of at the home cells.
			choke = mode.EndsWith("-choke", StringComparison.Ordinal);
			control = mode.EndsWith("-control", StringComparison.Ordinal);
			near = mode.EndsWith("-near", StringComparison.Ordinal);
			// Single throws unless exactly one player matches; the enemy is Babylon when Egypt is
			// tested and Egypt otherwise.
			player = w.Players.Single(p => p.InternalName.Equals(faction, StringComparison.OrdinalIgnoreCase));
			enemy = w.Players.Single(p => p.InternalName == (faction == "egypt" ? "Babylon" : "Egypt"));
			player.PlayerActor.Trait<CovenantBotTestPilot>().Activate(true);
			Game.RunAfterTick(() => renderer.Viewport.Center(w.Map.CenterOfCell(new CPos(38, 20))));
			Console.WriteLine("COVENANT_PLAYTEST_STARTED " + mode);
		}

		void ITick.Tick(Actor self)
		{
			if (!active || finished)
				return;

			tick++;
			try
			{
				Tick();
			}
			catch (Exception exception)
			{
				Finish(exception.ToString());
			}
		}

		void Finish(string error = null)
		{
			if (finished)
				return;

			finished = true;
			// A pass needs no error and exactly eleven recorded checks, twelve in choke mode, all
			// true; a check that was never recorded fails the run just as a false one does.
			var passed = error == null && checks.Count == 11 + (choke ? 1 : 0) && checks.Values.All(v => v);
			var report = new
			{
				mode,
				faction,
				choke,
				control,
				near,
				passed,
				error,
				tick,
				map = world.Map.Title,
				timestep = world.Timestep,
				checks,
				reinforcedAt,
				crossedAt,
				damageAt,
				initialHP,
				lowestHP,
				maximumOverlap,
				longestPause,
				samples,
				scope = "Controlled six-unit field rush plus six fresh infantry at home. Fixture sets initial membership and holds recruitment timers, then invokes the native discovery/rush methods once. Native tactical cadence, AttackMove, retreat, pathfinding, collision, weapons and HP damage remain in control. No paid production, hostile fire, arbitrary merge policy, full-game strength or human-input claim."
			};

			try
			{
				// If the output variable is unset, the null path throws here and the run is
				// reported as failed on the console.
				File.WriteAllText(Environment.GetEnvironmentVariable("COVENANT_TEST_OUTPUT"), JsonSerializer.Serialize(report, new JsonSerializerOptions { WriteIndented = true }));
			}
			catch (Exception exception) { passed = false; Console.WriteLine(exception.ToString()); }
			Console.WriteLine("COVENANT_PLAYTEST_" + (passed ? "PASSED " : "FAILED ") + mode);
			Game.RunAfterDelay(2000, Game.Exit);
		}

		void SeedFieldSquad()
		{
			manager = player.PlayerActor.TraitsImplementing<SquadManagerBotModule>().Single(m => !m.IsTraitDisabled);
			// These three timers are pushed to a million ticks so the manager does not recruit or
			// reassign units on its own during the run.
			foreach (var field in new[] { "rushTicks", "minAttackForceDelayTicks", "assignRolesTicks" })
				typeof(SquadManagerBotModule).GetField(field, Private).SetValue(manager, 1000000);

			var prefix = faction == "judah" ? "ju" : faction == "egypt" ? "eg" : "ba";
			var scout = faction == "egypt" ? "eg_light_chariot" : prefix + "_scout_rider";
			var siege = faction == "judah" ? "ju_sling_engine" : faction == "egypt" ? "eg_stone_thrower" : "ba_siege_tower";
			// Lays the six units in a 3 by 2 block from cell 35,19; for example i = 4 gives 35 +
			// 1, 19 + 1 = 36,20. Indices 0 and 1 are scouts, 5 is siege and the rest are spearmen.
			for (var i = 0; i < 6; i++)
				front.Add(Spawn(i < 2 ? scout : i == 5 ? siege : prefix + "_spearman", new CPos(35 + i % 3, 19 + i / 3), player));

			target = Spawn("ba_citadel", new CPos(65, 18), enemy);
			targetHealth = target.Trait<Health>();
			initialHP = lowestHP = targetHealth.HP;

			fieldSquad = new Squad(player.PlayerActor.Trait<ModularBot>(), manager, SquadType.Rush, (target, WVec.Zero));
			manager.Squads.Add(fieldSquad);
			Invoke("AssignUnitsToSquad", fieldSquad, front);
			typeof(SquadManagerBotModule).GetField("attackForceTicks", Private).SetValue(manager, 1);

			if (choke)
			{
				var neutral = world.Players.Single(p => p.InternalName == "Neutral");
				// Builds a wall at x 46 from y 1 to 70 with a two-cell gap at y 19 and 20, the
				// rows the front was spawned on.
				for (var y = 1; y <= 70; y++)
					if (y != 19 && y != 20)
						Spawn("ju_wall", new CPos(46, y), neutral);
			}
		}

		void Reinforce()
		{
			reinforcedAt = tick;
			checks["field-native-march-active-before-recruitment"] = State(fieldSquad) == "GroundUnitsAttackMoveState";

			var prefix = faction == "judah" ? "ju" : faction == "egypt" ? "eg" : "ba";
			var center = fieldSquad.CenterUnit();
			// Free cells within radius 3 of the squad's center unit; near mode indexes the first
			// six, so fewer than six free cells makes cells[i] throw.
			var cells = world.Map.FindTilesInCircle(center.Location, 3, false)
				.Where(cell => world.Map.Contains(cell) && !world.ActorMap.AnyActorsAt(cell))
				.Take(6)
				.ToArray();

			if (!control)
				for (var i = 0; i < 6; i++)
					recruits.Add(Spawn(prefix + "_spearman", near ? cells[i] : new CPos(8 + i % 3, 19 + i / 3), player));

			// Start and last positions are taken when reinforcement begins; Advanced measures
			// progress in x from these starts.
			foreach (var actor in front)
				starts[actor] = last[actor] = actor.CenterPosition;

			checks["declared-control-or-six-fresh-recruits"] = recruits.Count == (control ? 0 : 6);
			// The check name depends on the mode: near requires each recruit within 3 cells
			// (squared distance at most 9), otherwise every front unit must be over 24 cells
			// (squared 576) from each recruit.
			checks[near ? "nearby-recruits-within-native-regroup-radius" : "field-army-over-twenty-four-cells-from-new-recruits"] = near
				? recruits.All(r => (r.Location - center.Location).LengthSquared <= 3 * 3)
				: front.All(FarFromRecruits);

			// Discovery runs once, then the rush attempt once; the checks below read the squad
			// membership these calls leave behind.
			var bot = player.PlayerActor.Trait<ModularBot>();
			Invoke("FindNewUnits", bot);
			Invoke("TryToRushAttack", bot);

			checks[near ? "nearby-recruits-join-local-native-raid" : "distant-recruits-do-not-stretch-existing-field-squad"] = near
				? recruits.All(fieldSquad.Units.Contains)
				: !recruits.Any(fieldSquad.Units.Contains);
			// In control mode the recruit list is empty, so All returns true.
			checks["all-six-recruits-receive-native-offensive-owner"] = recruits.All(OffensivelyOwned);
		}

		bool FarFromRecruits(Actor actor)
		{
			return recruits.All(r => (r.Location - actor.Location).LengthSquared > 24 * 24);
		}

		bool OffensivelyOwned(Actor actor)
		{
			return manager.Squads.Any(s => (s.Type == SquadType.Assault || s.Type == SquadType.Rush) && s.Units.Contains(actor));
		}

		bool Advanced(Actor actor)
		{
			// True when the actor is still alive and has moved at least 6144 world units in x past
			// its recorded start; a dead or removed actor never counts.
			return Alive(actor) && actor.CenterPosition.X - starts[actor].X >= 6144;
		}

		object Sample(Actor actor)
		{
			return new
			{
				id = actor.ActorID,
				type = actor.Info.Name,
				cell = actor.Location.ToString(),
				x = actor.CenterPosition.X,
				y = actor.CenterPosition.Y,
				idle = actor.IsIdle,
				activity = actor.CurrentActivity?.GetType().Name,
				front = front.Contains(actor)
			};
		}
	}

	public static class CovenantFixtureReportWriter
	{
		/// <summary>
		/// Returns true only when serialize and write both succeed; an exception from either goes
		/// to failed and yields false, and finished runs in every case, even if failed itself
		/// throws.
		/// </summary>
		public static bool Write(Func<string> serialize, Action<string> write, Action<Exception> failed, Action finished)
		{
			try
			{
				write(serialize());
				return true;
			}
			catch (Exception exception)
			{
				failed(exception);
				return false;
			}
			finally
			{
				finished();
			}
		}
	}
}
