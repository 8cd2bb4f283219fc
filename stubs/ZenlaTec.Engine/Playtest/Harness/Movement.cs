// Stand-in for the engine's movement, placement and exit surface that the playtest probes call:
// the move/position/facing interfaces on Mobile, a breadth-first path finder over the cells a
// mobile may enter, friendly gates, attack-moves and the exit cells in the rules.
using ZenlaTec.Mods.Common.Pathfinder;
using ZenlaTec.Traits;

namespace ZenlaTec.Mods.Common.Traits
{
	public partial interface IMove { CPos NearestMoveableCell(CPos target); }

	public partial interface IPositionable
	{
		void SetPosition(Actor self, CPos cell, SubCell subCell = SubCell.Any);
		void SetPosition(Actor self, WPos pos);
	}

	public partial interface IFacing { WAngle Facing { get; set; } }

	public partial class MobileInfo
	{
		/// <summary>In the map, no building there, and no other mobile actor there unless check is None.</summary>
		public bool CanEnterCell(World world, Actor self, CPos cell, SubCell subCell, Actor ignoreActor, BlockedByActor check)
		{
			if (!CanEnterCell(world, self, cell))
				return false;
			return check == BlockedByActor.None || !world.ActorMap.GetActorsAt(cell).Any(a => a != self && a != ignoreActor && !IsFriendlyGate(a, self));
		}

		/// <summary>A gate lets its owner's allies through.</summary>
		public static bool IsFriendlyGate(Actor gate, Actor self) => self != null && gate.Info.HasTraitInfo<GateInfo>() &&
			gate.Owner.RelationshipWith(self.Owner) == PlayerRelationship.Ally;
	}

	public partial class Mobile : IMove, IPositionable, IFacing
	{
		/// <summary>The eight step directions, counter-clockwise from north; a step's facing is its index times 128.</summary>
		public static readonly CVec[] Directions = { new(0, -1), new(-1, -1), new(-1, 0), new(-1, 1), new(0, 1), new(1, 1), new(1, 0), new(1, -1) };

		public static WAngle FacingOf(CVec step) => new(Array.IndexOf(Directions, new CVec(Math.Sign(step.X), Math.Sign(step.Y))) * 128);

		public IPathFinder PathFinder => self.World.WorldActor.TraitOrDefault<PathFinder>() ?? new PathFinder();

		public bool CanEnterCell(CPos cell, Actor ignoreActor = null, BlockedByActor check = BlockedByActor.All) =>
			Info.CanEnterCell(self.World, self, cell, SubCell.Any, ignoreActor, check);

		/// <summary>The target when free, else the nearest free cell within 10 cells, else where the actor stands.</summary>
		public CPos NearestMoveableCell(CPos target)
		{
			if (CanEnterCell(target))
				return target;
			foreach (var cell in self.World.Map.FindTilesInCircle(target, 10))
				if (CanEnterCell(cell))
					return cell;
			return self.Location;
		}

		/// <summary>An actor target is enterable from a cell next to its footprint.</summary>
		public bool CanEnterTargetNow(Actor self, in Target target)
		{
			if (target.Type != TargetType.Actor)
				return false;
			var cells = target.Actor.OccupiesSpace?.OccupiedCells().Select(c => c.Cell) ?? new[] { target.Actor.Location };
			return cells.Any(c => (c - self.Location).LengthSquared <= 2);
		}
	}

	/// <summary>Breadth-first search over the cells the actor's Mobile may enter (8 neighbours); the target cell itself may be taken (a service bay).</summary>
	public partial class PathFinder : IPathFinder
	{
		public List<CPos> FindPathToTargetCell(Actor self, IEnumerable<CPos> sources, CPos target, BlockedByActor check, Func<CPos, int> customCost = null, Actor ignoreActor = null, bool laneBias = true)
		{
			var mobile = self.Trait<Mobile>();
			var from = new Dictionary<CPos, CPos>();
			var open = new Queue<CPos>();
			foreach (var s in sources)
				if (from.TryAdd(s, s))
					open.Enqueue(s);
			while (open.Count > 0)
			{
				var c = open.Dequeue();
				if (c == target)
				{
					var path = new List<CPos> { c };
					while (from[c] != c)
						path.Add(c = from[c]);
					return path;
				}

				for (var dy = -1; dy <= 1; dy++)
					for (var dx = -1; dx <= 1; dx++)
					{
						var n = c + new CVec(dx, dy);
						if (!from.ContainsKey(n) && self.World.Map.Contains(n) && (n == target || mobile.CanEnterCell(n, ignoreActor, check)))
						{
							from[n] = c;
							open.Enqueue(n);
						}
					}
			}

			return new List<CPos>();
		}
	}

	/// <summary>A cell relative to the producer's top-left cell where produced units appear.</summary>
	public partial class ExitInfo : TraitInfo
	{
		public readonly CVec ExitCell = new(0, 1);
		public override object Create(ActorInitializer init) => null;
	}
}

namespace ZenlaTec.Mods.Common.Activities
{
	/// <summary>An attack-move: idle-style auto-targeting stays on while it runs.</summary>
	public partial class Move { public bool AttackMove { get; set; } }
}

namespace ZenlaTec.Mods.Common.Pathfinder
{
	public partial interface IPathFinder
	{
		List<CPos> FindPathToTargetCell(Actor self, IEnumerable<CPos> sources, CPos target, ZenlaTec.Mods.Common.Traits.BlockedByActor check,
			Func<CPos, int> customCost = null, Actor ignoreActor = null, bool laneBias = true);
	}
}

namespace ZenlaTec
{
	public partial class Actor
	{
		public void InflictDamage(Actor attacker, Damage damage) => TraitOrDefault<ZenlaTec.Mods.Common.Traits.Health>()?.InflictDamage(this, attacker, damage, false);
	}

	public readonly partial struct CVec
	{
		public static CVec operator *(CVec a, int b) => new(a.X * b, a.Y * b);

		/// <summary>Reads "x,y" (an exit or dock offset in the rules).</summary>
		public static bool TryParse(string value, out CVec result)
		{
			var ok = CPos.TryParse(value, out var c);
			result = new CVec(c.X, c.Y);
			return ok;
		}
	}
}
