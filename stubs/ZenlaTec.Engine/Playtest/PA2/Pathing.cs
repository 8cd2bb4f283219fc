// Stand-in for the engine's harvester trait, building footprints and path finder: a breadth-first search over the
// map's cells that the mobile actor's locomotor may enter (buildings block; other actors block with BlockedByActor.All).
using ZenlaTec.Mods.Common.Pathfinder;
using ZenlaTec.Mods.Common.Traits;
using ZenlaTec.Traits;

namespace ZenlaTec.Mods.Common.Traits
{
	public partial class HarvesterInfo : ConditionalTraitInfo
	{
		public override object Create(ActorInitializer init) => new Harvester(this);
	}

	public partial class Harvester : ConditionalTrait<HarvesterInfo>
	{
		public Harvester(HarvesterInfo info) : base(info) { }
	}

	public partial class BuildingInfo
	{
		public readonly HashSet<string> TerrainTypes = new();

		public IEnumerable<CPos> Tiles(CPos topLeft) =>
			Enumerable.Range(0, Width * Height).Select(i => topLeft + new CVec(i % Width, i / Width));
	}

	public partial class Mobile
	{
		PathFinder pathFinder;
		public PathFinder PathFinder => pathFinder ??= new PathFinder(self.World);
	}

	public partial class ProductionItem
	{
		public int ResourcesPaid => TotalCost - RemainingCost;
	}

	public partial class SupportPowerInstance
	{
		/// <summary>A power whose every instance is switched off.</summary>
		public bool Disabled => Instances.Count > 0 && Instances.All(i => i.IsTraitDisabled);
	}
}

namespace ZenlaTec.Mods.Common.Pathfinder
{
	public partial class PathFinder : IPathFinder
	{
		readonly World world;
		public PathFinder(World world) { this.world = world; }

		/// <summary>The cells from the nearest source to the target, target first; empty when none leads there.</summary>
		public List<CPos> FindPathToTargetCell(Actor self, IEnumerable<CPos> sources, CPos target, BlockedByActor check,
			Func<CPos, int> customCost = null, Actor ignoreActor = null, bool laneBias = true)
		{
			var mobile = self.Info.TraitInfo<Traits.MobileInfo>();
			bool Passable(CPos c) => mobile.CanStayInCell(world, c) && (customCost == null || customCost(c) != PathGraph.PathCostForInvalidPath) &&
				!world.ActorMap.GetActorsAt(c).Any(a => a != self && a != ignoreActor &&
					(a.Info.HasTraitInfo<Traits.BuildingInfo>() || check == BlockedByActor.All));
			var from = new Dictionary<CPos, CPos>();
			var open = new Queue<CPos>();
			foreach (var s in sources)
				if (from.TryAdd(s, s))
					open.Enqueue(s);
			while (open.Count > 0)
			{
				var cell = open.Dequeue();
				if (cell == target)
				{
					var path = new List<CPos> { cell };
					while (from[cell] != cell)
						path.Add(cell = from[cell]);
					return path;
				}

				for (var dy = -1; dy <= 1; dy++)
					for (var dx = -1; dx <= 1; dx++)
					{
						var next = cell + new CVec(dx, dy);
						if ((dx != 0 || dy != 0) && !from.ContainsKey(next) && (next == target || Passable(next)) && world.Map.Contains(next))
						{
							from[next] = cell;
							open.Enqueue(next);
						}
					}
			}

			return new List<CPos>();
		}
	}

	public static partial class PathGraph { public const int PathCostForInvalidPath = int.MaxValue; }
}
