// Stand-in for the engine's map actor references: an actor type with its init values as map.yaml holds them
// (Location: X,Y; Owner: Name; …), each read on request into its …Init class.

namespace ZenlaTec
{
	public partial class ActorReference
	{
		readonly Dictionary<string, MiniYaml> inits;

		public string Type;

		public ActorReference(string type, Dictionary<string, MiniYaml> inits)
		{
			Type = type;
			this.inits = inits;
		}

		public T Get<T>() where T : class
			=> GetOrDefault<T>() ?? throw new InvalidOperationException($"Actor {Type} has no {typeof(T).Name}.");

		/// <summary>Builds the init from the node named like the class without "Init": its value, read as the
		/// rules read a field, goes to the init's one-argument constructor.</summary>
		public T GetOrDefault<T>() where T : class
		{
			var name = typeof(T).Name;
			if (!name.EndsWith("Init", StringComparison.Ordinal) || !inits.TryGetValue(name[..^4], out var node))
				return null;

			var ctor = typeof(T).GetConstructors().First(c => c.GetParameters().Length == 1);
			return (T)ctor.Invoke(new[] { FieldLoader.GetValue(name, ctor.GetParameters()[0].ParameterType, node) });
		}

		/// <summary>The actor as a map.yaml node value: the type, then one node per init.</summary>
		public MiniYaml Save() => new(Type, inits.Select(i => new MiniYamlNode(i.Key, i.Value)).ToList());
	}

	public partial class LocationInit
	{
		public readonly CPos Value;

		public LocationInit(CPos value) { Value = value; }
	}
}
