// Stand-in for the engine's space occupation of actors on a map: the cells an actor placed at a cell takes,
// and Immobile, the trait of actors that never move (trees, rocks) and take the one cell they stand on, or none.
namespace ZenlaTec.Traits
{
	public enum SubCell : byte { FullCell = 0, First = 1, Invalid = byte.MaxValue - 1, Any = byte.MaxValue }

	public partial interface IOccupySpaceInfo
	{
		IReadOnlyDictionary<CPos, SubCell> OccupiedCells(ActorInfo info, CPos location, SubCell subCell = SubCell.Any);
	}
}

namespace ZenlaTec.Mods.Common.Traits
{
	using ZenlaTec.Traits;

	public partial class ImmobileInfo : TraitInfo, IOccupySpaceInfo
	{
		public readonly bool OccupiesSpace = true;

		public IReadOnlyDictionary<CPos, SubCell> OccupiedCells(ActorInfo info, CPos location, SubCell subCell = SubCell.Any)
			=> OccupiesSpace ? new Dictionary<CPos, SubCell> { [location] = SubCell.FullCell } : new Dictionary<CPos, SubCell>();

		public override object Create(ActorInitializer init) => new Immobile(init.Self, this);
	}

	public partial class Immobile : IOccupySpace
	{
		readonly Actor self;
		readonly ImmobileInfo info;
		public Immobile(Actor self, ImmobileInfo info) { this.self = self; this.info = info; }

		public (CPos Cell, SubCell SubCell)[] OccupiedCells() =>
			info.OccupiedCells(self.Info, self.Location).Select(c => (c.Key, c.Value)).ToArray();
	}
}
