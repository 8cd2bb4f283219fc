// Stand-in for the engine's primitives: world distances and angles, condition expressions, small collection helpers.
using System.Globalization;
using System.Text.RegularExpressions;

namespace ZenlaTec
{
	/// <summary>A world distance: 1024 units per cell, written "XcY" (X cells and Y units) or as plain units.</summary>
	public readonly partial struct WDist : IEquatable<WDist>
	{
		public readonly int Length;
		public WDist(int length) { Length = length; }
		public static readonly WDist Zero = new(0);
		public static WDist FromCells(int cells) => new(1024 * cells);

		public static bool TryParse(string s, out WDist result)
		{
			result = Zero;
			s = s?.Trim() ?? "";
			var negative = s.StartsWith('-');
			var parts = (negative ? s[1..] : s).Split('c');
			if (parts.Length > 2 || !int.TryParse(parts[^1], NumberStyles.None, CultureInfo.InvariantCulture, out var units))
				return false;
			var cells = 0;
			if (parts.Length == 2 && !int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out cells))
				return false;
			result = new WDist((negative ? -1 : 1) * (cells * 1024 + units));
			return true;
		}

		public bool Equals(WDist other) => Length == other.Length;
		public override bool Equals(object obj) => obj is WDist d && Equals(d);
		public override int GetHashCode() => Length;
		public static bool operator ==(WDist a, WDist b) => a.Length == b.Length;
		public static bool operator !=(WDist a, WDist b) => a.Length != b.Length;
		public override string ToString() => (Length < 0 ? "-" : "") + Math.Abs(Length) / 1024 + "c" + Math.Abs(Length) % 1024;
	}

	/// <summary>An angle in 1024ths of a full turn.</summary>
	public readonly partial struct WAngle
	{
		public readonly int Angle;
		public WAngle(int angle) { Angle = ((angle % 1024) + 1024) % 1024; }
		public static bool TryParse(string s, out WAngle result)
		{
			var ok = int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var a);
			result = new WAngle(a);
			return ok;
		}

		public override string ToString() => Angle.ToString(CultureInfo.InvariantCulture);
	}

	public static partial class Exts
	{
		public static HashSet<T> ToHashSet<T>(IEnumerable<T> source) => new(source);
	}
}

namespace ZenlaTec.Support
{
	/// <summary>A condition variable or comparison as written in the rules.</summary>
	public partial class VariableExpression
	{
		public readonly string Expression;
		public VariableExpression(string expression) { Expression = expression; }
		public override string ToString() => Expression;
	}

	/// <summary>
	/// A condition expression over integer variables: names (letters, digits, '-', '_', '.'), numbers, true/false,
	/// !, ==, !=, &lt;, &lt;=, &gt;, &gt;=, &amp;&amp;, || and parentheses. A variable that is not given counts as 0; non-zero is true.
	/// </summary>
	public partial class BooleanExpression : VariableExpression
	{
		static readonly Regex Token = new(@"\s*(\d+|[A-Za-z_][A-Za-z0-9_.\-]*|==|!=|<=|>=|&&|\|\||[<>!()])\s*", RegexOptions.Compiled);
		readonly string[] tokens;

		public BooleanExpression(string expression) : base(expression)
		{
			var matches = Token.Matches(expression);
			if (matches.Sum(m => m.Length) != expression.Length || matches.Count == 0)
				throw new InvalidDataException("Invalid condition expression: " + expression);
			tokens = matches.Select(m => m.Groups[1].Value).ToArray();
			var position = 0;
			Parse(new Dictionary<string, int>(), ref position);
			if (position != tokens.Length)
				throw new InvalidDataException("Invalid condition expression: " + expression);
		}

		public bool Evaluate(IReadOnlyDictionary<string, int> symbols)
		{
			var position = 0;
			return Parse(symbols, ref position) != 0;
		}

		int Parse(IReadOnlyDictionary<string, int> s, ref int p)
		{
			var value = And(s, ref p);
			while (p < tokens.Length && tokens[p] == "||")
			{
				p++;
				var right = And(s, ref p);
				value = value != 0 || right != 0 ? 1 : 0;
			}

			return value;
		}

		int And(IReadOnlyDictionary<string, int> s, ref int p)
		{
			var value = Compare(s, ref p);
			while (p < tokens.Length && tokens[p] == "&&")
			{
				p++;
				var right = Compare(s, ref p);
				value = value != 0 && right != 0 ? 1 : 0;
			}

			return value;
		}

		int Compare(IReadOnlyDictionary<string, int> s, ref int p)
		{
			var left = Unary(s, ref p);
			if (p >= tokens.Length || tokens[p] is not ("==" or "!=" or "<" or "<=" or ">" or ">="))
				return left;
			var op = tokens[p++];
			var right = Unary(s, ref p);
			var result = op switch { "==" => left == right, "!=" => left != right, "<" => left < right, "<=" => left <= right, ">" => left > right, _ => left >= right };
			return result ? 1 : 0;
		}

		int Unary(IReadOnlyDictionary<string, int> s, ref int p)
		{
			if (p >= tokens.Length)
				throw new InvalidDataException("Unexpected end of condition expression: " + Expression);
			var t = tokens[p++];
			if (t == "!")
				return Unary(s, ref p) == 0 ? 1 : 0;
			if (t == "(")
			{
				var value = Parse(s, ref p);
				if (p >= tokens.Length || tokens[p++] != ")")
					throw new InvalidDataException("Missing ')' in condition expression: " + Expression);
				return value;
			}

			if (char.IsDigit(t[0]))
				return int.Parse(t, CultureInfo.InvariantCulture);
			if (t is "true" or "false")
				return t == "true" ? 1 : 0;
			if (!char.IsLetter(t[0]) && t[0] != '_')
				throw new InvalidDataException($"Unexpected '{t}' in condition expression: {Expression}");
			return s.TryGetValue(t, out var v) ? v : 0;
		}
	}
}
