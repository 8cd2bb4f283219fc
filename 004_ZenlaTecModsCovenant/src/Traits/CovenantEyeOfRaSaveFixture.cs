/*
 * Drives a playtest that proves Eye of Ra state survives a native engine save and a reload in a
 * fresh process. In the write mode it counts ticks and, for each save, writes a JSON checkpoint
 * and requests an engine save. The first save is taken while the power is charging and the second
 * two ticks after the Eye turns active. In either reload mode it reads the matching checkpoint on
 * the first tick after loading and compares source, active state, probe-cell vision and remaining
 * charge. Check records each result and throws on failure, Tick routes that to Finish, and Finish
 * writes the verdict once and exits.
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
	using ZenlaTec.Graphics;
	using ZenlaTec.Mods.Common.Traits;
	using ZenlaTec.Network;
	using ZenlaTec.Traits;

	// Playtest-only native Save->fresh process->Load proof for map-authored
	// Eye sources. The serialized Ra-owned fields normally round-trip; this
	// verifies an actual source and authored active state after engine
	// serialization without fabricating actors or special-casing the reload.
	public sealed class CovenantEyeOfRaSaveFixture : IWorldLoaded, ITick
	{
		World world = null!;
		WorldRenderer renderer = null!;
		OrderManager manager = null!;
		Actor temple = null!;
		Player owner = null!;
		/// <summary>
		/// Map cell whose shroud visibility is compared against the checkpoint or an expected
		/// hidden or visible state in every phase.
		/// </summary>
		readonly CPos probe = new(10, 8);
		CovenantEyeOfRaPower eye = null!;
		SupportPowerInstance power = null!;
		string? mode;
		string folder = null!;
		string run = null!;
		readonly Dictionary<string, bool> checks = new();
		/// <summary>
		/// ticks counts only ticks after any saved game has finished loading, so in the reload
		/// modes tick 1 is the first live tick of the restored world; activatedAt stays 0 until the
		/// Eye is first seen active.
		/// </summary>
		int ticks, restoredRemaining, activatedAt;
		bool finished, chargingSaved, activeSaved;
		/// <summary>
		/// The run ID is part of the save name, so each run and phase gets its own file, e.g. run
		/// abc and phase active give covenant-eye-abc-active.orasav.
		/// </summary>
		string Name(string phase) => "covenant-eye-" + run + "-" + phase + ".orasav";
		/// <summary>
		/// Location the fixture checks for the engine-written save: the support directory's Saves
		/// folder, then mod ID, then mod version.
		/// </summary>
		string SavePath(string phase) => Path.Combine(Platform.SupportDir, "Saves", Game.ModData.Manifest.Id,
			Game.ModData.Manifest.Metadata.Version, Name(phase));
		/// <summary>
		/// A failure throws with the check name as its message; Tick catches it and passes it to
		/// Finish, so the first failed check ends the run.
		/// </summary>
		void Check(string name, bool passed)
		{
			checks[name] = passed;
			if (!passed)
				throw new InvalidOperationException(name);
		}

		void IWorldLoaded.WorldLoaded(World w, WorldRenderer renderer)
		{
			// Any other mode, or a non-regular world, clears mode so Tick stays idle.
			mode = Environment.GetEnvironmentVariable("COVENANT_PLAYTEST");
			if (w.Type != WorldType.Regular ||
				mode is not ("egypt-eye-save-write" or "egypt-eye-save-charging" or "egypt-eye-save-active"))
			{
				mode = null;
				return;
			}

			world = w;
			this.renderer = renderer;
			// The OrderManager is read from a non-public World field by reflection; here it is
			// only used to ask whether the game is out of sync.
			manager = (OrderManager)typeof(World)
				.GetField("OrderManager", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(w)!;
			owner = w.Players.Single(p => p.InternalName == "Egypt");
			temple = w.Actors.Single(a => a.Info.Name == "eg_temple_ra");
			eye = temple.Trait<CovenantEyeOfRaPower>();
			power = owner.PlayerActor.Trait<SupportPowerManager>().Powers["EgyptEyeOfRa"];
			// The artifact folder is required because a checkpoint written in the save process
			// must be read back by the later reload process.
			folder = Environment.GetEnvironmentVariable("COVENANT_SAVE_ARTIFACTS")
				?? throw new InvalidOperationException("Missing Eye save artifact directory");
			run = Environment.GetEnvironmentVariable("COVENANT_SAVE_ID")!;
			// The save ID becomes part of a file name, so only 1 to 64 ASCII letters, digits and
			// hyphens are accepted.
			if (string.IsNullOrEmpty(run) || run.Length > 64 || run.Any(c =>
				!(c is >= 'a' and <= 'z' || c is >= 'A' and <= 'Z' || c is >= '0' and <= '9' || c == '-')))
				throw new InvalidOperationException("Invalid Eye save ID");
			Game.RunAfterTick(() => renderer.Viewport.Center(temple.CenterPosition));
			// About 250 ms after loading, a desync ends the run with an error; otherwise a
			// screenshot follows roughly 250 ms later.
			Game.RunAfterDelay(250, () =>
			{
				if (!finished && !world.Disposing)
				{
					if (manager.IsOutOfSync)
						Finish("Native Eye saved-game synchronization failed");
					else
						Game.RunAfterDelay(250, () => Game.RunAfterTick(Game.TakeScreenshot));
				}
			});
			Console.WriteLine("COVENANT_PLAYTEST_STARTED " + mode);
		}

		void Save(string phase)
		{
			// Refusing an existing file stops a leftover save from an earlier run from satisfying
			// the later File.Exists polls.
			Check("unique-" + phase + "-save-name", !File.Exists(SavePath(phase)));
			// The checkpoint captures this tick's source ID, charge, active flag and probe
			// visibility under the phase name, which a reload mode reads back to compare with the
			// restored world.
			File.WriteAllText(Path.Combine(folder, phase + "-checkpoint.json"),
				JsonSerializer.Serialize(new
				{
					tick = ticks,
					source = temple.ActorID,
					remaining = power.RemainingTicks,
					active = eye.EyeActive,
					visible = owner.Shroud.IsVisible(probe),
					saveName = Name(phase)
				}));
			world.RequestGameSave(Name(phase));
		}

		void ITick.Tick(Actor self)
		{
			if (mode == null || finished)
				return;
			// While a saved game is still loading into the world, ticks are not counted, so reload
			// checks see the restored state rather than a partial one.
			if (world.IsLoadingGameSave)
				return;
			ticks++;
			try
			{
				if (ticks == 1)
				{
					// Runs in every mode: saves must be enabled, the game must not be a replay and
					// the timestep must be 40 ms, so the tick-based charge ranges mean normal game
					// time.
					Check("native-save-backend-and-normal-time",
						world.LobbyInfo.GlobalSettings.GameSavesEnabled && !world.IsReplay && world.Timestep == 40);
					Game.RunAfterTick(() => renderer.Viewport.Center(temple.CenterPosition));
				}
				if (ticks is 75 or 150 or 300)
					Game.RunAfterTick(Game.TakeScreenshot);

				// Save immediately after activation, not after some arbitrary
				// numeric remainder, and verify that the detector vision survived.
				if (mode == "egypt-eye-save-write")
				{
					if (ticks == 300)
					{
						// At tick 300 the power is still charging, so RemainingTicks must lie
						// strictly between 7100 and 7500 and the probe must still be hidden.
						Check("charging-save-has-no-free-reveal",
							!eye.EyeActive && power.RemainingTicks is > 7100 and < 7500 &&
							!owner.Shroud.IsVisible(probe));
						Save("charging");
						chargingSaved = true;
					}
					// activatedAt latches the first tick the Eye is seen active; the active save
					// is taken two ticks later, and that tick must already show the probe visible.
					if (eye.EyeActive && activatedAt == 0)
						activatedAt = ticks;
					if (activatedAt > 0 && ticks == activatedAt + 2 && !activeSaved)
					{
						// Activation between ticks 7500 and 7699 shows that the full charge ran
						// rather than a shortened one.
						Check("active-save-used-full-native-charge",
							ticks is >= 7500 and < 7700 && owner.Shroud.IsVisible(probe));
						Check("charging-save-was-written", chargingSaved && File.Exists(SavePath("charging")) &&
							new FileInfo(SavePath("charging")).Length > 1000);
						Save("active");
						activeSaved = true;
						Game.RunAfterTick(Game.TakeScreenshot);
					}
					// Polled every tick after the active save request until the engine file
					// appears; requiring more than 1000 bytes rejects an empty or truncated file.
					if (activeSaved && File.Exists(SavePath("active")))
					{
						Check("real-active-save-written", new FileInfo(SavePath("active")).Length > 1000);
						Finish();
					}
					// Thrown into the catch below, so reaching tick 7901 without finishing fails
					// the run.
					if (ticks > 7900)
						throw new InvalidOperationException("Eye save-write deadline");
					return;
				}

				if (ticks == 1)
				{
					// The mode suffix picks which checkpoint this reload process compares against.
					var phase = mode.EndsWith("charging", StringComparison.Ordinal) ? "charging" : "active";
					using var checkpoint = JsonDocument.Parse(File.ReadAllText(Path.Combine(folder, phase + "-checkpoint.json")));
					var c = checkpoint.RootElement;
					Check("same-map-authored-source-restored",
						temple.ActorID == c.GetProperty("source").GetUInt32() && temple.Owner == owner);
					Check("active-state-restored-exactly", eye.EyeActive == c.GetProperty("active").GetBoolean());
					Check("ordinary-vision-restored-exactly",
						owner.Shroud.IsVisible(probe) == c.GetProperty("visible").GetBoolean());
					restoredRemaining = power.RemainingTicks;
					// The restored charge may be at most 10 ticks below the checkpoint and never
					// above it; e.g. a saved 7300 accepts 7290 through 7300, which rejects both a
					// restart (higher) and a skip (lower).
					Check("charge-restored-not-restarted-or-skipped",
						restoredRemaining <= c.GetProperty("remaining").GetInt32() &&
						!(restoredRemaining < c.GetProperty("remaining").GetInt32() - 10));
					Game.RunAfterTick(Game.TakeScreenshot);
				}
				if (mode == "egypt-eye-save-charging" && ticks == 250)
				{
					// After 249 more ticks the charge must have dropped by more than 200 while the
					// Eye stays off and the probe stays hidden.
					Check("restored-charge-progresses-without-free-vision",
						!eye.EyeActive && power.RemainingTicks < restoredRemaining - 200 &&
						!owner.Shroud.IsVisible(probe));
					Finish();
				}
				// Selling the restored temple at tick 100 lets the tick-250 check confirm the
				// reveal ended: the probe is no longer visible but still explored.
				if (mode == "egypt-eye-save-active" && ticks == 100)
					world.IssueOrder(new Order("Sell", temple, false));
				if (mode == "egypt-eye-save-active" && ticks == 250)
				{
					Check("restored-source-sale-clears-real-fog",
						!eye.EyeActive && !owner.Shroud.IsVisible(probe) && owner.Shroud.IsExplored(probe));
					Finish();
				}
				if (ticks > 400)
					throw new InvalidOperationException("Eye reload deadline");
			}
			catch (Exception e) { Finish(e.ToString()); }
		}

		void Finish(string? error = null)
		{
			if (finished)
				return;
			finished = true;
			// A run with no recorded checks never passes, even without an error.
			var pass = error == null && checks.Count > 0 && checks.Values.All(v => v);
			try
			{
				File.WriteAllText(Environment.GetEnvironmentVariable("COVENANT_TEST_OUTPUT")!, JsonSerializer.Serialize(new
				{
					pass,
					mode,
					map = world.Map.Title,
					ticks,
					timestep = world.Timestep,
					checks,
					error,
					source = temple.ActorID,
					eyeActive = eye.EyeActive,
					remaining = power.RemainingTicks,
					boundary = "Real native saves and fresh-process reloads; map-authored sources, normal five-minute charge, no serialization substitute or full match."
				}, new JsonSerializerOptions { WriteIndented = true }));
			}
			catch (Exception e) { Console.WriteLine(e.ToString()); }
			// The screenshot and exit are still scheduled when writing the verdict fails; that
			// failure is only logged to the console.
			Game.RunAfterTick(Game.TakeScreenshot);
			Game.RunAfterDelay(500, Game.Exit);
		}
	}
}
