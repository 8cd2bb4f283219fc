// Stand-in for the engine's map coordinates: cells (CPos), cell offsets (CVec), projected cells (PPos),
// integer pairs (int2) and rectangles. Only the members the covenant map commands call.
using System.Globalization;

namespace ZenlaTec
{
	public readonly partial struct CPos : IEquatable<CPos>
	{
		public readonly int X, Y;

		public CPos(int x, int y) { X = x; Y = y; }

		public static CPos operator +(CPos a, CVec b) => new(a.X + b.X, a.Y + b.Y);
		public static CPos operator -(CPos a, CVec b) => new(a.X - b.X, a.Y - b.Y);
		public static CVec operator -(CPos a, CPos b) => new(a.X - b.X, a.Y - b.Y);
		public static bool operator ==(CPos a, CPos b) => a.X == b.X && a.Y == b.Y;
		public static bool operator !=(CPos a, CPos b) => !(a == b);

		public bool Equals(CPos other) => this == other;
		public override bool Equals(object obj) => obj is CPos c && this == c;
		public override int GetHashCode() => HashCode.Combine(X, Y);

		/// <summary>Reads the "X,Y" form that ToString and map.yaml use.</summary>
		public static bool TryParse(string value, out CPos result)
		{
			result = default;
			var parts = value?.Split(',');
			if (parts?.Length != 2 || !int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var x)
				|| !int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var y))
				return false;

			result = new CPos(x, y);
			return true;
		}

		public override string ToString() => X.ToString(CultureInfo.InvariantCulture) + "," + Y.ToString(CultureInfo.InvariantCulture);
	}

	public readonly partial struct CVec : IEquatable<CVec>
	{
		public readonly int X, Y;

		public CVec(int x, int y) { X = x; Y = y; }

		public int LengthSquared => X * X + Y * Y;

		public static bool operator ==(CVec a, CVec b) => a.X == b.X && a.Y == b.Y;
		public static bool operator !=(CVec a, CVec b) => !(a == b);

		public bool Equals(CVec other) => this == other;
		public override bool Equals(object obj) => obj is CVec v && this == v;
		public override int GetHashCode() => HashCode.Combine(X, Y);
		public override string ToString() => X.ToString(CultureInfo.InvariantCulture) + "," + Y.ToString(CultureInfo.InvariantCulture);
	}

	/// <summary>A projected cell; on the flat rectangular maps of this stand-in it equals the cell.</summary>
	public readonly partial struct PPos
	{
		public readonly int U, V;

		public PPos(int u, int v) { U = u; V = v; }
	}

	public readonly partial struct int2
	{
		public readonly int X, Y;

		public int2(int x, int y) { X = x; Y = y; }

		public override string ToString() => X.ToString(CultureInfo.InvariantCulture) + "," + Y.ToString(CultureInfo.InvariantCulture);
	}
}

namespace ZenlaTec.Primitives
{
	public readonly partial struct Rectangle
	{
		public readonly int X, Y, Width, Height;

		public Rectangle(int x, int y, int width, int height) { X = x; Y = y; Width = width; Height = height; }

		public static Rectangle FromLTRB(int left, int top, int right, int bottom) => new(left, top, right - left, bottom - top);

		public int Left => X;
		public int Top => Y;
		public int Right => X + Width;
		public int Bottom => Y + Height;

		public bool Contains(int x, int y) => x >= Left && x < Right && y >= Top && y < Bottom;

		public override string ToString() => string.Join(",", X, Y, Width, Height);
	}
}
