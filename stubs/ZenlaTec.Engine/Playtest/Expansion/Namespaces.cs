// Stand-in for engine namespaces that the expansion and proving-ground fixtures import without
// calling into them: each holds one empty type so that the namespace exists.
namespace ZenlaTec.Mods.Common.HitShapes { public partial interface IHitShape { } }
namespace ZenlaTec.Mods.Common.Traits.Air { public partial class Aircraft { } }
namespace ZenlaTec.Mods.Common.UtilityCommands { public partial class CheckYaml { } }
