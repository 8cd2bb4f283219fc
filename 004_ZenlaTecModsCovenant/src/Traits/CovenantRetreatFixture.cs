/*
 * Stages a scripted retreat-and-counterattack scenario for a bot's squad manager and records
 * whether the engine's own squad logic gets through it; it runs only on a matching map when a
 * matching environment variable is set. WorldLoaded arms the fixture, and each later tick drives
 * the phases in order: spawn wounded fighters and a larger hold-fire enemy force, wait for a flee
 * state read through reflection, add reinforcements once the survivors are home, cut the enemy
 * down to three once all nine are in one offensive squad, then measure damage and advance.
 * Spawning and removal run as frame-end tasks, while observation runs inside the tick. At tick
 * 3000 the checks are evaluated and Finish writes a JSON report and exits.
 */
using System.Reflection;
using System.Text.Json;
using ZenlaTec.Graphics;
using ZenlaTec.Mods.Common.Traits;
using ZenlaTec.Mods.Common.Traits.BotModules.Squads;
using ZenlaTec.Primitives;
using ZenlaTec.Traits;

namespace ZenlaTec.Mods.Covenant.Traits
{
	public sealed class CovenantRetreatFixture : IWorldLoaded, ITick
	{
		/// <summary>
		/// Used by State to read non-public instance fields of the squad and of its state machine.
		/// </summary>
		const BindingFlags Private = BindingFlags.Instance | BindingFlags.NonPublic;
		World world;
		WorldRenderer renderer;
		Player player, enemy;
		SquadManagerBotModule manager;
		Actor home, enemyCamp;
		string mode, faction, prefix;
		/// <summary>
		/// Tick stamps for each phase. Zero means the phase was not reached, because tick is
		/// incremented before the first Tick call.
		/// </summary>
		int tick, fledAt, homeAt, reinforcedAt, combinedAt, reducedAt, damageAt;
		/// <summary>
		/// Running extremes kept across all observed ticks.
		/// </summary>
		int initialEnemyHP, lowestEnemyHP, maximumAdvanced, maximumCrossed, maximumOverlap;
		/// <summary>
		/// adding and reducing latch so the reinforcement and reduction tasks are each queued only
		/// once.
		/// </summary>
		bool active, finished, choke, adding, reducing;
		readonly List<Actor> originals = [], reinforcements = [], enemies = [], retained = [];
		readonly Dictionary<Actor, Health> health = [];
		readonly Dictionary<Actor, int> starts = [];
		readonly Dictionary<string, bool> checks = [];
		readonly List<object> samples = [], events = [];

		static bool Alive(Actor a) { return a != null && a.IsInWorld && !a.IsDead; }
		Actor Spawn(string type, CPos cell, Player owner, bool holdFire = false, int percentHealth = 100)
		{
			// HealthInit takes a percentage, so the original spearmen start at 25 percent and
			// every other actor starts at full health.
			var initializers = new TypeDictionary { new OwnerInit(owner), new LocationInit(cell), new HealthInit(percentHealth, false) };
			if (holdFire)
				initializers.Add(new StanceInit(world.Map.Rules.Actors[type].TraitInfo<AutoTargetInfo>(), UnitStance.HoldFire));
			var actor = world.CreateActor(type, initializers);
			var actorHealth = actor.TraitOrDefault<Health>();
			if (actorHealth != null)
				health[actor] = actorHealth;
			return actor;
		}

		void IWorldLoaded.WorldLoaded(World w, WorldRenderer wr)
		{
			mode = Environment.GetEnvironmentVariable("COVENANT_PLAYTEST") ?? "";
			if (w.Type != WorldType.Regular || w.Map.Title != "Commander Correctness Lab" || !mode.StartsWith("commander-retreat-", StringComparison.Ordinal))
				return;
			// For example, "commander-retreat-egypt-choke" splits into four parts and index 2
			// gives "egypt". A bare "commander-retreat-" gives an empty faction, which the next
			// check rejects.
			faction = mode.Split('-')[2];
			if (faction is not ("judah" or "egypt" or "babylon"))
				return;
			world = w; renderer = wr; active = true; choke = mode.EndsWith("-choke", StringComparison.Ordinal);
			prefix = faction == "judah" ? "ju" : faction == "egypt" ? "eg" : "ba";
			// Single throws unless exactly one player matches. The enemy is Babylon when playing
			// Egypt, and Egypt otherwise.
			player = w.Players.Single(p => p.InternalName.Equals(faction, StringComparison.OrdinalIgnoreCase));
			enemy = w.Players.Single(p => p.InternalName == (faction == "egypt" ? "Babylon" : "Egypt"));
			player.PlayerActor.Trait<CovenantBotTestPilot>().Activate(true);
			Game.RunAfterTick(() => renderer.Viewport.Center(w.Map.CenterOfCell(new CPos(25, 20))));
			Console.WriteLine("COVENANT_PLAYTEST_STARTED " + mode);
		}

