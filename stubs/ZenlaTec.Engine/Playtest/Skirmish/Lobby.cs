// Stand-in for the engine's lobby and local server: slots, client states, the lobby commands a client sends
// ("map", "slot", "slot_open", "slot_close", "slot_bot", "faction", "spawn", "team", "state", "startgame"),
// applied at once by the local server, and the game it starts (its game saves are in Saves.cs).
using ZenlaTec.Network;
using ZenlaTec.Primitives;
using ZenlaTec.Server;
using ZenlaTec.Traits;

namespace ZenlaTec.Network
{
	public partial class Session
	{
		public enum ClientState { NotReady, Invalid, Ready, Disconnected = 1000 }

		public readonly Dictionary<string, Slot> Slots = new();
		public Client ClientWithIndex(int index) => Clients.FirstOrDefault(c => c.Index == index);
		public IEnumerable<Client> NonBotClients => Clients.Where(c => c.Bot == null);

		public partial class Global { public string Map; }

		public partial class Slot
		{
			public string PlayerReference;
			public bool Closed;
			public bool AllowBots;
			public bool LockFaction, LockColor, LockTeam, LockSpawn;
		}

		public partial class Client
		{
			public ClientState State = ClientState.NotReady;
			public int Team;
			public bool IsAdmin;
			public bool IsInvalid => State == ClientState.Invalid;
		}
	}
}

namespace ZenlaTec.Network
{
	/// <summary>An order under the network namespace, where the traits also name it; Command carries a lobby command to the server.</summary>
	public partial class Order : ZenlaTec.Order
	{
		public Order(string orderString, Actor subject, bool queued) : base(orderString, subject, queued) { }
		public Order(string orderString, Actor subject, Target target, bool queued) : base(orderString, subject, target, queued) { }
		public static new Order Command(string text) => new("Command", null, false) { TargetString = text };
	}

	public enum ConnectionState { PreConnecting, NotConnected, Connecting, Connected }
	public partial interface IConnection { int LocalClientId { get; } }

	/// <summary>The local server's link: it echoes the client's orders back in the same process.</summary>
	public partial class EchoConnection : IConnection { public int LocalClientId { get; init; } }

	/// <summary>A link to a remote server; the text-mode stand-in makes none.</summary>
	public partial class NetworkConnection : IConnection
	{
		public int LocalClientId { get; init; }
		public ConnectionState ConnectionState { get; } = ConnectionState.NotConnected;
		public string ErrorMessage { get; }
	}

	/// <summary>A client's link to the local server: lobby commands go to the server, other orders to the game.</summary>
	public partial class OrderManager
	{
		internal ZenlaTec.Server.Server Server;
		public IConnection Connection = new EchoConnection();
		public string ServerError;
		public bool AuthenticationFailed;

		public void IssueOrder(ZenlaTec.Order order)
		{
			if (order.OrderString == "Command")
				Server.Command(this, order.TargetString);
			else if (order.OrderString == "LoadGameSave")
				Server.LoadGameSave(this, order.TargetString);
			else if (World != null)
				World.IssueOrder(order);
			else
				Console.WriteLine($"[lobby] {order.OrderString} {order.TargetString} (refused: the stand-in's lobby takes commands only)");
		}
	}
}

namespace ZenlaTec.Server
{
	public partial class Server
	{
		static readonly Color[] Colors = { Color.FromArgb(47, 134, 242), Color.FromArgb(245, 6, 6), Color.FromArgb(40, 153, 74),
			Color.FromArgb(242, 207, 116), Color.FromArgb(152, 64, 196), Color.FromArgb(66, 200, 200), Color.FromArgb(240, 130, 40), Color.FromArgb(200, 200, 200) };

		internal TextWriter Output = Console.Out;

		/// <summary>Joins a human in the first open slot, as the lobby seats a joining player.</summary>
		public Session.Client JoinHuman(string name)
		{
			var slot = LobbyInfo.Slots.Where(s => !s.Value.Closed && LobbyInfo.ClientInSlot(s.Key) == null).Select(s => s.Key).FirstOrDefault();
			var client = NewClient(name, slot, null);
			client.IsAdmin = LobbyInfo.Clients.Count == 0;
			Join(client);
			return client;
		}

		Session.Client NewClient(string name, string slot, string bot)
		{
			var pr = slot != null ? Map.Players.Players[slot] : null;
			var used = LobbyInfo.Clients.Select(c => c.Color).ToHashSet();
			return new Session.Client
			{
				Index = LobbyInfo.Clients.Select(c => c.Index + 1).DefaultIfEmpty(0).Max(), Name = name, Slot = slot, Bot = bot,
				Faction = pr?.Faction ?? "Random", Color = pr != null && pr.LockColor ? pr.Color : Colors.FirstOrDefault(c => !used.Contains(c))
			};
		}

