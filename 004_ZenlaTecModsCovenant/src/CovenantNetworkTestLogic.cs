using System;
using System.IO;
using System.Linq;
using ZenlaTec.Mods.Common.Widgets;
using ZenlaTec.Mods.Common.Widgets.Logic;
using ZenlaTec.Network;
using ZenlaTec.Widgets;

namespace ZenlaTec.Mods.Covenant
{
	/// <summary>
	/// Drives the native multiplayer menu, server browser, password prompt and lobby, recording
	/// evidence and writing a result or failure for each test mode.
	/// </summary>
	public sealed class CovenantNetworkTestLogic : ChromeLogic
	{
		[ObjectCreator.UseCtor]
		public CovenantNetworkTestLogic(Widget widget)
		{
			CovenantNetworkTest.Load();
			var config = CovenantNetworkTest.Config;

			// Without a loaded test configuration the menu behaves normally.
			if (config == null)
				return;

			// Replay mode plays back a replay instead of touching the network path.
			if (config.Mode == "replay")
			{
				Game.RunAfterDelay(500, () => Game.JoinReplay(config.Replay));
				return;
			}

			// Keeps the latest connection manager so each polling pass sees the current
			// connection.
			Game.ConnectionStateChanged += (manager, password, connection) => CovenantNetworkTest.Manager = manager;
			var attempts = 0;
			var joined = false;
			var passwordAttempts = 0;
			var readySent = false;
			void Wait()
			{
				if (CovenantNetworkTest.WorldStarted)
					return;

				// Polls every 250 ms, so 720 passes give roughly three minutes before timing out.
				if (++attempts > 720)
				{
					CovenantNetworkTest.Fail("Native browser/password/lobby timed out");
					return;
				}

				var manager = CovenantNetworkTest.Manager;
				var panel = Ui.Root.GetOrNull("CONNECTIONFAILED_PANEL");
				if (panel != null)
				{
					// In rejoin mode a failed connection is the expected outcome.
					if (config.Mode == "rejoin")
					{
						// Rejoin passes only when the browser showed the room as not joinable and
						// the direct connection ended not connected.
						var unavailable = CovenantNetworkTest.Evidence.TryGetValue("nativeInProgressRoomNotJoinable", out var closed) &&
							(bool)closed && manager?.Connection is NetworkConnection { ConnectionState: ConnectionState.NotConnected };
						CovenantNetworkTest.Write("result", new
						{
							value = unavailable,
							reason = "Native in-progress listener is closed; rejoin is unavailable",
							server = manager?.ServerError,
							client = (manager?.Connection as NetworkConnection)?.ErrorMessage,
							evidence = CovenantNetworkTest.Evidence
						});
						Game.RunAfterTick(Game.Exit);
						return;
					}

					// Any failure other than authentication ends the test, since only password
					// rejection is expected here.
					if (manager?.AuthenticationFailed != true)
					{
						CovenantNetworkTest.Fail("Non-password connection failure");
						return;
					}

					// The first rejection is recorded as the empty password, later ones as the
					// wrong password.
					CovenantNetworkTest.Evidence[passwordAttempts == 0 ? "emptyPasswordRejected" : "wrongPasswordRejected"] = true;
					var password = panel.Get<PasswordFieldWidget>("PASSWORD");
					// With WrongPassword set, only the first retry sends a bad password; trailing
					// line breaks are trimmed from the password file.
					password.Text = config.WrongPassword && passwordAttempts++ == 0
						? "intentionally-wrong-acceptance-password"
						: File.ReadAllText(config.PasswordFile).TrimEnd('\r', '\n');
					panel.Get<ButtonWidget>("RETRY_BUTTON").OnClick();
				}
				else if (!joined)
				{
					var panelItems = Ui.Root.GetOrNull<ScrollPanelWidget>("SERVER_LIST");
					// Selects the first listed server whose title starts with "Covenant Command".
					var item = panelItems?.Children.OfType<ScrollItemWidget>().FirstOrDefault(
						r => r.GetOrNull<LabelWithTooltipWidget>("TITLE")?.GetText()?.StartsWith("Covenant Command", StringComparison.Ordinal) == true);
					if (item != null)
					{
						item.OnClick();
						var join = Ui.Root.Get<ButtonWidget>("JOIN_BUTTON");

						// In-progress rooms are discoverable but must not enter password authentication.
						if (config.Mode == "rejoin" && join.IsDisabled())
						{
							CovenantNetworkTest.Evidence["nativeInProgressRoomNotJoinable"] = true;
							Game.TakeScreenshot();

							// Connecting directly must be refused as well.
							joined = true;
							Game.RunAfterDelay(500, () =>
							ConnectionLogic.Connect(new ConnectionTarget("games.lobby-server.example", 1234), "", () => CovenantNetworkTest.Fail("Unexpected in-progress reconnect accepted"), () => CovenantNetworkTest.Fail("Reconnect aborted")));
						}

						// Also reached in rejoin mode when the room is joinable, so that mode
						// continues through the normal join path.
						if (!join.IsDisabled())
						{
							CovenantNetworkTest.Evidence["nativeDirectoryListingJoinable"] = true;
							CovenantNetworkTest.Evidence["listedVersion"] = Ui.Root.Get<LabelWidget>("SELECTED_MOD_VERSION").GetText();
							CovenantNetworkTest.Evidence["publicCreateHidden"] = !Ui.Root.Get<ButtonWidget>("CREATE_BUTTON").IsVisible();
							Game.TakeScreenshot();

							// Let ZenlaTec's dialog, password-field selection and join request install.
							joined = true;
							Game.RunAfterDelay(500, join.OnClick);
						}
					}
				}
				else if (manager?.Connection is NetworkConnection { ConnectionState: ConnectionState.Connected } &&
					Ui.Root.GetOrNull("SERVER_LOBBY") != null)
				{
					CovenantNetworkTest.Evidence["correctPasswordAccepted"] = true;
					// Only the test user and its configured peer may occupy the room.
					var clients = manager.LobbyInfo.NonBotClients.ToArray();
					// Bots or unknown names fail the test before any slot or faction order is
					// sent.
					if (clients.Any(p => p.Name != config.Name && p.Name != config.PeerName) ||
						manager.LobbyInfo.Clients.Any(p => p.Bot != null))
					{
						CovenantNetworkTest.Fail("Unexpected room occupant; refusing to change their lobby");
						return;
					}

					// Take the configured slot first, then the configured faction.
					var local = manager.LobbyInfo.ClientWithIndex(manager.Connection.LocalClientId);
					// Only one order is issued per pass; the next pass sees its effect before the
					// next step.
					if (local == null || local.Slot == null)
						manager.IssueOrder(Order.Command($"slot {config.Slot}"));
					else if (local.Slot != config.Slot)
					{
						CovenantNetworkTest.Fail("Unexpected occupied test slot");
						return;
					}
					else if (local.Faction != config.Faction)
						manager.IssueOrder(Order.Command($"faction {local.Index} {config.Faction}"));
					else if (config.Mode == "lobby")
					{
						// Lobby mode is complete once the slot and faction are set.
						CovenantNetworkTest.Write("result", new { value = true, nativeLobby = true, evidence = CovenantNetworkTest.Evidence });
						Game.RunAfterTick(Game.Exit);
						return;
					}
					else if (clients.Length == 2)
					{
						// Use ZenlaTec's own Ready control; unlike forced StartGame this also
						// exercises the server's stock ready-state pre-start validation.
						if (!readySent && !local.IsAdmin)
						{
							manager.IssueOrder(Order.Command("state Ready"));
							readySent = true;
						}

						// Creator is admin; host is Ready from the previous fixture or by now.
						var start = Ui.Root.GetOrNull<ButtonWidget>("START_GAME_BUTTON");
						// The admin starts only when every other human client is Ready and the
						// native start button is enabled.
						if (local.IsAdmin && clients.Where(p => p != local).All(p => p.State == Session.ClientState.Ready) && start != null && !start.IsDisabled())
						{
							// Evidence generation proves native UI prestart, not merely an accepted lobby.
							CovenantNetworkTest.Write("lobby", new
							{
								evidence = CovenantNetworkTest.Evidence,
								clients = clients.Select(p => new { p.Name, p.Slot, p.Faction, p.Bot, p.State }),
								map = manager.LobbyInfo.GlobalSettings.Map
							});
							Game.TakeScreenshot();
							start.OnClick();
						}
					}
				}

				Game.RunAfterDelay(250, Wait);
			}

			// Let ZenlaTec's menu render before clicking through its real browser.
			Game.RunAfterDelay(500, () =>
			{
				widget.Get<ButtonWidget>("MULTIPLAYER_BUTTON").OnClick();
				Game.RunAfterDelay(500, Wait);
			});
		}
	}
}
