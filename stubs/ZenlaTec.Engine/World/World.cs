// Stand-in for the engine's world: holds the actors and players, resolves orders, ticks the
// traits and runs the frame-end tasks. It prints what happens, one line per event.
using ZenlaTec.Graphics;
using ZenlaTec.Mods.Common.Traits;
using ZenlaTec.Network;
using ZenlaTec.Orders;
using ZenlaTec.Traits;

namespace ZenlaTec
{
	public enum WorldType { Regular, Shellmap, Editor }
	public enum WinState { Undefined, Won, Lost }

	public partial class World
	{
		readonly List<Actor> actors = new();
		readonly Dictionary<uint, Actor> byId = new();
		readonly List<Action<World>> frameEndTasks = new();
		readonly List<Order> pendingOrders = new();
		uint nextActorId;
		OrderManager OrderManager = new();

		public readonly Map Map;
		public readonly WorldType Type;
		public readonly Session LobbyInfo;
		public Actor WorldActor { get; private set; }
		public Player[] Players = Array.Empty<Player>();
		public Player LocalPlayer { get; internal set; }
		public Player RenderPlayer { get; set; }
		public int WorldTick { get; private set; }
		public int Timestep = 40;
		public bool IsReplay { get; internal set; }
		/// <summary>A replay's recorded input lines (see Game.JoinReplay).</summary>
		public string[] ReplayInput = Array.Empty<string>();
		public bool Disposing { get; private set; }
		public IOrderGenerator OrderGenerator { get; set; }
		public readonly ActorMap ActorMap;
		public readonly Support.MersenneTwister SharedRandom;
		public TextWriter Output = Console.Out;
		public event Action<Actor> ActorAdded = _ => { };
		public event Action<Actor> ActorRemoved = _ => { };

		public IEnumerable<Actor> Actors => byId.Values.Where(a => !a.Disposed);

		public World(Map map, Session lobbyInfo, WorldType type = WorldType.Regular)
		{
			Map = map;
			LobbyInfo = lobbyInfo;
			Type = type;
			ActorMap = new ActorMap(this);
			OrderManager.World = this;
			SharedRandom = new Support.MersenneTwister(lobbyInfo.GlobalSettings.RandomSeed);
		}

		internal uint NextActorID() => nextActorId++;
		public void Log(string line) => Output.WriteLine($"[{WorldTick}] {line}");

		public void CreateWorldActor()
		{
			WorldActor = new Actor(this, "world", new TypeDictionary());
		}

		public Actor CreateActor(string name, TypeDictionary initDict) => CreateActor(true, name, initDict);

		public Actor CreateActor(bool addToWorld, string name, TypeDictionary initDict)
		{
			var a = new Actor(this, name, initDict);
			byId[a.ActorID] = a;
			if (addToWorld)
				Add(a);
			return a;
		}

		internal Actor CreatePlayerActor(Player player)
		{
			var a = new Actor(this, "player", new TypeDictionary(new OwnerInit(player)));
			byId[a.ActorID] = a;
			return a;
		}

		public void Add(Actor a)
		{
			a.IsInWorld = true;
			if (!actors.Contains(a))
				actors.Add(a);
			if (a.Owner?.PlayerActor != a && a != WorldActor)
				Log($"ADDED {a.Info.Name} #{a.ActorID} ({a.Owner?.InternalName}) at {a.Location}");
			foreach (var n in a.TraitsImplementing<INotifyAddedToWorld>().ToArray())
				n.AddedToWorld(a);
			ActorAdded(a);
		}

		public void Remove(Actor a)
		{
			a.IsInWorld = false;
			actors.Remove(a);
			foreach (var n in a.TraitsImplementing<INotifyRemovedFromWorld>().ToArray())
				n.RemovedFromWorld(a);
			ActorRemoved(a);
		}

		internal void Forget(Actor a) => byId.Remove(a.ActorID);

		public Actor GetActorById(uint id) => byId.TryGetValue(id, out var a) && !a.Disposed ? a : null;

		public IEnumerable<TraitPair<T>> ActorsWithTrait<T>() =>
			Actors.Where(a => a.IsInWorld || a == WorldActor || a.Owner?.PlayerActor == a)
				.SelectMany(a => a.TraitsImplementing<T>().Select(t => new TraitPair<T>(a, t))).ToArray();

