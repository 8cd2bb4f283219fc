// Stand-in for the engine's world positions and vectors, and the map helpers the traits call.
namespace ZenlaTec
{
	public readonly partial struct WPos : IEquatable<WPos>
	{
		public readonly int X, Y, Z;
		public WPos(int x, int y, int z) { X = x; Y = y; Z = z; }
		public static WVec operator -(WPos a, WPos b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
		public static WPos operator +(WPos a, WVec b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
		public static bool operator ==(WPos a, WPos b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z;
		public static bool operator !=(WPos a, WPos b) => !(a == b);
		public bool Equals(WPos o) => this == o;
		public override bool Equals(object o) => o is WPos p && this == p;
		public override int GetHashCode() => HashCode.Combine(X, Y, Z);
		public override string ToString() => $"{X},{Y},{Z}";
	}

	public readonly partial struct WVec
	{
		public readonly int X, Y, Z;
		public WVec(int x, int y, int z) { X = x; Y = y; Z = z; }
		public static readonly WVec Zero = new(0, 0, 0);
		public long LengthSquared => (long)X * X + (long)Y * Y + (long)Z * Z;
		public long HorizontalLengthSquared => (long)X * X + (long)Y * Y;
		/// <summary>The horizontal direction: 0 north, growing counter-clockwise (west 256, south 512, east 768).</summary>
		public WAngle Yaw => new((int)Math.Round(Math.Atan2(-X, -Y) * 512 / Math.PI));
	}

	public readonly partial struct WDist
	{
		public long LengthSquared => (long)Length * Length;
	}

	public static partial class WorldExts
	{
		public static WPos Average(this IEnumerable<WPos> positions)
		{
			var p = positions.ToArray();
			return p.Length == 0 ? default : new WPos((int)p.Average(x => (long)x.X), (int)p.Average(x => (long)x.Y), (int)p.Average(x => (long)x.Z));
		}

		/// <summary>Length times √2/2, rounded down.</summary>
		public static int MultiplyBySqrtTwoOverTwo(this int length) => (int)(length * 46341L / 65536);

		/// <summary>Each candidate paired with the first of its offsets (from its position) that the actor can reach, in order; unreachable ones are left out.</summary>
		public static IEnumerable<(Actor, WVec)> WithPathFrom(this IEnumerable<Actor> candidates, Actor self, Func<Actor, WVec[]> offsets)
		{
			foreach (var a in candidates)
				foreach (var o in offsets(a))
				{
					var p = a.CenterPosition + o;
					if (self.World.Map.Contains(new CPos(p.X / 1024, p.Y / 1024)))
					{
						yield return (a, o);
						break;
					}
				}
		}
	}

	public partial class Map
	{
		public WPos CenterOfCell(CPos cell) => new(1024 * cell.X + 512, 1024 * cell.Y + 512, 0);
		public CPos CellContaining(WPos pos) => new(pos.X / 1024, pos.Y / 1024);

		/// <summary>The map's cells within the radius (in cells) of the center, nearest first.</summary>
		public IEnumerable<CPos> FindTilesInCircle(CPos center, int maxRange, bool allowOutsideBounds = false)
		{
			var cells = new List<CPos>();
			for (var dy = -maxRange; dy <= maxRange; dy++)
				for (var dx = -maxRange; dx <= maxRange; dx++)
					if (dx * dx + dy * dy <= maxRange * maxRange)
						cells.Add(center + new CVec(dx, dy));
			return cells.Where(c => allowOutsideBounds || Contains(c)).OrderBy(c => (c - center).LengthSquared).ThenBy(c => c.Y).ThenBy(c => c.X);
		}
	}
}

namespace ZenlaTec
{
	/// <summary>Writes values the way the field loader reads them back.</summary>
	public static partial class FieldSaver
	{
		public static string FormatValue(object v) => v switch
		{
			null => "",
			CPos c => c.X + "," + c.Y,
			IFormattable f => f.ToString(null, System.Globalization.CultureInfo.InvariantCulture),
			_ => v.ToString()
		};
	}
}
