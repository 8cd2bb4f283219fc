/*
 * Runs an automated lobby for one desert map, but only when the COVENANT_DESERT_TEST_CONFIG
 * environment variable names a JSON config file. Start reads and checks that config once, then
 * waits, starts a local server, joins it and calls the ready callback every 250 ms. Each call
 * fixes the map first, then moves the local client into Player1, then closes, fills and adjusts
 * the other slots. It writes lobby.json and readies or starts the game only after a pass that
 * sends no correcting order. Config is static, so a later call returns true without reading the
 * file again.
 */
namespace ZenlaTec.Mods.Covenant;

using System.Text.Json;
using ZenlaTec;
using ZenlaTec.FileSystem;
using ZenlaTec.Mods.Covenant.Traits;
using ZenlaTec.Network;
using ZenlaTec.Widgets;

public sealed class CovenantDesertMapTestConfig
{
	public string Map { get; set; } = null!;
	public string Output { get; set; } = null!;
	public int[] Slots { get; set; } = null!;
	public string[] Factions { get; set; } = null!;
	public bool Teams { get; set; }
	public int Budget { get; set; }
}

public static class CovenantDesertMapTest
{
	public static bool Started;
	public static CovenantDesertMapTestConfig? Config { get; private set; }

	public static bool Start(Widget widget, ModData mod)
	{
		var config = Environment.GetEnvironmentVariable("COVENANT_DESERT_TEST_CONFIG");
		if (config == null) return false;
		if (Config != null) return true;
		Config = JsonSerializer.Deserialize<CovenantDesertMapTestConfig>(File.ReadAllText(config))!;
		var c = Config;
		// Single throws unless exactly one cached map's package file name equals the configured
		// name.
		var map = mod.MapCache.Single(m => Path.GetFileName(m.PackageName) == c.Map);
		// The number of playable slots; every configured slot number must lie between 1 and this
		// value.
		int slots = map.Players.Players.Values.Count(p => p.Playable);
		// Slot 1 must come first because the local client always takes Player1. Slots must be
		// distinct, and each slot needs one faction at the same index.
		if (map.TileSet != "DESERT" || !map.WorldActorInfo.HasTraitInfo<CovenantDesertMapInfo>() ||
			!Path.IsPathFullyQualified(c.Output) || c.Budget is < 350 or > 3000 ||
			c.Slots.Length < 2 || c.Slots.Distinct().Count() != c.Slots.Length || c.Slots[0] != 1 ||
			c.Slots.Any(n => n < 1 || n > slots) || c.Factions.Length != c.Slots.Length ||
			c.Factions.Any(f => f is not ("judah" or "egypt" or "babylon")))
			throw new InvalidOperationException("Invalid bounded desert map fixture");
		// Counts ready calls; a 241st call throws, which ends the wait after about a minute of 250
		// ms retries.
		int attempts = 0;
		OrderManager? orderManager = null;
		Action ready = null!;
		// The lambda reschedules itself, so it is declared before it is assigned.
		ready = () =>
		{
			if (Started) return;
			if (++attempts > 240) throw new InvalidOperationException("Native desert lobby timed out");
			var local = orderManager?.LobbyInfo.ClientWithIndex(orderManager.Connection.LocalClientId);
			if (local != null && orderManager!.LobbyInfo.GlobalSettings.Map != map.Uid)
				orderManager.IssueOrder(Order.Command("map " + map.Uid));
			else if (local != null && local.Slot != "Player1")
			{
				// A bot in Player1 is removed first; a later call then moves the local client into
				// the opened slot.
				if (orderManager!.LobbyInfo.ClientInSlot("Player1")?.Bot != null)
					orderManager.IssueOrder(Order.Command("slot_open Player1"));
				else orderManager.IssueOrder(Order.Command("slot Player1"));
			}
			else if (local?.Slot == "Player1")
			{
				bool stable = true;
				for (int i = 1; i <= slots; i++)
				{
					// A slot number maps to its config position, for example Slots [1,3]: Player3
					// takes Factions[1] and Player2 is closed.
					var index = Array.IndexOf(c.Slots, i);
					var name = "Player" + i;
					var client = orderManager!.LobbyInfo.ClientInSlot(name);
					if (index < 0)
					{
						if (!orderManager.LobbyInfo.Slots[name].Closed) { orderManager.IssueOrder(Order.Command("slot_close " + name)); stable = false; }
						continue;
					}
					// A new bot always joins as judah; a later pass corrects its faction.
					if (client == null) { orderManager.IssueOrder(Order.Command($"slot_bot {name} {local.Index} judah")); stable = false; continue; }
					if (client.Faction != c.Factions[index]) { orderManager.IssueOrder(Order.Command($"faction {client.Index} {c.Factions[index]}")); stable = false; }
					// With teams, slots are split at slots/2, for example 5 slots: Player1–2 on
					// team 1 and Player3–5 on team 2. Without teams, every slot gets team 0.
					var team = c.Teams ? i <= slots / 2 ? 1 : 2 : 0;
					if (client.Team != team) { orderManager.IssueOrder(Order.Command($"team {client.Index} {team}")); stable = false; }
				}
				// Stable means this pass sent no order, so the lobby already matches the config.
				if (stable)
				{
					File.WriteAllText(Path.Combine(c.Output, "lobby.json"), JsonSerializer.Serialize(new
					{
						map = map.Title,
						clients = orderManager!.LobbyInfo.Clients.Select(p => new { p.Slot, p.Faction, p.Team, p.Bot, p.State, Colour = p.Color.ToString() }),
						closed = orderManager.LobbyInfo.Slots.Where(s => s.Value.Closed).Select(s => s.Key)
					}));
					// The return skips the final reschedule. The Ready branch reschedules itself
					// so that a later pass can send startgame.
					if (local.State != Session.ClientState.Ready) { orderManager.IssueOrder(Order.Command("state Ready")); Game.RunAfterDelay(250, ready); }
					else orderManager.IssueOrder(Order.Command("startgame"));
					return;
				}
			}
			Game.RunAfterDelay(250, ready);
		};
		Game.RunAfterDelay(500, () =>
		{
			// Removes the widget from its parent just before the game starts.
			Game.BeforeGameStart += () => widget.Parent?.RemoveChild(widget);
			orderManager = Game.JoinServer(Game.CreateLocalServer(map.Uid, true), "", true)!;
			Game.RunAfterDelay(500, ready);
		});
		return true;
	}
}
