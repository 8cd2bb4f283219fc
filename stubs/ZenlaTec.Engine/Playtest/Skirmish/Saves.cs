// Stand-in for the engine's game saves. A save is this stand-in's own MiniYaml file under
// Platform.SupportDir/Saves/<mod>/<version>/: the map, the tick, the lobby's clients, the orders resolved so far by
// tick, each tick's sync hash, and the IGameSaveTraitData of the world and player actors. A local server's client
// loads one with the order "LoadGameSave <file>": the game starts on the save's map with its clients and replays the
// saved orders up to the saved tick (World.IsLoadingGameSave meanwhile; other orders are dropped, and a tick whose
// hash differs puts the world's order manager out of sync), hands each IGameSaveTraitData its node, calls the world's
// INotifyGameLoaded, and stays paused until the in-game menu's RESUME is clicked.
using ZenlaTec.Mods.Common.Widgets;
using ZenlaTec.Network;
using ZenlaTec.Primitives;
using ZenlaTec.Traits;
using ZenlaTec.Widgets;

namespace ZenlaTec
{
	public partial class World
	{
		readonly List<(int Tick, Order Order)> orderHistory = new();
		readonly List<int> syncHashes = new();
		public bool IsLoadingGameSave { get; private set; }
		public bool Paused;

		internal static string SavePath(string filename) =>
			Path.Combine(Platform.SupportDir, "Saves", Game.ModData.Manifest.Id, Game.ModData.Manifest.Metadata.Version, filename);

		IEnumerable<(Actor Actor, IGameSaveTraitData Trait)> GameSaveTraits() =>
			new[] { WorldActor }.Concat(Players.Select(p => p.PlayerActor)).SelectMany(a => a.TraitsImplementing<IGameSaveTraitData>().Select(t => (a, t))).ToArray();

