/*
 * Runs scripted playtests of a bot's support-escort state across a native game save, and audits
 * faction UI chrome, writing each result as indented JSON to a path taken from an environment
 * variable. In write mode the tick trait waits for the bot's assignments to settle, writes
 * checkpoint.json, requests a save and confirms the file appears. In load mode it compares the
 * restored module with that checkpoint and checks again after 300 ticks. Every named check is
 * recorded, and a failed one throws into the single Finish call, which decides pass or fail and
 * exits the game. The static audit compares the branded chrome collections with their foundation
 * collections and throws if any comparison fails.
 */
using System;
using System.IO;
using System.Linq;
using ZenlaTec.Graphics;
using ZenlaTec.Mods.Common.Traits;
using ZenlaTec.Mods.Common.Widgets;
using ZenlaTec.Network;
using ZenlaTec.Primitives;
using ZenlaTec.Traits;
using ZenlaTec.Widgets;

namespace ZenlaTec.Mods.Covenant.Traits
{
	public class CovenantSupportSaveFixtureInfo : TraitInfo<CovenantSupportSaveFixture>
	{
	}

	public sealed class CovenantSupportSaveFixture : IWorldLoaded, ITick, INotifyGameLoaded
	{
		World world;
		Player player;
		CovenantSupportBotModule module;
		OrderManager orders;
		string mode;
		string folder;
		string saveName;
		string savePath;
		int tick;
		int firstAttached;
		bool finished;
		bool requested;
		bool restored;
		/// <summary>
		/// Keyed by check name, so repeating a check overwrites its entry instead of adding one;
		/// Finish compares the entry count with the expected total.
		/// </summary>
		readonly System.Collections.Generic.Dictionary<string, bool> checks = new System.Collections.Generic.Dictionary<string, bool>();

		static bool Alive(Actor a) { return a != null && a.IsInWorld && !a.IsDead; }
		/// <summary>
		/// Records the outcome before throwing, so a failure appears both in the checks map and as
		/// the error passed to Finish by the caller's catch.
		/// </summary>
		void Check(string name, bool passed) { checks[name] = passed; if (!passed) throw new InvalidOperationException(name); }

