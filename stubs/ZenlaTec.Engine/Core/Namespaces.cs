// Stand-in for engine types in namespaces that the covenant commands import without calling into them:
// each holds one empty type so that the namespace exists (Widget is the type other parts name).
namespace ZenlaTec.Widgets { public partial class Widget { } }
namespace ZenlaTec.Mods.Common.Graphics { public partial class DefaultSpriteSequence { } }
namespace ZenlaTec.Video { public partial interface IVideo { } }
