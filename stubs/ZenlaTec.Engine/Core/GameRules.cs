// Stand-in for the engine's weapon and sound rules: weapons with their projectile and warheads, voice and notification sets.
using ZenlaTec.Traits;

namespace ZenlaTec.GameRules
{
	public partial interface IProjectileInfo { }
	public partial interface IWarhead { }

	public partial class WeaponInfo
	{
		public readonly WDist Range = WDist.Zero;
		public readonly int ReloadDelay = 1;
		public readonly string[] Report = Array.Empty<string>();
		public IProjectileInfo Projectile;
		public readonly List<IWarhead> Warheads = new();

		public WeaponInfo() { }

		/// <summary>Fields from the weapon's nodes; "Projectile: X" is an XInfo, each "Warhead@n: X" an XWarhead.</summary>
		public WeaponInfo(ModData modData, string name, MiniYaml yaml)
		{
			static bool IsWarhead(string key) => key == "Warhead" || key.StartsWith("Warhead@", StringComparison.Ordinal);
			FieldLoader.Load(this, yaml, key => key == "Projectile" || IsWarhead(key));
			foreach (var node in yaml.Nodes)
			{
				if (node.Key == "Projectile")
				{
					Projectile = (IProjectileInfo)Activator.CreateInstance(modData.FindType(node.Value.Value + "Info", typeof(IProjectileInfo)));
					FieldLoader.Load(Projectile, node.Value);
				}
				else if (IsWarhead(node.Key))
				{
					var warhead = (IWarhead)Activator.CreateInstance(modData.FindType(node.Value.Value + "Warhead", typeof(IWarhead)));
					FieldLoader.Load(warhead, node.Value);
					Warheads.Add(warhead);
				}
			}
		}
	}

	public partial class SoundPool
	{
		public enum InterruptType { DoNotPlay, Interrupt, Overlap }

		public readonly float VolumeModifier;
		public readonly InterruptType Type;
		public readonly string[] Clips;

		public SoundPool(float volumeModifier, InterruptType interruptType, params string[] clips)
		{
			VolumeModifier = volumeModifier;
			Type = interruptType;
			Clips = clips;
		}
	}

	/// <summary>A voice set or notification pool: named lists of clip names, completed by DefaultPrefix/DefaultVariant.</summary>
	public partial class SoundInfo
	{
		public readonly Dictionary<string, string[]> Variants = new();
		public readonly Dictionary<string, string[]> Prefixes = new();
		public readonly Dictionary<string, string[]> Voices = new();
		public readonly Dictionary<string, string[]> Notifications = new();
		public readonly string DefaultVariant = ".aud";
		public readonly string DefaultPrefix = "";
		public readonly Lazy<Dictionary<string, SoundPool>> NotificationsPools;

		/// <summary>A notification node may carry VolumeModifier and InterruptType for its pool.</summary>
		public SoundInfo(MiniYaml yaml)
		{
			FieldLoader.Load(this, yaml);
			var nodes = yaml.NodeWithKeyOrDefault("Notifications")?.Value.Nodes ?? Array.Empty<MiniYamlNode>();
			NotificationsPools = new Lazy<Dictionary<string, SoundPool>>(() => nodes.ToDictionary(n => n.Key, n =>
			{
				var volume = n.Value.NodeWithKeyOrDefault("VolumeModifier");
				var interrupt = n.Value.NodeWithKeyOrDefault("InterruptType");
				return new SoundPool(volume == null ? 1f : FieldLoader.GetValue<float>("VolumeModifier", volume.Value.Value),
					interrupt == null ? SoundPool.InterruptType.DoNotPlay : FieldLoader.GetValue<SoundPool.InterruptType>("InterruptType", interrupt.Value.Value),
					Notifications[n.Key]);
			}));
		}
	}
}

namespace ZenlaTec.Mods.Common.Projectiles
{
	/// <summary>A projectile that hits at once.</summary>
	public partial class InstantHitInfo : GameRules.IProjectileInfo { }
}

namespace ZenlaTec.Mods.Common.Warheads
{
	public abstract partial class Warhead : GameRules.IWarhead
	{
		public readonly PlayerRelationship ValidRelationships = PlayerRelationship.Enemy | PlayerRelationship.Neutral | PlayerRelationship.Ally;
	}

	public abstract partial class DamageWarhead : Warhead
	{
		public readonly int Damage = 0;
		public readonly Dictionary<string, int> Versus = new();
	}

	public partial class SpreadDamageWarhead : DamageWarhead
	{
		public readonly WDist Spread = new(43);
	}
}
