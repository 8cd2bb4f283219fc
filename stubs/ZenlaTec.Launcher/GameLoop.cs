// Stand-in for the engine's game launcher: Game.Mod=<mod> Launch.Map=<map folder or path> starts a game and ticks it.
//   Launch.Ticks=N       stop after N more ticks (default 1000; a loaded save starts at its tick), unless the game exits first (Game.Exit)
//   Launch.Player=SLOT   the local human's slot (default: the first playable slot)
//   Launch.Bots=SLOT:TYPE,…  slots played by a bot of that type; other playable slots stay idle
//   Launch.Server=local|skirmish|multiplayer  the lobby's server type (default local)
//   Launch.Record=FILE   writes the replay: the slots, the map and the input lines (Game.JoinReplay plays it)
// The human's input is read from standard input, one order a line: "<tick> <player> <command> …", where command is
//   power <OrderName> <x,y> | build <item> [count] | cancel <item> | place <item> <x,y> | <Order> <actor> [<x,y>|<actor>]
// and an actor is @<map actor name> or #<actor id>.
using ZenlaTec.Mods.Common.Traits;
using ZenlaTec.Traits;

namespace ZenlaTec.Launcher
{
	public static partial class Program
	{
		public static int RunGame(IReadOnlyDictionary<string, string> settings, IEnumerable<string> input, TextWriter output)
		{
			var modData = new ModData(Manifest.Find(settings["Game.Mod"], ModSearchPaths(settings)));
			Game.ModData = modData;
			var mapName = settings["Launch.Map"];
			var mapPath = Directory.Exists(mapName) ? mapName : Path.Combine(modData.Manifest.ModFolder, "maps", mapName);
			var map = new Map(modData, new FileSystem.Folder(mapPath));
			var bots = settings.TryGetValue("Launch.Bots", out var b)
				? b.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(s => s.Split(':', 2)).ToDictionary(s => s[0], s => s[1])
				: new Dictionary<string, string>();
			var serverType = Enum.Parse<Server.ServerType>(settings.GetValueOrDefault("Launch.Server", "local"), true);
			if (settings.TryGetValue("Launch.Record", out var record))
				File.WriteAllLines(record, settings.Where(s => s.Key is "Launch.Player" or "Launch.Bots").Select(s => s.Key + "=" + s.Value)
					.Append("Launch.Map=" + Path.GetFullPath(mapPath)).Concat(input));
			var world = GameStart.Start(modData, map, settings.GetValueOrDefault("Launch.Player"), bots, serverType, output);
			return RunWorld(world, settings, input);
		}

		/// <summary>Ticks the world with the input's orders until Launch.Ticks or Game.Exit, then prints the players' state.</summary>
		public static int RunWorld(World world, IReadOnlyDictionary<string, string> settings, IEnumerable<string> input)
		{
			var ticks = world.WorldTick + int.Parse(settings.GetValueOrDefault("Launch.Ticks", "1000"));
			var orders = input.Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith("//")).ToLookup(l => int.Parse(l.Split(' ')[0]));

			while (world.WorldTick < ticks && !Game.Exited)
			{
				foreach (var line in world.Paused ? [] : orders[world.WorldTick + 1])
					Input(world, line);
				Game.Tick(world);
			}

			world.Log("END");
			foreach (var p in world.Players.Where(p => p.Playable))
			{
				var water = p.PlayerActor.Trait<PowerManager>().ExcessPower;
				world.Log($"PLAYER {p.InternalName}: cash {p.PlayerActor.Trait<PlayerResources>().Cash}, water {water}, " +
					$"actors {string.Join(" ", world.Actors.Where(a => a.Owner == p && a.IsInWorld && !a.IsDead).GroupBy(a => a.Info.Name).OrderBy(g => g.Key).Select(g => g.Key + "×" + g.Count()))}");
				foreach (var module in p.PlayerActor.TraitsImplementing<IBotTick>().Where(m => p.IsBot))
				{
					var counters = module.GetType().GetProperties().Where(pi => pi.PropertyType == typeof(int) || pi.PropertyType == typeof(uint))
						.Select(pi => $"{pi.Name} {pi.GetValue(module)}").ToArray();
					if (counters.Length > 0)
						world.Log($"BOT {p.InternalName} {module.GetType().Name}: {string.Join(", ", counters)}");
				}
			}

			return 0;
		}

		/// <summary>One line of the human's input turned into orders, as the game's input handlers would.</summary>
		public static void Input(World world, string text)
		{
			var words = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
			var player = world.Players.FirstOrDefault(p => p.InternalName == words[1]) ?? throw new InvalidDataException("Unknown player " + words[1]);
			var self = player.PlayerActor;
			Actor ActorRef(string s) => s[0] == '@' ? world.MapActors.GetValueOrDefault(s[1..]) : s[0] == '#' ? world.GetActorById(uint.Parse(s[1..])) : null;
			CPos Cell(string s) => CPos.TryParse(s, out var c) ? c : throw new InvalidDataException("Not a cell: " + s);
			switch (words[2])
			{
				case "power":
					if (!self.Trait<SupportPowerManager>().Powers.TryGetValue(words[3], out var power))
					{
						world.Log($"INPUT {player.InternalName} has no power {words[3]}");
						return;
					}

					world.OrderGenerator = null;
					power.Target();
					var orders = world.OrderGenerator?.Order(world, Cell(words[4]), default, new MouseInput()).ToArray() ?? Array.Empty<Order>();
					if (orders.Length == 0)
						world.Log($"INPUT {words[3]} at {words[4]}: the power cannot target that cell");
					foreach (var o in orders)
						world.IssueOrder(o);
					world.OrderGenerator = null;
					break;
				case "build":
					world.IssueOrder(Order.StartProduction(self, words[3], words.Length > 4 ? int.Parse(words[4]) : 1));
					break;
				case "cancel":
					world.IssueOrder(Order.CancelProduction(self, words[3], 1));
					break;
				case "place":
					world.IssueOrder(new Order("PlaceBuilding", self, Target.FromCell(world, Cell(words[4])), false) { TargetString = words[3], ExtraData = self.ActorID });
					break;
				default:
					var subject = ActorRef(words[3]) ?? throw new InvalidDataException("Unknown actor " + words[3]);
					if (subject.Owner != player)
						throw new InvalidDataException($"{subject} does not belong to {player.InternalName}");
					var target = words.Length < 5 ? Target.Invalid : ActorRef(words[4]) is { } a ? Target.FromActor(a) : Target.FromCell(world, Cell(words[4]));
					world.IssueOrder(new Order(words[2], subject, target, false));
					break;
			}
		}
	}
}
