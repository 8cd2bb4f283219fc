/*
 * Runs scripted skirmish playtests whose mode comes from the COVENANT_PLAYTEST environment
 * variable, on two named maps or whenever a skirmish- mode is set. WorldLoaded picks the human and
 * enemy players, snapshots existing actor IDs, creates the probe for the chosen mode and, for some
 * modes, spawns units or activates the bot pilot. Each Tick advances the active probes, records
 * newly created actors, samples squad and readiness data, writes progress JSON and checks the
 * mode's pass condition or the tick deadline. Finish sets the finished flag that stops all later
 * ticks, writes the full JSON report, prints a PASSED or FAILED marker and schedules a screenshot
 * and exit.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ZenlaTec.Graphics;
using ZenlaTec.Mods.Common.Traits;
using ZenlaTec.Mods.Common.Traits.BotModules.Squads;
using ZenlaTec.Primitives;
using System.Text.Json;
using ZenlaTec.Traits;

namespace ZenlaTec.Mods.Covenant.Traits
{
	/// <summary>
	/// Stays inert when mode is null: WorldLoaded clears mode whenever no playtest applies, and
	/// Tick returns at once in that case.
	/// </summary>
	public class CovenantSkirmish : IWorldLoaded, ITick
	{
		/// <summary>
		/// initial holds the actor IDs present at load, so only later actors count as produced.
		/// MeetsSmokeGoals picks the muster building and fighter types by faction; any faction
		/// other than egypt or babylon uses the ju set. It needs at least three created actors,
		/// positive earnings, a living muster in the world and at least one listed fighter type
		/// created. For example, babylon with ba_barracks standing, 3 created actors including a
		/// ba_bowman and 120 earned passes.
		/// </summary>
		HashSet<uint> initial; bool MeetsSmokeGoals(Player p) { var (muster, units) = p.Faction.InternalName switch { "egypt" => ("eg_levy_yard", new[] { "eg_spearman", "eg_archer" }), "babylon" => ("ba_barracks", new[] { "ba_spearman", "ba_bowman" }), _ => ("ju_muster", new[] { "ju_spearman", "ju_slinger" }) }; return created[p.InternalName].Count >= 3 && p.PlayerActor.Trait<PlayerResources>().Earned > 0 && world.Actors.Any(a => a.Owner == p && a.IsInWorld && !a.IsDead && a.Info.Name == muster) && createdTypes[p.InternalName].Overlaps(units); }
		/// <summary>
		/// created and createdTypes are keyed by the internal names of the human and enemy only.
		/// matchBudget is the tick deadline checked at the end of every Tick.
		/// </summary>
		Player human, enemy; World world; WorldRenderer worldRenderer; string mode; int ticks; bool finished; readonly Dictionary<string, HashSet<uint>> created = new(); readonly Dictionary<string, HashSet<string>> createdTypes = new(); readonly List<object> samples = new(); int matchBudget = 18000;
		/// <summary>
		/// squadSoldiers holds the nine non-priest soldiers spawned in skirmish-squad mode.
		/// advancedSoldiers is a set of IDs, so a soldier that reaches the line and then falls back
		/// still counts once.
		/// </summary>
		readonly List<Actor> squadSoldiers = new(); readonly HashSet<uint> advancedSoldiers = new();
		/// <summary>
		/// Worst count of actors found in more than one squad in a single sample, and the tick that
		/// first showed any overlap. Zero means none was seen.
		/// </summary>
		int maximumSquadOverlap, firstSquadOverlapTick;
		/// <summary>
		/// Per-player values in ticks. A firstOffensiveTick of 0 means no offensive squad was seen
		/// yet. readyIdleTicks is the current run of samples with six or more idle, unassigned
		/// fighters, and the maximum keeps its longest run.
		/// </summary>
		readonly Dictionary<string, int> firstOffensiveTick = new(), readyIdleTicks = new(), maximumReadyIdleTicks = new();
		/// <summary>
		/// Each mode creates at most one of these probes, except skirmish-match, which creates only
		/// matchAudio. Unused probes stay null and are skipped by the null-conditional calls in
		/// Tick.
		/// </summary>
		CovenantMusicProbe music; CovenantMatchAudioProbe matchAudio; CovenantProtectionProbe protection; CovenantSquadOwnershipProbe ownership; CovenantAggressionProbe aggression;
		/// <summary>
		/// Returns null when the squad has no current target. HP is null when the target has no
		/// Health trait.
		/// </summary>
		object TargetReport(Squad squad, Player viewer)
		{
			var target = CovenantObjectiveBotModule.CurrentTarget(world, squad);
			return target == null ? null : new
			{
				target.ActorID, target.Info.Name, Position = target.Location.ToString(),
				IsInWorld = target.IsInWorld && !target.IsDead, Visible = target.CanBeViewedByPlayer(viewer), HP = target.TraitOrDefault<Health>()?.HP
			};
		}
		static string NativeState(Squad squad)
		{
			// Reads the squad's private state machine and its current state through reflection. If
			// either field is missing, the chain yields null and the report shows no state name.
			var field = typeof(Squad).GetField("FuzzyStateMachine", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
			var machine = field?.GetValue(squad);
			var state = machine?.GetType().GetField("currentState", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)?.GetValue(machine);
			return state?.GetType().Name;
		}
		void IWorldLoaded.WorldLoaded(World w, WorldRenderer renderer)
		{
			// Any world type other than Regular is ignored, and mode stays null.
			if (w.Type != WorldType.Regular)
				return;
			// The UI audit is scheduled independently of the playtest mode.
			if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("COVENANT_UI_AUDIT_OUTPUT")))
				Game.RunAfterTick(CovenantUiAudit.Run);
			mode = Environment.GetEnvironmentVariable("COVENANT_PLAYTEST");
			// Stops unless the map is one of the two skirmish maps or a skirmish- mode was
			// requested. Clearing mode keeps Tick idle.
			if (w.Map.Title is not ("Judah Skirmish" or "Covenant Skirmish - 1v1") && mode?.StartsWith("skirmish-", StringComparison.Ordinal) != true) { mode = null; return; }
			// With no local player, the single player named Judah becomes the human. Single throws
			// if there is none or more than one.
			world = w; worldRenderer = renderer; human = w.LocalPlayer ?? w.Players.Single(p => p.InternalName == "Judah");
			// The enemy is the one other player named Judah, Opposition or Egypt.
			enemy = w.Players.Single(p => p != human && p.InternalName is "Judah" or "Opposition" or "Egypt");
			// The camera is centred near the human home on these maps even when no playtest mode
			// follows.
			Game.RunAfterTick(() => renderer.Viewport.Center(w.Map.CenterOfCell(human.HomeLocation + new CVec(2, -2))));
			// A non-skirmish mode stops setup after the camera move, leaving Tick inert.
			if (mode is null || !mode.StartsWith("skirmish-", StringComparison.Ordinal)) { mode = null; return; }
			initial = new HashSet<uint>(w.Actors.Select(a => a.ActorID));
			if (mode == "skirmish-music") music = new CovenantMusicProbe(w);
			if (mode == "skirmish-smoke") matchAudio = new CovenantMatchAudioProbe();
			if (mode == "skirmish-protection") protection = new CovenantProtectionProbe(w, human, enemy);
			if (mode == "skirmish-ownership") ownership = new CovenantSquadOwnershipProbe(w, human, enemy);
			if (mode == "skirmish-pressure") aggression = new CovenantAggressionProbe(w, human);
			// Seeds every per-player dictionary for both players before Tick indexes them by
			// internal name.
			foreach (var p in new[] { human, enemy }) { created[p.InternalName] = new(); createdTypes[p.InternalName] = new(); firstOffensiveTick[p.InternalName] = 0; readyIdleTicks[p.InternalName] = maximumReadyIdleTicks[p.InternalName] = 0; }
			if (mode == "skirmish-match")
			{
				matchAudio = new CovenantMatchAudioProbe();
				if (Environment.GetEnvironmentVariable("COVENANT_MATCH_TICKS") is { } raw)
				{
					// A value that fails to parse or falls outside 18000–67500 aborts loading. For
					// example, "30000" is accepted and "10000" throws. A failed parse also leaves
					// matchBudget at 0, but the throw prevents its use.
					if (!int.TryParse(raw, out matchBudget) || matchBudget is < 18_000 or > 67_500)
						throw new InvalidOperationException("Match budget must be 18000-67500 ticks.");
				}
				// The pilot is activated with false only when the human slot is not already a bot.
				if (!human.IsBot)
					human.PlayerActor.Trait<CovenantBotTestPilot>().Activate(false);
			}
				// Replaces the human's existing spearmen and slingers with a fixed 3x3 block
				// centred on cell (14,35). In row order the first four non-centre cells get
				// spearmen, the centre gets the priest and the last four get slingers. A ninth
				// soldier, a spearman, is then added at (14,37).
				if (mode is "skirmish-squad")
				{
					// ToArray materialises the selection before disposing, so the actor collection
					// is not enumerated while it changes.
					foreach (var a in w.Actors.Where(a => a.Owner == human && a.Info.Name is "ju_spearman" or "ju_slinger").ToArray())
						a.Dispose();
					for (var y = -1; y <= 1; y++) for (var x = -1; x <= 1; x++)
					{
						var type = x == 0 && y == 0 ? "ju_priest" : squadSoldiers.Count < 4 ? "ju_spearman" : "ju_slinger";
						var actor = w.CreateActor(type, new TypeDictionary { new OwnerInit(human), new LocationInit(new CPos(14 + x, 35 + y)) });
						if (type != "ju_priest")
							squadSoldiers.Add(actor);
					}
					squadSoldiers.Add(w.CreateActor("ju_spearman", new TypeDictionary { new OwnerInit(human), new LocationInit(new CPos(14, 37)) }));
				// Activate(true) runs only in skirmish-squad mode, after the formation exists.
				human.PlayerActor.Trait<CovenantBotTestPilot>().Activate(true);
			}
			// Printed only for skirmish- modes that reach the end of setup.
			Console.WriteLine($"COVENANT_PLAYTEST_STARTED {mode}");
		}

		/// <summary>
		/// On maps other than the 1v1 map, the colour must be unlocked or equal the reference
		/// colour. On the 1v1 map, it must match the lobby client seated in the slot named by the
		/// player's internal name. An empty slot yields false.
		/// </summary>
		bool NativeColour(Player p) => world.Map.Title != "Covenant Skirmish - 1v1" ? !p.PlayerReference.LockColor || p.Color == p.PlayerReference.Color : world.LobbyInfo.ClientInSlot(p.InternalName) is { } c && p.Color == c.Color;

		/// <summary>
		/// The enemy must be a judah bot. When COVENANT_TEST_NATIVE_BOTS is "1", the human must
		/// also be a judah bot and the local player. Both players need conquest conditions and
		/// native, distinct colours, fog must be on and explore-map off.
		/// </summary>
		bool NativeSetup => enemy.IsBot && enemy.BotType == "judah" &&
			(Environment.GetEnvironmentVariable("COVENANT_TEST_NATIVE_BOTS") != "1" || human.IsBot && human.BotType == "judah" && world.LocalPlayer == human) && new[] { human, enemy }.All(p => p.PlayerActor.TraitOrDefault<ConquestVictoryConditions>() != null) && new[] { human, enemy }.All(NativeColour) && human.Color != enemy.Color && human.Shroud.FogEnabled && !human.Shroud.ExploreMapEnabled;

		void ITick.Tick(Actor self)
		{
			if (mode is null || finished)
				return;
			// ticks increases before the probes run, so they see 1 on the first counted tick.
			ticks++; music?.Tick(ticks); matchAudio?.Tick(ticks); protection?.Tick(ticks); ownership?.Tick(ticks); aggression?.Tick(ticks);
			if (mode == "skirmish-pressure" && ticks >= 2_500)
			{
				Finish(NativeSetup && aggression.Passed, "Native AI must launch and advance both modest attack waves without conflicting squad ownership.");
				return;
			}
			// Samples every 25 ticks for both players. duplicated counts actor IDs that appear in
			// more than one squad, so one actor in both an assault and a defense squad gives 1.
			if (mode == "skirmish-match" && ticks % 25 == 0)
				foreach (var p in new[] { human, enemy })
				{
					var managers = p.PlayerActor.TraitsImplementing<SquadManagerBotModule>().Where(s => !s.IsTraitDisabled).ToArray();
					var squads = managers.SelectMany(s => s.Squads).ToArray();
					p.PlayerActor.Trait<CovenantMatchTelemetry>().Observe(world, p, squads);
					var assigned = squads.SelectMany(s => s.Units).ToHashSet();
					var duplicated = squads.SelectMany(s => s.Units).GroupBy(a => a.ActorID).Count(g => g.Count() > 1);
					if (duplicated > 0 && firstSquadOverlapTick == 0)
						firstSquadOverlapTick = ticks;
					maximumSquadOverlap = Math.Max(maximumSquadOverlap, duplicated);
					if (firstOffensiveTick[p.InternalName] == 0 && squads.Any(s => s.Units.Count > 0 && s.Type is SquadType.Assault or SquadType.Rush))
						firstOffensiveTick[p.InternalName] = ticks;
					// Counts idle, mobile, armed units in the world that sit in no squad and that
					// at least one enabled manager does not exclude.
					var ready = world.Actors.Count(a => a.Owner == p && a.IsInWorld && !a.IsDead && a.IsIdle && a.Info.HasTraitInfo<MobileInfo>() && a.Info.HasTraitInfo<AttackBaseInfo>() && !assigned.Contains(a) && managers.Any(m => !m.Info.ExcludeFromSquadsTypes.Contains(a.Info.Name)));
					// The run grows by 25 per sample while six or more are ready and resets to 0
					// otherwise. Eleven straight samples give 275, which exceeds the 250 limit
					// Finish enforces.
					readyIdleTicks[p.InternalName] = ready >= 6 ? readyIdleTicks[p.InternalName] + 25 : 0;
					maximumReadyIdleTicks[p.InternalName] = Math.Max(maximumReadyIdleTicks[p.InternalName], readyIdleTicks[p.InternalName]);
				}
			if (mode == "skirmish-ownership" && ticks >= 175)
			{
				Finish(NativeSetup && ownership.Passed, "Native assault-to-defense recruitment must leave every unit in exactly one squad.");
				return;
			}
			if (mode == "skirmish-protection" && ticks >= 300)
			{
				Finish(NativeSetup && protection.Passed, "Native protection squads must exclude Priests and Healers and retain a combat-capable leader.");
				return;
			}
			if (mode == "skirmish-match" && ticks % 500 == 0)
			{
				// Every 500 ticks the camera follows the human combat unit nearest the enemy home,
				// measured by squared cell distance.
				var front = world.Actors.Where(a => a.Owner == human && !a.IsDead && a.IsInWorld && (a.Info.Name is "ju_spearman" or "ju_slinger" or "ju_scout_rider" or "ju_sling_engine" || CovenantEgyptRoster.Combat.Contains(a.Info.Name) || CovenantBabylonRoster.Combat.Contains(a.Info.Name))).OrderBy(a => (a.Location - enemy.HomeLocation).LengthSquared).FirstOrDefault();
				if (front != null) Game.RunAfterTick(() => worldRenderer.Viewport.Center(front.CenterPosition));
			}
			// Runs every tick, so any actor of either player that is in the world when sampled is
			// recorded. The sets make repeats harmless.
			foreach (var actor in world.Actors.Where(a => a.IsInWorld && created.ContainsKey(a.Owner.InternalName) && !initial.Contains(a.ActorID)))
			{
				created[actor.Owner.InternalName].Add(actor.ActorID); createdTypes[actor.Owner.InternalName].Add(actor.Info.Name);
			}
			// Screenshots are taken at tick 50 and every 1500 ticks.
			if (ticks == 50 || ticks % 1_500 == 0)
				Game.RunAfterTick(Game.TakeScreenshot);
			if (mode == "skirmish-squad")
			{
				// A soldier counts once it is alive at column 22 or beyond. Passing needs six of
				// the nine by tick 2000.
				foreach (var actor in squadSoldiers.Where(a => !a.IsDead && a.Location.X >= 22))
					advancedSoldiers.Add(actor.ActorID);
				if (ticks >= 2_000)
				{
					Finish(advancedSoldiers.Count >= 6, "A mixed squad must advance at least six of nine soldiers eight cells toward the enemy; priest starts closest to the formation center.");
					return;
				}
			}
			// Input mode rewrites its snapshot every 25 ticks, then returns before the periodic
			// sample, the setup check at 250 and the deadline check below.
			if (mode == "skirmish-input")
			{
				if (ticks % 25 == 0)
				{
					var inputOutput = Environment.GetEnvironmentVariable("COVENANT_TEST_OUTPUT")!;
					Directory.CreateDirectory(Path.GetDirectoryName(inputOutput)!);
					File.WriteAllText(inputOutput, JsonSerializer.Serialize(new { ticks, native = NativeSetup,
						winner = human.WinState.ToString(), viewport = worldRenderer.Viewport.CenterLocation.ToString(),
						selected = world.Selection.Actors.Select(a => new { a.ActorID, a.Info.Name, Position = a.Location.ToString() }).ToArray(),
						groups = world.ControlGroups.Groups.Select((name, index) => new { name, Actors = world.ControlGroups.GetActorsInControlGroup(index).Select(a => a.ActorID).ToArray() }).ToArray(),
						createGroupBinding = Game.ModData.Hotkeys["ControlGroupCreate01"].GetValue().ToString(),
						human.PlayerActor.Trait<PlayerResources>().Spent, powers = human.PlayerActor.Trait<SupportPowerManager>().Powers.Select(p => new
						{ p.Key, p.Value.Ready, p.Value.Active, p.Value.Disabled, p.Value.RemainingTicks }).ToArray(),
						movement = world.Actors.Where(a => a.Owner == human && !a.IsDead && a.OccupiesSpace != null).Select(a => new
						{ a.ActorID, a.Info.Name, Position = a.Location.ToString(), Activity = a.CurrentActivity?.GetType().Name,
							Rally = a.TraitsImplementing<DamageMultiplier>().Any(m => m.Info.RequiresCondition?.Expression == "covenant-rally" && !m.IsTraitDisabled)
						}).ToArray()
					}, new JsonSerializerOptions { WriteIndented = true }));
				}
				return;
			}
			// Every 250 ticks a sample is kept in memory for the final report, and progress.json
			// beside the output file is overwritten with the latest sample.
			if (ticks % 250 == 0)
			{
				var sample = new { ticks, seed = world.LobbyInfo.GlobalSettings.RandomSeed, audio = matchAudio?.Latest, players = new[] { human, enemy }.Select(p => new
				{
					p.InternalName, Status = p.WinState.ToString(), Power = new
					{
						provided = p.PlayerActor.Trait<PowerManager>().PowerProvided,
						drained = p.PlayerActor.Trait<PowerManager>().PowerDrained,
						excess = p.PlayerActor.Trait<PowerManager>().ExcessPower,
						cisternCancellations = p.PlayerActor.Trait<CovenantWaterRecoveryBotModule>().EmergencyCancellations
					},
					Earned = p.PlayerActor.Trait<PlayerResources>().Earned, Spent = p.PlayerActor.Trait<PlayerResources>().Spent,
					UnitCount = world.Actors.Count(a => a.Owner == p && !a.IsDead), Produced = created[p.InternalName].Count,
					Kills = p.PlayerActor.Trait<PlayerStatistics>().UnitsKilled, Match = mode == "skirmish-match" ? p.PlayerActor.Trait<CovenantMatchTelemetry>().Report : null,
					Buildings = p.PlayerActor.Trait<PlayerStatistics>().BuildingsKilled,
					Structures = world.Actors.Where(a => a.Owner == p && a.IsInWorld && !a.IsDead && a.Info.HasTraitInfo<BuildingInfo>()).Select(a => new { a.ActorID, a.Info.Name, Position = a.Location.ToString(), HP = a.TraitOrDefault<Health>()?.HP, Required = a.Info.TraitInfoOrDefault<MustBeDestroyedInfo>()?.RequiredForShortGame }).ToArray(),
					Units = world.Actors.Where(a => a.Owner == p && !a.IsDead && a.Info.HasTraitInfo<MobileInfo>()).Select(a => new
					{
						a.ActorID, a.Info.Name, Position = a.Location.ToString(), a.IsIdle, X = a.CenterPosition.X, Y = a.CenterPosition.Y, Activity = a.CurrentActivity?.GetType().Name
					}).ToArray(),
					Squads = p.PlayerActor.TraitsImplementing<SquadManagerBotModule>().Where(s => !s.IsTraitDisabled).SelectMany(s => s.Squads).Select(s => new
					{
						Type = s.Type.ToString(), NativeState = NativeState(s), Target = TargetReport(s, p), Nodes = s.Serialize().Nodes.ToDictionary(n => n.Key, n => n.Value.Value)
					}).ToArray()
				}).ToArray() };
				samples.Add(sample);
				File.WriteAllText(Path.Combine(Path.GetDirectoryName(Environment.GetEnvironmentVariable("COVENANT_TEST_OUTPUT")!)!, "progress.json"),
					JsonSerializer.Serialize(sample, new JsonSerializerOptions { WriteIndented = true }));
			}
			// Runs after the sample, so the tick-250 sample is recorded before a failed setup ends
			// the run.
			if (ticks == 250 && !NativeSetup)
			{
				Finish(false, "Native bot, fog or conquest conditions are missing.");
				return;
			}
			if (mode == "skirmish-music" && ticks >= 1_650)
			{
				Finish(NativeSetup && music.Passed, "Five Judah tracks must stream through the real native music engine and preserve playback controls.");
				return;
			}
			if (mode == "skirmish-startup" && ticks >= 300)
			{
				Finish(NativeSetup && human.WinState == WinState.Undefined && world.Actors.Any(a => a.Owner == human && a.Info.Name == (human.Faction.InternalName is "egypt" ? "eg_granary" : human.Faction.InternalName is "babylon" ? "ba_storehouse" : "ju_granary") && !a.IsDead), "Short renderer startup check with native map, fog, player camp and UI; not a production or full-game acceptance test.");
				return;
			}
			if (mode == "skirmish-smoke" && ticks >= 2_250)
			{
				// The human is judged only when it is a bot. Otherwise only the enemy must meet
				// the smoke goals.
				var players = human.IsBot ? new[] { human, enemy } : new[] { enemy };
				Finish(NativeSetup && players.All(MeetsSmokeGoals), "Each tested native bot must harvest, build its faction muster and produce faction fighters.");
			}
			// Ends once both players have a decided win state. It needs one winner, one loser and
			// at least five created actors per player.
			if (mode == "skirmish-match" && human.WinState != WinState.Undefined && enemy.WinState != WinState.Undefined)
				Finish(NativeSetup && new[] { human, enemy }.Any(p => p.WinState == WinState.Won) && new[] { human, enemy }.Any(p => p.WinState == WinState.Lost) && created.Values.All(v => v.Count >= 5), "Complete native bot-piloted match; no scripted damage or reinforcements.");
			// The finished check keeps a run that just concluded above from being overwritten by a
			// deadline failure in the same tick.
			if (!finished && ticks >= matchBudget)
				Finish(false, $"Match exceeded the {matchBudget}-tick deadline.");
		}

		void Finish(bool passed, string detail)
		{
			if (mode == "skirmish-match")
			{
				// In match mode, any squad overlap or a readiness run over 250 ticks turns a pass
				// into a failure and extends the detail text.
				if (maximumSquadOverlap > 0)
				{
					passed = false;
					detail += " Conflicting native squad memberships were observed.";
				}
				if (maximumReadyIdleTicks.Values.Any(t => t > 250))
				{
					passed = false;
					detail += " Six ready unassigned fighters waited longer than ten seconds.";
				}
			}
			// Setting finished first makes every later Tick return immediately.
			finished = true;
			var output = Environment.GetEnvironmentVariable("COVENANT_TEST_OUTPUT")!;
			Directory.CreateDirectory(Path.GetDirectoryName(output)!);
			File.WriteAllText(output, JsonSerializer.Serialize(new { mode, passed, ticks, detail, native = NativeSetup, map = world.Map.Title,
				matchBudget, Human = human.WinState.ToString(), Enemy = enemy.WinState.ToString(), enemy.BotType, seed = world.LobbyInfo.GlobalSettings.RandomSeed, timestep = world.Timestep, matchTelemetry = new[] { human, enemy }.ToDictionary(p => p.InternalName, p => p.PlayerActor.Trait<CovenantMatchTelemetry>().Report), squadOwnership = new {
					passed = maximumSquadOverlap == 0, maximumSquadOverlap, firstOverlapTick = firstSquadOverlapTick, sampleEveryTicks = 25 },
				opening = new { firstOffensiveTick, maximumReadyIdleTicks, readyFighterMinimum = 6, sampleEveryTicks = 25,
					note = "Passive native squad/readiness observations, not a promise of constant combat or a ban on tactical retreat." },
				setup = new
				{
					HumanColour = human.Color.ToString(), EnemyColour = enemy.Color.ToString(),
					HumanCamp = human.HomeLocation.ToString(), EnemyCamp = enemy.HomeLocation.ToString(),
					slots = world.LobbyInfo.Slots.Count, nativeBots = new[] { human, enemy }.All(p => p.IsBot && p.BotType == "judah"),
					testOverride = world.LobbyInfo.GlobalSettings.OptionOrDefault("covenant-test-native-bots", "False"),
					Players = new[] { human, enemy }.Select(p => new
					{
						p.InternalName, p.IsBot, p.BotType, AutoTarget = world.Actors.Where(a => a.Owner == p && a.IsInWorld && !a.IsDead)
							.SelectMany(a => a.TraitsImplementing<AutoTarget>()).GroupBy(a => a.Stance.ToString()).ToDictionary(g => g.Key, g => g.Count())
					}).ToArray()
				},
				advancedSoldiers = advancedSoldiers.Count, Protection = protection?.Report, Ownership = ownership?.Report, Pressure = aggression?.Report,
				Factions = new { Human = human.Faction.InternalName, Enemy = enemy.Faction.InternalName },
				created = created.ToDictionary(p => p.Key, p => p.Value.Count), createdTypes, samples, music = music?.Report, audio = matchAudio?.Report }, new JsonSerializerOptions { WriteIndented = true }));
			Console.WriteLine($"COVENANT_PLAYTEST_{(passed ? "PASSED" : "FAILED")} {mode}");
			// The screenshot is scheduled before the exit, so it is taken first.
			Game.RunAfterDelay(2_000, Game.TakeScreenshot);
			Game.RunAfterDelay(3_500, Game.Exit);
		}
	}
}
