// Stand-in for engine types in namespaces that the covenant commands import without calling into them:
// each holds the one type other parts of the project name from it, with no members yet.
namespace ZenlaTec.Graphics { public partial class WorldRenderer { } }
namespace ZenlaTec.Widgets { public partial class Widget { } }
namespace ZenlaTec.Primitives { public partial struct Color { } }
namespace ZenlaTec.Mods.Common.Graphics { public partial interface ISpriteSequence { } }
namespace ZenlaTec.Video { public partial interface IVideo { } }