		public IEnumerable<Actor> FindActorsInCircle(WPos origin, WDist r) =>
			actors.Where(a => (a.CenterPosition - origin).HorizontalLengthSquared <= r.LengthSquared).ToArray();

		public void AddFrameEndTask(Action<World> a) => frameEndTasks.Add(a);
		public void IssueOrder(Order o)
		{
			if (!IsLoadingGameSave)
				pendingOrders.Add(o);
		}


		public void Tick()
		{
			WorldTick++;
			var orders = pendingOrders.ToArray();
			pendingOrders.Clear();
			foreach (var o in orders)
			{
				if (o.Subject == null || o.Subject.Disposed)
					continue;
				orderHistory.Add((WorldTick, o));
				Log($"ORDER {o.OrderString} {o.Subject.Info.Name} #{o.Subject.ActorID} ({o.Subject.Owner?.InternalName}){(o.TargetString != null ? " " + o.TargetString : "")}{(o.Target.Type != TargetType.Invalid ? " -> " + o.Target : "")}");
				foreach (var r in o.Subject.TraitsImplementing<IResolveOrder>().ToArray())
					r.ResolveOrder(o.Subject, o);
			}

			foreach (var a in new[] { WorldActor }.Concat(Players.Select(p => p.PlayerActor)).Concat(actors.ToArray()))
				if (!a.Disposed && (a.IsInWorld || a == WorldActor || a.Owner?.PlayerActor == a))
					foreach (var t in a.TraitsImplementing<ITick>().ToArray())
						if (!a.IsDead)
							t.Tick(a);

			RunFrameEndTasks();
			syncHashes.Add(SyncHash());
		}

		public void RunFrameEndTasks()
		{
			while (frameEndTasks.Count > 0)
			{
				var tasks = frameEndTasks.ToArray();
				frameEndTasks.Clear();
				foreach (var t in tasks)
					t(this);
			}
		}

		public void Dispose() { Disposing = true; }
	}

	public readonly partial struct TraitPair<T>
	{
		public readonly Actor Actor;
		public readonly T Trait;
		public TraitPair(Actor actor, T trait) { Actor = actor; Trait = trait; }
	}

	/// <summary>Which actors stand in which cell.</summary>
	public partial class ActorMap
	{
		readonly World world;
		public ActorMap(World world) { this.world = world; }
		public IEnumerable<Actor> GetActorsAt(CPos cell) => world.Actors.Where(a => a.IsInWorld && a.OccupiesSpace != null && a.OccupiesSpace.OccupiedCells().Any(c => c.Cell == cell)).ToArray();
		public bool AnyActorsAt(CPos cell) => GetActorsAt(cell).Any();
	}

	public partial class Player
	{
		public readonly string InternalName;
		public readonly string PlayerName;
		public readonly FactionInfo Faction;
		public readonly bool Playable;
		public readonly bool NonCombatant;
		public readonly bool IsBot;
		public readonly string BotType;
		public readonly CPos HomeLocation;
		public readonly Shroud Shroud;
		public readonly World World;
		public Actor PlayerActor { get; private set; }
		public WinState WinState = WinState.Undefined;
		public readonly HashSet<string> Allies = new();
		public readonly PlayerReference PlayerReference;

		public Player(World world, PlayerReference pr, string faction, string bot, CPos home)
		{
			World = world;
			PlayerReference = pr;
			InternalName = pr.Name;
			PlayerName = pr.Name;
			Faction = new FactionInfo(faction ?? pr.Faction);
			Playable = pr.Playable;
			NonCombatant = pr.NonCombatant;
			IsBot = bot != null;
			BotType = bot;
			HomeLocation = home;
			foreach (var a in pr.Allies ?? Array.Empty<string>())
				Allies.Add(a);
			Shroud = new Shroud(this);
			PlayerActor = world.CreatePlayerActor(this);
		}