		/// <summary>A lobby command from the client of that order manager; one the lobby refuses is logged and changes nothing.</summary>
		public void Command(OrderManager from, string text)
		{
			var args = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
			var self = LobbyInfo.ClientWithIndex(from.Connection.LocalClientId);
			Session.Client Target(string index) => LobbyInfo.ClientWithIndex(int.Parse(index));
			bool Open(string slot) => LobbyInfo.Slots.TryGetValue(slot, out var s) && !s.Closed && LobbyInfo.ClientInSlot(slot) == null;
			var ok = true;
			switch (args[0])
			{
				case "map": ok = self.IsAdmin && Game.ModData.MapCache[args[1]].Status == MapStatus.Available; if (ok) LoadMap(Game.ModData.MapCache[args[1]].Load()); break;
				case "slot": ok = Open(args[1]); if (ok) self.Slot = args[1]; break;
				case "slot_open":
				case "slot_close":
					ok = LobbyInfo.Slots.TryGetValue(args[1], out var slot) && self.IsAdmin;
					if (ok)
					{
						LobbyInfo.Clients.RemoveAll(c => c.Slot == args[1] && c.Bot != null);
						slot.Closed = args[0] == "slot_close";
					}
					break;
				case "slot_bot":
					ok = Open(args[1]) && self.IsAdmin && LobbyInfo.Slots[args[1]].AllowBots;
					if (ok)
						Join(NewClient("Bot", args[1], args[3]));
					break;
				case "faction": ok = Target(args[1]) is { } f && (f == self || self.IsAdmin && f.Bot != null); if (ok) Target(args[1]).Faction = args[2]; break;
				case "spawn": ok = Target(args[1]) is { } p && int.Parse(args[2]) is var n && (n == 0 || LobbyInfo.Clients.All(c => c == p || c.SpawnPoint != n)); if (ok) Target(args[1]).SpawnPoint = int.Parse(args[2]); break;
				case "team": ok = Target(args[1]) != null; if (ok) Target(args[1]).Team = int.Parse(args[2]); break;
				case "state": ok = Enum.TryParse<Session.ClientState>(args[1], out var state); if (ok) self.State = state; break;
				case "startgame":
					ok = CanStart(self);
					if (ok)
					{
						Game.OnBeforeGameStart();
						from.World = GameStart.Play(Game.ModData, Map, this, Output);
					}

					break;
				default: ok = false; break;
			}

			Output.WriteLine($"[lobby] {text}{(ok ? "" : " (refused)")}");
			if (ok)
				SyncLobbyClients();
		}
	}
}

namespace ZenlaTec
{
	public partial class ConnectionTarget
	{
		internal readonly ZenlaTec.Server.Server Server;
		public readonly string Host;
		public readonly int Port;
		public ConnectionTarget(ZenlaTec.Server.Server server) { Server = server; }
		public ConnectionTarget(string host, int port) { Host = host; Port = port; }
	}

	public partial class Order
	{
		public static Order Command(string text) => new("Command", null, false) { TargetString = text };
		public static Order FromTargetString(string order, string targetString, bool isImmediate) => new(order, null, false) { TargetString = targetString };
	}

	public static partial class Game
	{
		public static event Action BeforeGameStart;
		public static event Action<OrderManager, string, NetworkConnection> ConnectionStateChanged;

		/// <summary>A local server on this map that takes the orders and starts once every human is ready.</summary>
		public static void CreateAndStartLocalServer(string mapUid, IEnumerable<ZenlaTec.Order> setupOrders)
		{
			var om = JoinServer(CreateLocalServer(mapUid, true), "", true);
			foreach (var o in setupOrders)
				om.IssueOrder(o);
			om.IssueOrder(ZenlaTec.Network.Order.Command("startgame"));
		}

		/// <summary>
		/// Plays a replay the launcher recorded (Launch.Record): its Key=Value lines start the same game again, as a
		/// replay, and its other lines are the input the launcher feeds it by tick.
		/// </summary>
		public static void JoinReplay(string replayFile)
		{
			var lines = File.ReadAllLines(replayFile);
			var settings = lines.TakeWhile(l => l.Contains('=')).Select(l => l.Split('=', 2)).ToDictionary(l => l[0], l => l[1]);
			var bots = settings.GetValueOrDefault("Launch.Bots", "").Split(',', StringSplitOptions.RemoveEmptyEntries).Select(s => s.Split(':', 2)).ToDictionary(s => s[0], s => s[1]);
			var map = new Map(ModData, new FileSystem.Folder(settings["Launch.Map"]));
			GameStart.Start(ModData, map, settings.GetValueOrDefault("Launch.Player"), bots, ZenlaTec.Server.ServerType.Local, Console.Out, true)
				.ReplayInput = lines[settings.Count..];
		}
		internal static void OnBeforeGameStart() => BeforeGameStart?.Invoke();

		/// <summary>A local server for this map's lobby (the text-mode stand-in has no network); a skirmish one is of type Multiplayer.</summary>
		public static ConnectionTarget CreateLocalServer(string mapUid, bool skirmish) =>
			new(GameStart.CreateServer(ModData, ModData.MapCache[mapUid].Load(), skirmish ? ZenlaTec.Server.ServerType.Multiplayer : ZenlaTec.Server.ServerType.Local));

		public static OrderManager JoinServer(ConnectionTarget target, string password, bool recordReplay)
		{
			var client = target.Server.JoinHuman("Commander");
			OrderManager = new OrderManager { Server = target.Server, Connection = new EchoConnection { LocalClientId = client.Index } };
			ConnectionStateChanged?.Invoke(OrderManager, password, null);
			return OrderManager;
		}
	}

	public partial class MapPreview
	{
		Map map;
		internal Map Load() => map ??= new Map(Game.ModData, new FileSystem.Folder(PackageName));
		public MapPlayers Players => Load().Players;
		public ActorInfo WorldActorInfo => Load().Rules.Actors["world"];
	}
}
