// Stand-in for the engine's world, map, game and network members that the commander lab fixtures read.
using ZenlaTec.Effects;
using ZenlaTec.Traits;

namespace ZenlaTec
{
	public partial class World
	{
		/// <summary>Effects in the world (projectiles in flight); the stand-in's weapons hit at once, so none stay.</summary>
		public readonly List<IEffect> Effects = new();
		public void RemoveAll(Predicate<IEffect> predicate) => Effects.RemoveAll(predicate);
		public IEnumerable<Actor> ActorsHavingTrait<T>() => Actors.Where(a => a.IsInWorld && a.TraitOrDefault<T>() != null).ToArray();
	}

	public partial class Map
	{
		public IEnumerable<CPos> FindTilesInAnnulus(CPos center, int minRange, int maxRange, bool allowOutsideBounds = false) =>
			FindTilesInCircle(center, maxRange, allowOutsideBounds).Where(c => (c - center).LengthSquared >= minRange * minRange);

		/// <summary>The straight-line distance between two cells, in whole cells.</summary>
		public int DistanceBetween(CPos a, CPos b) => (int)Math.Sqrt((a - b).LengthSquared);
	}

	public readonly partial struct WVec
	{
		public int HorizontalLength => (int)Math.Sqrt(HorizontalLengthSquared);
	}

	public static partial class Game
	{
		/// <summary>The frames drawn so far: the text-mode stand-in draws one a world tick.</summary>
		public static int RenderFrame => World?.WorldTick ?? 0;
	}
}

namespace ZenlaTec.Traits
{
	public readonly partial struct Target
	{
		public bool IsInRange(WPos origin, WDist range) => Type != TargetType.Invalid && (CenterPosition - origin).HorizontalLengthSquared <= range.LengthSquared;
	}
}

namespace ZenlaTec.GameRules
{
	public partial interface IProjectile : ZenlaTec.Effects.IEffect { }
}

namespace ZenlaTec.Network
{
	public partial class OrderManager
	{
		public World World { get; internal set; }
		public Session LobbyInfo => Server?.LobbyInfo ?? World?.LobbyInfo;
		public int SuggestedTimestep => World?.Timestep ?? 40;
	}

	public partial class Session
	{
		public partial class Client { public bool IsBot => Bot != null; }
		public partial class Global { public bool Dedicated; }
	}
}