		public PlayerRelationship RelationshipWith(Player other)
		{
			if (other == null)
				return PlayerRelationship.None;
			if (other == this || Allies.Contains(other.InternalName) || other.Allies.Contains(InternalName))
				return PlayerRelationship.Ally;
			if (NonCombatant || other.NonCombatant)
				return PlayerRelationship.Neutral;
			return PlayerRelationship.Enemy;
		}

		public override string ToString() => InternalName;
	}

	public partial class FactionInfo
	{
		public readonly string InternalName;
		public FactionInfo(string name) { InternalName = name; }
	}

	/// <summary>A cell is visible to a player when one of its actors reveals a circle around it.</summary>
	public partial class Shroud
	{
		readonly Player player;
		readonly HashSet<CPos> explored = new();
		public bool FogEnabled => player.World.LobbyInfo.GlobalSettings.OptionOrDefault("fog", "True") == "True";
		public bool ExploreMapEnabled => player.World.LobbyInfo.GlobalSettings.OptionOrDefault("explored", "False") == "True";
		public Shroud(Player player) { this.player = player; }

		public bool IsVisible(CPos cell)
		{
			if (!FogEnabled)
				return true;
			var world = player.World;
			var visible = world.Actors.Any(a => a.IsInWorld && !a.IsDead && a.Owner != null &&
				a.Owner.RelationshipWith(player) == PlayerRelationship.Ally &&
				(a.TraitsImplementing<RevealsMap>().Any(r => !r.IsTraitDisabled) ||
				a.TraitsImplementing<RevealsShroud>().Any(r => !r.IsTraitDisabled && (a.Location - cell).LengthSquared * 1024L * 1024 <= r.Info.Range.LengthSquared)));
			if (visible)
				explored.Add(cell);
			return visible;
		}

		public bool IsExplored(CPos cell) => ExploreMapEnabled || explored.Contains(cell) || IsVisible(cell);
	}

	public static partial class Game
	{
		static readonly List<Action> afterTick = new();
		static readonly List<(long At, Action Action)> delayed = new();
		public static OrderManager OrderManager = new();
		public static Sound Sound = new();
		public static long RunTime { get; internal set; }
		public static bool Exited { get; private set; }
		public static World World { get; internal set; }

		public static void RunAfterTick(Action a) => afterTick.Add(a);
		public static void RunAfterDelay(int delayMilliseconds, Action a) => delayed.Add((RunTime + delayMilliseconds, a));

		public static void Exit()
		{
			Exited = true;
			World?.Log("EXIT");
		}

		public static void TakeScreenshot() => World?.Log("SCREENSHOT (the text-mode stand-in draws nothing)");

		/// <summary>One world tick (none while paused), then the run time moves on by the timestep and the actions due run.</summary>
		public static void Tick(World world)
		{
			if (!world.Paused)
				world.Tick();
			RunTime += world.Timestep;
			RunPendingActions();
		}

		/// <summary>Runs the after-tick actions and the delayed actions that are due.</summary>
		static void RunPendingActions()
		{
			var now = afterTick.ToArray();
			afterTick.Clear();
			foreach (var a in now)
				a();
			var due = delayed.Where(d => d.At <= RunTime).ToArray();
			delayed.RemoveAll(d => d.At <= RunTime);
			foreach (var d in due)
				d.Action();
		}

		public static void Reset(World world)
		{
			World = world;
			Exited = false;
			RunTime = 0;
			afterTick.Clear();
			delayed.Clear();
			Sound = new Sound();
		}
	}

	public partial interface ISound { string Name { get; } }

	public enum SoundType { World, UI }

	/// <summary>Plays nothing: it prints each sound request and counts what was played.</summary>
	public partial class Sound
	{
		sealed class Played : ISound { public string Name { get; init; } }
		public readonly List<string> Log = new();

		public ISound PlayToPlayer(SoundType type, Player player, string name, WPos pos)
		{
			if (player == null || player != Game.World?.LocalPlayer || Game.ModData?.DefaultFileSystem.Exists(name) == false)
				return null;
			Log.Add(name);
			Game.World?.Log($"SOUND {name} for {player.InternalName}");
			return new Played { Name = name };
		}

		public void StopSound(ISound sound)
		{
			if (sound != null)
				Game.World?.Log($"SOUND stopped {sound.Name}");
		}

