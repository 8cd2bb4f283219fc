// Stand-in for the engine's common traits that the commander lab fixtures read:
// camouflage (Cloak) in its plainest form.
using ZenlaTec.GameRules;
using ZenlaTec.Traits;

namespace ZenlaTec.Mods.Common.Traits
{
	public partial class CloakInfo
	{
		public override object Create(ActorInitializer init) => new Cloak(this);
	}

	/// <summary>Cloaked while enabled; seen by allies, or by an enemy's DetectCloaked actor of a matching type within its range.</summary>
	public partial class Cloak : ConditionalTrait<CloakInfo>
	{
		public Cloak(CloakInfo info) : base(info) { }
		public bool Cloaked => !IsTraitDisabled;

		public bool IsVisible(Actor self, Player viewer)
		{
			if (!Cloaked || viewer == null || self.Owner.RelationshipWith(viewer) == PlayerRelationship.Ally)
				return true;
			return self.World.Actors.Any(a => a.Owner == viewer && a.IsInWorld && !a.IsDead && a.TraitsImplementing<DetectCloaked>()
				.Any(d => !d.IsTraitDisabled && d.Info.DetectionTypes.Contains(Info.CloakType) &&
					(a.CenterPosition - self.CenterPosition).HorizontalLengthSquared <= d.Info.Range.LengthSquared));
		}
	}
}

namespace ZenlaTec.Mods.Common.Traits
{
	public partial class Power
	{
		public int GetEnabledPower() => IsTraitDisabled ? 0 : Info.Amount;
	}

	/// <summary>The stance an actor is created with, in place of its AutoTarget's InitialStance.</summary>
	public partial class StanceInit : ValueActorInit<UnitStance>
	{
		public StanceInit(TraitInfo info, UnitStance value) : base(value) { }
	}

	public partial class AutoTarget
	{
		public void SetStance(Actor self, UnitStance value) => Stance = value;
	}

	public partial class Armament
	{
		public WeaponInfo Weapon => Info.WeaponInfo;
		public WDist MaxRange() => Info.ModifiedRange.DefaultIfEmpty(WDist.Zero).Max(r => r.Length) is var l ? new WDist(l) : WDist.Zero;
	}

	public partial class BuildingInfo
	{
		/// <summary>How far (in cells) from an own building a new one may be placed.</summary>
		public readonly int Adjacent = 2;

		public bool IsCloseEnoughToBase(World world, Player p, ActorInfo ai, CPos topLeft) =>
			world.ActorsHavingTrait<Building>().Any(a => a.Owner == p && !a.IsDead &&
				a.Trait<Building>().OccupiedCells().Any(c => Math.Max(Math.Abs(c.Cell.X - topLeft.X), Math.Abs(c.Cell.Y - topLeft.Y)) <= Adjacent + Math.Max(Width, Height)));
	}

	public static partial class BuildingUtils
	{
		/// <summary>Every cell of the footprint lies in the map and holds no actor but the ignored one.</summary>
		public static bool CanPlaceBuilding(World world, CPos cell, ActorInfo ai, BuildingInfo bi, Actor toIgnore) =>
			Enumerable.Range(0, bi.Width * bi.Height).Select(i => cell + new CVec(i % bi.Width, i / bi.Width))
				.All(c => world.Map.Contains(c) && world.ActorMap.GetActorsAt(c).All(a => a == toIgnore));
	}

	public partial class BaseBuilderBotModuleInfo
	{
		public readonly int MaximumFailedPlacementAttempts = 3;
		public readonly int StructureProductionResumeDelay = 1500;
		public readonly int MinimumExcessPower = 0;
		public readonly int MaximumExcessPower = 0;
		public readonly Dictionary<string, int> BuildingLimits = new();
	}

	public partial class HarvesterBotModuleInfo : ConditionalTraitInfo
	{
		public override object Create(ActorInitializer init) => new HarvesterBotModule(this);
	}

	/// <summary>Keeps the bot's idle harvesters harvesting.</summary>
	public partial class HarvesterBotModule : ConditionalTrait<HarvesterBotModuleInfo>
	{
		public HarvesterBotModule(HarvesterBotModuleInfo info) : base(info) { }
	}

