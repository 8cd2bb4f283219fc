// Stand-in for the engine's primitive types used by the iOS app.
namespace ZenlaTec.Primitives
{
	public readonly partial record struct Size(int Width, int Height);
}
