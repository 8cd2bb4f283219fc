// Stand-in for the engine's rules: the mod's YAML merged across files, inheritance ("Inherits", "Inherits@x") and
// removals ("-Trait") resolved, and each trait node filled into the public fields of its "<Type>Info" class.
using System.Globalization;
using System.Reflection;
using ZenlaTec.GameRules;
using ZenlaTec.Support;
using ZenlaTec.Traits;

namespace ZenlaTec
{
	public partial class ActorInitializer { }

	public partial class ActorInfo
	{
		public readonly string Name;
		readonly List<TraitInfo> traits = new();

		public ActorInfo(ModData modData, string name, MiniYaml node)
		{
			Name = name;
			foreach (var t in node.Nodes.Where(n => !n.Key.StartsWith('-')))
			{
				try
				{
					var info = (TraitInfo)Activator.CreateInstance(modData.FindType(t.Key.Split('@')[0] + "Info", typeof(TraitInfo)));
					FieldLoader.Load(info, t.Value);
					traits.Add(info);
				}
				catch (InvalidDataException e) { throw new InvalidDataException($"Actor {name}, trait {t.Key}: {e.Message}", e); }
			}
		}

		public IEnumerable<T> TraitInfos<T>() => traits.OfType<T>();
		public bool HasTraitInfo<T>() => traits.OfType<T>().Any();

		public T TraitInfoOrDefault<T>()
		{
			var found = traits.OfType<T>().ToArray();
			return found.Length <= 1 ? found.FirstOrDefault()
				: throw new InvalidOperationException($"Actor {Name} has {found.Length} {typeof(T).Name} traits, expected at most one");
		}

		public T TraitInfo<T>()
		{
			var found = TraitInfoOrDefault<T>();
			return found != null ? found : throw new InvalidOperationException($"Actor {Name} has no {typeof(T).Name} trait");
		}
	}

	public partial class Ruleset
	{
		public readonly IReadOnlyDictionary<string, ActorInfo> Actors;
		public readonly IReadOnlyDictionary<string, WeaponInfo> Weapons;
		public readonly IReadOnlyDictionary<string, SoundInfo> Voices;
		public readonly IReadOnlyDictionary<string, SoundInfo> Notifications;

		public Ruleset(IReadOnlyDictionary<string, ActorInfo> actors, IReadOnlyDictionary<string, WeaponInfo> weapons,
			IReadOnlyDictionary<string, SoundInfo> voices, IReadOnlyDictionary<string, SoundInfo> notifications)
		{
			Actors = actors;
			Weapons = weapons;
			Voices = voices;
			Notifications = notifications;
		}

		public static Ruleset Load(ModData modData)
		{
			var m = modData.Manifest;
			Dictionary<string, T> Read<T>(string[] files, Func<string, MiniYaml, T> create, bool lowerCase) =>
				Resolve(MiniYaml.Merge(files.Select(f =>
				{
					using var s = modData.DefaultFileSystem.Open(f);
					return MiniYaml.FromStream(s, f);
				}))).ToDictionary(kv => lowerCase ? kv.Key.ToLowerInvariant() : kv.Key, kv => create(kv.Key, kv.Value));
			var rules = new Ruleset(
				Read(m.Rules, (k, y) => new ActorInfo(modData, k, y), false),
				Read(m.Weapons, (k, y) => new WeaponInfo(modData, k, y), true),
				Read(m.Voices, (k, y) => new SoundInfo(y), true),
				Read(m.Notifications, (k, y) => new SoundInfo(y), true));
			foreach (var actor in rules.Actors.Values)
				foreach (var t in actor.TraitInfos<IRulesetLoaded>())
					t.RulesetLoaded(rules, actor);
			return rules;
		}

		/// <summary>Each definition not starting with '^' with its inherited nodes merged in.</summary>
		public static Dictionary<string, MiniYaml> Resolve(List<MiniYamlNode> tree)
		{
			var byKey = tree.ToDictionary(n => n.Key, n => n.Value);
			return tree.Where(n => !n.Key.StartsWith('^') && !n.Key.StartsWith('-'))
				.ToDictionary(n => n.Key, n => ResolveInherits(n.Key, n.Value, byKey, new HashSet<string>()));
		}

		static MiniYaml ResolveInherits(string key, MiniYaml node, Dictionary<string, MiniYaml> tree, HashSet<string> visiting)
		{
			if (!visiting.Add(key))
				throw new InvalidDataException("Inheritance loop at " + key);
			var result = new List<MiniYamlNode>();
			foreach (var child in node.Nodes)
			{
				if (child.Key == "Inherits" || child.Key.StartsWith("Inherits@", StringComparison.Ordinal))
				{
					if (!tree.TryGetValue(child.Value.Value, out var parent))
						throw new InvalidDataException($"{key} inherits unknown {child.Value.Value}");
					foreach (var n in ResolveInherits(child.Value.Value, parent, tree, visiting).Nodes)
						MiniYaml.MergeInto(result, n);
				}
				else
					MiniYaml.MergeInto(result, child);
			}

			visiting.Remove(key);
			return new MiniYaml(node.Value, result);
		}
	}

