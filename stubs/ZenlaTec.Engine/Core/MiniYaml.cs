// Stand-in for the engine's MiniYaml: the indented "Key: Value" text format of mod manifests, rules and maps.
using System.Text;

namespace ZenlaTec
{
	public partial class MiniYamlNode
	{
		public readonly string Key;
		public readonly MiniYaml Value;

		public MiniYamlNode(string key, MiniYaml value) { Key = key; Value = value; }
		public MiniYamlNode(string key, string value) : this(key, new MiniYaml(value)) { }
		public MiniYamlNode(string key, string value, IEnumerable<MiniYamlNode> nodes) : this(key, new MiniYaml(value, nodes)) { }

		public override string ToString() => $"{Key}: {Value.Value}";
	}

	public partial class MiniYaml
	{
		public readonly string Value;
		public readonly IReadOnlyList<MiniYamlNode> Nodes;

		public MiniYaml(string value) : this(value, null) { }
		public MiniYaml(string value, IEnumerable<MiniYamlNode> nodes)
		{
			Value = value;
			Nodes = nodes?.ToArray() ?? Array.Empty<MiniYamlNode>();
		}

		public MiniYamlNode NodeWithKeyOrDefault(string key) => Nodes.LastOrDefault(n => n.Key == key);

		/// <summary>The child nodes by key (a later duplicate key wins).</summary>
		public Dictionary<string, MiniYaml> ToDictionary()
		{
			var result = new Dictionary<string, MiniYaml>();
			foreach (var n in Nodes)
				result[n.Key] = n.Value;
			return result;
		}

		public static List<MiniYamlNode> FromFile(string path) => FromString(File.ReadAllText(path), path);
		public static List<MiniYamlNode> FromStream(Stream s, string name = "<stream>")
		{
			using var reader = new StreamReader(s);
			return FromString(reader.ReadToEnd(), name);
		}

		/// <summary>Parses tab- or space-indented "Key: Value" lines; '#' starts a comment, a child is indented deeper than its parent.</summary>
		public static List<MiniYamlNode> FromString(string text, string name = "<string>")
		{
			var lines = new List<(int Indent, string Key, string Value)>();
			var lineNumber = 0;
			foreach (var raw in text.Replace("\r\n", "\n").Split('\n'))
			{
				lineNumber++;
				var comment = raw.IndexOf('#');
				var line = comment >= 0 ? raw[..comment] : raw;
				if (line.Trim().Length == 0)
					continue;
				var indent = 0;
				foreach (var c in line.TakeWhile(c => c == '\t' || c == ' '))
					indent += c == '\t' ? 4 : 1;
				line = line.Trim();
				var colon = line.IndexOf(':');
				var key = (colon < 0 ? line : line[..colon]).Trim();
				if (key.Length == 0)
					throw new InvalidDataException($"{name}:{lineNumber}: empty key");
				lines.Add((indent, key, colon < 0 ? "" : line[(colon + 1)..].Trim()));
			}

			var position = 0;
			return Read(lines, ref position, -1);
		}

		static List<MiniYamlNode> Read(List<(int Indent, string Key, string Value)> lines, ref int position, int parentIndent)
		{
			var result = new List<MiniYamlNode>();
			while (position < lines.Count && lines[position].Indent > parentIndent)
			{
				var (indent, key, value) = lines[position++];
				result.Add(new MiniYamlNode(key, new MiniYaml(value, Read(lines, ref position, indent))));
			}

			return result;
		}

		/// <summary>Merges sources key by key: a later value replaces an earlier non-empty one, child nodes merge the same way, "-Key" removes.</summary>
		public static List<MiniYamlNode> Merge(IEnumerable<IEnumerable<MiniYamlNode>> sources)
		{
			var result = new List<MiniYamlNode>();
			foreach (var source in sources)
				foreach (var node in source)
					MergeInto(result, node);
			return result;
		}

		internal static void MergeInto(List<MiniYamlNode> into, MiniYamlNode node)
		{
			if (node.Key.StartsWith('-'))
			{
				// A removal that finds nothing here is kept, so it still removes what inheritance brings in later.
				if (into.RemoveAll(n => n.Key == node.Key[1..]) == 0)
					into.Add(node);
				return;
			}

			var index = into.FindIndex(n => n.Key == node.Key);
			if (index < 0)
			{
				into.Add(node);
				return;
			}

			var existing = into[index];
			var nodes = existing.Value.Nodes.ToList();
			foreach (var child in node.Value.Nodes)
				MergeInto(nodes, child);
			var value = string.IsNullOrEmpty(node.Value.Value) ? existing.Value.Value : node.Value.Value;
			into[index] = new MiniYamlNode(node.Key, new MiniYaml(value, nodes));
		}

		public IEnumerable<string> ToLines(string key, int depth = 0)
		{
			yield return new string('\t', depth) + key + ":" + (string.IsNullOrEmpty(Value) ? "" : " " + Value);
			foreach (var n in Nodes)
				foreach (var l in n.Value.ToLines(n.Key, depth + 1))
					yield return l;
		}
	}

	public static partial class MiniYamlExts
	{
		public static string WriteToString(this IEnumerable<MiniYamlNode> nodes)
		{
			var sb = new StringBuilder();
			foreach (var n in nodes)
				foreach (var l in n.Value.ToLines(n.Key))
					sb.Append(l).Append('\n');
			return sb.ToString();
		}
	}
}
