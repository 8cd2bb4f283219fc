/*
 * Sets up and scores a bot reinforcement scenario on the Commander Correctness Lab map for one
 * faction. WorldLoaded takes the faction and the variant flags from the playtest mode. Setup
 * spawns a six-unit front and an enemy citadel target, and in the choke variant a wall with a gap.
 * It hands the front to a new Rush squad and pushes the module's own timers far out. Reinforce
 * spawns six recruits, either at home or beside the squad, snapshots front positions, calls the
 * module's private FindNewUnits and TryToRushAttack once, and records which squads took the
 * recruits. Finish writes the counters, samples and checks to the output file once and exits.
 */
#nullable enable

namespace ZenlaTec.Mods.Covenant.Traits
{
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Linq;
	using System.Reflection;
	using System.Text.Json;
	using ZenlaTec;
	using ZenlaTec.Graphics;
	using ZenlaTec.Mods.Common.Traits;
	using ZenlaTec.Mods.Common.Traits.BotModules.Squads;
	using ZenlaTec.Primitives;
	using ZenlaTec.Traits;

	/// <summary>
	/// Empty info type that lets the fixture be attached as a trait.
	/// </summary>
	public class CovenantFieldReinforcementFixtureInfo : TraitInfo<CovenantFieldReinforcementFixture>
	{
	}

	// Native field fixture only: a controlled native Bot attack reveals a
	// paid faction on a real lane, then six fresh production units arrive
	// at home. Ticks and recruitment attempts are held during deterministic
	// setup; the actual tactical cadence, AttackMove, retreat, pathfinding,
	// collision, weapons and HP damage remain entirely native. No paid
	// production, hostile fire, arbitrary merge policy, full-game strength
	// or human-input claim is made.
	public sealed partial class CovenantFieldReinforcementFixture : IWorldLoaded, ITick
	{
		/// <summary>
		/// Flags used for every reflective access to non-public members of the squad manager and
		/// Squad.
		/// </summary>
		const BindingFlags Private = BindingFlags.Instance | BindingFlags.NonPublic;

		World world = null!;
		WorldRenderer renderer = null!;
		Player player = null!;
		Player enemy = null!;
		SquadManagerBotModule manager = null!;
		Squad fieldSquad = null!;
		readonly List<Actor> front = new();
		readonly List<Actor> recruits = new();
		/// <summary>
		/// Front actor positions captured in Reinforce; NewlyAdvanced measures eastward progress
		/// from these.
		/// </summary>
		readonly Dictionary<Actor, WPos> starts = new();
		readonly Dictionary<Actor, WPos> last = new();
		readonly Dictionary<Actor, int> stationary = new();
		Actor target = null!;
		Health targetHealth = null!;
		readonly Dictionary<string, bool> checks = new();
		readonly List<object> samples = new();
		string? mode;
		string faction = "";
		int tick, maximumOverlap, initialHP, lowestHP, damageAt, longestPause,
			reinforcedAt, crossedAt;
		bool active, finished, choke, control, near;
		bool reinforcing;

		static bool Alive(Actor? a) => a != null && a.IsInWorld && !a.IsDead;
		Actor Spawn(string type, CPos cell, Player owner) =>
			world.CreateActor(type, new TypeDictionary { new OwnerInit(owner), new LocationInit(cell) });

		/// <summary>
		/// Defers work to the end of the current frame and sends any exception to Finish, because
		/// the deferred action runs outside the try block in ITick.Tick.
		/// </summary>
		void Frame(Action action)
		{
			world.AddFrameEndTask(_ =>
			{
				try { action(); }
				catch (Exception e) { Finish(e.ToString()); }
			});
		}

		/// <summary>
		/// Calls a non-public instance method of the squad manager by name; an unknown name throws
		/// through the null-forgiving access.
		/// </summary>
		void Invoke(string name, params object?[] args) =>
			typeof(SquadManagerBotModule).GetMethod(name, Private)!.Invoke(manager, args);

