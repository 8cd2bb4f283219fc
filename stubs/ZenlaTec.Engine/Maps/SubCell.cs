// Stand-in for the engine's sub-cell positions, as far as the cells an actor occupies name them.
namespace ZenlaTec.Traits
{
	public enum SubCell : byte { FullCell = 0, Any = byte.MaxValue }
}