		void IWorldLoaded.WorldLoaded(World w, ZenlaTec.Graphics.WorldRenderer renderer)
		{
			mode = Environment.GetEnvironmentVariable("COVENANT_PLAYTEST");
			// Any other world type or mode value leaves mode null, which makes Tick and GameLoaded
			// return at once.
			if (w.Type != WorldType.Regular || mode is not ("commander-support-save-write" or "commander-support-save-load")) { mode = null; return; }
			world = w;
			player = w.Players.Single(p => p.InternalName == "Opposition");
			module = player.PlayerActor.Trait<CovenantSupportBotModule>();
			// The order manager is read from a non-public instance field by reflection so that
			// synchronization can be tested.
			orders = (OrderManager)typeof(World).GetField("OrderManager", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(w);
			var id = Environment.GetEnvironmentVariable("COVENANT_SAVE_ID");
			// Allows 1 to 64 ASCII letters, digits or hyphens, so the ID forms a single file name
			// segment inside the save path.
			if (string.IsNullOrEmpty(id) || id.Length > 64 || id.Any(c => !(c is >= 'a' and <= 'z' or >= 'A' and <= 'Z' or >= '0' and <= '9' or '-')))
				throw new InvalidOperationException("Invalid isolated save ID");
			folder = Environment.GetEnvironmentVariable("COVENANT_SAVE_ARTIFACTS") ?? throw new InvalidOperationException("Missing save cohort directory");
			saveName = "covenant-support-" + id + ".orasav";
			// This is where the native backend is expected to place the save, which Tick checks is
			// absent before the request and then polls for.
			savePath = Path.Combine(Platform.SupportDir, "Saves", Game.ModData.Manifest.Id, Game.ModData.Manifest.Metadata.Version, saveName);
			Game.RunAfterTick(() => renderer.Viewport.Center(world.Map.CenterOfCell(player.HomeLocation)));
			Game.RunAfterDelay(250, SafetyPulse);
			Console.WriteLine("COVENANT_PLAYTEST_STARTED " + mode);
		}

		/// <summary>
		/// Re-arms itself every 250 ms until Finish has run or the world is gone, so a desync ends
		/// the run even when no tick reaches a check.
		/// </summary>
		void SafetyPulse()
		{
			if (finished || (world?.Disposing ?? true)) return;
			if (orders != null && orders.IsOutOfSync) { Finish("Native game-save synchronization failed"); return; }
			Game.RunAfterDelay(250, SafetyPulse);
		}

		void INotifyGameLoaded.GameLoaded(World w)
		{
			if (mode != "commander-support-save-load" || finished) return;
			try
			{
				// Reads the checkpoint that a write-mode run left in the same artifacts folder.
				using var document = System.Text.Json.JsonDocument.Parse(File.ReadAllText(Path.Combine(folder, "checkpoint.json")));
				var root = document.RootElement;
				var expected = System.Text.Json.JsonSerializer.Deserialize<System.Collections.Generic.Dictionary<uint, uint>>(root.GetProperty("assignments").GetRawText());
				// Both sides are sorted by key so the comparison does not depend on dictionary
				// enumeration order.
				Check("exact-attachment-identities-restored", module.Assignments.OrderBy(kv => kv.Key).SequenceEqual(expected.OrderBy(kv => kv.Key)));
				Check("exact-decision-cooldown-restored-not-restarted", module.DecisionTicksRemaining == root.GetProperty("cooldown").GetInt32());
				Check("exact-order-counter-restored-no-replay-controller-orders", module.OrdersIssued == root.GetProperty("ordersIssued").GetInt32());
				// Besides matching the checkpoint, every assigned pair must be alive, owned by
				// this player, and have a non-idle escort, which shows that activities were
				// restored as well as the numbers.
				Check("native-own-bot-and-guard-activities-restored", player.IsBot && !module.IsTraitDisabled && module.Assignments.Count > 0
					&& module.Assignments.All(kv => Alive(world.GetActorById(kv.Key)) && Alive(world.GetActorById(kv.Value))
						&& world.GetActorById(kv.Key).Owner == player && world.GetActorById(kv.Value).Owner == player
						&& !world.GetActorById(kv.Key).IsIdle));
				// Set before the report is written; the first counted tick in load mode requires
				// this flag.
				restored = true;
				File.WriteAllText(Path.Combine(folder, "restore-observed.json"), System.Text.Json.JsonSerializer.Serialize(new {
					tick = world.WorldTick,
					assignments = module.Assignments,
					decisionCooldown = module.DecisionTicksRemaining,
					ordersIssued = module.OrdersIssued,
					synchronizationOk = !orders.IsOutOfSync
				}, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
				Game.RunAfterTick(Game.TakeScreenshot);
			}
			catch (Exception e) { Finish(e.ToString()); }
		}

		void ITick.Tick(Actor self)
		{
			// Ticks during save loading are not counted, so tick 1 is the first tick after the
			// load completes.
			if (mode == null || finished || world.IsLoadingGameSave) return;
			tick++;
			try
			{
				if (tick == 1) Check("real-native-save-backend", world.LobbyInfo.GlobalSettings.GameSavesEnabled && !world.IsReplay && world.Map.Title == "Judah Skirmish");
				if (mode == "commander-support-save-write")
				{
					// Records the first tick at which some assigned target is alive and mobile;
					// later checks are measured from it.
					if (module.Assignments.Any(kv => Alive(world.GetActorById(kv.Value)) && world.GetActorById(kv.Value).Info.HasTraitInfo<ZenlaTec.Mods.Common.Traits.MobileInfo>()) && firstAttached == 0)
					{
						firstAttached = tick; Game.RunAfterTick(Game.TakeScreenshot);
					}
					// The save is requested only after 25 more ticks, for example firstAttached 40
					// gives tick 66 at the earliest, and only while the cooldown is between 8 and
					// 15 inclusive and every pair is alive and active.
					if (firstAttached > 0 && tick > firstAttached + 25 && !requested)
					{
						var cooldown = module.DecisionTicksRemaining;
						if (cooldown >= 8 && cooldown <= 15
							&& module.Assignments.Count > 0 && module.Assignments.All(kv => Alive(world.GetActorById(kv.Key)) && Alive(world.GetActorById(kv.Value)) && !world.GetActorById(kv.Key).IsIdle))
						{
							Check("naturally-paid-support-follows-native-army", player.IsBot && !module.IsTraitDisabled && player.PlayerActor.Trait<PlayerResources>().Spent > 0 && player.PlayerActor.Trait<PlayerResources>().Earned > 0);
							Check("isolated-save-does-not-exist", !File.Exists(savePath));
							// The checkpoint is written before the save is requested, so it holds
							// the exact values that the load run must see restored.
							File.WriteAllText(Path.Combine(folder, "checkpoint.json"), System.Text.Json.JsonSerializer.Serialize(new {
								tick = world.WorldTick,
								assignments = module.Assignments.ToDictionary(kv => kv.Key, kv => kv.Value),
								cooldown = module.DecisionTicksRemaining,
								ordersIssued = module.OrdersIssued,
								save = saveName
							}, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
							world.RequestGameSave(saveName);
							requested = true;
							Game.RunAfterTick(Game.TakeScreenshot);
						}
					}
					// Polled on each tick after the request until the backend has written the
					// file.
					if (requested && File.Exists(savePath))
					{
						var save = new GameSave(savePath);
						// A save larger than 1000 bytes that holds trait data counts as a real
						// save.
						Check("real-save-file-with-native-trait-data", new FileInfo(savePath).Length > 1000 && save.TraitData.Count > 0);
						Game.RunAfterTick(Game.TakeScreenshot);
						Finish();
					}
					// The run fails if no save has completed by tick 7500.
					if (tick > 7500) throw new InvalidOperationException("Natural support/field attachment save deadline");
				}
				else
				{
					// GameLoaded must already have set restored by the first counted tick,
					// otherwise the load callback was not observed.
					if (tick == 1) Check("native-load-callback-observed", restored);
					if (tick is 100 or 275) Game.RunAfterTick(Game.TakeScreenshot);
					// Tick 300 is the final point where assignments must still be valid and
					// synchronization intact.
					if (tick == 300)
					{
						Check("native-escort-decisions-resume-after-load", module.Assignments.Count > 0 && module.Assignments.All(kv => Alive(world.GetActorById(kv.Key)) && Alive(world.GetActorById(kv.Value)) && world.GetActorById(kv.Key).Owner == player && world.GetActorById(kv.Value).Owner == player));
						Check("native-save-remains-synchronized", !orders.IsOutOfSync);
						Finish();
					}
				}
			}
			catch (Exception e) { Finish(e.ToString()); }
		}

		/// <summary>
		/// Runs once, guarded by finished. A write run needs 4 recorded checks: backend, paid
		/// support, save absent and save file. A load run needs 8: backend, callback observed, the
		/// four restore checks, resumed decisions and synchronization.
		/// </summary>
		void Finish(string error = null)
		{
			if (finished) return;
			finished = true;
			var output = Environment.GetEnvironmentVariable("COVENANT_TEST_OUTPUT");
			var expectedChecks = mode == "commander-support-save-write" ? 4 : 8;
			try
			{
				File.WriteAllText(output, System.Text.Json.JsonSerializer.Serialize(new {
					mode = mode,
					passed = error == null && checks.Count == expectedChecks && checks.Values.All(v => v),
					error = error,
					tick = tick,
					map = world.Map.Title,
					worldTimestep = world.Timestep,
					checks = checks,
					nativeSynchronizationOk = !orders.IsOutOfSync,
					scope = "Real ordinary native opponent harvests, constructs and pays for support before attachment. Native save backend and a fresh-process replay reload; no scripted spawns, cash, movement, guard, damage or serialization substitute. One Judah-opponent save, not all-faction long-game persistence or save during pending Guard orders."
				}, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
			}
			catch (Exception e) { error ??= e.ToString(); Console.WriteLine(e.ToString()); }
			Console.WriteLine("COVENANT_PLAYTEST_" + (error == null ? "FINISHED " : "FAILED ") + mode);
			// The exit is delayed 2000 ms, which lets the queued screenshots and console output
			// complete.
			Game.RunAfterDelay(2000, Game.Exit);
		}
	}

	internal static class CovenantUiAudit
	{
		public static void Run()
		{
			var output = Environment.GetEnvironmentVariable("COVENANT_UI_AUDIT_OUTPUT");
			// Without an output path the audit is skipped entirely.
			if (string.IsNullOrEmpty(output)) return;
			var panels = ChromeProvider.Collections
				.Where(c => c.Value.Image == "covenant|bits/cc-judah-ui.png")
				.ToArray();
			// One entry per region of each collection that uses the faction image; inBounds
			// requires the region to lie inside a 512 by 512 sheet.
			var images = panels.SelectMany(c => c.Value.Regions.Select(r => new
			{
				collection = c.Key, region = r.Key, width = r.Value.Width, height = r.Value.Height,
				loaded = ChromeProvider.GetImage(c.Key, r.Key) != null,
				inBounds = r.Value.Left >= 0 && r.Value.Top >= 0
					&& r.Value.Right <= 512 && r.Value.Bottom <= 512
			})).ToArray();
			var states = new[] { "", "-hover", "-pressed", "-highlighted", "-highlighted-hover",
				"-highlighted-pressed", "-disabled", "-highlighted-disabled" };
			// Three explicit pairs plus 2 prefixes times 8 states, the empty state included, give
			// 19 branded collections, each compared with its foundation counterpart.
			var paired = new[]
				{
					(Name: "sidebar-judah", Foundation: "sidebar-allies"),
					(Name: "scrollpanel-decorations-judah", Foundation: "scrollpanel-decorations"),
					(Name: "faction-radar-allies", Foundation: "sidebar-allies")
				}
				.Concat(new[] { "sidebar-button", "command-button" }
					.SelectMany(prefix => states.Select(state => (Name: prefix + "-judah" + state, Foundation: prefix + "-allies" + state))))
				.ToArray();
			// Declared chrome regions and image identity must remain equal to the native foundation.
			var geometry = paired.Select(a =>
			{
				var actual = ChromeProvider.Collections[a.Name];
				var foundation = ChromeProvider.Collections[a.Foundation];
				var panelRegionMatches = actual.PanelRegion == null
					? foundation.PanelRegion == null
					: foundation.PanelRegion != null && actual.PanelRegion.SequenceEqual(foundation.PanelRegion);
				// Equal region counts combined with every foundation key being present with an
				// equal value make the two region maps identical.
				var preserved = actual.Image == foundation.Image
					&& actual.Image2x == foundation.Image2x
					&& actual.Image3x == foundation.Image3x
					&& panelRegionMatches
					&& actual.PanelSides == foundation.PanelSides
					&& actual.Regions.Count == foundation.Regions.Count
					&& foundation.Regions.All(r => actual.Regions.TryGetValue(r.Key, out var actualRegion) && actualRegion == r.Value);
				// A panel collection must yield 9 panel images; otherwise every declared region
				// must load.
				var loaded = actual.PanelRegion != null
					? ChromeProvider.GetPanelImages(a.Name).Length == 9
					: actual.Regions.All(r => ChromeProvider.GetImage(a.Name, r.Key) != null);
				return new
				{
					name = a.Name,
					foundation = a.Foundation,
					preserved = preserved,
					loaded = loaded
				};
			}).ToArray();

			var nameOk = ChromeMetrics.TryGet<string>("FactionSuffix-judah", out var suffix) && suffix == "judah";
			var regions = new[] {
				("faction-radar-judah", "radar"),
				("faction-mark-judah", "emblem"),
				("flags", "judah"),
				("logos", "logo"),
				("covenant-production-icons", "vehicle"),
				("covenant-production-icons", "vehicle-disabled"),
				("covenant-production-icons", "vehicle-alert"),
				("power-icons", "power-normal"),
				("power-icons", "power-critical"),
				("covenant-water-icons", "production-tooltip-power")
			};
			var productionTypes = Ui.Root.GetOrNull("PRODUCTION_TYPES");
			var vehicleIcon = productionTypes?.GetOrNull("VEHICLE")?.GetOrNull<ImageWidget>("ICON");
			// A missing widget makes the null-conditional result unequal to false, so an absent
			// aircraft or naval entry fails just as a visible one does.
			var productionOk = productionTypes != null
				&& productionTypes.GetOrNull("AIRCRAFT")?.IsVisible() == false
				&& productionTypes.GetOrNull("NAVAL")?.IsVisible() == false
				&& vehicleIcon?.ImageCollection == "covenant-production-icons";
			// Each required collection and region pair must appear among the faction-image
			// regions, and the power button must exist and be hidden.
			var imageOk = nameOk && regions.All(r => images.Any(i => i.collection == r.Item1 && i.region == r.Item2))
				&& Ui.Root.GetOrNull("POWER_BUTTON") is Widget powerButton && !powerButton.IsVisible();
			var uiAssetsLoaded = imageOk && productionOk && images.All(i => i.loaded && i.inBounds) && geometry.All(g => g.preserved && g.loaded);
			Directory.CreateDirectory(Path.GetDirectoryName(output));
			File.WriteAllText(output, System.Text.Json.JsonSerializer.Serialize(new
			{
				passed = uiAssetsLoaded,
				branding = nameOk,
				images = images,
				geometry = geometry,
				productionTypes = productionOk,
				windowScale = Game.Renderer.WindowScale,
				scope = "Targeted branding loading and exact preservation of native panel/foreground references. Actual screenshots and input checks are separate; not final artistic acceptance."
			}, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
			// The report is written first, so its details remain on disk when the audit throws.
			if (!uiAssetsLoaded) throw new InvalidDataException("Judah native UI audit failed: " + output);
		}
	}
}
