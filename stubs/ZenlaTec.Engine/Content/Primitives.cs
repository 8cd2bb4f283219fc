// Stand-in for the engine's cell, vector and colour primitives: only the members the RA2 content
// import (002) calls.
namespace ZenlaTec
{
	public enum MapGridType { Rectangular, RectangularIsometric }

	public readonly partial struct int2 : IEquatable<int2>
	{
		public readonly int X, Y;
		public int2(int x, int y) { X = x; Y = y; }
		public bool Equals(int2 other) => X == other.X && Y == other.Y;
		public override bool Equals(object? obj) => obj is int2 other && Equals(other);
		public override int GetHashCode() => HashCode.Combine(X, Y);
		public static bool operator ==(int2 a, int2 b) => a.Equals(b);
		public static bool operator !=(int2 a, int2 b) => !a.Equals(b);
	}

	public readonly partial struct MPos
	{
		public readonly int U, V;
		public MPos(int u, int v) { U = u; V = v; }
	}

	public readonly partial struct CPos : IEquatable<CPos>
	{
		public readonly int X, Y;
		public readonly byte Layer;
		public static readonly CPos Zero = new(0, 0);
		public CPos(int x, int y) { X = x; Y = y; Layer = 0; }
		public CPos(int x, int y, byte layer) { X = x; Y = y; Layer = layer; }

		/// <summary>On an isometric grid a cell's row is X + Y and its column (X - Y) / 2, rounded down.</summary>
		public MPos ToMPos(MapGridType gridType) =>
			gridType == MapGridType.Rectangular ? new MPos(X, Y) : new MPos((X - Y) >> 1, X + Y);

		public bool Equals(CPos other) => X == other.X && Y == other.Y && Layer == other.Layer;
		public override bool Equals(object? obj) => obj is CPos other && Equals(other);
		public override int GetHashCode() => HashCode.Combine(X, Y, Layer);
		public static bool operator ==(CPos a, CPos b) => a.Equals(b);
		public static bool operator !=(CPos a, CPos b) => !a.Equals(b);
	}
}

namespace ZenlaTec.Primitives
{
	public readonly partial struct Color
	{
		public readonly byte R, G, B, A;
		public Color(byte r, byte g, byte b, byte a = 255) { R = r; G = g; B = b; A = a; }
		public static Color FromArgb(int a, int r, int g, int b) => new((byte)r, (byte)g, (byte)b, (byte)a);
	}

	public readonly partial struct Rectangle
	{
		public readonly int X, Y, Width, Height;
		public Rectangle(int x, int y, int width, int height) { X = x; Y = y; Width = width; Height = height; }
		public bool Contains(int x, int y) => x >= X && x < X + Width && y >= Y && y < Y + Height;
	}
}

// The RA2 content files name these engine namespaces in their usings.
namespace ZenlaTec.Graphics { internal static partial class NamespaceAnchor { } }
namespace ZenlaTec.Mods.Common.FileSystem { internal static partial class NamespaceAnchor { } }
namespace ZenlaTec.Mods.RA2.Diagnostics { internal static partial class NamespaceAnchor { } }
