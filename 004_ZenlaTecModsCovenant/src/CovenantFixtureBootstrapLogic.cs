/*
 * Drives two automated test flows from environment variables, unless the desert-map test starts
 * first. In the lobby flow, it invokes the Singleplayer and Skirmish buttons. It then polls every
 * 250 ms, sending one round of server commands per pass, until the map, slot, bot, factions and
 * colors match; it writes lobby-config.json, takes a screenshot and clicks Start. In the save
 * flow, it checks a save ID, builds a save filename and starts a local server that loads that
 * save. It then polls until the Resume button is usable, clicks it and takes a screenshot. Both
 * flows read the OrderManager captured by a shared connection handler, which each flow removes
 * once it finishes.
 */
using System;
using System.IO;
using System.Linq;
using ZenlaTec.Mods.Common.Widgets;
using ZenlaTec.Mods.Common.Widgets.Logic;
using ZenlaTec.Network;
using ZenlaTec.Primitives;
using ZenlaTec.Widgets;

namespace ZenlaTec.Mods.Covenant
{
	public sealed class CovenantFixtureBootstrapLogic : ChromeLogic
	{
		/// <summary>
		/// These are the same RGB values that CovenantLobbyLocks assigns per faction, so
		/// DefaultColor predicts the color the lobby should settle on.
		/// </summary>
		static readonly Color Judah = Color.FromArgb(47, 134, 242);
		static readonly Color Egypt = Color.FromArgb(245, 6, 6);
		static readonly Color Babylon = Color.FromArgb(40, 153, 74);

		/// <summary>
		/// Any other value, including null or "babylon", gets the Babylon color.
		/// </summary>
		static Color DefaultColor(string faction)
		{
			return faction switch
			{
				"judah" => Judah,
				"egypt" => Egypt,
				_ => Babylon
			};
		}