		/// <summary>
		/// Defers work to the end of the world frame so that actors are created or disposed outside
		/// the tick. Exceptions there are reported through Finish, because the try in ITick.Tick
		/// has already returned by then.
		/// </summary>
		void Frame(Action action)
		{
			world.AddFrameEndTask(_ =>
			{
				try { action(); }
				catch (Exception e) { Finish(e.ToString()); }
			});
		}

		static string State(Squad squad)
		{
			// Reads the squad's private state machine, then its current state, and returns that
			// state's type name, or null if there is no current state.
			var machine = typeof(Squad).GetField("FuzzyStateMachine", Private).GetValue(squad);
			return machine.GetType().GetField("currentState", Private).GetValue(machine)?.GetType().Name;
		}

		static bool CanAttack(IReadOnlyCollection<Actor> own, IReadOnlyCollection<Actor> foes)
		{
			// Looks up the fuzzy evaluator by name and invokes CanAttack on its static Default
			// instance, so the fixture sees the same verdict the squads use.
			var type = typeof(Squad).Assembly.GetType("ZenlaTec.Mods.Common.Traits.BotModules.Squads.AttackOrFleeFuzzy", true);
			var instance = type.GetField("Default", BindingFlags.Public | BindingFlags.Static).GetValue(null);
			return (bool)type.GetMethod("CanAttack", BindingFlags.Instance | BindingFlags.Public).Invoke(instance, [own, foes]);
		}

		void ITick.Tick(Actor self)
		{
			if (!active || finished)
				return;
			// Counts only ticks while the fixture is active, so all stamps and the 3000 limit are
			// relative to arming.
			tick++;
			try { Tick(); }
			catch (Exception e) { Finish(e.ToString()); }
		}

