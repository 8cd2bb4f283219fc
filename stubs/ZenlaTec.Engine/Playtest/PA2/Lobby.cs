// Stand-in for the engine's lobby slots and client states and for its game saves: a save is this stand-in's own
// MiniYaml file (lobby, each live actor, and the IGameSaveTraitData of the world and player actors), written under
// Platform.SupportDir/Saves/<mod>/<version>/ when a trait requests it.
using ZenlaTec.Network;
using ZenlaTec.Traits;

namespace ZenlaTec.Network
{
	public partial class Session
	{
		public enum ClientState { NotReady, Invalid, Ready, Disconnected = 1000 }

		public readonly Dictionary<string, Slot> Slots = new();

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

namespace ZenlaTec
{
	public partial class World
	{
		/// <summary>Writes the save at once: the stand-in has no order stream to write it from.</summary>
		public void RequestGameSave(string filename)
		{
			var path = Path.Combine(Platform.SupportDir, "Saves", Game.ModData.Manifest.Id, Game.ModData.Manifest.Metadata.Version, filename);
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			var traitData = new List<MiniYamlNode>();
			var index = 0;
			foreach (var a in new[] { WorldActor }.Concat(Players.Select(p => p.PlayerActor)))
				foreach (var t in a.TraitsImplementing<IGameSaveTraitData>())
				{
					var data = t.IssueTraitData(a);
					if (data != null)
						traitData.Add(new MiniYamlNode(index.ToString(), new MiniYaml(a.ToString(), data)));
					index++;
				}

			var nodes = new List<MiniYamlNode>
			{
				new("Map", Map.Uid),
				new("Tick", WorldTick.ToString()),
				new("Clients", new MiniYaml("", LobbyInfo.Clients.Select(c => new MiniYamlNode(c.Index.ToString(),
					new MiniYaml(c.Slot, new List<MiniYamlNode> { new("Faction", c.Faction ?? ""), new("Bot", c.Bot ?? "") }))).ToList())),
				new("Actors", new MiniYaml("", Actors.Where(a => a.IsInWorld).Select(a => new MiniYamlNode(a.ActorID.ToString(),
					$"{a.Info.Name}, {a.Owner?.InternalName}, {a.Location}, {a.TraitOrDefault<Mods.Common.Traits.Health>()?.HP}")).ToList())),
				new("TraitData", new MiniYaml("", traitData))
			};
			File.WriteAllText(path, nodes.WriteToString());
			Log("SAVE written " + path);
		}
	}

	/// <summary>A save written by World.RequestGameSave, read back.</summary>
	public partial class GameSave
	{
		public readonly Dictionary<int, MiniYaml> TraitData;
		public readonly Session.Global GlobalSettings = new();

		public GameSave(string path)
		{
			var nodes = MiniYaml.FromFile(path).ToDictionary(n => n.Key, n => n.Value);
			TraitData = nodes.TryGetValue("TraitData", out var data) ? data.Nodes.ToDictionary(n => int.Parse(n.Key), n => n.Value) : new();
		}
	}
}