		/// <summary>
		/// Reads the squad's private state machine and returns the current state's type name, or
		/// null when no state is set; Reinforce compares it with GroundUnitsAttackMoveState.
		/// </summary>
		static string? State(Squad squad)
		{
			var machine = typeof(Squad).GetField("FuzzyStateMachine", Private)!.GetValue(squad)!;
			var current = machine.GetType().GetField("currentState", Private)!.GetValue(machine);
			return current?.GetType().Name;
		}

		void IWorldLoaded.WorldLoaded(World w, WorldRenderer wr)
		{
			// The mode must look like commander-field-<faction> with an optional suffix; the third
			// hyphen-separated token is the faction, e.g. commander-field-babylon-choke gives
			// babylon with choke set.
			mode = Environment.GetEnvironmentVariable("COVENANT_PLAYTEST") ?? "";
			if (w.Type != WorldType.Regular || w.Map.Title != "Commander Correctness Lab" ||
				!mode.StartsWith("commander-field-", StringComparison.Ordinal))
				return;
			faction = mode.Split('-')[2];
			if (faction is not ("judah" or "egypt" or "babylon"))
				return;
			world = w;
			renderer = wr;
			active = true;
			choke = mode.EndsWith("-choke", StringComparison.Ordinal);
			control = mode.EndsWith("-control", StringComparison.Ordinal);
			near = mode.EndsWith("-near", StringComparison.Ordinal);
			player = w.Players.Single(p => p.InternalName.Equals(faction, StringComparison.OrdinalIgnoreCase));
			// Egypt fights Babylon; Judah and Babylon both fight Egypt.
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
			// Exceptions from the per-tick logic end the run through Finish instead of propagating
			// into the engine tick.
			try { Tick(); }
			catch (Exception e) { Finish(e.ToString()); }
		}

		void Finish(string? error = null)
		{
			if (finished)
				return;
			finished = true;
			// A pass needs exactly 11 recorded checks, or 12 in the choke variant, all true.
			var pass = error == null && checks.Count == 11 + (choke ? 1 : 0) && checks.Values.All(v => v);
			File.WriteAllText(Environment.GetEnvironmentVariable("COVENANT_TEST_OUTPUT")!, JsonSerializer.Serialize(new
			{
				mode,
				faction,
				choke,
				control,
				near,
				pass,
				error,
				ticks = tick,
				map = world.Map.Title,
				timestep = world.Timestep,
				checks,
				reinforcedTick = reinforcedAt,
				crossedTick = crossedAt,
				damageTick = damageAt,
				initialHP,
				lowestHP,
				maximumOverlap,
				longestPause,
				samples,
				boundary = "Controlled six-unit field rush plus six fresh infantry at home. Fixture sets initial membership and holds recruitment timers, then invokes the native discovery/rush methods once. Native tactical cadence, AttackMove, retreat, pathfinding, collision, weapons and HP damage remain in control. No paid production, hostile fire, arbitrary merge policy, full-game strength or human-input claim."
			}, new JsonSerializerOptions { WriteIndented = true }));
			Console.WriteLine("COVENANT_PLAYTEST_" + (pass ? "PASSED " : "FAILED ") + mode);
			Game.RunAfterDelay(2000, Game.Exit);
		}

