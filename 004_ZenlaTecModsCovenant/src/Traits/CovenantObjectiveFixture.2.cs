/*
 * Runs an automated acceptance scenario, but only on the "Commander Objective Lab" map when
 * COVENANT_PLAYTEST names a faction, as in "commander-objective-egypt". At tick 25 it spawns an
 * army, carts that give vision, and three enemy structures: a nearby decoy the squad starts on, a
 * visible objective and a hidden citadel. It hands the army to the native squad manager through
 * reflection. From then on each tick records target choice, objective damage, advance and squad
 * overlap. At tick 2000 it evaluates the checks, writes a JSON report to COVENANT_TEST_OUTPUT,
 * prints PASSED or FAILED and exits.
 */
using System; using System.Collections.Generic; using System.IO; using System.Linq; using System.Text.Json;
using ZenlaTec.Graphics; using ZenlaTec.Mods.Common.Traits; using ZenlaTec.Mods.Common.Traits.BotModules.Squads; using ZenlaTec.Primitives; using ZenlaTec.Traits;
namespace ZenlaTec.Mods.Covenant.Traits {
	public class CovenantObjectiveFixtureInfo : TraitInfo<CovenantObjectiveFixture> {
	}
	public sealed class CovenantObjectiveFixture : IWorldLoaded, ITick {
		/// <summary>
		/// Used by reflection to reach the squad manager's non-public instance fields and methods.
		/// </summary>
		const System.Reflection.BindingFlags Private = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic;
		readonly List<Actor> army = new List<Actor>();
		readonly Dictionary<string, bool> checks = new Dictionary<string, bool>();
		readonly List<object> samples = new List<object>();
		World world;
		WorldRenderer renderer;
		Player player, enemy;
		SquadManagerBotModule manager;
		Squad squad;
		Actor objective, decoy, hidden;
		Health objectiveHealth;
		string mode, faction;
		/// <summary>
		/// A zero selectedTick or damagedTick means "not yet observed". Observation starts only
		/// after tick 25, so zero never collides with a real tick.
		/// </summary>
		int tick, overlaps, initialHP, lowestHP, selectedTick, damagedTick, maximumAdvanced;
		bool active, finished;
		bool hiddenChosen;
		Actor Spawn(string type, CPos cell, Player owner) { return world.CreateActor(type, new TypeDictionary { new OwnerInit(owner), new LocationInit(cell) }); }
		void IWorldLoaded.WorldLoaded(World w, WorldRenderer wr) {
			mode = Environment.GetEnvironmentVariable("COVENANT_PLAYTEST") ?? "";
			// Every early return leaves active false, so Tick does nothing on other maps or modes.
			if (w.Type != WorldType.Regular || w.Map.Title != "Commander Objective Lab" || !mode.StartsWith("commander-objective-", StringComparison.Ordinal)) return;
			// Split('-') turns "commander-objective-babylon" into three parts, and part [2] is the
			// faction.
			faction = mode.Split('-')[2];
			if (faction != "judah" && faction != "egypt" && faction != "babylon") return;
			world = w; renderer = wr; active = true;
			// Single throws unless exactly one player matches. This runs outside Tick's try block,
			// so such a failure is not written to the report.
			player = w.Players.Single(p => p.InternalName.Equals(faction, StringComparison.OrdinalIgnoreCase));
			// Egypt fights Babylon, and Judah and Babylon both fight Egypt.
			enemy = w.Players.Single(p => p.InternalName == (faction == "egypt" ? "Babylon" : "Egypt"));
			w.RenderPlayer = player; // Native "Render this player's view" path, not a camera test teleport.
			player.PlayerActor.Trait<CovenantBotTestPilot>().Activate(true);
			Game.RunAfterTick(() => renderer.Viewport.Center(w.Map.CenterOfCell(new CPos(30, 23))));
			Console.WriteLine("COVENANT_PLAYTEST_STARTED " + mode);
		}
		void ITick.Tick(Actor self) {
			if (!active || finished) return;
			tick++;
			// Any exception ends the run through Finish with the error text, which marks it
			// incomplete.
			try { Tick(); } catch (Exception e) { Finish(e.ToString()); }
		}
		void Tick() {
			// Setup is deferred to the end of frame 25, so squad stays null until then and
			// observation below is skipped.
			if (tick == 25) world.AddFrameEndTask(_ => {
				manager = player.PlayerActor.TraitsImplementing<SquadManagerBotModule>().Single(m => !m.IsTraitDisabled);
				// Inherited enemy attack ordering is deliberately outside this test. Neutralize earlier upstream continuations
				// so Start, economy, two pauses and Egypt/Judah/Babylon ActorSquadInput/frontline paths remain identical.
				foreach (var field in new[] { "rushTicks", "minAttackForceDelayTicks", "assignRolesTicks" })
					typeof(SquadManagerBotModule).GetField(field, Private).SetValue(manager, 1000000);
				var soldier = faction == "judah" ? "ju_spearman" : faction == "egypt" ? "eg_spearman" : "ba_spearman";
				// i % 3 gives columns 8 to 10 and i / 3 gives rows 20 to 23, so rows 20 to 22 hold
				// three soldiers each and row 23 holds one.
				for (var i = 0; i < 10; i++) army.Add(Spawn(soldier, new CPos(8 + i % 3, 20 + i / 3), player));
				var baseworks = faction == "judah" ? "ju_royal_camp" : faction == "egypt" ? "eg_palace" : "ba_citadel";
				Spawn(baseworks, new CPos(5, 8), player);
				objective = Spawn("eg_monument_works", new CPos(44, 20), enemy);
				decoy = Spawn("eg_well", new CPos(25, 42), enemy);
				hidden = Spawn("ba_citadel", new CPos(15, 65), enemy);
				var cart = faction == "judah" ? "ju_grain_cart" : faction == "egypt" ? "eg_servant_cart" : "ba_tribute_cart";
				// Keep both carts clear of the inherited throne/camp pause and observable before the first native acquisition.
				Spawn(cart, new CPos(41, 20), player); // only vision for the actual objective
				Spawn(cart, new CPos(25, 38), player); // only vision for the decoy, outside the combat route
				objectiveHealth = objective.Trait<Health>(); initialHP = lowestHP = objectiveHealth.HP;
				// The squad starts aimed at the decoy with zero offset. Switching to the objective
				// must come from the bot itself.
				squad = new Squad(player.PlayerActor.Trait<ModularBot>(), manager, SquadType.Assault, (decoy, WVec.Zero));
				manager.Squads.Add(squad);
				typeof(SquadManagerBotModule).GetMethod("AssignUnitsToSquad", Private).Invoke(manager, new object[] { squad, army });
				// Setting attackForceTicks to 1 makes the manager act on the squad at once instead
				// of waiting out its normal delay.
				typeof(SquadManagerBotModule).GetField("attackForceTicks", Private).SetValue(manager, 1);
			});
			if (squad == null) return;
			var current = CovenantObjectiveBotModule.CurrentTarget(world, squad);
			if (current == objective && selectedTick == 0) selectedTick = tick;
			// Once set, hiddenChosen stays true for the rest of the run.
			hiddenChosen |= player.PlayerActor.Trait<CovenantObjectiveBotModule>().LastSelectedActorId == hidden.ActorID;
			lowestHP = Math.Min(lowestHP, objectiveHealth.HP);
			// Soldiers start at column 8 to 10, so column 28 is about twenty cells east. This
			// keeps the highest count of living soldiers seen there at any one time.
			maximumAdvanced = Math.Max(maximumAdvanced, army.Count(a => a.IsInWorld && !a.IsDead && a.Location.X >= 28));
			if (lowestHP < initialHP && damagedTick == 0) damagedTick = tick;
			// Counts actor ids found more than once across all squads' unit lists, keeping the
			// peak over the run.
			overlaps = Math.Max(overlaps, manager.Squads.SelectMany(s => s.Units).GroupBy(a => a.ActorID).Count(g => g.Count() > 1));
			if (tick == 150) {
				// Both visibility checks are taken once, at tick 150.
				checks["objective-is-actually-visible"] = objective.CanBeViewedByPlayer(player);
				checks["unseen-higher-value-target-stays-hidden"] = player.Shroud.FogEnabled && !player.Shroud.ExploreMapEnabled && !hidden.CanBeViewedByPlayer(player);
			}
			// objectiveHP stores the lowest HP so far, not the current HP.
			if (tick % 50 == 0) samples.Add(new { tick, current = current?.ActorID, objectiveHP = lowestHP, memberCount = squad.Units.Count, getsOrders = manager.Squads.Contains(squad),
				actors = army.Where(a => a.IsInWorld && !a.IsDead).Select(a => new { a.ActorID, position = a.Location.ToString(), idle = a.IsIdle }).ToArray() });
			if (tick is 200 or 1000 or 1975) Game.RunAfterTick(Game.TakeScreenshot);
			if (tick != 2000) return;
			var bot = player.PlayerActor.Trait<CovenantObjectiveBotModule>();
			// The objective must become the squad's target by tick 250.
			checks["native-squad-selects-visible-production-objective"] = selectedTick > 0 && selectedTick <= 250;
			checks["no-selection-of-unseen-higher-value-objective"] = !hiddenChosen;
			// The objective must lose at least a quarter of its HP, using integer division: with
			// 1000 HP, lowestHP must reach 750 or less.
			checks["actual-native-objective-damage"] = damagedTick > 0 && initialHP - lowestHP >= initialHP / 4;
			// At least six soldiers must have been east of column 28 at the same time.
			checks["army-actually-advances-twenty-cells"] = maximumAdvanced >= 6;
			checks["exclusive-native-ownership"] = overlaps == 0;
			// Allows at most 17 decisions and between one and three objective selections.
			checks["bounded-commander-decisions"] = bot.Decisions <= 17 && bot.ObjectivesSelected is > 0 and <= 3;
			checks["normal-native-timestep"] = world.Timestep == 40;
			Finish();
		}
		void Finish(string error = null) {
			if (finished) return; finished = true;
			// The run passes only with all nine checks present and true: two from tick 150 and
			// seven from tick 2000. A run ended early by an error has fewer checks and fails.
			var complete = error == null && checks.Count == 9 && checks.Values.All(v => v);
			try
			{
				// If the write fails, including when COVENANT_TEST_OUTPUT is unset, the catch
				// below prints the error and downgrades the run to FAILED.
				File.WriteAllText(Environment.GetEnvironmentVariable("COVENANT_TEST_OUTPUT"), JsonSerializer.Serialize(new {
					mode, faction, testRunComplete = complete, error, tick, map = world.Map.Title, timestep = world.Timestep,
					checks, selectedTick, damagedTick, initialHP, lowestHP, maximumAdvanced, squadOverlapObservations = overlaps, samples,
					limitation = "Prepared ten-spear native assault initially targets a more nearby low-value well. Two excluded carts provide legitimate vision; a hidden higher-value citadel tests the new planner's vision filter, not the upstream squad's fallback fog behavior. Fixture sets only initial membership/target/recruitment timing, never movement, attacks, damage, cash or stats. Not paid recruitment, hostile-fire survival, reinforcement, save/reload or full-game strength."
				}, new JsonSerializerOptions { WriteIndented = true }));
			}
			catch (Exception e) { complete = false; Console.WriteLine(e.ToString()); }
			Console.WriteLine("COVENANT_PLAYTEST_" + (complete ? "PASSED " : "FAILED ") + mode);
			// Exit is delayed 2000 ms, giving the screenshot queued at tick 1975 and the console
			// output time to finish.
			Game.RunAfterDelay(2000, Game.Exit);
		}
	}
	public class CovenantObjectiveObserverInfo : TraitInfo<CovenantObjectiveObserver> {
	}
	/// <summary>
	/// Always reports the render-player view as unlocked.
	/// </summary>
	public sealed class CovenantObjectiveObserver : IUnlocksRenderPlayer {
		public bool RenderPlayerUnlocked { get { return true; } }
	}
}
