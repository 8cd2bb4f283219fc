// Stand-in for engine namespaces that the traits import without calling into them here: each
// holds one type of that area, with no members.
namespace ZenlaTec.Effects { public partial interface IEffect { } }
namespace ZenlaTec.Mods.Common.Effects { public partial class SpriteEffect { } }
namespace ZenlaTec.Mods.Common.Pathfinder { public partial interface IPathFinder { } }
namespace ZenlaTec.Mods.Common.Orders { public partial interface IOrderTargeter { } }
namespace ZenlaTec.FileFormats { public partial class ReplayMetadata { } }