		void Setup()
		{
			manager = player.PlayerActor.TraitsImplementing<SquadManagerBotModule>()
				.Single(m => !m.IsTraitDisabled);
			// Setting these timers to 1000000 ticks stops the module from rushing or reassigning
			// roles by itself during the scripted setup.
			foreach (var f in new[] { "rushTicks", "minAttackForceDelayTicks", "assignRolesTicks" })
				typeof(SquadManagerBotModule).GetField(f, Private)!.SetValue(manager, 1000000);
			var owner = faction == "judah" ? "ju" : faction == "egypt" ? "eg" : "ba";
			var scout = faction == "egypt" ? "eg_light_chariot" : owner + "_scout_rider";
			var engine = faction == "judah" ? "ju_sling_engine"
				: faction == "egypt" ? "eg_stone_thrower" : "ba_siege_tower";
			for (var i = 0; i < 6; i++)
				front.Add(Spawn(i < 2 ? scout : i == 5 ? engine : owner + "_spearman", new CPos(35 + i % 3, 19 + i / 3), player));
			target = Spawn("ba_citadel", new CPos(65, 18), enemy);
			targetHealth = target.Trait<Health>();
			initialHP = lowestHP = targetHealth.HP;
			// Establish ownership deterministically.
			fieldSquad = new Squad(player.PlayerActor.Trait<ModularBot>(), manager, SquadType.Rush,
				new ValueTuple<Actor, WVec>(target, WVec.Zero));
			manager.Squads.Add(fieldSquad);
			Invoke("AssignUnitsToSquad", fieldSquad, front);
			// Only this timer is set to 1, unlike the three held at 1000000 above.
			typeof(SquadManagerBotModule).GetField("attackForceTicks", Private)!.SetValue(manager, 1);
			if (choke)
			{
				var neutral = world.Players.Single(p => p.InternalName == "Neutral");
				// A wall at column 46 over rows 1 to 70, skipping rows 19 and 20, leaves a
				// two-cell gap on the front's rows.
				for (var y = 1; y <= 70; y++)
					if (y is < 19 or > 20)
						Spawn("ju_wall", new CPos(46, y), neutral);
			}
		}

		void Reinforce()
		{
			reinforcedAt = tick;
			checks["field-native-march-active-before-recruitment"] = State(fieldSquad) == "GroundUnitsAttackMoveState";
			var owner = faction == "judah" ? "ju" : faction == "egypt" ? "eg" : "ba";
			var center = fieldSquad.CenterUnit();
			// Up to six tiles within 3 cells of the squad center and east of column 46; this local
			// near shadows the near flag, which is read as this.near.
			var near = world.Map.FindTilesInCircle(center.Location, 3, false).Where(map => map.X > 46)
				.Take(6).ToArray();
			if (!control)
				for (var i = 0; i < 6; i++)
					recruits.Add(Spawn(owner + "_spearman", this.near ? near[i] : new CPos(8 + i % 3, 19 + i / 3), player));
			// Snapshotting here makes later movement count only from the moment of reinforcement.
			foreach (var actor in front)
				starts[actor] = last[actor] = actor.CenterPosition;
			checks["declared-control-or-six-fresh-recruits"] = recruits.Count == (control ? 0 : 6);
			// Compares squared world distances: 24 cells of 1024 units gives 24*24*1024*1024 =
			// 603979776, and every front-recruit pair must exceed it.
			checks[this.near ? "nearby-recruits-within-native-regroup-radius" : "field-army-over-twenty-four-cells-from-new-recruits"] =
				this.near ? recruits.All(map => near.Contains(map.Location))
				: front.All(map => recruits.All(n => (map.CenterPosition - n.CenterPosition).HorizontalLengthSquared > 24 * 24 * 1024 * 1024));
			// The module's discovery and rush steps run exactly once here, using the player's own
			// bot trait.
			var bot = player.PlayerActor.Trait<ModularBot>();
			Invoke("FindNewUnits", bot);
			Invoke("TryToRushAttack", bot);
			checks[this.near ? "nearby-recruits-join-local-native-raid" : "distant-recruits-do-not-stretch-existing-field-squad"] =
				this.near ? recruits.All(fieldSquad.Units.Contains) : recruits.All(n => !fieldSquad.Units.Contains(n));
			// In control mode the recruit list is empty, so this check and the other recruit
			// checks hold vacuously.
			checks["all-six-recruits-receive-native-offensive-owner"] = recruits.All(recruit =>
				manager.Squads.Any(s => s.Type is SquadType.Rush or SquadType.Assault &&
				s.Units.Contains(recruit)));
		}

		/// <summary>
		/// True once a live front actor is at least 6 cells (6144 units) east of its snapshot; only
		/// actors stored in starts can be passed.
		/// </summary>
		bool NewlyAdvanced(Actor a) => Alive(a) && a.CenterPosition.X - starts[a].X >= 6 * 1024;
	}
}
