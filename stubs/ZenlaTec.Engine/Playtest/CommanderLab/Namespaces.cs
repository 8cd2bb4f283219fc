// Stand-in for the engine's widget namespace that the commander lab fixtures import without calling into it.
namespace ZenlaTec.Mods.Common.Widgets { public partial class ImageWidget { } }
