// Stand-in for the engine's widget namespaces that the covenant playtest traits import.
namespace ZenlaTec.Mods.Common.Widgets { public partial class ButtonWidget { } }
