// Stand-in for the engine's common trait infos: the fields the covenant commands read from the rules.
using ZenlaTec.GameRules;
using ZenlaTec.Traits;

namespace ZenlaTec.Traits
{
	/// <summary>Called on a trait info once all rules, weapons included, are loaded.</summary>
	public partial interface IRulesetLoaded
	{
		void RulesetLoaded(Ruleset rules, ActorInfo info);
	}
}

namespace ZenlaTec.Mods.Common.Traits
{
	public partial class BuildableInfo : TraitInfo
	{
		public readonly string[] Prerequisites = Array.Empty<string>();
		public readonly HashSet<string> Queue = new();
		public readonly int BuildLimit = 0;
		public readonly int BuildDuration = -1;
		public readonly int BuildDurationModifier = 60;
		public readonly string BuildAtProductionType = null;
	}

	public partial class ValuedInfo : TraitInfo
	{
		[FieldLoader.Require] public readonly int Cost = 0;
	}

	public partial class HealthInfo : TraitInfo
	{
		public readonly int HP = 0;
	}

	public partial class VoicedInfo : TraitInfo
	{
		[FieldLoader.Require] public readonly string VoiceSet = null;
	}

	public partial class MobileInfo : ConditionalTraitInfo
	{
		public readonly int Speed = 1;
		[FieldLoader.Require] public readonly string Locomotor = null;
	}

	/// <summary>A movement class on the world actor; actors name it by Name.</summary>
	public partial class LocomotorInfo : TraitInfo
	{
		public readonly string Name = "default";
		public readonly HashSet<string> Crushes = new();
	}

	public partial class ArmamentInfo : ConditionalTraitInfo, IRulesetLoaded
	{
		[FieldLoader.Require] public readonly string Weapon = null;
		public WeaponInfo WeaponInfo;
		public WDist[] ModifiedRange = Array.Empty<WDist>();

		void IRulesetLoaded.RulesetLoaded(Ruleset rules, ActorInfo info)
		{
			if (!rules.Weapons.TryGetValue(Weapon.ToLowerInvariant(), out WeaponInfo))
				throw new InvalidDataException($"Actor {info.Name} names unknown weapon {Weapon}");
			ModifiedRange = new[] { WeaponInfo.Range };
		}
	}

	public partial class AutoTargetInfo : ConditionalTraitInfo
	{
		public readonly int ScanRadius = -1;
	}

	public partial class AutoTargetPriorityInfo : ConditionalTraitInfo
	{
		public readonly int Priority = 1;
	}

	public partial class GuardInfo : TraitInfo { }
	public partial class GateInfo : TraitInfo { }

	public partial class CargoInfo : TraitInfo
	{
		public readonly int MaxWeight = 0;
		public readonly bool EjectOnDeath = false;
		public readonly string LoadedCondition = null;
	}

	public partial class TransformsInfo : ConditionalTraitInfo
	{
		[FieldLoader.Require] public readonly string IntoActor = null;
		public readonly CVec Offset = new(0, 0);
	}

	public partial class ProductionInfo : ConditionalTraitInfo
	{
		public readonly string[] Produces = Array.Empty<string>();
	}

	public partial class CloakInfo : ConditionalTraitInfo
	{
		public readonly string CloakType = "Cloak";
	}

	public partial class DetectCloakedInfo : ConditionalTraitInfo
	{
		public readonly HashSet<string> DetectionTypes = new();
	}

	public partial class GrantConditionOnTerrainInfo : TraitInfo
	{
		public readonly string Condition = null;
		public readonly HashSet<string> TerrainTypes = new();
	}

	public partial class ExternalConditionInfo : TraitInfo
	{
		[FieldLoader.Require] public readonly string Condition = null;
		public readonly int TotalCap = 0;
	}

	public partial class ProximityExternalConditionInfo : ConditionalTraitInfo
	{
		[FieldLoader.Require] public readonly string Condition = null;
		public readonly WDist Range = WDist.FromCells(3);
	}

	public abstract partial class SupportPowerInfo : ConditionalTraitInfo
	{
		public readonly string OrderName = null;
		public readonly int ChargeInterval = 0;
		public readonly bool StartFullyCharged = false;
		public readonly string[] Prerequisites = { };
	}

	public partial class SpawnActorPowerInfo : SupportPowerInfo
	{
		public readonly string Actor = null;
		public readonly bool AllowUnderShroud = true;
	}

	public partial class FireWarheadsOnDeathInfo : ConditionalTraitInfo
	{
		[FieldLoader.Require] public readonly string Weapon = null;
	}

	public partial class UnitBuilderBotModuleInfo : ConditionalTraitInfo
	{
		public readonly Dictionary<string, int> UnitsToBuild = null;
		public readonly HashSet<string> UnitQueues = new();
		public readonly Dictionary<string, int> UnitLimits = null;
	}

	public partial class SquadManagerBotModuleInfo : ConditionalTraitInfo
	{
		public readonly HashSet<string> ExcludeFromSquadsTypes = new();
		public readonly HashSet<string> ProtectionTypes = new();
	}
}

namespace ZenlaTec.Mods.Common.Traits.Render
{
	public partial class RenderSpritesInfo : TraitInfo
	{
		public readonly string Image = null;
		public readonly string PlayerPalette = "player";
	}
}
