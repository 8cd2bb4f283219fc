// Stand-in for the engine's colour type: red, green, blue and alpha bytes.
namespace ZenlaTec.Primitives
{
	public readonly partial struct Color
	{
		public readonly byte A, R, G, B;

		Color(int a, int r, int g, int b) { A = (byte)a; R = (byte)r; G = (byte)g; B = (byte)b; }

		public static Color FromArgb(int r, int g, int b) => new(255, r, g, b);
	}
}
