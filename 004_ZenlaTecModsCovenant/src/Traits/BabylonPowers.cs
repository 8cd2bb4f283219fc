/*
 * A support power with three kinds either grants a timed external condition to actors at or around
 * a chosen cell, or spawns a mapped copy beside each recorded original unit when a pending
 * countdown expires. The countdown, target, casting owner and recorded original IDs are
 * synchronised state that Tick consumes once, clearing it before the deferred effect runs. A
 * roster class lists Babylon actor names. A world-level fixture, active only under specific
 * environment settings, issues the Legions order through normal play and saves during the pending
 * window and again after copies form. On reload it compares live state with JSON checkpoints and
 * writes a pass or fail report before exiting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZenlaTec;
using ZenlaTec.Graphics;
using ZenlaTec.Mods.Common;
using ZenlaTec.Mods.Common.Traits;
using ZenlaTec.Orders;
using ZenlaTec.Primitives;
using ZenlaTec.Traits;

namespace ZenlaTec.Mods.Covenant.Traits
{
	public enum BabylonPowerKind { ImperialDecree, FieldOrdinance, Legions }

	[Desc("Bounded Babylon powers; native conditions, production and unit activities remain authoritative.")]
	public class CovenantBabylonPowerInfo : SupportPowerInfo
	{
		/// <summary>
		/// Selects both the actor query in Targets and the effect applied when the countdown
		/// expires.
		/// </summary>
		public readonly BabylonPowerKind Kind;
		/// <summary>
		/// Ticks the granted condition lasts; 15 * 25 gives 375.
		/// </summary>
		public readonly int Duration = 15 * 25;
		/// <summary>
		/// In cells; Targets converts it to world distance at 1024 units per cell, so 3 becomes
		/// 3072.
		/// </summary>
		public readonly int Radius = 3;
		public readonly int WarningTicks;
		public readonly int Count = 6;
		/// <summary>
		/// Condition name matched against ExternalCondition traits; for the two non-Legions kinds,
		/// actors without a grantable one are never targets.
		/// </summary>
		public readonly string Condition;
		[ActorReference]
		public readonly string WarningActor;
		[ActorReference]
		public readonly string[] Originals = Array.Empty<string>();
		[ActorReference]
		public readonly string[] Copies = Array.Empty<string>();
		public override object Create(ActorInitializer init) { return new CovenantBabylonPower(init.Self, this); }
	}

	public partial class CovenantBabylonPower : SupportPower, ITick, INotifyRemovedFromWorld, ISync
	{
		readonly CovenantBabylonPowerInfo info;
		/// <summary>
		/// Maps each original actor name to its copy name; a duplicated original name makes
		/// ToDictionary throw during construction.
		/// </summary>
		readonly Dictionary<string, string> copies;
		/// <summary>
		/// -1 means no cast is pending; any value of 0 or more is the remaining ticks, and
		/// CanTarget refuses new targets meanwhile.
		/// </summary>
		[Sync] int countdown = -1;
		[Sync] CPos target;
		[Sync] Player castingOwner;
		Actor warning;
		/// <summary>
		/// Actor IDs of the originals for a pending Legions cast, in recorded order; Cancel empties
		/// it.
		/// </summary>
		uint[] pendingOriginals = Array.Empty<uint>();

		public CovenantBabylonPower(Actor self, CovenantBabylonPowerInfo info) : base(self, info)
		{
			this.info = info;
			if (info.Originals.Length != info.Copies.Length)
				throw new YamlException("Babylon original/copy mapping must be paired");
			copies = info.Originals.Select((name, i) => (name, info.Copies[i])).ToDictionary(p => p.name, p => p.Item2);
		}
		/// <summary>
		/// Folds the pending IDs into a sync value so peers compare both the set and its order; IDs
		/// 5 then 9 give (17 * 31 + 5) * 31 + 9 = 16501, and an empty list gives 17.
		/// </summary>
		[Sync] int OriginalSetHash => pendingOriginals.Aggregate(17, (hash, id) => hash * 31 + (int)id);
		public int PendingTicks => countdown;
		public IEnumerable<uint> PendingOriginalIds => pendingOriginals;

		/// <summary>
		/// ImperialDecree looks only at the exact cell, the other kinds at a circle of Radius
		/// cells. Survivors must be alive, in the world and on a cell the caster's owner can see.
		/// Legions keeps friendly actors with a mapped copy name; ImperialDecree keeps friendly and
		/// FieldOrdinance keeps enemy actors, both needing an ExternalCondition for Condition that
		/// accepts a grant from this actor. Sorting by ActorID gives every client the same order.
		/// </summary>
		IEnumerable<Actor> Targets(CPos cell)
		{
			var squares = info.Kind == BabylonPowerKind.ImperialDecree ? Self.World.ActorMap.GetActorsAt(cell)
				: Self.World.FindActorsInCircle(Self.World.Map.CenterOfCell(cell), new WDist(info.Radius * 1024));
			return squares.Where(a => a.IsInWorld && !a.IsDead && Self.Owner.Shroud.IsVisible(a.Location) &&
				(info.Kind == BabylonPowerKind.Legions ? a.Owner == Self.Owner && copies.ContainsKey(a.Info.Name) :
					(info.Kind == BabylonPowerKind.ImperialDecree ? a.Owner == Self.Owner : Self.Owner.RelationshipWith(a.Owner) == PlayerRelationship.Enemy) &&
					a.TraitsImplementing<ExternalCondition>().Any(c => c.Info.Condition == info.Condition && c.CanGrantCondition(Self))))
				.OrderBy(a => a.ActorID).ThenBy(a => a.ActorID);
		}
		/// <summary>
		/// A cell is accepted only when nothing is pending, the cell is on the map and visible, and
		/// at least one actor qualifies.
		/// </summary>
		public bool CanTarget(CPos cell) => countdown < 0 && Self.World.Map.Contains(cell) &&
			Self.Owner.Shroud.IsVisible(cell) && Targets(cell).Any();
		public override SupportPowerInstance CreateInstance(string key, SupportPowerManager manager)
		{ return new BabylonInstance(key, info, manager); }
		sealed class BabylonInstance : SupportPowerInstance
		{
			public BabylonInstance(string key, SupportPowerInfo info, SupportPowerManager manager)
				: base(key, info, manager) { }
		}
		public override void SelectTarget(Actor self, string order, SupportPowerManager manager)
		{ self.World.OrderGenerator = new BabylonTarget(order, manager, this); }
		sealed partial class BabylonTarget : SelectGenericPowerTarget
		{
			readonly CovenantBabylonPower power;
			/// <summary>
			/// Passes base orders through only for cells CanTarget accepts, so an invalid click
			/// yields no order.
			/// </summary>
			protected override IEnumerable<Order> OrderInner(World world, CPos cell, int2 pixel, MouseInput input)
			{
				foreach (var order in base.OrderInner(world, cell, pixel, input))
					if (power.CanTarget(cell))
						yield return order;
			}
		}
		/// <summary>
		/// Clears all pending state and disposes the warning actor if it still exists; Tick calls
		/// it both to abort and just before firing.
		/// </summary>
		void Cancel()
		{
			countdown = -1; pendingOriginals = Array.Empty<uint>();
			if (warning != null && !warning.Disposed)
				warning.Dispose();
			warning = null;
		}
		void ITick.Tick(Actor self)
		{
			if (countdown < 0)
				return;
			// A pending cast is dropped if ownership changed, the actor died, the trait is
			// disabled or paused, or the casting player lost.
			if (self.Owner != castingOwner || self.IsDead || IsTraitDisabled || IsTraitPaused || castingOwner.WinState == WinState.Lost)
			{
				Cancel(); return;
			}
			// Post-decrement: a countdown of 2 returns on two ticks (2 to 1, 1 to 0) and fires on
			// the third, when it reads 0.
			if (countdown-- > 0)
				return;
			// State is copied before Cancel clears it, so the deferred task still has the owner,
			// cell and IDs.
			var owner = castingOwner;
			var cell = target;
			var originals = pendingOriginals;
			Cancel();
			// The effect runs at frame end, outside the tick; the actor and trait are checked
			// again there because they can change in between.
			self.World.AddFrameEndTask(w =>
			{
				if (!self.IsInWorld || self.IsDead || self.Owner != owner || IsTraitDisabled || IsTraitPaused)
					return;
				if (info.Kind != BabylonPowerKind.Legions)
				{
					// ImperialDecree affects only the lowest-ID qualifying actor, FieldOrdinance
					// all of them. Targets is evaluated again now, at the stored cell, and has
					// already required a matching condition for First to find.
					foreach (var actor in Targets(cell).Take(info.Kind == BabylonPowerKind.ImperialDecree ? 1 : int.MaxValue))
						actor.TraitsImplementing<ExternalCondition>().First(c => c.Info.Condition == info.Condition)
							.GrantCondition(actor, self, info.Duration);
					return;
				}
				// Originals are looked up by ID; removed, dead, re-owned or unmapped ones are
				// skipped.
				foreach (var id in originals)
				{
					var original = w.GetActorById(id);
					if (original == null || !original.IsInWorld || original.IsDead || original.Owner != owner || !copies.TryGetValue(original.Info.Name, out var copyName))
						continue;
					var mobile = original.Trait<Mobile>();
					// Tries north, west, south, then east, and spawns at most one copy per
					// original, in the first cell that is on the map, visible, standable, free of
					// cell-occupying actors and enterable.
					foreach (var d in new[] { new CVec(0, -1), new CVec(-1, 0), new CVec(0, 1), new CVec(1, 0) })
					{
						var destination = original.Location + d;
						if (!w.Map.Contains(destination) || !owner.Shroud.IsVisible(destination) || !mobile.CanStayInCell(destination))
							continue;
						// Any actor occupying at least one cell blocks the spot; actors that
						// occupy no cells do not.
						if (w.ActorMap.GetActorsAt(destination).Any(a => a.OccupiesSpace.OccupiedCells().Length > 0))
							continue;
						// short.MaxValue is the cost reported for a cell the locomotor cannot
						// enter when all actors block.
						if (mobile.Locomotor.MovementCostToEnterCell(original, original.Location, destination, BlockedByActor.All, null, false) == short.MaxValue)
							continue;
						// The copy takes the casting owner and the original's facing.
						w.CreateActor(copyName, new TypeDictionary { new OwnerInit(owner), new LocationInit(destination), new FacingInit(mobile.Facing) });
						break;
					}
				}
			});
		}
		/// <summary>
		/// Removing the owning actor discards a pending cast and its warning actor.
		/// </summary>
		void INotifyRemovedFromWorld.RemovedFromWorld(Actor self) { Cancel(); }
	}

	/// <summary>
	/// Fixed lists of Babylon actor names: units, buildings, and the combat subset of the units.
	/// </summary>
	public static class CovenantBabylonRoster
	{
		public static readonly string[] Units = { "ba_tribute_cart", "ba_spearman", "ba_bowman", "ba_swordsman", "ba_skirmisher", "ba_scout_rider", "ba_lancer", "ba_official", "ba_physician", "ba_idol_priest", "ba_diviner", "ba_ram", "ba_supply_wagon", "ba_imperial_caravan", "ba_royal_guard", "ba_siege_tower" };
		public static readonly string[] Buildings = { "ba_citadel", "ba_storehouse", "ba_well", "ba_barracks", "ba_gate_tower", "ba_armory", "ba_cavalry_yard", "ba_workshop", "ba_observatory", "ba_temple_nebo", "ba_siege_works", "ba_ziggurat", "ba_wall", "ba_gate", "ba_gate_ns" };
		public static readonly string[] Combat = { "ba_spearman", "ba_bowman", "ba_swordsman", "ba_skirmisher", "ba_scout_rider", "ba_lancer", "ba_ram", "ba_royal_guard", "ba_siege_tower" };
	}

	[Desc("Opt-in real game-save acceptance with map-authored actors and normal power orders.")]
	public class CovenantBabylonSaveFixtureInfo : TraitInfo<CovenantBabylonSaveFixture> { }

	/// <summary>
	/// Each run handles one mode: write a save mid-countdown, restore it and save again once copies
	/// exist, or restore that second save and watch the copies expire.
	/// </summary>
	public sealed class CovenantBabylonSaveFixture : IWorldLoaded, ITick
	{
		World world;
		ZenlaTec.Network.OrderManager orderManager;
		Player owner;
		CovenantBabylonPower legions;
		SupportPowerInstance instance;
		readonly Dictionary<string, bool> checks = new();
		string mode, folder, runId;
		int tick, castAt, formedAt;
		bool finished, restored, saveRequested;

		/// <summary>
		/// Live copies are recognised only by the "_echo" suffix on their actor name.
		/// </summary>
		Actor[] Echoes => world.Actors.Where(a => a.IsInWorld && !a.IsDead && a.Info.Name.EndsWith("_echo", StringComparison.Ordinal)).ToArray();
		string SaveName(string phase) => "covenant-babylon-" + runId + "-" + phase + ".orasav";
		/// <summary>
		/// Where the native backend writes the named save; the fixture polls for this file to know
		/// the save has finished.
		/// </summary>
		string SavePath(string phase) => System.IO.Path.Combine(Platform.SupportDir, "Saves", Game.ModData.Manifest.Id,
			Game.ModData.Manifest.Metadata.Version, SaveName(phase));

		void IWorldLoaded.WorldLoaded(World w, WorldRenderer renderer)
		{
			mode = Environment.GetEnvironmentVariable("COVENANT_PLAYTEST");
			// Any other mode or a non-regular world leaves mode null, which makes Tick do nothing.
			bool definitiveSaveRun = w.Type == WorldType.Regular &&
				mode is "babylon-save-write" or "babylon-save-warning" or "babylon-save-echo";
			if (!definitiveSaveRun)
			{
				mode = null;
				return;
			}
			world = w;
			// Reads the world's non-public OrderManager field by reflection so the sync state can
			// be polled.
			orderManager = typeof(World).GetField("OrderManager", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
				.GetValue(w) as ZenlaTec.Network.OrderManager;
			owner = w.Players.Single(p => p.InternalName == "Babylon");
			folder = Environment.GetEnvironmentVariable("COVENANT_SAVE_ARTIFACTS")
				?? throw new InvalidOperationException("Missing save cohort directory");
			runId = Environment.GetEnvironmentVariable("COVENANT_SAVE_ID") ?? throw new InvalidOperationException("Missing isolated save ID");
			// runId becomes part of file names, so it is limited to 64 ASCII letters, digits and
			// hyphens.
			if (runId.Length > 64 || runId.Any(c => !(c is >= 'a' and <= 'z' or >= 'A' and <= 'Z' or >= '0' and <= '9' or '-')))
				throw new InvalidOperationException("Invalid save test identifier");
			// Single throws unless there is exactly one Babylon player, one ziggurat and one power
			// with this order name.
			var owningActor = w.Actors.Single(a => a.Info.Name == "ba_ziggurat");
			legions = owningActor.TraitsImplementing<CovenantBabylonPower>().Single(
				p => p.Info.OrderName == "BabylonLegionsOfDestiny");
			instance = owner.PlayerActor.Trait<SupportPowerManager>().Powers.Values.Single(
				p => p.Info.OrderName == "BabylonLegionsOfDestiny");
			// Centres the view on the cast cell (24, 31) and starts the 250 ms sync poll.
			Game.RunAfterTick(() => renderer.Viewport.Center(w.Map.CenterOfCell(new CPos(24, 31))));
			Game.RunAfterDelay(250, PollSynchronization);
			Console.WriteLine("COVENANT_PLAYTEST_STARTED " + mode);
		}
		/// <summary>
		/// Records the result and throws on failure; Tick's catch passes the exception to Finish,
		/// so the first failed check ends the run.
		/// </summary>
		void Check(string name, bool passed)
		{
			checks[name] = passed;
			if (!passed)
				throw new InvalidOperationException(name);
		}
		/// <summary>
		/// Writes tick, remaining countdown, pending original IDs, sorted live copy IDs and the
		/// save name as indented JSON, which the restore modes read back.
		/// </summary>
		void SaveCheckpoint(string phase)
		{
			System.IO.File.WriteAllText(System.IO.Path.Combine(folder, phase + "-checkpoint.json"), System.Text.Json.JsonSerializer.Serialize(new
			{
				tick, pendingTicks = legions.PendingTicks, originals = legions.PendingOriginalIds.ToArray(),
				copies = Echoes.Select(a => a.ActorID).OrderBy(id => id).ToArray(), save = SaveName(phase)
			}, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
		}
		void ITick.Tick(Actor self)
		{
			// Ticks are not counted while a save is loading, so after a restore tick 1 is the
			// first live tick.
			if (mode == null || finished || world.IsLoadingGameSave)
				return;
			tick++;
			try
			{
				if (tick == 1)
					Check("native-single-player-save-backend", world.LobbyInfo.GlobalSettings.GameSavesEnabled && !world.IsReplay);
				if (mode == "babylon-save-write")
				{
					if (instance.Ready && castAt == 0)
					{
						// The first charge must come from normal play, taking at least 15 * 25 *
						// 20 = 7500 ticks, with no copies yet.
						Check("real-initial-charge", tick >= 15 * 25 * 20 && Echoes.Length == 0);
						world.IssueOrder(new Order("BabylonLegionsOfDestiny", owner.PlayerActor, Target.FromCell(world, new CPos(24, 31)), false));
						castAt = tick;
					}
					if (castAt > 0)
					{
						var pending = legions.PendingTicks;
						// Saves once while 70 to 80 ticks remain, so the save lands mid-countdown;
						// saveRequested prevents a second request.
						if (pending is >= 70 and <= 80 && !saveRequested)
						{
							Check("warning-pending-with-six-originals", legions.PendingOriginalIds.Count() == 6 && Echoes.Length == 0);
							Check("isolated-warning-save-name", !System.IO.File.Exists(SavePath("warning")));
							SaveCheckpoint("warning");
							world.RequestGameSave(SaveName("warning"));
							saveRequested = true;
						}
					}
					// The run ends once the backend has written a file larger than 1000 bytes;
					// past tick 8000 it fails instead.
					if (saveRequested && System.IO.File.Exists(SavePath("warning")))
					{
						Check("real-warning-save-written", new System.IO.FileInfo(SavePath("warning")).Length > 1000);
						Finish();
					}
					if (tick > 8000) throw new InvalidOperationException("Warning save deadline");
					return;
				}
				// Restore checks run once, on the first counted tick, against the checkpoint
				// matching this mode.
				if (!restored)
				{
					var phase = mode == "babylon-save-warning" ? "warning" : "echo";
					using var document = System.Text.Json.JsonDocument.Parse(System.IO.File.ReadAllText(
						System.IO.Path.Combine(folder, phase + "-checkpoint.json")));
					var artifact = document.RootElement;
					if (phase == "warning")
					{
							// The restored countdown may be up to 10 ticks below the checkpoint
							// value but never above it, showing it resumed rather than restarted.
							Check("pending-warning-restored-not-restarted", legions.PendingTicks > 0 &&
								legions.PendingTicks <= artifact.GetProperty("pendingTicks").GetInt32() &&
								legions.PendingTicks >= artifact.GetProperty("pendingTicks").GetInt32() - 10);
							// Original IDs must match in their stored order, not just as a set.
							Check("exact-original-identities-restored", legions.PendingOriginalIds.SequenceEqual(
								artifact.GetProperty("originals").EnumerateArray().Select(n => n.GetUInt32())));
						Check("warning-actor-restored-no-early-copies", Echoes.Length == 0 &&
							world.Actors.Count(a => a.Info.Name == "ba_legions_warning") == 1);
					}
					else
					{
						// Copy IDs are compared after sorting because the checkpoint stored them
						// sorted.
						Check("exact-live-copy-identities-restored", Echoes.Select(a => a.ActorID).OrderBy(id => id).SequenceEqual(
							artifact.GetProperty("copies").EnumerateArray().Select(n => n.GetUInt32())) && Echoes.Length == 6);
						Check("completed-cast-not-restarted", legions.PendingTicks < 0 &&
							!world.Actors.Any(a => a.Info.Name == "ba_legions_warning"));
					}
					restored = true;
					Game.RunAfterTick(Game.TakeScreenshot);
				}
				if (mode == "babylon-save-warning")
				{
					if (Echoes.Length != 0 && formedAt == 0)
					{
						// All six copies must appear together within 100 ticks of the restore.
						Check("saved-warning-finishes-once", tick <= 100 && Echoes.Length == 6);
						// Each copy's max HP must be half the HP of the actor named without
						// "_echo"; a 200 HP base means a 100 HP copy.
						Check("saved-copies-native-half-health", Echoes.All(a =>
							a.Trait<ZenlaTec.Mods.Common.Traits.Health>().MaxHP * 2 ==
							world.Map.Rules.Actors[a.Info.Name.Replace("_echo", "")].TraitInfo<ZenlaTec.Mods.Common.Traits.HealthInfo>().HP));
						formedAt = tick;
						Game.RunAfterTick(Game.TakeScreenshot);
					}
					// 7 * 25 = 175 ticks after the copies form, a second checkpoint and save
					// capture them alive.
					if (formedAt > 0 && tick == formedAt + 7 * 25)
					{
						Check("isolated-live-copy-save-name", !System.IO.File.Exists(SavePath("echo")));
						SaveCheckpoint("echo");
						world.RequestGameSave(SaveName("echo"));
						saveRequested = true;
					}
					if (saveRequested && System.IO.File.Exists(SavePath("echo")))
					{
						Check("real-live-copy-save-written", new System.IO.FileInfo(SavePath("echo")).Length > 1000);
						Finish();
					}
					if (tick > 400) throw new InvalidOperationException("Restored warning deadline");
				}
				else
				{
					// After the echo save is restored, six copies must still exist at tick 450 and
					// none at tick 650, while exactly six originals of the four infantry types
					// remain owned.
					if (tick == 450)
						Check("saved-copies-do-not-expire-prematurely", Echoes.Length == 6);
					if (tick == 575 || tick == 580) Game.RunAfterTick(Game.TakeScreenshot);
					if (tick == 650)
					{
						Check("native-lifetime-restored-not-reset-to-thirty-seconds", Echoes.Length == 0);
						Check("originals-survive-no-permanent-army", world.Actors.Count(a =>
							a.Owner == owner && new[] { "ba_spearman", "ba_bowman", "ba_swordsman", "ba_skirmisher" }.Contains(a.Info.Name)) == 6);
						Finish();
					}
				}
			}
			catch (Exception e) { Finish(e.ToString()); }
		}
		/// <summary>
		/// Reschedules itself every 250 ms until the run finishes or the world is disposed; a
		/// desync takes a screenshot and fails the run.
		/// </summary>
		void PollSynchronization()
		{
			if (finished || world.Disposing) return;
			if (orderManager.IsOutOfSync)
			{
				Game.TakeScreenshot();
				Finish("Native saved-game synchronization failed");
			}
			else Game.RunAfterDelay(250, PollSynchronization);
		}
		/// <summary>
		/// Runs at most once. Success needs no error, no desync, at least one recorded check, and
		/// every check passed. Errors while writing the report are only printed to the console, and
		/// the game exits after the next tick either way.
		/// </summary>
		void Finish(string error = null)
		{
			if (finished) return;
			finished = true;
			string path = Environment.GetEnvironmentVariable("COVENANT_TEST_OUTPUT");
			try
			{
				System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
				System.IO.File.WriteAllText(path, System.Text.Json.JsonSerializer.Serialize(new
				{
					playtest = mode,
					success = error == null && !orderManager.IsOutOfSync && checks.Count > 0 && checks.Values.All(v => v),
					ticks = tick, map = world.Map.Title, timestep = world.Timestep, checks, error, inSync = !orderManager.IsOutOfSync,
					scope = "Real native save backend, restart and replay restoration. Map-authored actors; normal power/save orders; no scripted actor creation, fast charging or damage."
				}, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
			}
			catch (Exception e) { Console.WriteLine(e.ToString()); }
			Game.RunAfterTick(Game.Exit);
		}
	}
}
