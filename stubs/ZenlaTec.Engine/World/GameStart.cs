// Stand-in for the engine's game start: the lobby (a client for the local slot and for each
// bot slot, told to the server traits), the world with its world actor, the players from the
// world's ICreatePlayers traits, the map's actors (unless an IPreventMapSpawn trait keeps one
// off the map), then IWorldLoaded on the world, the players and the actors, and the lobby's save if it loads one.
using ZenlaTec.Graphics;
using ZenlaTec.Network;
using ZenlaTec.Server;
using ZenlaTec.Traits;

namespace ZenlaTec
{
	public static partial class GameStart
	{
		public static World Start(ModData modData, Map map, string localSlot, IReadOnlyDictionary<string, string> bots,
			ServerType serverType, TextWriter output, bool replay = false)
		{
			var server = CreateServer(modData, map, serverType);
			var slots = map.Players.Players.Values.Where(p => p.Playable).ToArray();
			localSlot ??= slots.FirstOrDefault()?.Name;
			foreach (var pr in slots.Where(p => p.Name == localSlot || bots.ContainsKey(p.Name)))
				server.Join(new Session.Client
				{
					Index = server.LobbyInfo.Clients.Count, Name = pr.Name, Slot = pr.Name, Faction = pr.Faction,
					Color = pr.Color, Bot = bots.GetValueOrDefault(pr.Name)
				});
			return Play(modData, map, server, output, replay);
		}

		/// <summary>The lobby of a game on this map: the mod's server traits and a slot for each playable player reference.</summary>
		public static Server.Server CreateServer(ModData modData, Map map, ServerType serverType)
		{
			var serverTraits = modData.Manifest.Yaml.TryGetValue("ServerTraits", out var st)
				? st.Value.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
					.Select(n => (ServerTrait)Activator.CreateInstance(modData.FindType(n, typeof(ServerTrait)))).ToArray()
				: Array.Empty<ServerTrait>();
			var server = new Server.Server(serverType, map, serverTraits);
			server.LoadMap(map);
			return server;
		}

		/// <summary>Starts the game of the lobby's clients.</summary>
		public static World Play(ModData modData, Map map, Server.Server server, TextWriter output, bool replay = false)
		{
			server.State = ServerState.GameStarted;
			foreach (var (id, option) in server.LobbyInfo.GlobalSettings.LobbyOptions)
				output.WriteLine($"[0] LOBBY {id} = {option.Value}{(option.IsLocked ? " (locked)" : "")}");
			foreach (var c in server.LobbyInfo.Clients)
				output.WriteLine($"[0] CLIENT {c.Index} slot {c.Slot} faction {c.Faction} color {c.Color.R:X2}{c.Color.G:X2}{c.Color.B:X2}{(c.Bot != null ? " bot " + c.Bot : "")}");

			var world = new World(map, server.LobbyInfo) { Output = output, IsReplay = replay };
			Game.Reset(world);
			world.CreateWorldActor();
			foreach (var c in world.WorldActor.TraitsImplementing<ICreatePlayers>())
				c.CreatePlayers(world, new Support.MersenneTwister(server.LobbyInfo.GlobalSettings.RandomSeed));
			foreach (var p in world.Players)
				world.Log($"PLAYER {p.InternalName} faction {p.Faction.InternalName}{(p.IsBot ? " bot " + p.BotType : "")}{(p == world.LocalPlayer ? " (local)" : "")}");

			foreach (var node in map.ActorDefinitions)
			{
				var reference = new ActorReference(node.Value.Value, node.Value.ToDictionary());
				if (world.WorldActor.TraitsImplementing<IPreventMapSpawn>().Any(p => p.PreventMapSpawn(world, reference)))
					continue;
				var owner = world.Players.First(p => p.InternalName == reference.Get<OwnerInit>().InternalName);
				var inits = new TypeDictionary(new OwnerInit(owner), new SkipMakeAnimsInit());
				if (reference.GetOrDefault<LocationInit>() is { } location)
					inits.Add(location);
				if (reference.GetOrDefault<FacingInit>() is { } facing)
					inits.Add(facing);
				world.MapActors[node.Key] = world.CreateActor(reference.Type, inits);
			}

			var wr = new WorldRenderer();
			foreach (var a in new[] { world.WorldActor }.Concat(world.Players.Select(p => p.PlayerActor)).Concat(world.Actors.ToArray()).Distinct())
				foreach (var t in a.TraitsImplementing<IWorldLoaded>().ToArray())
					t.WorldLoaded(world, wr);
			if (server.LoadedSave != null)
				world.LoadGameSave(server.LoadedSave);
			return world;
		}
	}

	public partial class World
	{
		/// <summary>The map's actors by their map.yaml names.</summary>
		public readonly Dictionary<string, Actor> MapActors = new();
	}

	public partial class Map
	{
		/// <summary>Puts the map's own Rules section over the mod's rules.</summary>
		public void ApplyMapRules()
		{
			if (RuleDefinitions != null && RuleDefinitions.Nodes.Count > 0)
				rules = Ruleset.Load(modData, RuleDefinitions.Nodes).WithTerrain(modData.DefaultTerrainInfo[Tileset]);
		}
	}

	public partial class Ruleset
	{
		/// <summary>The mod's actor rules with extra (map) rules merged over them; weapons and sounds stay the mod's.</summary>
		public static Ruleset Load(ModData modData, IEnumerable<MiniYamlNode> extraRules)
		{
			var files = modData.Manifest.Rules.Select(f =>
			{
				using var s = modData.DefaultFileSystem.Open(f);
				return MiniYaml.FromStream(s, f);
			}).Append(extraRules.ToList());
			var d = modData.DefaultRules;
			var rules = new Ruleset(Resolve(MiniYaml.Merge(files)).ToDictionary(kv => kv.Key, kv => new ActorInfo(modData, kv.Key, kv.Value)),
				d.Weapons, d.Voices, d.Notifications);
			foreach (var actor in rules.Actors.Values)
				foreach (var t in actor.TraitInfos<IRulesetLoaded>())
					t.RulesetLoaded(rules, actor);
			return rules;
		}
	}
}