		/// <summary>Writes the save at once, as it stands at this point of the tick.</summary>
		public void RequestGameSave(string filename)
		{
			var path = SavePath(filename);
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			var traitData = new List<MiniYamlNode>();
			var index = 0;
			foreach (var (a, t) in GameSaveTraits())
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
					new MiniYaml(c.Slot, new List<MiniYamlNode> { new("Faction", c.Faction ?? ""), new("Bot", c.Bot ?? ""), new("Color", c.Color.ToString()), new("Spawn", c.SpawnPoint.ToString()) }))).ToList())),
				new("Orders", new MiniYaml("", orderHistory.Select((o, i) => new MiniYamlNode(i.ToString(), new MiniYaml(o.Tick.ToString(), new List<MiniYamlNode>
				{
					new("Order", o.Order.OrderString), new("Subject", o.Order.Subject.ActorID.ToString()),
					new(o.Order.Target.Type == TargetType.Actor ? "TargetActor" : "TargetCell", o.Order.Target.Type == TargetType.Actor ? o.Order.Target.Actor.ActorID.ToString() : o.Order.Target.Type == TargetType.Terrain ? o.Order.Target.Cell.ToString() : ""),
					new("TargetString", o.Order.TargetString ?? ""), new("ExtraData", o.Order.ExtraData.ToString()), new("Queued", o.Order.Queued.ToString())
				}))).ToList())),
				new("Sync", string.Join(",", syncHashes)),
				new("TraitData", new MiniYaml("", traitData))
			};
			File.WriteAllText(path, nodes.WriteToString());
			Log("SAVE written " + path);
		}

		/// <summary>Brings a new game to the save's tick by replaying its orders, then restores the saved trait data.</summary>
		internal void LoadGameSave(GameSave save)
		{
			var output = Output;
			Output = TextWriter.Null;
			IsLoadingGameSave = true;
			pendingOrders.Clear();
			var orders = save.Orders.ToLookup(o => int.Parse(o.Value.Value), o => o.Value.ToDictionary());
			while (WorldTick < save.Tick)
			{
				foreach (var o in orders[WorldTick + 1])
				{
					pendingOrders.Add(new Order(o["Order"].Value, GetActorById(uint.Parse(o["Subject"].Value)),
						o.TryGetValue("TargetActor", out var actor) ? Target.FromActor(GetActorById(uint.Parse(actor.Value))) : CPos.TryParse(o["TargetCell"].Value, out var cell) ? Target.FromCell(this, cell) : Target.Invalid,
						o["Queued"].Value == "True") { TargetString = o["TargetString"].Value is { Length: > 0 } s ? s : null, ExtraData = uint.Parse(o["ExtraData"].Value) });
				}

				Tick();
				if (WorldTick <= save.Sync.Length && save.Sync[WorldTick - 1] != syncHashes[^1] && !OrderManager.IsOutOfSync)
				{
					OrderManager.IsOutOfSync = true;
					output.WriteLine($"[{WorldTick}] OUT OF SYNC: the replayed game differs from the saved one");
				}
			}

			var index = 0;
			foreach (var (a, t) in GameSaveTraits())
				if (save.TraitData.TryGetValue(index++, out var data))
					t.ResolveTraitData(a, data);
			IsLoadingGameSave = false;
			Output = output;
			Log($"LOADED the save: {save.Orders.Count} orders replayed");
			foreach (var t in WorldActor.TraitsImplementing<INotifyGameLoaded>().ToArray())
				t.GameLoaded(this);

			// The game waits in the in-game menu until it is resumed.
			Paused = true;
			var resume = new ButtonWidget { Id = "RESUME", Parent = Ui.Root };
			resume.OnClick = () =>
			{
				Paused = false;
				Ui.Root.RemoveChild(resume);
				Log("RESUME");
			};
			Ui.Root.Children.Add(resume);
		}
	}

	/// <summary>A save written by World.RequestGameSave, read back.</summary>
	public partial class GameSave
	{
		public readonly Dictionary<int, MiniYaml> TraitData;
		public readonly Session.Global GlobalSettings = new();
		internal readonly int Tick;
		internal readonly List<Session.Client> Clients;
		internal readonly IReadOnlyList<MiniYamlNode> Orders;
		internal readonly int[] Sync;

		public GameSave(string path)
		{
			var nodes = MiniYaml.FromFile(path).ToDictionary(n => n.Key, n => n.Value);
			TraitData = nodes.TryGetValue("TraitData", out var data) ? data.Nodes.ToDictionary(n => int.Parse(n.Key), n => n.Value) : new();
			GlobalSettings.Map = nodes["Map"].Value;
			Tick = int.Parse(nodes["Tick"].Value);
			Orders = nodes["Orders"].Nodes;
			Sync = nodes["Sync"].Value.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).ToArray();
			Clients = nodes["Clients"].Nodes.Select(n =>
			{
				var d = n.Value.ToDictionary();
				Color.TryParse(d["Color"].Value, out var color);
				return new Session.Client
				{
					Index = int.Parse(n.Key), Name = n.Value.Value, Slot = n.Value.Value, Faction = d["Faction"].Value,
					Bot = d["Bot"].Value is { Length: > 0 } bot ? bot : null, Color = color, SpawnPoint = int.Parse(d["Spawn"].Value)
				};
			}).ToList();
		}
	}
}

namespace ZenlaTec.Server
{
	public partial class Server
	{
		internal GameSave LoadedSave;

		/// <summary>The game this lobby starts is the save's: its clients take the lobby, and the loading client is its human.</summary>
		internal void LoadGameSave(OrderManager from, string filename)
		{
			LoadedSave = new GameSave(World.SavePath(filename));
			LobbyInfo.Clients.Clear();
			LobbyInfo.Clients.AddRange(LoadedSave.Clients);
			var human = LobbyInfo.Clients.First(c => c.Bot == null);
			human.IsAdmin = true;
			from.Connection = new EchoConnection { LocalClientId = human.Index };
			Output.WriteLine($"[lobby] LoadGameSave {filename} (tick {LoadedSave.Tick})");
		}
	}
}
