/*
 * Drives an automated lobby setup for a desert-map test when the COVENANT_DESERT_TEST_CONFIG
 * environment variable names a JSON fixture file. Start reads and validates the fixture against
 * the chosen map, then starts a local server and joins it. After that, MakeLobby polls every 250
 * ms, issuing lobby commands until the map, local slot, closed slots, bots, factions, spawns and
 * teams all match the fixture. It then writes lobby.json, marks the local client Ready and starts
 * the game. If the attempt cap is reached first, it writes lobby-rejection.json, takes a
 * screenshot and exits.
 */
using System.Text.Json;
using ZenlaTec.Network;
using ZenlaTec.Widgets;

namespace ZenlaTec.Mods.Covenant;

/// <summary>
/// Fixture shape. Slots holds 1-based playable slot numbers. Factions and the optional Spawns are
/// parallel to Slots by index, and a spawn of 0 means no spawnpoint. Budget is range-checked here
/// but not otherwise used in this file.
/// </summary>
public sealed class CovenantDesertMapTestConfig
{
	public string Map { get; set; }
	public string Output { get; set; }
	public int[] Slots { get; set; }
	public string[] Factions { get; set; }
	public int[] Spawns { get; set; }
	public bool Teams { get; set; }
	public int Budget { get; set; }
}

public static class CovenantDesertMapTest
{
	/// <summary>
	/// Assigned once per process, so a later Start call returns true without creating another
	/// server.
	/// </summary>
	public static CovenantDesertMapTestConfig Config { get; private set; }
	/// <summary>
	/// Set only when the retry cap is hit; once true, any MakeLobby call still queued returns at
	/// once.
	/// </summary>
	public static bool Started;

