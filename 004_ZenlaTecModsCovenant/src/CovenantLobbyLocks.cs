/*
 * Server trait that adjusts lobby state for test runs and the 1v1 lobby. When a client joins a
 * non-multiplayer server in a test mode, it can lock a native-bots option and fix the random seed.
 * On a multiplayer server, it syncs clients in color-locked slots to their player references. On
 * each sync of the 1v1 lobby while waiting for players, it gives each slotted client its faction
 * color, resolves clashes, and resends clients only when something changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZenlaTec.Primitives;
using ZenlaTec.Server;
using S = ZenlaTec.Server.Server;

namespace ZenlaTec.Mods.Covenant
{
	public class CovenantLobbyLocks : ServerTrait, IClientJoined, INotifySyncLobbyInfo
	{
		static readonly Color JudahBlue = Color.FromArgb(47, 134, 242);
		static readonly Color EgyptRed = Color.FromArgb(245, 6, 6);
		static readonly Color BabylonGreen = Color.FromArgb(40, 153, 74);

		void IClientJoined.ClientJoined(S server, ZenlaTec.Server.Connection conn)
		{
			// True only for non-multiplayer servers on a "Covenant Match Test - " map in
			// skirmish-match or skirmish-smoke mode; the option is also gated on
			// COVENANT_TEST_NATIVE_BOTS being "1".
			var multipleHumansNeedDistinctColors = server.Type != ServerType.MultiplayerServer &&
				server.Map.Title.StartsWith("Covenant Match Test - ", System.StringComparison.Ordinal) &&
				(Environment.GetEnvironmentVariable("COVENANT_PLAYTEST") is "skirmish-match" or "skirmish-smoke");
			if (multipleHumansNeedDistinctColors &&
				Environment.GetEnvironmentVariable("COVENANT_TEST_NATIVE_BOTS") == "1")
				server.LobbyInfo.GlobalSettings.LobbyOptions["covenant-test-native-bots"] = new ZenlaTec.Network.Session.LobbyOptionState
				{
					Value = bool.TrueString,
					PreferredValue = bool.TrueString,
					IsLocked = true
				};
			var seed = Environment.GetEnvironmentVariable("COVENANT_TEST_SEED");
			if (server.Type != ServerType.MultiplayerServer && seed != null &&
				Environment.GetEnvironmentVariable("COVENANT_PLAYTEST") == "skirmish-match")
			{
				// Text that does not parse, or falls outside the int range, throws instead of
				// being ignored.
				if (!int.TryParse(seed, out var parsedSeed))
					throw new System.InvalidOperationException("COVENANT_TEST_SEED must be a signed 32-bit integer.");
				server.LobbyInfo.GlobalSettings.RandomSeed = parsedSeed;
			}

			if (server.Type != ServerType.Multiplayer)
				return;

			foreach (var c in server.LobbyInfo.Clients)
			{
				// Skips clients with no slot, or whose slot is missing from the map's players.
				if (c.Slot != null && server.Map.Players.Players.TryGetValue(c.Slot, out var pr) && pr.LockColor)
					S.SyncClientToPlayerReference(c, pr);
			}
		}

		void INotifySyncLobbyInfo.LobbyInfoSynced(S server)
		{
			// Keep concurrent native 1v1 lobbies from preselecting the same
			// global slot colors. Only the Covenant bootstrap lobby is patched;
			// generic lobbies retain ZenlaTec's normal fixed-color behavior.
			if (server.Type != ServerType.Multiplayer || server.State != ServerState.WaitingPlayers ||
				server.Map.Title != "Covenant Skirmish - 1v1")
				return;

			var used = new HashSet<Color>();
			var changed = false;
			// Judah's slot is handled first, then others by index, so Judah keeps its faction
			// color and the opponent yields on a clash.
			foreach (var client in server.LobbyInfo.Clients
				.Where(c => c.Slot != null).OrderBy(c => c.Slot == "Judah" ? 0 : 1).ThenBy(c => c.Index))
			{
				if (!server.Map.Players.Players.TryGetValue(client.Slot!, out var slot))
					continue;

				var desired = client.Faction switch
				{
					"judah" => JudahBlue,
					"egypt" => EgyptRed,
					"babylon" => BabylonGreen,
					_ => slot.Color
				};
				// On a clash, takes the first unused of the slot color, red, blue and green. For
				// egypt vs egypt, Judah gets red and the opponent gets its slot color if free,
				// else blue. First throws if all four are taken.
				var color = used.Contains(desired)
					? new[] { slot.Color, EgyptRed, JudahBlue, BabylonGreen }.First(c => !used.Contains(c))
					: desired;
				used.Add(color);
				if (client.Color != color)
				{
					client.Color = color;
					changed = true;
				}
			}

			// Clients are resent only when at least one color changed.
			if (changed)
				server.SyncLobbyClients();
		}
	}
}
