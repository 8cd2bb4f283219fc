// Stand-in for the engine's building footprints and the paid part of a production item.
using ZenlaTec.Mods.Common.Traits;
using ZenlaTec.Traits;

namespace ZenlaTec.Mods.Common.Traits
{
	public partial class BuildingInfo
	{
		public readonly HashSet<string> TerrainTypes = new();

		public IEnumerable<CPos> Tiles(CPos topLeft) =>
			Enumerable.Range(0, Width * Height).Select(i => topLeft + new CVec(i % Width, i / Width));
	}

	public partial class ProductionItem
	{
		public int ResourcesPaid => TotalCost - RemainingCost;
	}

}
