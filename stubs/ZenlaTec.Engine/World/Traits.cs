// Stand-in for the engine's trait interfaces and conditional traits: the notification
// interfaces the world calls, and traits that switch on and off with actor conditions.
using ZenlaTec.Graphics;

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
	/// <summary>A trait enabled while its RequiresCondition holds ("a", "!a", "a && b", "a || b").</summary>
	public abstract partial class ConditionalTraitInfo : TraitInfo
	{
		public readonly string RequiresCondition = null;
		public readonly string PauseOnCondition = null;

		internal static bool Holds(Actor self, string expression)
		{
			if (string.IsNullOrWhiteSpace(expression))
				return true;
			return expression.Split("||").Any(any => any.Split("&&").All(term =>
			{
				term = term.Trim();
				return term.StartsWith('!') ? !self.HasCondition(term[1..].Trim()) : self.HasCondition(term);
			}));
		}
	}

	public abstract partial class ConditionalTraitBase
	{
		internal abstract void Initialize(Actor self);
		internal abstract void ConditionsChanged(Actor self);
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

		internal override void Initialize(Actor self)
		{
			if (Info.RequiresCondition == null)
				TraitEnabled(self);
			ConditionsChanged(self);
		}

		internal override void ConditionsChanged(Actor self)
		{
			IsTraitPaused = Info.PauseOnCondition != null && ConditionalTraitInfo.Holds(self, Info.PauseOnCondition);
			if (Info.RequiresCondition == null)
				return;
			var enabled = ConditionalTraitInfo.Holds(self, Info.RequiresCondition);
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