	/// <summary>Fills public fields from YAML nodes of the same name.</summary>
	public static partial class FieldLoader
	{
		/// <summary>The field must be given in the YAML.</summary>
		[AttributeUsage(AttributeTargets.Field)]
		public sealed partial class RequireAttribute : Attribute { }

		public static void Load(object target, MiniYaml yaml, Func<string, bool> handledElsewhere = null)
		{
			var fields = target.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance);
			foreach (var node in yaml.Nodes.Where(n => !n.Key.StartsWith('-') && handledElsewhere?.Invoke(n.Key) != true))
			{
				var field = fields.FirstOrDefault(f => f.Name == node.Key)
					?? throw new InvalidDataException($"{target.GetType().Name} has no field {node.Key}");
				field.SetValue(target, GetValue(node.Key, field.FieldType, node.Value));
			}

			var missing = fields.FirstOrDefault(f => f.IsDefined(typeof(RequireAttribute)) && !yaml.Nodes.Any(n => n.Key == f.Name));
			if (missing != null)
				throw new InvalidDataException($"{target.GetType().Name} requires field {missing.Name}");
		}

		public static T GetValue<T>(string field, string value) => (T)GetValue(field, typeof(T), new MiniYaml(value));

		public static object GetValue(string field, Type type, MiniYaml yaml)
		{
			var value = yaml.Value?.Trim() ?? "";
			var invariant = CultureInfo.InvariantCulture;
			try
			{
				if (type == typeof(string))
					return yaml.Value;
				if (Nullable.GetUnderlyingType(type) is { } underlying)
					return value.Length == 0 ? null : GetValue(field, underlying, yaml);
				if (type.IsEnum)
					return Enum.Parse(type, value, true);
				if (type == typeof(bool))
					return bool.Parse(value);
				if (type.IsPrimitive || type == typeof(decimal))
					return Convert.ChangeType(value, type, invariant);
				if (typeof(VariableExpression).IsAssignableFrom(type))
					return value.Length == 0 ? null : new BooleanExpression(value);
				if (type.IsArray)
				{
					var items = Split(value).Select(v => GetValue(field, type.GetElementType(), new MiniYaml(v))).ToArray();
					var array = Array.CreateInstance(type.GetElementType(), items.Length);
					Array.Copy(items, array, items.Length);
					return array;
				}

				if (type.IsGenericType && type.GetGenericTypeDefinition() is var g && (g == typeof(HashSet<>) || g == typeof(List<>)))
				{
					var collection = Activator.CreateInstance(type);
					var add = type.GetMethod("Add");
					foreach (var v in Split(value))
						add.Invoke(collection, new[] { GetValue(field, type.GetGenericArguments()[0], new MiniYaml(v)) });
					return collection;
				}

				if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Dictionary<,>))
				{
					var args = type.GetGenericArguments();
					var dictionary = Activator.CreateInstance(type);
					var add = type.GetMethod("Add");
					foreach (var n in yaml.Nodes)
						add.Invoke(dictionary, new[] { GetValue(field, args[0], new MiniYaml(n.Key)), GetValue(field, args[1], n.Value) });
					return dictionary;
				}

				var tryParse = type.GetMethod("TryParse", BindingFlags.Public | BindingFlags.Static, new[] { typeof(string), type.MakeByRefType() });
				if (tryParse != null)
				{
					var parameters = new object[] { value, null };
					return (bool)tryParse.Invoke(null, parameters) ? parameters[1] : throw new FormatException();
				}

				if (type.IsClass && type.GetConstructor(Type.EmptyTypes) != null)
				{
					var nested = Activator.CreateInstance(type);
					Load(nested, yaml);
					return nested;
				}
			}
			catch (Exception e) when (e is FormatException or OverflowException or ArgumentException)
			{
				throw new InvalidDataException($"Field {field}: cannot read '{value}' as {type.Name}", e);
			}

			throw new InvalidDataException($"Field {field}: no loader for {type.Name}");
		}

		static IEnumerable<string> Split(string value) => value.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
	}
}

namespace ZenlaTec.Traits
{
	/// <summary>The rules-side description of a trait, its public fields filled from the actor's YAML.</summary>
	public abstract partial class TraitInfo
	{
		public virtual object Create(ActorInitializer init) => null;
	}

	[Flags]
	public enum PlayerRelationship { None = 0, Enemy = 1, Neutral = 2, Ally = 4 }
}

namespace ZenlaTec.Mods.Common.Traits
{
	/// <summary>A trait that is enabled while its RequiresCondition expression holds.</summary>
	public abstract partial class ConditionalTraitInfo : TraitInfo
	{
		public readonly ZenlaTec.Support.BooleanExpression RequiresCondition = null;

		/// <summary>Enabled with every condition unset.</summary>
		public bool EnabledByDefault => RequiresCondition == null || RequiresCondition.Evaluate(new Dictionary<string, int>());
	}
}
