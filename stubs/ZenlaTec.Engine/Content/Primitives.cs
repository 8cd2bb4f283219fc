// Stand-in for the engine's cell, vector and colour primitives: only the members the RA2 content
// import (002) calls.
namespace ZenlaTec
{
	public enum MapGridType { Rectangular, RectangularIsometric }

	public readonly partial struct int2 : IEquatable<int2>
	{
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
		public readonly byte Layer;
		public static readonly CPos Zero = new(0, 0);
		public CPos(int x, int y, byte layer) { X = x; Y = y; Layer = layer; }

		/// <summary>On an isometric grid a cell's row is X + Y and its column (X - Y) / 2, rounded down.</summary>
		public MPos ToMPos(MapGridType gridType) =>
			gridType == MapGridType.Rectangular ? new MPos(X, Y) : new MPos((X - Y) >> 1, X + Y);
	}
}

namespace ZenlaTec.Primitives
{
	public readonly partial struct Color
	{
		public Color(byte r, byte g, byte b, byte a = 255) { R = r; G = g; B = b; A = a; }
		public static Color FromArgb(int a, int r, int g, int b) => new((byte)r, (byte)g, (byte)b, (byte)a);
	}
}

// The RA2 content files name these engine namespaces in their usings.
namespace ZenlaTec.Graphics { internal static partial class NamespaceAnchor { } }
namespace ZenlaTec.Mods.Common.FileSystem { internal static partial class NamespaceAnchor { } }
namespace ZenlaTec.Mods.RA2.Diagnostics { internal static partial class NamespaceAnchor { } }