		void Tick()
		{
			// One-time setup. For the six originals, i % 3 and i / 3 lay out a 3×2 block: i = 4
			// lands on (25, 20). The eighteen enemies fill three columns by six rows, from (40,
			// 17) to (42, 22).
			if (tick == 25)
				Frame(() =>
				{
					// Single requires exactly one enabled squad manager on the player.
					manager = player.PlayerActor.TraitsImplementing<SquadManagerBotModule>().Single(m => !((ConditionalTrait<SquadManagerBotModuleInfo>)m).IsTraitDisabled);
					home = Spawn(faction == "judah" ? "ju_royal_camp" : faction == "egypt" ? "eg_palace" : "ba_citadel", new CPos(7, 18), player);
					for (var i = 0; i < 6; i++)
						originals.Add(Spawn(prefix + "_spearman", new CPos(24 + i % 3, 19 + i / 3), player, percentHealth: 25));
					enemyCamp = Spawn("ju_royal_camp", new CPos(47, 18), enemy);
					for (var i = 0; i < 18; i++)
						enemies.Add(Spawn("ju_spearman", new CPos(40 + i % 3, 17 + i / 3), enemy, true));
					// Expects the fuzzy logic to judge six wounded fighters unable to take on
					// eighteen.
					checks["native-fuzzy-wounded-force-outmatched"] = !CanAttack(originals, enemies);
					if (choke)
					{
						var neutral = world.Players.Single(p => p.InternalName == "Neutral");
						// Builds a wall down column 31 with only rows 19 and 20 open, which forms
						// the two-cell choke.
						for (var y = 1; y <= 70; y++)
							if (y is not (19 or 20))
								Spawn("ju_wall", new CPos(31, y), neutral);
					}
				});
			// Stays null until the setup task has run, so observation begins a frame after tick
			// 25.
			if (manager == null)
				return;
			var squads = manager.Squads.Where(s => s.IsValid).ToArray();
			// Counts actor IDs that appear in more than one valid squad and keeps the worst value
			// seen.
			maximumOverlap = Math.Max(maximumOverlap, squads.SelectMany(s => s.Units).GroupBy(a => a.ActorID).Count(g => g.Count() > 1));
			if (fledAt == 0 && squads.Any(s => s.Units.Any(originals.Contains) && State(s) == "GroundUnitsFleeState"))
			{
				fledAt = tick;
				events.Add(new { Tick = tick, Event = "native-flee" });
			}
			// A cell is 1024 world units, so this requires every original to be within six cells
			// of home. Since fledAt is checked first, home can be stamped in the same tick as the
			// flee.
			if (fledAt > 0 && !adding && originals.All(a => (a.CenterPosition - home.CenterPosition).Length <= 6 * 1024))
			{
				adding = true; homeAt = tick;
				events.Add(new { Tick = tick, Event = "survivors-at-home" });
				Frame(() =>
				{
					for (var i = 0; i < 2; i++)
						reinforcements.Add(Spawn(prefix + "_spearman", new CPos(12, 19 + i * 2), player));
					var extra = faction == "judah" ? "ju_sling_engine" : faction == "egypt" ? "eg_stone_thrower" : "ba_ram";
					reinforcements.Add(Spawn(extra, new CPos(12, 23), player));
					reinforcedAt = tick;
					events.Add(new { Tick = tick, Event = "controlled-reinforcements" });
				});
			}
			var army = originals.Concat(reinforcements).ToArray();
			// Until the reinforcement task has set reinforcedAt, army holds only the six
			// originals, so this waits for one Rush or Assault squad that contains all nine.
			if (reinforcedAt > 0 && !reducing && squads.Any(s => s.Type is SquadType.Rush or SquadType.Assault && army.All(s.Units.Contains)))
			{
				reducing = true; combinedAt = tick;
				events.Add(new { Tick = tick, Event = "native-combined-nine" });
				Frame(() =>
				{
					// Keeps the first three living enemies and disposes of the rest.
					retained.AddRange(enemies.Where(Alive).Take(3));
					foreach (var removed in enemies.Where(a => Alive(a) && !retained.Contains(a)))
						removed.Dispose();
					reducedAt = tick;
					// Baseline for the damage check. lowestEnemyHP then only falls from here.
					initialEnemyHP = lowestEnemyHP = retained.Sum(a => health[a].HP);
					foreach (var attacker in army)
						starts[attacker] = attacker.CenterPosition.X;
					checks["native-fuzzy-reinforced-force-can-attack"] = retained.Count == 3 && CanAttack(army, retained);
					events.Add(new { Tick = tick, Event = "controlled-threat-reduction", Actors = retained.Select(a => a.ActorID).ToArray() });
				});
			}
			if (reducedAt > 0)
			{
				lowestEnemyHP = Math.Min(lowestEnemyHP, retained.Sum(a => health[a].HP));
				if (lowestEnemyHP < initialEnemyHP && damageAt == 0)
				{
					damageAt = tick;
					events.Add(new { Tick = tick, Event = "native-counterattack-damage" });
				}
				var offensive = squads.Where(s => s.Type is SquadType.Rush or SquadType.Assault).SelectMany(s => s.Units).ToHashSet();
				// A fighter counts as advanced when it is alive, in an offensive squad, and at
				// least twelve cells (12 × 1024) east of its start.
				maximumAdvanced = Math.Max(maximumAdvanced, army.Count(a => Alive(a) && offensive.Contains(a) && a.CenterPosition.X - starts[a] >= 12 * 1024));
				// Column 31 is the wall line, so X > 31 means the unit is past the choke.
				maximumCrossed = Math.Max(maximumCrossed, army.Count(a => Alive(a) && offensive.Contains(a) && a.Location.X > 31));
			}
			// Samples squad states and army positions every 25 ticks for the report.
			if (tick % 25 == 0)
				samples.Add(new
				{
					Tick = tick,
					Squads = squads.Select(s => new { Type = s.Type.ToString(), Native = State(s), Units = s.Units.Select(a => a.ActorID).ToArray() }).ToArray(),
					Army = army.Where(Alive).Select(a => new { ID = a.ActorID, Type = a.Info.Name, Cell = a.Location.ToString(), Idle = a.IsIdle }).ToArray(),
					LowestEnemyHP = lowestEnemyHP
				});
			if (tick is 300 or 1500 or 2975)
				Game.RunAfterTick(Game.TakeScreenshot);
			// All checks are evaluated once, at tick 3000.
			if (tick != 3000)
				return;
			checks["native-flee-state-observed"] = fledAt > 0;
			// The comparison is strict, so reaching home in the same tick as the flee fails this
			// check.
			checks["six-survivors-return-within-six-cells-of-home"] = homeAt > fledAt;
			checks["three-controlled-reinforcements-only-after-return"] = reinforcedAt >= homeAt && homeAt > 0 && reinforcements.Count == 3;
			checks["native-recruits-survivors-and-reinforcements-together"] = combinedAt > reinforcedAt;
			checks["threat-reduced-only-after-native-recruitment"] = reducedAt >= combinedAt && combinedAt > 0;
			checks["all-nine-fighters-survive"] = army.Length == 9 && army.All(Alive);
			checks["eight-fighters-counterattack-twelve-cells-in-native-squads"] = maximumAdvanced >= 8;
			// Requires a drop of at least a quarter of the starting HP under integer division. For
			// example, 300 initial HP needs the lowest value to reach 225 or below.
			checks["actual-native-counterattack-damage"] = damageAt > reducedAt && initialEnemyHP > 0 && initialEnemyHP - lowestEnemyHP >= initialEnemyHP / 4;
			checks["exclusive-native-squad-ownership"] = maximumOverlap == 0;
			checks["normal-native-timestep"] = world.Timestep == 40;
			if (choke)
				checks["eight-fighters-cross-two-cell-choke"] = maximumCrossed >= 8;
			Finish();
		}