		[ObjectCreator.UseCtor]
		public CovenantFixtureBootstrapLogic(Widget widget, ModData modData)
		{
			// Once the desert-map test reports it has started, none of the logic below runs.
			if (CovenantDesertMapTest.Start(widget, modData))
				return;

			var playtest = Environment.GetEnvironmentVariable("COVENANT_PLAYTEST");
			var autoLobby = Environment.GetEnvironmentVariable("COVENANT_AUTO_LOBBY") == "1";
			var isCommanderSupport = playtest == "commander-support-save-load";
			var isEyeSave = playtest == "egypt-eye-save-charging" || playtest == "egypt-eye-save-active";
			// Returns before subscribing anything unless the auto-lobby flag or one of the four
			// save modes is set.
			if (!autoLobby && !isCommanderSupport && !isEyeSave &&
				playtest != "babylon-save-warning" &&
				playtest != "babylon-save-echo")
				return;

			OrderManager orderManager = null;
			string filename = null;
			Action hideMenu = null;
			// Keeps only the latest manager; the polling loops treat a null orderManager as not
			// yet connected.
			Action<OrderManager, string, NetworkConnection> onConnectionStateChanged = (manager, password, connection) =>
			{
				orderManager = manager;
			};
			Game.ConnectionStateChanged += onConnectionStateChanged;

			if (autoLobby)
			{
				// Native acceptance exercises the same lobby widgets,
				// server commands and start handler as a player's clicks.
				if (playtest != "skirmish-startup" ||
					Environment.GetEnvironmentVariable("COVENANT_TEST_MAP") != "judah-1v1")
					throw new InvalidOperationException("Automatic lobby testing requires the public skirmish startup fixture");
				var human = Environment.GetEnvironmentVariable("COVENANT_TEST_HUMAN_FACTION");
				var enemy = Environment.GetEnvironmentVariable("COVENANT_TEST_ENEMY_FACTION");
				var factions = new[] { "judah", "egypt", "babylon" };
				if (!factions.Contains(human) || !factions.Contains(enemy))
					throw new InvalidOperationException("Invalid test faction");

				// Single throws if there is no map package named judah-1v1 or there is more than
				// one.
				var map = modData.MapCache.Single(m => Path.GetFileName(m.PackageName) == "judah-1v1");
				if (map.Status != MapStatus.Available || map.Title != "Covenant Skirmish - 1v1")
					throw new InvalidOperationException("Startup fixture map is unavailable");
				string initialMap = null;
				var attempts = 0;

				Action assignSlots = null;
				// Each pass fixes at most one stage and reschedules itself, in this order: map,
				// Judah slot, bot, factions, then waiting for colors and Start. A command's effect
				// is only confirmed on a later pass, from the synced LobbyInfo.
				assignSlots = () =>
				{
					// 120 passes at 250 ms each is roughly 30 seconds after the first pass. The
					// exception is raised inside the delayed callback.
					if (++attempts > 120)
						throw new InvalidOperationException("Native lobby configuration timed out; current map=" +
							orderManager?.LobbyInfo.GlobalSettings.Map + "; expected=" + map.Uid);

					var localClient = orderManager?.LobbyInfo.ClientWithIndex(orderManager.Connection.LocalClientId);
					if (localClient == null)
					{
						Game.RunAfterDelay(250, assignSlots);
						return;
					}

					// Records the map first seen so the result can report whether a map change
					// took place.
					if (initialMap == null)
						initialMap = orderManager.LobbyInfo.GlobalSettings.Map;

					// Ask the session server to perform the same map change as the
					// widget's real map-selection handler.
					if (orderManager.LobbyInfo.GlobalSettings.Map != map.Uid)
					{
						orderManager.IssueOrder(Order.Command("map " + map.Uid));
						Game.RunAfterDelay(250, assignSlots);
						return;
					}

					// When a bot holds Judah, this pass only opens the slot, and a later pass
					// issues "slot Judah".
					if (localClient.Slot != "Judah")
					{
						// Vacate the slot when a bot holds it, otherwise take it.
						if (orderManager.LobbyInfo.ClientInSlot("Judah")?.Bot != null)
							orderManager.IssueOrder(Order.Command("slot_open Judah"));
						else
							orderManager.IssueOrder(Order.Command("slot Judah"));

						Game.RunAfterDelay(250, assignSlots);
						return;
					}

					var judah = orderManager?.LobbyInfo.ClientInSlot("Judah");
					var opposition = orderManager?.LobbyInfo.ClientInSlot("Opposition");
					var startButton = Ui.Root.GetOrNull<ButtonWidget>("START_GAME_BUTTON");
					if (opposition == null)
					{
						// Add the AI opponent only after the human holds
						// the first slot.
						orderManager.IssueOrder(Order.Command(
							"slot_bot Opposition " + localClient.Index + " judah"));
						Game.RunAfterDelay(250, assignSlots);
						return;
					}

					// Joining clients legitimately occupy multiple sequential native
					// changes.
					if (judah == null || opposition == null || startButton == null ||
						localClient.IsInvalid)
					{
						Game.RunAfterDelay(250, assignSlots);
						return;
					}

					// Both faction commands can go out in one pass; the recheck waits until both
					// are reflected.
					if (judah.Faction != human || opposition.Faction != enemy)
					{
						if (judah.Faction != human)
							orderManager.IssueOrder(Order.Command("faction " + judah.Index + " " + human));
						if (opposition.Faction != enemy)
							orderManager.IssueOrder(Order.Command("faction " + opposition.Index + " " + enemy));
						Game.RunAfterDelay(250, assignSlots);
						return;
					}

					var expectedColor = DefaultColor(human);
					var expectedOppositionColor = DefaultColor(enemy);
					// Same-faction matchups need distinct colors. If the human color is Egypt's,
					// the opponent expects Judah's; otherwise it expects Egypt's. For example,
					// babylon vs babylon expects green for the human and red for the opponent.
					if (human == enemy)
						expectedOppositionColor = expectedColor == Egypt ? Judah : Egypt;
					// Colors and the Start button's enabled state change after the faction
					// commands, so this keeps polling until they settle.
					if (judah.Color != expectedColor || opposition.Color != expectedOppositionColor ||
						startButton.IsDisabled())
					{
						Game.RunAfterDelay(250, assignSlots);
						return;
					}

					// The result goes into the directory that contains COVENANT_TEST_OUTPUT, not
					// at that path itself.
					var resultPath = Path.Combine(
						Path.GetDirectoryName(Environment.GetEnvironmentVariable("COVENANT_TEST_OUTPUT"))!,
						"lobby-config.json");
					File.WriteAllText(resultPath, System.Text.Json.JsonSerializer.Serialize(
						new
						{
							native = true,
							initialMap,
							confirmedMap = map.Title,
							confirmedMapUid = map.Uid,
							mapChanged = initialMap != map.Uid,
							state = localClient.State.ToString(),
							human = new { judah.Faction, color = judah.Color.ToString() },
							ai = new
							{
								faction = opposition.Faction,
								color = opposition.Color.ToString(),
								bot = opposition.Bot
							},
							startEnabled = !startButton.IsDisabled(),
							method = "Native Singleplayer/Skirmish button handlers, real server faction commands and Start Game handler; not mouse-input automation."
						}, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));

					Game.TakeScreenshot();
					// Removing the handler here stops later connections from replacing
					// orderManager; Start is clicked 250 ms after the screenshot call.
					Game.ConnectionStateChanged -= onConnectionStateChanged;
					Game.RunAfterDelay(250, startButton.OnClick);
				};

				// Waits 500 ms, then calls the two menu button handlers in the order a player
				// would use them, and begins polling 500 ms later.
				Game.RunAfterDelay(500, () =>
				{
					widget.Get<ButtonWidget>("SINGLEPLAYER_BUTTON").OnClick();
					widget.Get<ButtonWidget>("SKIRMISH_BUTTON").OnClick();
					Game.RunAfterDelay(500, assignSlots);
				});
				return;
			}

			// Save identifiers are restricted to letters, digits and hyphens.
			var id = Environment.GetEnvironmentVariable("COVENANT_SAVE_ID");
			// Accepts 1 to 64 ASCII letters, digits or hyphens: "run-07" passes, while "run_07" or
			// an empty value throws.
			if (string.IsNullOrEmpty(id) || id.Length > 64 ||
				id.Any(c => c is not ((>= 'a' and <= 'z') or (>= 'A' and <= 'Z') or (>= '0' and <= '9') or '-')))
				throw new InvalidOperationException("Invalid save cohort ID");
			// With id "a1": commander-support gives "covenant-support-a1.orasav",
			// egypt-eye-save-active gives "covenant-eye-a1-active.orasav", and babylon-save-echo
			// gives "covenant-babylon-a1-echo.orasav".
			filename = isCommanderSupport
				? "covenant-support-" + id + ".orasav"
				: isEyeSave
					? "covenant-eye-" + id + "-" +
						(playtest == "egypt-eye-save-charging" ? "charging" : "active") + ".orasav"
					: "covenant-babylon-" + id + "-" +
						(playtest == "babylon-save-warning" ? "warning" : "echo") + ".orasav";
			Game.RunAfterDelay(500, () =>
			{
				// The map is looked up by the UID stored inside the save, not by the fixture map
				// name.
				var path = Path.Combine(Platform.SupportDir, "Saves", modData.Manifest.Id, modData.Manifest.Metadata.Version, filename);
				var save = new GameSave(path);
				var map = modData.MapCache[save.GlobalSettings.Map];
				if (map.Status != MapStatus.Available)
					throw new InvalidOperationException("Save test map is unavailable");
				// The ??= makes the same delegate instance the one subscribed; it detaches this
				// menu widget once the game begins.
				Game.BeforeGameStart += hideMenu ??= () => widget.Parent?.RemoveChild(widget);
				// The server starts with two orders, in this order: load the save by filename,
				// then mark the client Ready.
				Game.CreateAndStartLocalServer(map.Uid, new[]
				{
					Order.FromTargetString("LoadGameSave", filename, true),
					Order.Command($"state {Session.ClientState.Ready}")
				});

				var attempts = 0;
				Action takeScreenshot = null;
				// Polls every 250 ms, up to 240 times (about 60 seconds). It waits for a regular
				// world that has finished loading the save and an enabled Resume button.
				takeScreenshot = () =>
				{
					if (++attempts > 240)
						throw new InvalidOperationException("Native saved-game Resume menu did not become available");
					var world = orderManager?.World;
					var resume = Ui.Root.GetOrNull<ButtonWidget>("RESUME");
					if (world != null && world.Type == WorldType.Regular && !world.IsLoadingGameSave &&
						resume != null && !resume.IsDisabled())
					{
						// Capture only the quiescent state.
						Game.ConnectionStateChanged -= onConnectionStateChanged;

						// Resume is clicked first, and the screenshot is taken 250 ms later.
						resume.OnClick();
						Game.RunAfterDelay(250, Game.TakeScreenshot);
					}
					else
						Game.RunAfterDelay(250, takeScreenshot);
				};

				Game.RunAfterDelay(500, takeScreenshot);
			});
		}
	}
}