	/// <summary>Conditional multipliers of an actor's firepower, speed, damage taken and reload delay (percent).</summary>
	public partial class FirepowerMultiplierInfo : ConditionalTraitInfo
	{
		public readonly int Modifier = 100;
		public override object Create(ActorInitializer init) => new FirepowerMultiplier(this);
	}

	public partial class FirepowerMultiplier : ConditionalTrait<FirepowerMultiplierInfo>, IFirepowerModifier
	{
		public FirepowerMultiplier(FirepowerMultiplierInfo info) : base(info) { }
		public int GetFirepowerModifier() => IsTraitDisabled ? 100 : Info.Modifier;
	}

	public partial class SpeedMultiplierInfo : ConditionalTraitInfo
	{
		public readonly int Modifier = 100;
		public override object Create(ActorInitializer init) => new SpeedMultiplier(this);
	}

	public partial class SpeedMultiplier : ConditionalTrait<SpeedMultiplierInfo>, ISpeedModifier
	{
		public SpeedMultiplier(SpeedMultiplierInfo info) : base(info) { }
		public int GetSpeedModifier() => IsTraitDisabled ? 100 : Info.Modifier;
	}

	public partial class DamageMultiplierInfo : ConditionalTraitInfo
	{
		public readonly int Modifier = 100;
		public override object Create(ActorInitializer init) => new DamageMultiplier(this);
	}

	public partial class DamageMultiplier : ConditionalTrait<DamageMultiplierInfo>, IDamageModifier
	{
		public DamageMultiplier(DamageMultiplierInfo info) : base(info) { }
		public int GetDamageModifier(Actor attacker, Damage damage) => IsTraitDisabled ? 100 : Info.Modifier;
	}

	public partial class ReloadDelayMultiplierInfo : ConditionalTraitInfo
	{
		public readonly int Modifier = 100;
		public override object Create(ActorInitializer init) => new ReloadDelayMultiplier(this);
	}

	public partial class ReloadDelayMultiplier : ConditionalTrait<ReloadDelayMultiplierInfo>, IReloadModifier
	{
		public ReloadDelayMultiplier(ReloadDelayMultiplierInfo info) : base(info) { }
		public int GetReloadModifier() => IsTraitDisabled ? 100 : Info.Modifier;
	}
}

namespace ZenlaTec.Mods.Common.Traits
{
	public partial class AutoTargetInfo
	{
		/// <summary>The stance a bot's units are created with.</summary>
		public readonly UnitStance InitialStanceAI = UnitStance.AttackAnything;
	}

	public partial class AutoTargetPriorityInfo
	{
		public override object Create(ActorInitializer init) => new AutoTargetPriority(this);
	}

	/// <summary>How much an auto-targeting actor prefers a target, while enabled.</summary>
	public partial class AutoTargetPriority : ConditionalTrait<AutoTargetPriorityInfo>
	{
		public AutoTargetPriority(AutoTargetPriorityInfo info) : base(info) { }
	}
}

namespace ZenlaTec
{
	public partial class Actor
	{
		/// <summary>The owner change as the synced order path makes it.</summary>
		public void ChangeOwnerSync(Player newOwner) => ChangeOwner(newOwner);
	}
}

namespace ZenlaTec.Mods.Common.Traits
{
	public partial class FreeActorInfo : TraitInfo
	{
		[FieldLoader.Require]
		public readonly string Actor = null;
		public readonly CVec SpawnOffset = default;
		public override object Create(ActorInitializer init) => new FreeActor(this);
	}

	/// <summary>Gives its owner one actor beside it the first time it enters the world.</summary>
	public partial class FreeActor : INotifyAddedToWorld
	{
		readonly FreeActorInfo info;
		bool given;
		public FreeActor(FreeActorInfo info) { this.info = info; }

		void INotifyAddedToWorld.AddedToWorld(Actor self)
		{
			if (given)
				return;
			given = true;
			self.World.AddFrameEndTask(w => w.CreateActor(info.Actor, new TypeDictionary { new OwnerInit(self.Owner), new LocationInit(self.Location + info.SpawnOffset) }));
		}
	}
}