		void Finish(string error = null)
		{
			// Guards against a second write, for example when an exception follows a completed
			// run.
			if (finished) return;
			finished = true;
			// Setup and reduction add one check each, and the final evaluation adds ten, making
			// twelve; the choke adds a thirteenth. If a queued task never ran, its check is
			// missing and the run fails.
			var passed = error == null && checks.Count == (choke ? 13 : 12) && checks.Values.All(v => v);
			// The report path comes from COVENANT_TEST_OUTPUT, and all stamps, extremes, events
			// and samples are serialized as indented JSON.
			File.WriteAllText(Environment.GetEnvironmentVariable("COVENANT_TEST_OUTPUT"), JsonSerializer.Serialize(
				new { Mode = mode, Faction = faction, Choke = choke, Passed = passed, Error = error, Tick = tick, Map = world.Map.Title,
					Timestep = world.Timestep, Checks = checks, FledAt = fledAt, HomeAt = homeAt,
					ReinforcedAt = reinforcedAt, CombinedAt = combinedAt, ReducedAt = reducedAt,
					CounterattackDamageAt = damageAt, InitialEnemyHP = initialEnemyHP,
					LowestEnemyHP = lowestEnemyHP, MaximumAdvancedUnits = maximumAdvanced,
					MaximumUnitsCrossingLine = maximumCrossed, MaximumSquadOverlap = maximumOverlap,
					Events = events, Samples = samples,
					Scope = "Controlled native six-fighter withdrawal at 25 percent initial health against eighteen HoldFire spearmen. Three full-health mixed-speed reinforcements are spawned only after physical home return; threats reduce to three only after native recruitment combines all nine. Native timers, recruitment, state changes, movement, pathfinding, weapons and damage are not overridden; no post-spawn healing. Read-only FSM reflection and native fuzzy evaluation observe decisions. Optional neutral two-cell choke. Not paid recruitment, hostile-fire retreat survival, general army merging, save/reload or full-game strength." },
				new JsonSerializerOptions { WriteIndented = true }));
			Console.WriteLine("COVENANT_PLAYTEST_" + (passed ? "PASSED " : "FAILED ") + mode);
			// Exits the game after a 2000 ms delay.
			Game.RunAfterDelay(2000, Game.Exit);
		}
	}

	/// <summary>
	/// Fixed lists of actor type names. LegacyUnits is spearman, slinger and grain cart followed by
	/// the four NewUnits, and Units starts with those same seven in the same order.
	/// </summary>
	internal static class CovenantRoster
	{
		public static readonly string[] NewUnits = ["ju_scout_rider", "ju_envoy", "ju_priest", "ju_sling_engine"];
		public static readonly string[] NewBuildings = ["ju_stable", "ju_scribe_house", "ju_temple_court", "ju_siege_yard"];
		public static readonly string[] LegacyUnits = ["ju_spearman", "ju_slinger", "ju_grain_cart", "ju_scout_rider", "ju_envoy", "ju_priest", "ju_sling_engine"];
		public static readonly string[] Units = ["ju_spearman", "ju_slinger", "ju_grain_cart", "ju_scout_rider", "ju_envoy", "ju_priest", "ju_sling_engine", "ju_archer", "ju_shield_guard", "ju_ambusher", "ju_agent", "ju_healer", "ju_covered_wagon", "ju_camp_wagon", "ju_benjaminite_bowman", "ju_mighty_man"];
		public static readonly string[] FightingInfantry = ["ju_spearman", "ju_slinger", "ju_archer", "ju_shield_guard", "ju_ambusher", "ju_benjaminite_bowman", "ju_mighty_man"];
		public static readonly string[] Buildings = ["ju_royal_camp", "ju_granary", "ju_well", "ju_muster", "ju_watchtower", "ju_repair_tent", "ju_stable", "ju_scribe_house", "ju_temple_court", "ju_siege_yard", "ju_armory", "ju_tabernacle", "ju_wall", "ju_gate", "ju_gate_ns"];
		public static readonly string[] StateBuildings = ["ju_granary", "ju_well", "ju_muster", "ju_watchtower", "ju_stable", "ju_scribe_house", "ju_temple_court", "ju_siege_yard", "ju_repair_tent", "ju_royal_camp", "ju_armory", "ju_tabernacle"];
	}
}
