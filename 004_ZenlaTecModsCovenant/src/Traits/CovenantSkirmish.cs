/*
 * Runs scripted skirmish playtests chosen by the COVENANT_PLAYTEST environment variable and writes
 * a pass/fail JSON report. WorldLoaded picks the mode, finds the human and enemy players,
 * snapshots the starting actors and creates the probes and observers that mode needs. Tick then
 * advances a shared tick counter, feeds the probes, samples squad and production state, and checks
 * that mode's finish condition. Finish is the single exit: it folds observer and squad results
 * into the verdict, sets the finished flag so later ticks do nothing, writes the report, and
 * schedules a screenshot and exit.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using ZenlaTec.Graphics;
using ZenlaTec.Mods.Common.Traits;
using ZenlaTec.Primitives;
using ZenlaTec.Traits;

namespace ZenlaTec.Mods.Covenant.Traits
{
	public class CovenantSkirmish : IWorldLoaded, ITick
	{
		/// <summary>
		/// Actor IDs per player name that were not in the starting snapshot. Only the human and
		/// enemy names are keys, so actors of any other owner are never counted.
		/// </summary>
		private readonly Dictionary<string, HashSet<uint>> created = new Dictionary<string, HashSet<uint>>();
		/// <summary>
		/// Every actor type name seen among a player's non-starting actors. It is filled on every
		/// tick, but being a set it holds each name once.
		/// </summary>
		private readonly Dictionary<string, HashSet<string>> createdTypes = new();
		/// <summary>
		/// Per player, how many distinct non-starting actor IDs of each type were seen. An ID
		/// counts once because it is only added when it first enters created.
		/// </summary>
		private readonly Dictionary<string, Dictionary<string, int>> producedByType = new();
		/// <summary>
		/// Per player, the tick at which each actor type was first seen; TryAdd keeps the earliest
		/// tick.
		/// </summary>
		private readonly Dictionary<string, Dictionary<string, int>> firstProducedTick = new();
		/// <summary>
		/// Every 250-tick sample in order, kept for the final report; the list only grows during a
		/// run.
		/// </summary>
		private readonly List<object> samples = new();
		/// <summary>
		/// The nine soldiers spawned for skirmish-squad; the priest is left out.
		/// </summary>
		private readonly List<Actor> squadSoldiers = new();
		/// <summary>
		/// Soldiers that ever reached X &gt;= 22. A soldier stays counted even if it later dies or
		/// falls back.
		/// </summary>
		private readonly HashSet<uint> advancedSoldiers = new();
		private readonly Dictionary<string, int> firstOffensiveTick = new();
		/// <summary>
		/// Ticks for which a player has kept at least six ready, unassigned fighters, in steps of
		/// 25. Any sample with fewer resets it to zero.
		/// </summary>
		private readonly Dictionary<string, int> readyIdleTicks = new();
		private readonly Dictionary<string, int> maximumReadyIdleTicks = new();
		/// <summary>
		/// Tick deadline for a run; COVENANT_MATCH_TICKS may override it in skirmish-match, but
		/// only with a value from 18000 to 67500.
		/// </summary>
		private int matchBudget = 18000;

		/// <summary>
		/// Actor IDs present at world load; actors with these IDs are never counted as produced.
		/// </summary>
		HashSet<uint> initial;
		Player human, enemy;
		World world;
		WorldRenderer worldRenderer;
		string mode;
		int ticks;
		bool finished;
		/// <summary>
		/// Both overlap fields are shared by the two players: the largest count of actors found in
		/// more than one squad at once, and the first tick any overlap was seen (0 means none yet).
		/// </summary>
		int maximumSquadOverlap;
		int firstSquadOverlapTick;
		CovenantMusicProbe music;
		CovenantMatchAudioProbe matchAudio;
		CovenantProtectionProbe protection;
		CovenantSquadOwnershipProbe ownership;
		CovenantAggressionProbe aggression;
		CovenantSiegeObserver siegeObserver;
		CovenantAxemanObserver axemanObserver;

		/// <summary>
		/// Describes the squad's current objective as seen by viewer, or returns null when
		/// CurrentTarget finds none; Hp is null when the target has no Health trait.
		/// </summary>
		object TargetReport(ZenlaTec.Mods.Common.Traits.BotModules.Squads.Squad squad, Player viewer)
		{
			var target = CovenantObjectiveBotModule.CurrentTarget(world, squad);
			return target == null ? null : new
			{
				target.ActorID,
				target.Info.Name,
				Cell = target.Location.ToString(),
				Visible = target.IsInWorld && !target.IsDead,
				ViewerCanSee = target.CanBeViewedByPlayer(viewer),
				Hp = target.TraitOrDefault<Health>()?.HP
			};
		}

		/// <summary>
		/// Reads the squad's private state machine by reflection and returns the type name of its
		/// current state. Null-conditional steps make it return null if either field is absent or
		/// unset.
		/// </summary>
		static string NativeState(ZenlaTec.Mods.Common.Traits.BotModules.Squads.Squad squad)
		{
			var machine = typeof(ZenlaTec.Mods.Common.Traits.BotModules.Squads.Squad)
				.GetField("FuzzyStateMachine", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
				?.GetValue(squad);
			// The state's type name is used as a readable label for the report.
			return machine?.GetType().GetField("currentState", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)?.GetValue(machine)?.GetType().Name;
		}

		void IWorldLoaded.WorldLoaded(World w, WorldRenderer renderer)
		{
			// Only regular game worlds run playtests.
			if (w.Type != WorldType.Regular)
				return;
			// The UI audit is scheduled on its own variable and runs even when no playtest mode is
			// set.
			if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("COVENANT_UI_AUDIT_OUTPUT")))
				Game.RunAfterTick(CovenantUiAudit.Run);

			mode = Environment.GetEnvironmentVariable("COVENANT_PLAYTEST");
			// Continues if the map is one of the two named skirmish maps or the mode starts with
			// "skirmish-". Otherwise it clears the mode, so Tick exits at once.
			if (w.Map.Title is not ("Judah Skirmish" or "Covenant Skirmish - 1v1")
				&& mode?.StartsWith("skirmish-", StringComparison.Ordinal) != true)
			{
				mode = null;
				return;
			}

			world = w;
			worldRenderer = renderer;
			// Single throws if no player, or more than one, matches, so a map without exactly one
			// such player stops loading here.
			human = w.LocalPlayer ?? w.Players.Single(p => p.InternalName == "Judah");
			// The enemy is the one other player whose internal name is one of the three listed.
			enemy = w.Players.Single(p => p != human && p.InternalName is "Judah" or "Opposition" or "Egypt");
			// The camera is centred after the tick, two cells right of and two cells above the
			// human's home cell.
			Game.RunAfterTick(() => renderer.Viewport.Center(w.Map.CenterOfCell(human.HomeLocation + new CVec(2, -2))));

			// A named map with no skirmish mode still gets players and the camera set up, but the
			// mode is cleared so Tick does nothing.
			if (mode == null || !mode.StartsWith("skirmish-", StringComparison.Ordinal))
			{
				mode = null;
				return;
			}

			// Snapshot taken before any test units are spawned below, so the squad-test soldiers
			// count as created actors.
			initial = w.Actors.Select(a => a.ActorID).ToHashSet();
			if (mode == "skirmish-music")
				music = new CovenantMusicProbe(w);
			if (mode == "skirmish-smoke")
				matchAudio = new CovenantMatchAudioProbe();
			if (mode == "skirmish-protection")
				protection = new CovenantProtectionProbe(w, human, enemy);
			if (mode == "skirmish-ownership")
				ownership = new CovenantSquadOwnershipProbe(w, human, enemy);
			if (mode == "skirmish-pressure")
				aggression = new CovenantAggressionProbe(w, human);

			// Both players need entries before Tick runs, since Tick and Finish index these
			// dictionaries by player name without checking.
			foreach (var p in new[] { human, enemy })
			{
				created[p.InternalName] = new HashSet<uint>();
				createdTypes[p.InternalName] = new HashSet<string>();
				producedByType[p.InternalName] = new Dictionary<string, int>();
				firstProducedTick[p.InternalName] = new Dictionary<string, int>();
				firstOffensiveTick[p.InternalName] = 0;
				readyIdleTicks[p.InternalName] = maximumReadyIdleTicks[p.InternalName] = 0;
			}
			if (mode == "skirmish-match")
			{
				siegeObserver = CovenantSiegeObserver.Create(w);
				axemanObserver = CovenantAxemanObserver.Create(w);
				matchAudio = new CovenantMatchAudioProbe();
				var configured = Environment.GetEnvironmentVariable("COVENANT_MATCH_TICKS");
				if (configured != null)
				{
					// A value that is not a number or falls outside the range stops the run at
					// load rather than running to an unexpected deadline.
					if (!int.TryParse(configured, out matchBudget) || matchBudget < 18000 || matchBudget > 67500)
						throw new InvalidOperationException("Match budget must be 18000-67500 ticks.");
				}
				// Only a non-bot human is handed to the test pilot here, so both sides play on
				// their own.
				if (!human.IsBot)
					human.PlayerActor.Trait<CovenantBotTestPilot>().Activate(false);
			}
			if (mode == "skirmish-squad")
			{
				// The human's own spearmen and slingers are removed first, so the squad is made up
				// only of the soldiers spawned below.
				foreach (var actor in w.Actors.Where(a =>
					a.Owner == human && a.Info.Name is "ju_spearman" or "ju_slinger").ToArray())
				{
					actor.Dispose();
				}

				// Fills a 3x3 block around cell (14,35). Moving row by row, the first four outer
				// cells get spearmen (Count 0 to 3), the centre gets the priest, and the last four
				// get slingers.
				for (int dy = -1; dy <= 1; dy++)
				{
					for (int dx = -1; dx <= 1; dx++)
					{
						var name = dx == 0 && dy == 0
							? "ju_priest"
							: squadSoldiers.Count < 4 ? "ju_spearman" : "ju_slinger";
						var actor = w.CreateActor(name, new TypeDictionary
						{
							new OwnerInit(human),
							new LocationInit(new CPos(14 + dx, 35 + dy))
						});

						if (name != "ju_priest")
							squadSoldiers.Add(actor);
					}
				}

				// A ninth soldier, a spearman two cells below the centre, makes nine soldiers:
				// five spearmen and four slingers.
				squadSoldiers.Add(w.CreateActor("ju_spearman", new TypeDictionary
				{
					new OwnerInit(human),
					new LocationInit(new CPos(14, 37))
				}));

				// Unlike skirmish-match, this call passes true.
				human.PlayerActor.Trait<CovenantBotTestPilot>().Activate(true);
			}

			// The marker line lets an outside runner see that a mode has started.
			Console.WriteLine("COVENANT_PLAYTEST_STARTED " + mode);
		}

		bool NativeColour(Player p)
		{
			// On the 1v1 map a player's colour must match the colour of the lobby client in its
			// slot; a slot with no client fails.
			if (world.Map.Title == "Covenant Skirmish - 1v1")
			{
				var client = world.LobbyInfo.ClientInSlot(p.InternalName);
				return client != null && p.Color == client.Color;
			}

			// On other maps a colour is native if it is not locked, or if it equals the map's
			// reference colour.
			return !p.PlayerReference.LockColor || p.Color == p.PlayerReference.Color;
		}

		/// <summary>
		/// True only for a real setup: the enemy is a "judah" bot, both players have conquest
		/// victory conditions, colours are native and distinct, fog is on and explore-map is off.
		/// If COVENANT_TEST_NATIVE_BOTS is "1", the human must also be a local "judah" bot.
		/// </summary>
		bool NativeSetup =>
			enemy.IsBot && enemy.BotType == "judah" &&
			(Environment.GetEnvironmentVariable("COVENANT_TEST_NATIVE_BOTS") != "1" ||
				(human.IsBot && human.BotType == "judah" && world.LocalPlayer == human)) &&
			new[] { human, enemy }.All(p => p.PlayerActor.TraitOrDefault<ConquestVictoryConditions>() != null) &&
			new[] { human, enemy }.All(NativeColour) &&
			human.Color != enemy.Color && human.Shroud.FogEnabled && !human.Shroud.ExploreMapEnabled;

		void ITick.Tick(Actor self)
		{
			// Modes cleared at load, and runs already finished, do nothing; this also stops ticks
			// between Finish and the delayed exit.
			if (mode == null || finished)
				return;
			ticks++;
			siegeObserver?.Tick();
			axemanObserver?.Tick();
			// The Axeman observer is checked every tick so a failed integrity check ends the run
			// at once.
			if (axemanObserver != null && !axemanObserver.Healthy)
			{
				Finish(false, "Passive Axeman observer integrity failed.");
				return;
			}

			music?.Tick(ticks);
			matchAudio?.Tick(ticks);
			protection?.Tick(ticks);
			ownership?.Tick(ticks);
			aggression?.Tick(ticks);
			// Mode checks that return early skip the shared sampling below, so those modes end
			// without a final 250-tick sample at their cutoff.
			if (mode == "skirmish-pressure" && ticks >= 2500)
			{
				Finish(NativeSetup && aggression.Passed,
					"Native AI must launch and advance both modest attack waves without conflicting squad ownership.");
				return;
			}
			// Squad state is sampled every 25 ticks, which is why the readiness counter grows in
			// steps of 25.
			if (mode == "skirmish-match" && ticks % 25 == 0)
			{
				foreach (var p in new[] { human, enemy })
				{
					var managers = p.PlayerActor.TraitsImplementing<SquadManagerBotModule>()
						.Where(s => !s.IsTraitDisabled).ToArray();
					var squads = managers.SelectMany(s => s.Squads).ToArray();
					p.PlayerActor.Trait<CovenantMatchTelemetry>().Observe(world, p, squads);
					var assigned = squads.SelectMany(s => s.Units).ToHashSet();
					// Counts actor IDs that appear in more than one squad across all enabled squad
					// managers. For example, one unit in both an assault and a defence squad gives
					// 1.
					var overlaps = squads.SelectMany(s => s.Units).GroupBy(a => a.ActorID).Count(g => g.Count() > 1);
					if (overlaps > 0 && firstSquadOverlapTick == 0)
						firstSquadOverlapTick = ticks;
					maximumSquadOverlap = Math.Max(maximumSquadOverlap, overlaps);
					// The first sample in which any Rush or Assault squad has members marks the
					// player's first offensive; zero means none yet.
					if (firstOffensiveTick[p.InternalName] == 0 && squads.Any(s =>
							s.Units.Count > 0 && s.Type is ZenlaTec.Mods.Common.Traits.BotModules.Squads.SquadType.Rush
								or ZenlaTec.Mods.Common.Traits.BotModules.Squads.SquadType.Assault))
						firstOffensiveTick[p.InternalName] = ticks;
					// Ready means alive, idle, mobile, able to attack, in no squad, and not
					// excluded from squads by at least one manager.
					var ready = world.Actors.Count(a => a.Owner == p && a.IsInWorld && !a.IsDead && a.IsIdle
						&& a.Info.HasTraitInfo<MobileInfo>()
						&& a.Info.HasTraitInfo<AttackBaseInfo>() && !assigned.Contains(a)
						&& managers.Any(m => !m.Info.ExcludeFromSquadsTypes.Contains(a.Info.Name)));
					// With six or more ready fighters in 11 straight samples the counter reaches
					// 275 and Finish fails the run for exceeding 250; after 10 samples it is 250
					// and still passes.
					readyIdleTicks[p.InternalName] = ready >= 6 ? readyIdleTicks[p.InternalName] + 25 : 0;
					maximumReadyIdleTicks[p.InternalName] = Math.Max(maximumReadyIdleTicks[p.InternalName],
						readyIdleTicks[p.InternalName]);
				}
			}
			if (mode == "skirmish-ownership" && ticks >= 175)
			{
				Finish(NativeSetup && ownership.Passed,
					"Native assault-to-defense recruitment must leave every unit in exactly one squad.");
				return;
			}

			if (mode == "skirmish-protection" && ticks >= 300)
			{
				Finish(NativeSetup && protection.Passed,
					"Native protection squads must exclude Priests and Healers and retain a combat-capable leader.");
				return;
			}

			// Every 500 ticks the camera moves to the human combat unit nearest the enemy home, by
			// squared cell distance.
			if (mode == "skirmish-match" && ticks % 500 == 0)
			{
				var front = world.Actors.Where(a => a.Owner == human && !a.IsDead && a.IsInWorld &&
					(a.Info.Name is "ju_spearman" or "ju_slinger" or "ju_scout_rider" or "ju_sling_engine"
						|| CovenantEgyptRoster.Combat.Contains(a.Info.Name)
						|| CovenantBabylonRoster.Combat.Contains(a.Info.Name)))
					.OrderBy(a => (a.Location - enemy.HomeLocation).LengthSquared).FirstOrDefault();
				if (front != null)
					Game.RunAfterTick(() => worldRenderer.Viewport.Center(front.CenterPosition));
			}

			// Runs every tick in every mode, so actors that appear and vanish between samples are
			// still recorded.
			foreach (var a in world.Actors.Where(a => a.IsInWorld && created.ContainsKey(a.Owner.InternalName) && !initial.Contains(a.ActorID)))
			{
				// Add returns true only for a new ID, so counts and first-seen ticks change once
				// per actor.
				if (created[a.Owner.InternalName].Add(a.ActorID))
				{
					var counts = producedByType[a.Owner.InternalName];
					counts[a.Info.Name] = counts.GetValueOrDefault(a.Info.Name) + 1;
					firstProducedTick[a.Owner.InternalName].TryAdd(a.Info.Name, ticks);
				}

				createdTypes[a.Owner.InternalName].Add(a.Info.Name);
			}

			// Screenshots at tick 50 and every 1500 ticks.
			if (ticks == 50 || ticks % 1500 == 0)
				Game.RunAfterTick(Game.TakeScreenshot);

			if (mode == "skirmish-squad")
			{
				// X >= 22 is eight cells past the centre column at X = 14.
				foreach (var a in squadSoldiers.Where(a => !a.IsDead && a.Location.X >= 22))
					advancedSoldiers.Add(a.ActorID);

				// At least six of the nine soldiers must have reached the line by tick 2000.
				if (ticks >= 2000)
				{
					Finish(advancedSoldiers.Count >= 6,
						"A mixed squad must advance at least six of nine soldiers eight cells toward the enemy; priest starts closest to the formation center.");
					return;
				}
			}

			// Input mode rewrites its state file every 25 ticks and then returns, so none of the
			// later sampling, setup or deadline checks run in this mode.
			if (mode == "skirmish-input")
			{
				if (ticks % 25 == 0)
				{
					// The variable must be set; each write replaces the previous snapshot.
					var p = Environment.GetEnvironmentVariable("COVENANT_TEST_OUTPUT")!;
					Directory.CreateDirectory(Path.GetDirectoryName(p)!);
					File.WriteAllText(p, JsonSerializer.Serialize(new
					{
						ticks,
						native = NativeSetup,
						result = human.WinState.ToString(),
						viewport = worldRenderer.Viewport.CenterLocation.ToString(),
						selected = world.Selection.Actors.Select(a => new
						{
							a.ActorID,
							a.Info.Name,
							Location = a.Location.ToString()
						}).ToArray(),
						groups = world.ControlGroups.Groups.Select((name, index) => new
						{
							name,
							actors = world.ControlGroups.GetActorsInControlGroup(index).Select(a => a.ActorID).ToArray()
						}).ToArray(),
						controlGroupHotkey = Game.ModData.Hotkeys["ControlGroupCreate01"].GetValue().ToString(),
						spent = human.PlayerActor.Trait<PlayerResources>().Spent,
						powers = human.PlayerActor.Trait<SupportPowerManager>().Powers.Select(p => new
						{
							p.Key,
							p.Value.Ready,
							p.Value.Active,
							p.Value.Disabled,
							p.Value.RemainingTicks
						}).ToArray(),
						actors = world.Actors.Where(a => a.Owner == human && !a.IsDead && a.OccupiesSpace != null).Select(a => new
						{
							a.ActorID,
							a.Info.Name,
							Location = a.Location.ToString(),
							Activity = a.CurrentActivity?.GetType().Name,
							Rallied = a.TraitsImplementing<DamageMultiplier>().Any(m => m.Info.RequiresCondition?.Expression == "covenant-rally" && !m.IsTraitDisabled)
						}).ToArray()
					}, new JsonSerializerOptions { WriteIndented = true }));
				}

				return;
			}

			// Each sample goes both into the in-memory list and, overwritten each time, into
			// progress.json next to the report path, so an outside runner can watch progress.
			if (ticks % 250 == 0)
			{
				var sample = new
				{
					ticks,
					seed = world.LobbyInfo.GlobalSettings.RandomSeed,
					audio = matchAudio?.Latest,
					players = new[] { human, enemy }.Select(p => new
					{
						Name = p.InternalName,
						Result = p.WinState.ToString(),
						Power = new
						{
							Provided = p.PlayerActor.Trait<PowerManager>().PowerProvided,
							Drained = p.PlayerActor.Trait<PowerManager>().PowerDrained,
							Excess = p.PlayerActor.Trait<PowerManager>().ExcessPower,
							EmergencyCancellations = p.PlayerActor.Trait<CovenantWaterRecoveryBotModule>().EmergencyCancellations
						},
						Earned = p.PlayerActor.Trait<PlayerResources>().Earned,
						Spent = p.PlayerActor.Trait<PlayerResources>().Spent,
						Alive = world.Actors.Count(a => a.Owner == p && !a.IsDead),
						NonStartingActorInstances = created[p.InternalName].Count,
						UnitsKilled = p.PlayerActor.Trait<PlayerStatistics>().UnitsKilled,
						UnitsDead = p.PlayerActor.Trait<PlayerStatistics>().UnitsDead,
						BuildingsDead = p.PlayerActor.Trait<PlayerStatistics>().BuildingsDead,
						KillsCost = p.PlayerActor.Trait<PlayerStatistics>().KillsCost,
						DeathsCost = p.PlayerActor.Trait<PlayerStatistics>().DeathsCost,
						Cash = p.PlayerActor.Trait<PlayerResources>().Cash,
						Resources = p.PlayerActor.Trait<PlayerResources>().Resources,
						Stored = p.PlayerActor.Trait<PlayerResources>().GetCashAndResources(),
						EyeActive = world.Actors.Any(a => a.Owner == p && a.IsInWorld && !a.IsDead &&
							a.TraitOrDefault<CovenantEyeOfRaPower>()?.EyeActive == true),
						Powers = p.PlayerActor.Trait<SupportPowerManager>().Powers.Select(power => new
						{
							power.Key,
							power.Value.Ready,
							power.Value.Active,
							power.Value.Disabled,
							power.Value.RemainingTicks
						}).ToArray(),
						Timeline = mode == "skirmish-match"
							? p.PlayerActor.Trait<CovenantMatchTelemetry>().Report
							: null,
						CommandCenterDestroyed = p.PlayerActor.Trait<PlayerStatistics>().BuildingsKilled,
						Buildings = world.Actors.Where(a => a.Owner == p && a.IsInWorld && !a.IsDead &&
							a.Info.HasTraitInfo<BuildingInfo>()).Select(a => new
						{
							a.ActorID,
							a.Info.Name,
							Cell = a.Location.ToString(),
							Hp = a.TraitOrDefault<Health>()?.HP,
							RequiredForShortGame = a.Info.TraitInfoOrDefault<MustBeDestroyedInfo>()?.RequiredForShortGame
						}).ToArray(),
						Units = world.Actors.Where(a => a.Owner == p && !a.IsDead && a.Info.HasTraitInfo<MobileInfo>()).Select(a => new
						{
							a.ActorID,
							a.Info.Name,
							Cell = a.Location.ToString(),
							a.IsIdle,
							X = a.CenterPosition.X,
							Y = a.CenterPosition.Y,
							Activity = a.CurrentActivity?.GetType().Name
						}).ToArray(),
						Squads = p.PlayerActor.TraitsImplementing<SquadManagerBotModule>().Where(s => !s.IsTraitDisabled).SelectMany(s => s.Squads).Select(s =>
							new
							{
								Type = s.Type.ToString(),
								State = NativeState(s),
								Target = TargetReport(s, p),
								Values = s.Serialize().Nodes.ToDictionary(n => n.Key, n => n.Value.Value)
							}).ToArray()
					}).ToArray()
				};
				// Samples accumulate for the final report.
				samples.Add(sample);
				var progress = Environment.GetEnvironmentVariable("COVENANT_TEST_OUTPUT")!;
				Directory.CreateDirectory(Path.GetDirectoryName(progress)!);
				File.WriteAllText(Path.Combine(Path.GetDirectoryName(progress)!, "progress.json"),
					JsonSerializer.Serialize(sample, new JsonSerializerOptions { WriteIndented = true }));
			}

			// Tick 250 is the only setup check for most modes; modes with their own checks also
			// test NativeSetup when they finish.
			if (ticks == 250 && !NativeSetup)
			{
				Finish(false, "Native bot, fog or conquest conditions are missing.");
				return;
			}

			if (mode == "skirmish-music" && ticks >= 1650)
			{
				Finish(NativeSetup && music.Passed,
					"Five Judah tracks must stream through the real native music engine and preserve playback controls.");
				return;
			}

			if (mode == "skirmish-startup" && ticks >= 300)
			{
				Finish(NativeSetup && human.WinState == WinState.Undefined &&
					world.Actors.Any(a => a.Owner == human && a.Info.Name == (human.Faction.InternalName switch
						{
							"egypt" => "eg_granary",
							"babylon" => "ba_storehouse",
							_ => "ju_granary"
						}) && !a.IsDead),
					"Short renderer startup check with native map, fog, player camp and UI; not a production or full-game acceptance test.");
				return;
			}

			// Smoke mode does not return after Finish; the finished flag keeps the deadline check
			// below from firing again.
			if (mode == "skirmish-smoke" && ticks >= 2250)
			{
				// A human that is not a bot plays no part, so only the enemy is tested.
				var testedPlayers = human.IsBot ? new[] { human, enemy } : new[] { enemy };
				Finish(NativeSetup && testedPlayers.All(ProducedFactionFighters),
					"Each tested native bot must harvest, build its faction muster and produce faction fighters.");
			}

			// The match passes only when both sides have a final result, one won and one lost, and
			// each side produced at least five non-starting actors.
			if (mode == "skirmish-match" && human.WinState != WinState.Undefined && enemy.WinState != WinState.Undefined)
			{
				Finish(NativeSetup && new[] { human, enemy }.Any(p => p.WinState == WinState.Won) &&
					new[] { human, enemy }.Any(p => p.WinState == WinState.Lost) &&
					created.Values.All(v => v.Count >= 5),
					"Complete native bot-piloted match; no scripted damage or reinforcements.");
			}

			// The deadline applies to every mode that reaches this point, not only skirmish-match.
			if (!finished && ticks >= matchBudget)
				Finish(false, $"Match exceeded the {matchBudget}-tick deadline.");
		}

		/// <summary>
		/// Every check can only turn a pass into a fail; each failed check adds its own sentence to
		/// detail.
		/// </summary>
		void Finish(bool passed, string detail)
		{
			// Observers are closed before their Healthy flag is read, so checks made while closing
			// count toward the verdict.
			if (axemanObserver != null)
			{
				axemanObserver.Close();
				if (!axemanObserver.Healthy)
				{
					passed = false;
					detail += " Passive Axeman observer integrity failed.";
				}
			}
			if (siegeObserver != null)
			{
				siegeObserver.Close();
				if (!siegeObserver.Healthy)
				{
					passed = false;
					detail += " Passive siege observer integrity failed.";
				}
			}
			// Any overlap sampled during a match fails it, even if it cleared later.
			if (mode == "skirmish-match" && maximumSquadOverlap > 0)
			{
				passed = false;
				detail += " Conflicting native squad memberships were observed.";
			}
			if (mode == "skirmish-match")
			{
				// 250 is the limit for maximumReadyIdleTicks, which grows in 25-tick steps.
				if (maximumReadyIdleTicks.Values.Any(t => t > 250))
				{
					passed = false;
					detail += " Six ready unassigned fighters waited longer than ten seconds.";
				}
			}

			// Set before writing, so a tick during the scheduled delay cannot call Finish again.
			finished = true;
			var path = Environment.GetEnvironmentVariable("COVENANT_TEST_OUTPUT")!;
			Directory.CreateDirectory(Path.GetDirectoryName(path)!);
			// The report repeats the raw data behind each verdict, including per-player
			// production, sampled squads and observer reports.
			File.WriteAllText(path, JsonSerializer.Serialize(new
			{
				mode,
				passed,
				ticks,
				detail,
				native = NativeSetup,
				deapCooldown = world.WorldActor.TraitOrDefault<CovenantDeapAudit>()?.Report,
				axemanMirror = axemanObserver?.Report,
				siege = siegeObserver?.Report,
				map = world.Map.Title,
				matchBudget,
				result = human.WinState.ToString(),
				botResult = enemy.WinState.ToString(),
				botType = enemy.BotType,
				seed = world.LobbyInfo.GlobalSettings.RandomSeed,
				timestep = world.Timestep,
				timeline = new[] { human, enemy }.ToDictionary(p => p.InternalName,
					p => (object)p.PlayerActor.Trait<CovenantMatchTelemetry>().Report),
				squadOwnership = new
				{
					squadOwnershipDisjoint = maximumSquadOverlap == 0,
					maximumAttackedByTwoSquads = maximumSquadOverlap,
					firstQuantitativeOverlapTick = firstSquadOverlapTick,
					sampledEveryTicks = 25
				},
				commitmentTimeline = new
				{
					firstOffensiveDoctrineTicks = firstOffensiveTick,
					maximumReadyIdleTicks,
					readinessTimeoutTicks = 6,
					readinessTimeoutSampledEveryTicks = 25,
					scope = "Passive native squad/readiness observations, not a promise of constant combat or a ban on tactical retreat."
				},
				initialSetup = new
				{
					humanColour = human.Color.ToString(),
					enemyColour = enemy.Color.ToString(),
					humanLocation = human.HomeLocation.ToString(),
					enemyLocation = enemy.HomeLocation.ToString(),
					slots = world.LobbyInfo.Slots.Count,
					nativeBots = new[] { human, enemy }.All(p => p.IsBot && p.BotType == "judah"),
					enabledByTestOption = world.LobbyInfo.GlobalSettings.OptionOrDefault("covenant-test-native-bots", "False"),
					autoTarget = new[] { human, enemy }.Select(p => new
					{
						Player = p.InternalName,
						p.IsBot,
						p.BotType,
						Stances = world.Actors.Where(a => a.Owner == p && a.IsInWorld && !a.IsDead)
							.SelectMany(a => a.TraitsImplementing<AutoTarget>())
							.GroupBy(a => a.Stance.ToString())
							.ToDictionary(g => g.Key, g => g.Count())
					}).ToArray()
				},
				advancedSoldiers = advancedSoldiers.Count,
				protection = protection?.Report,
				ownership = ownership?.Report,
				aggression = aggression?.Report,
				factions = new
				{
					human = human.Faction.InternalName,
					enemy = enemy.Faction.InternalName
				},
				entityCountsAreNotUniquePhysicalUnitsAfterRetired = created.ToDictionary(p => p.Key, p => p.Value.Count),
				observedDistinctActorTypes = createdTypes,
				observedProducedByType = producedByType,
				firstProducedTick = firstProducedTick,
				countSemantics = "Observed non-starting actor creations, including free, summoned or captured actors; not exclusively paid recruitment.",
				samples,
				music = music?.Report,
				matchAudio = matchAudio?.Report
			}, new JsonSerializerOptions { WriteIndented = true }));

			// Runners read this line for the result; the screenshot and exit are delayed so the
			// final state is captured before shutdown.
			Console.WriteLine("COVENANT_PLAYTEST_" + (passed ? "PASSED " : "FAILED ") + mode);
			Game.RunAfterDelay(2000, Game.TakeScreenshot);
			Game.RunAfterDelay(3500, Game.Exit);
		}

		/// <summary>
		/// Picks the muster building and basic fighters by faction name; any faction other than
		/// Egypt or Babylon uses the Judah names.
		/// </summary>
		bool ProducedFactionFighters(Player p)
		{
			(string muster, string[] answers) =
				p.Faction.InternalName switch
				{
					"egypt" => ("eg_levy_yard", new[] { "eg_spearman", "eg_archer" }),
					"babylon" => ("ba_barracks", new[] { "ba_spearman", "ba_bowman" }),
					_ => ("ju_muster", new[] { "ju_spearman", "ju_slinger" })
				};

			// Requires at least three non-starting actors, some income, a living muster building
			// of its own, and at least one of the fighter types among created types.
			return created[p.InternalName].Count >= 3 && p.PlayerActor.Trait<PlayerResources>().Earned > 0 &&
				world.Actors.Any(a => a.Owner == p && a.IsInWorld && !a.IsDead && a.Info.Name == muster) &&
				createdTypes[p.InternalName].Overlaps(answers);
		}
	}
}
