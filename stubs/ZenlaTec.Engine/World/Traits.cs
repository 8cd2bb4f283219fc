// Stand-in for the engine's trait interfaces and conditional traits: the notification
// interfaces the world calls, and traits that switch on and off with actor conditions.
using ZenlaTec.Graphics;
using ZenlaTec.Traits;

namespace ZenlaTec.Traits
{
	public partial interface ITick { void Tick(Actor self); }
	public partial interface IWorldLoaded { void WorldLoaded(World w, WorldRenderer wr); }
	public partial interface IResolveOrder { void ResolveOrder(Actor self, Order order); }
	public partial interface INotifyCreated { void Created(Actor self); }
	public partial interface INotifyAddedToWorld { void AddedToWorld(Actor self); }
	public partial interface INotifyRemovedFromWorld { void RemovedFromWorld(Actor self); }
	public partial interface INotifyKilled { void Killed(Actor self, AttackInfo e); }
	public partial interface INotifyDamage { void Damaged(Actor self, AttackInfo e); }
	public partial interface INotifyOwnerChanged { void OnOwnerChanged(Actor self, Player oldOwner, Player newOwner); }
	public partial interface INotifyActorDisposing { void Disposing(Actor self); }
	public partial interface INotifySold { void Selling(Actor self); void Sold(Actor self); }
	public partial interface INotifyTransform { void BeforeTransform(Actor self); void OnTransform(Actor self); void AfterTransform(Actor toActor); }
	public partial interface INotifyOtherProduction { void UnitProducedByOther(Actor self, Actor producer, Actor produced, string productionType, TypeDictionary init); }
	public partial interface INotifyProduction { void UnitProduced(Actor self, Actor other, CPos exit); }
	public partial interface INotifyBlockingMove { void OnNotifyBlockingMove(Actor self, Actor blocking); }
	public partial interface IPreventMapSpawn { bool PreventMapSpawn(World world, ActorReference actorReference); }
	public partial interface ICreatePlayers { void CreatePlayers(World w, Support.MersenneTwister playerRandom); }
	public partial interface IUnlocksRenderPlayer { bool RenderPlayerUnlocked { get; } }
	public partial interface ISync { }
	public partial interface IOccupySpace { (CPos Cell, SubCell SubCell)[] OccupiedCells(); }
	public partial interface IGameSaveTraitData
	{
		List<MiniYamlNode> IssueTraitData(Actor self);
		void ResolveTraitData(Actor self, MiniYaml data);
	}

	[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)] public sealed partial class SyncAttribute : Attribute { }
	[AttributeUsage(AttributeTargets.Field)] public sealed partial class ActorReferenceAttribute : Attribute { }
	[AttributeUsage(AttributeTargets.Field)] public sealed partial class GrantedConditionReferenceAttribute : Attribute { }
	public partial interface Requires<T> where T : class { }

	public partial class TraitInfo<T> : TraitInfo where T : new()
	{
		public override object Create(ActorInitializer init) => new T();
	}

	public partial class AttackInfo
	{
		public Actor Attacker;
		public Damage Damage;
	}

	public partial class Damage
	{
		public readonly int Value;
		public Damage(int value) { Value = value; }
	}

	public enum SystemActors { Player = 1, World = 2 }

	[AttributeUsage(AttributeTargets.Class)]
	public sealed partial class TraitLocationAttribute : Attribute
	{
		public readonly SystemActors SystemActors;
		public TraitLocationAttribute(SystemActors systemActors) { SystemActors = systemActors; }
	}
}

namespace ZenlaTec.Mods.Common.Traits
{
	/// <summary>Paused while PauseOnCondition holds.</summary>
	public abstract partial class ConditionalTraitInfo : TraitInfo
	{
		public readonly ZenlaTec.Support.BooleanExpression PauseOnCondition = null;
	}

	public abstract partial class ConditionalTraitBase
	{
		internal abstract void Initialize(Actor self);
		internal abstract void ConditionsChanged(Actor self);
		internal abstract bool Disabled { get; }
	}

	public abstract partial class ConditionalTrait<InfoType> : ConditionalTraitBase where InfoType : ConditionalTraitInfo
	{
		public readonly InfoType Info;
		public bool IsTraitDisabled { get; private set; }
		public bool IsTraitPaused { get; private set; }

		protected ConditionalTrait(InfoType info)
		{
			Info = info;
			IsTraitDisabled = info.RequiresCondition != null;
		}

		public bool IsTraitEnabled() => !IsTraitDisabled;
		internal override bool Disabled => IsTraitDisabled;

		internal override void Initialize(Actor self)
		{
			if (Info.RequiresCondition == null)
				TraitEnabled(self);
			ConditionsChanged(self);
		}

		internal override void ConditionsChanged(Actor self)
		{
			// A change of pause state calls no hook in this stub, whereas the engine's pausable
			// traits get TraitPaused or TraitResumed.
			IsTraitPaused = Info.PauseOnCondition != null && Info.PauseOnCondition.Evaluate(self.Conditions);
			if (Info.RequiresCondition == null)
				return;
			var enabled = Info.RequiresCondition.Evaluate(self.Conditions);
			if (enabled == !IsTraitDisabled)
				return;
			IsTraitDisabled = !enabled;
			if (enabled)
				TraitEnabled(self);
			else
				TraitDisabled(self);
		}

		protected virtual void TraitEnabled(Actor self) { }
		protected virtual void TraitDisabled(Actor self) { }
	}
}

namespace ZenlaTec.Mods.Common.Traits
{
	public partial class CrushClass { }

	public partial interface INotifyCrushed
	{
		void WarnCrush(Actor self, Actor crusher, ZenlaTec.Primitives.BitSet<CrushClass> crushClasses);
		void OnCrush(Actor self, Actor crusher, ZenlaTec.Primitives.BitSet<CrushClass> crushClasses);
	}

	public partial interface INotifyHarvestAction
	{
		void Harvested(Actor self, string resourceType);
		void MovingToResources(Actor self, CPos targetCell);
		void MovementCancelled(Actor self);
	}

	public partial interface INotifyResourceAccepted { void OnResourceAccepted(Actor self, Actor refinery, string resourceType, int count, int value); }
}

namespace ZenlaTec.Primitives
{
	/// <summary>A set of named bits, such as crush classes.</summary>
	public readonly partial struct BitSet<T> where T : class
	{
		readonly string[] names;
		public BitSet(params string[] names) { this.names = names; }
		public bool Contains(string name) => names?.Contains(name) == true;
	}
}