	public static bool Start(Widget widget, ModData mod)
	{
		var env = Environment.GetEnvironmentVariable("COVENANT_DESERT_TEST_CONFIG");
		// False tells the caller no test is configured, so normal startup continues.
		if (env == null)
			return false;
		if (Config != null)
			return true;
		Config = JsonSerializer.Deserialize<CovenantDesertMapTestConfig>(File.ReadAllText(env));
		var c = Config;
		// Single throws if zero or several cached maps have this file name.
		var map = mod.MapCache.Single(m => Path.GetFileName(m.PackageName) == c.Map);
		var slots = map.Players.Players.Values.Count(p => p.Playable);
		// Slots needs at least two distinct entries, must begin with 1 (the local client's slot)
		// and must stay within the map's playable count. Nonzero spawns must be unique, while 0
		// may repeat. For example, with 4 playable slots, Slots [1,3] and Spawns [2,0] pass, but
		// Spawns [2,2] throws.
		if (map.TileSet != "DESERT" ||
			!map.WorldActorInfo.HasTraitInfo<Traits.CovenantDesertMapInfo>() ||
			!Path.IsPathFullyQualified(c.Output) || c.Budget is < 350 or > 3000 ||
			c.Slots.Length < 2 || c.Slots.Distinct().Count() != c.Slots.Length ||
			c.Slots[0] != 1 || c.Slots.Any(n => n < 1 || n > slots) ||
			c.Factions.Length != c.Slots.Length ||
			c.Spawns != null && (c.Spawns.Length != c.Slots.Length ||
				c.Spawns.Any(n => n < 0 || n > slots) ||
				c.Spawns.Where(n => n > 0).Distinct().Count() != c.Spawns.Count(n => n > 0)) ||
			c.Factions.Any(f => f is not ("judah" or "egypt" or "babylon")))
			throw new InvalidOperationException("Invalid bounded desert map fixture");
		// Captured by the MakeLobby closure, so these values persist across every rescheduled
		// call.
		var attempts = 0;
		var spawnsCleared = false;
		ZenlaTec.Network.OrderManager om = null;
		void MakeLobby()
		{
			if (Started)
				return;
			// Each retry waits 250 ms, so 240 attempts is roughly a minute and 60 attempts roughly
			// 15 seconds.
			if (++attempts > (c.Spawns == null ? 240 : 60))
			{
				Started = true;
				File.WriteAllText(Path.Combine(c.Output, "lobby-rejection.json"), JsonSerializer.Serialize(new
				{
					ok = false,
					reason = "Native lobby did not accept requested configuration",
					spawns = c.Spawns,
					clients = om?.LobbyInfo.Clients.Select(p => new { slot = p.Slot, spawn = p.SpawnPoint }),
					slots = om?.LobbyInfo.Slots.Select(s => new { slot = s.Key, lockSpawn = s.Value.LockSpawn })
				}));
				Game.RunAfterTick(Game.TakeScreenshot);
				Game.RunAfterDelay(1000, Game.Exit);
				return;
			}
			var client = om?.LobbyInfo.ClientWithIndex(om.Connection.LocalClientId);
			// Branches run in order: switch the server to the map, then move the local client into
			// Player1 (freeing it first if a bot holds it), then configure the remaining slots.
			if (client != null && om.LobbyInfo.GlobalSettings.Map != map.Uid)
				om.IssueOrder(ZenlaTec.Network.Order.Command("map " + map.Uid));
			else if (client != null && client.Slot != "Player1")
			{
				if (om.LobbyInfo.ClientInSlot("Player1")?.Bot != null)
					om.IssueOrder(ZenlaTec.Network.Order.Command("slot_open Player1"));
				else
					om.IssueOrder(ZenlaTec.Network.Order.Command("slot Player1"));
			}
			else if (client?.Slot == "Player1")
			{
				if (c.Spawns != null && !spawnsCleared)
				{
					// The UI seeds native occupied-spawn candidates while
					// joining/reconfiguring. They intentionally share spawnpoint
					// zero, so clear that exact set once before sending order-law
					// spawn keys and treating a spawn-zero assignment as settled.
					foreach (var p in
						om.LobbyInfo.Clients.Where(p => p.Slot != null && p.SpawnPoint != 0))
						om.IssueOrder(ZenlaTec.Network.Order.Command(
							$"spawn {p.Index} 0"));
					spawnsCleared = true;
					Game.RunAfterDelay(250, MakeLobby);
					return;
				}
				var ready = true;
				// Any issued order sets ready to false, so a later pass re-reads the lobby to
				// confirm the server applied it.
				for (var i = 1; i <= slots; i++)
				{
					// Index into the parallel fixture arrays; with Slots [1,3], slot 3 gives
					// chosen 1 and uses Factions[1].
					var chosen = Array.IndexOf(c.Slots, i);
					var slot = "Player" + i;
					var p = om.LobbyInfo.ClientInSlot(slot);
					if (chosen < 0)
					{
						if (!om.LobbyInfo.Slots[slot].Closed)
						{
							om.IssueOrder(ZenlaTec.Network.Order.Command("slot_close " + slot));
							ready = false;
						}
						continue;
					}
			if (p == null)
			{
				// The bot is added as judah, and a later pass corrects its faction if the fixture
				// asks for another.
				om.IssueOrder(ZenlaTec.Network.Order.Command(
					$"slot_bot {slot} {client.Index} judah"));
				ready = false;
				continue;
			}
					if (p.Faction != c.Factions[chosen])
					{
						om.IssueOrder(ZenlaTec.Network.Order.Command(
							$"faction {p.Index} {c.Factions[chosen]}"));
						ready = false;
					}
					if (c.Spawns != null && p.SpawnPoint != c.Spawns[chosen])
					{
						om.IssueOrder(ZenlaTec.Network.Order.Command(
							$"spawn {p.Index} {c.Spawns[chosen]}"));
						ready = false;
					}
					// Teams split by slot number: with 4 playable slots, Player1–2 get team 1 and
					// Player3–4 team 2; without Teams everyone gets 0.
					var team = c.Teams ? i <= slots / 2 ? 1 : 2 : 0;
					if (p.Team != team)
					{
						om.IssueOrder(ZenlaTec.Network.Order.Command($"team {p.Index} {team}"));
						ready = false;
					}
				}
				if (ready)
				{
					// Rewritten on each ready pass, so the final file reflects the pass that
					// issued startgame.
					File.WriteAllText(Path.Combine(c.Output, "lobby.json"), JsonSerializer.Serialize(new
					{
						map = map.Title,
						clients = om.LobbyInfo.Clients.Select(p => new
						{
							slot = p.Slot,
							faction = p.Faction,
							team = p.Team,
							bot = p.Bot,
							state = p.State,
							spawn = p.SpawnPoint,
							colour = p.Color.ToString()
						}),
						closed = om.LobbyInfo.Slots.Where(s => s.Value.Closed).Select(s => s.Key)
					}));
					// startgame is only sent once the local client already reads as Ready, which
					// needs one more polling pass.
					if (client.State != ZenlaTec.Network.Session.ClientState.Ready)
					{
						om.IssueOrder(ZenlaTec.Network.Order.Command("state Ready"));
						Game.RunAfterDelay(250, MakeLobby);
					}
					else
						om.IssueOrder(ZenlaTec.Network.Order.Command("startgame"));
					return;
				}
			}
			Game.RunAfterDelay(250, MakeLobby);
		}
		// Detaches the calling widget when the game begins.
		Action sourceClosed = () => widget.Parent?.RemoveChild(widget);
		Game.RunAfterDelay(500, () =>
		{
			Game.BeforeGameStart += sourceClosed;
			om = Game.JoinServer(Game.CreateLocalServer(map.Uid, true), "", true);
			Game.RunAfterDelay(500, MakeLobby);
		});
		// True means the test has taken over lobby creation.
		return true;
	}
}
