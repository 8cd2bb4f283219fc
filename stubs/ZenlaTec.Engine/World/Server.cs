// Stand-in for the engine's lobby and local server: the lobby's clients and options, its map and
// that map's slots, the server traits told of each joining client and of each lobby sync, and the
// players created from the map's player references and the lobby slots.
using ZenlaTec.Network;
using ZenlaTec.Primitives;
using ZenlaTec.Traits;

namespace ZenlaTec.Network
{
	public partial class Session
	{
		public readonly List<Client> Clients = new();
		public readonly Global GlobalSettings = new();
		public Client ClientInSlot(string slot) => Clients.FirstOrDefault(c => c.Slot == slot);

		public partial class Client
		{
			public int Index;
			public string Name;
			public string Slot;
			public string Bot;
			public string Faction;
			public Color Color;
			public int SpawnPoint;
		}

		public partial class LobbyOptionState
		{
			public string Value;
			public string PreferredValue;
			public bool IsLocked;
		}

		public partial class Global
		{
			public readonly Dictionary<string, LobbyOptionState> LobbyOptions = new();
			public int RandomSeed;
			public bool GameSavesEnabled = true;
			public string OptionOrDefault(string id, string def) => LobbyOptions.TryGetValue(id, out var o) ? o.Value : def;
		}
	}
}

namespace ZenlaTec.Server
{
	public enum ServerType { Local, Skirmish, Multiplayer, Dedicated, MultiplayerServer = Multiplayer }
	public enum ServerState { WaitingPlayers, GameStarted, ShuttingDown }

	public abstract partial class ServerTrait { }
	public partial interface IClientJoined { void ClientJoined(Server server, Connection conn); }
	public partial interface INotifySyncLobbyInfo { void LobbyInfoSynced(Server server); }
	public partial class Connection { public int PlayerIndex; }

	/// <summary>The local lobby of one game: its traits hear each client join and each lobby sync.</summary>
	public partial class Server
	{
		public readonly ServerType Type;
		public ServerState State = ServerState.WaitingPlayers;
		public Map Map;
		public readonly Session LobbyInfo = new();
		readonly List<ServerTrait> traits;
		int syncDepth;

		public Server(ServerType type, Map map, IEnumerable<ServerTrait> traits)
		{
			Type = type;
			Map = map;
			this.traits = traits.ToList();
		}

		/// <summary>The lobby takes this map and a slot for each of its playable player references.</summary>
		public void LoadMap(Map map)
		{
			Map = map;
			map.ApplyMapRules();
			LobbyInfo.GlobalSettings.Map = map.Uid;
			LobbyInfo.Slots.Clear();
			foreach (var pr in map.Players.Players.Values.Where(p => p.Playable))
				LobbyInfo.Slots[pr.Name] = new Session.Slot { PlayerReference = pr.Name, AllowBots = pr.AllowBots, LockColor = pr.LockColor, LockFaction = pr.LockFaction };
		}

		public void Join(Session.Client client)
		{
			LobbyInfo.Clients.Add(client);
			foreach (var t in traits.OfType<IClientJoined>())
				t.ClientJoined(this, new Connection { PlayerIndex = client.Index });
			SyncLobbyClients();
		}

		public void SyncLobbyClients()
		{
			// A trait that changes the lobby syncs again; a bound keeps a trait that always changes it from looping.
			if (++syncDepth < 8)
				foreach (var t in traits.OfType<INotifySyncLobbyInfo>())
					t.LobbyInfoSynced(this);
			syncDepth--;
		}

		public static void SyncClientToPlayerReference(Session.Client c, PlayerReference pr)
		{
			if (pr.LockColor)
				c.Color = pr.Color;
			if (pr.LockFaction)
				c.Faction = pr.Faction;
		}
	}
}

namespace ZenlaTec.Mods.Common.Traits
{
	public partial class CreateMapPlayersInfo : TraitInfo<CreateMapPlayers> { }

	/// <summary>One player per map player reference; a lobby client in its slot picks faction and bot, a slot without one stays idle.</summary>
	public partial class CreateMapPlayers : ICreatePlayers
	{
		void ICreatePlayers.CreatePlayers(World w, Support.MersenneTwister playerRandom)
		{
			var players = new List<Player>();
			foreach (var pr in new MapPlayers(w.Map.PlayerDefinitions).Players.Values)
			{
				var client = w.LobbyInfo.ClientInSlot(pr.Name);
				var p = new Player(w, pr, client?.Faction, client?.Bot, SpawnLocation(w, client?.SpawnPoint ?? 0, pr.HomeLocation));
				players.Add(p);
				if (client != null && client.Bot == null && w.LocalPlayer == null)
					w.LocalPlayer = p;
			}

			w.Players = players.ToArray();
		}

		/// <summary>The map's spawn point of that number (counted from 1), or the player's own home when none is chosen.</summary>
		static CPos SpawnLocation(World w, int spawn, CPos home) => spawn <= 0 ? home : w.Map.ActorDefinitions
			.Where(n => n.Value.Value == "mpspawn").Select(n => new ActorReference(n.Value.Value, n.Value.ToDictionary()).Get<LocationInit>().Value).ElementAt(spawn - 1);
	}
}