		/// <summary>A null player is everyone's notification; a notification without clips plays nothing.</summary>
		public bool PlayNotification(Ruleset rules, Player player, string type, string notification, string variant)
		{
			if (player != null && player != Game.World?.LocalPlayer)
				return false;
			if (!rules.Notifications.TryGetValue(type.ToLowerInvariant(), out var pool)
				|| !pool.Notifications.TryGetValue(notification, out var clips) || clips.Length == 0)
				return false;
			Log.Add(notification);
			Game.World?.Log($"NOTIFICATION {type} {notification} ({variant}) for {player?.InternalName ?? "all"}");
			return true;
		}
	}

	public partial class Order
	{
		public readonly string OrderString;
		public readonly Actor Subject;
		public readonly bool Queued;
		public Target Target;
		public string TargetString;
		public uint ExtraData;
		public bool SuppressVisualFeedback;

		public Order(string orderString, Actor subject, bool queued) : this(orderString, subject, Target.Invalid, queued) { }
		public Order(string orderString, Actor subject, Target target, bool queued)
		{
			OrderString = orderString;
			Subject = subject;
			Target = target;
			Queued = queued;
		}

		public Order(string orderString, Actor subject, ref Target target, bool queued) : this(orderString, subject, target, queued) { }

		public static Order StartProduction(Actor subject, string item, int count, bool queued = true) =>
			new("StartProduction", subject, queued) { ExtraData = (uint)count, TargetString = item };
		public static Order CancelProduction(Actor subject, string item, int count) =>
			new("CancelProduction", subject, false) { ExtraData = (uint)count, TargetString = item };
		public static Order PauseProduction(Actor subject, string item, bool pause) =>
			new("PauseProduction", subject, false) { ExtraData = pause ? 1u : 0u, TargetString = item };
	}
}

namespace ZenlaTec.Traits
{
	public enum TargetType { Invalid, Actor, Terrain }

	public readonly partial struct Target
	{
		public static readonly Target Invalid = default;
		public readonly TargetType Type;
		public readonly Actor Actor;
		readonly CPos cell;
		Target(TargetType type, Actor actor, CPos cell) { Type = type; Actor = actor; this.cell = cell; }
		public static Target FromCell(World w, CPos c) => new(TargetType.Terrain, null, c);
		public static Target FromActor(Actor a) => a == null ? Invalid : new(TargetType.Actor, a, default);
		public CPos Cell => Type == TargetType.Actor ? Actor.Location : cell;
		public WPos CenterPosition => Type == TargetType.Actor ? Actor.CenterPosition : new WPos(1024 * cell.X + 512, 1024 * cell.Y + 512, 0);
		public bool IsValidFor(Actor a) => Type == TargetType.Terrain || Type == TargetType.Actor && Actor.IsInWorld && !Actor.IsDead;
		public override string ToString() => Type == TargetType.Actor ? Actor.ToString() : "cell " + cell;
	}

	public static partial class PlayerRelationshipExts
	{
		public static bool HasRelationship(this PlayerRelationship r, PlayerRelationship relationship) => (r & relationship) == relationship;
	}
}

namespace ZenlaTec.Graphics
{
	public partial class WorldRenderer { public readonly Viewport Viewport = new(); }
	public partial class Viewport { public WPos CenterPosition { get; private set; } public void Center(WPos pos) => CenterPosition = pos; }
}

namespace ZenlaTec.Network
{
	public partial class OrderManager
	{
		public bool IsOutOfSync { get; internal set; }
		public void ReceiveTickScale(float scale) { }
	}
}

namespace ZenlaTec.Support
{
	/// <summary>Seeded random numbers (System.Random under the engine's name).</summary>
	public partial class MersenneTwister
	{
		readonly Random random;
		/// <summary>
		/// Seeds System.Random, so a given seed gives System.Random's sequence and not the one a
		/// Mersenne Twister generator would produce from that seed.
		/// </summary>
		public MersenneTwister(int seed) { random = new Random(seed); }
		public int Next(int low, int high) => random.Next(low, high);
		public int Next() => random.Next();
	}
}

namespace ZenlaTec.Activities
{
	public partial class Activity { }
}
