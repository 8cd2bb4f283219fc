// Stand-in for the engine's production, resources and power (water) traits: a queue spends
// cash over the build time and creates the actor at its producer when done; buildings wait
// for a PlaceBuilding order.
using ZenlaTec.Traits;

namespace ZenlaTec.Mods.Common.Traits
{
	public partial class ProductionInfo : ConditionalTraitInfo
	{
		public override object Create(ActorInitializer init) => new Production(this);
	}

	public partial class Production : ConditionalTrait<ProductionInfo> { public Production(ProductionInfo info) : base(info) { } }

	/// <summary>A prerequisite its actor provides, for owners of the listed factions (any when none are listed).</summary>
	public partial class ProvidesPrerequisiteInfo : TraitInfo
	{
		[FieldLoader.Require]
		public readonly string Prerequisite = null;
		public readonly HashSet<string> Factions = new();
		public override object Create(ActorInitializer init) => new ProvidesPrerequisite(this);
	}

	public partial class ProvidesPrerequisite
	{
		public readonly ProvidesPrerequisiteInfo Info;
		public ProvidesPrerequisite(ProvidesPrerequisiteInfo info) { Info = info; }
		public bool Provides(Player owner) => Info.Factions.Count == 0 || Info.Factions.Contains(owner.Faction.InternalName);
	}

	public partial class PrimaryBuildingInfo : TraitInfo<PrimaryBuilding> { }
	public partial class PrimaryBuilding { public bool IsPrimary { get; set; } }

	public partial class ProductionItem
	{
		public readonly ProductionQueue Queue;
		public readonly string Item;
		public readonly int TotalCost, TotalTime;
		public int RemainingCost { get; internal set; }
		public int RemainingTime { get; internal set; }
		public bool Done => RemainingTime <= 0;
		public bool Paused { get; internal set; }
		public bool Started { get; internal set; }
		internal int Slowdown;

		public ProductionItem(ProductionQueue queue, string item, int cost, int time)
		{
			Queue = queue;
			Item = item;
			TotalCost = RemainingCost = cost;
			TotalTime = RemainingTime = Math.Max(1, time);
		}
	}

	public partial class ProductionQueueInfo : ConditionalTraitInfo
	{
		[FieldLoader.Require]
		public readonly string Type = null;
		public readonly int BuildDurationModifier = 100;
		public readonly int LowPowerModifier = 100;
		public override object Create(ActorInitializer init) => new ProductionQueue(init, this);
	}

	public partial class ProductionQueue : ConditionalTrait<ProductionQueueInfo>, IResolveOrder, ITick
	{
		public readonly Actor Actor;
		protected readonly List<ProductionItem> queue = new();
		readonly PlayerResources resources;

		public ProductionQueue(ActorInitializer init, ProductionQueueInfo info) : base(info)
		{
			Actor = init.Self;
			resources = Actor.TraitOrDefault<PlayerResources>();
		}

		Player Owner => Actor.Owner;
		public IEnumerable<ProductionItem> AllQueued() => queue;
		public ProductionItem CurrentItem() => queue.FirstOrDefault();

		public IEnumerable<ActorInfo> BuildableItems() => Actor.World.Map.Rules.Actors.Values.Where(CanBuild);

		public bool CanBuild(ActorInfo actor)
		{
			var b = actor.TraitInfoOrDefault<BuildableInfo>();
			if (b == null || !b.Queue.Contains(Info.Type) || IsTraitDisabled)
				return false;
			var owned = Actor.World.Actors.Where(a => a.Owner == Owner && a.IsInWorld && !a.IsDead).Select(a => a.Info.Name).ToList();
			if (b.BuildLimit > 0 && owned.Count(n => n == actor.Name) + queue.Count(q => q.Item == actor.Name) >= b.BuildLimit)
				return false;
			return HasPrerequisites(Owner, b.Prerequisites);
		}

		/// <summary>The owner has each prerequisite: an actor of that name in the world, or one that provides it.</summary>
		public static bool HasPrerequisites(Player owner, IEnumerable<string> prerequisites)
		{
			var owned = owner.World.Actors.Where(a => a.Owner == owner && a.IsInWorld && !a.IsDead).Select(a => a.Info.Name).ToList();
			var provided = owner.World.Actors.Where(a => a.Owner == owner && (a.IsInWorld || a == owner.PlayerActor))
				.SelectMany(a => a.TraitsImplementing<ProvidesPrerequisite>()).Where(p => p.Provides(owner)).Select(p => p.Info.Prerequisite);
			return prerequisites.Select(p => p.TrimStart('~')).All(p => owned.Contains(p) || provided.Contains(p));
		}

		public virtual int GetBuildTime(ActorInfo unit, BuildableInfo buildable)
		{
			var time = buildable.BuildDuration >= 0 ? buildable.BuildDuration : unit.TraitInfoOrDefault<ValuedInfo>()?.Cost ?? 0;
			return time * Info.BuildDurationModifier / 100;
		}

		public int GetProductionCost(ActorInfo unit) => unit.TraitInfoOrDefault<ValuedInfo>()?.Cost ?? 0;

		void IResolveOrder.ResolveOrder(Actor self, Order order)
		{
			var rules = self.World.Map.Rules;
			if (order.TargetString == null || !rules.Actors.TryGetValue(order.TargetString, out var unit))
				return;
			switch (order.OrderString)
			{
				case "StartProduction":
					if (!CanBuild(unit))
						return;
					for (var i = 0; i < Math.Max(1, (int)order.ExtraData); i++)
					{
						var time = GetBuildTime(unit, unit.TraitInfo<BuildableInfo>());
						queue.Add(new ProductionItem(this, unit.Name, GetProductionCost(unit), time));
						self.World.Log($"PRODUCTION {Info.Type} queued {unit.Name} for {Owner.InternalName}: cost {GetProductionCost(unit)}, build time {time} ticks");
					}

					break;
				case "CancelProduction":
					var item = queue.LastOrDefault(q => q.Item == order.TargetString);
					if (item == null)
						return;
					queue.Remove(item);
					resources?.GiveCash(item.TotalCost - item.RemainingCost);
					self.World.Log($"PRODUCTION {Info.Type} cancelled {item.Item} for {Owner.InternalName}, refunded {item.TotalCost - item.RemainingCost}");
					break;
				case "PlaceBuilding":
					var done = queue.FirstOrDefault(q => q.Item == order.TargetString && q.Done);
					if (done == null || !BuildingUtils.CanPlaceBuilding(self.World, order.Target.Cell, unit, unit.TraitInfo<BuildingInfo>(), null))
						return;
					queue.Remove(done);
					self.World.CreateActor(done.Item, new TypeDictionary(new OwnerInit(Owner), new LocationInit(order.Target.Cell)));
					break;
			}
		}

		void ITick.Tick(Actor self)
		{
			var item = queue.FirstOrDefault();
			if (item == null || IsTraitDisabled || item.Paused)
				return;
			var unit = self.World.Map.Rules.Actors[item.Item];
			// A finished building waits for its PlaceBuilding order; a finished unit, for a producer.
			if (item.Done)
			{
				if (!unit.HasTraitInfo<BuildingInfo>())
					Produce(self, unit, item);
				return;
			}

			// Short of water, the item moves a step once every LowPowerModifier / 100 ticks.
			if (Owner.PlayerActor.TraitOrDefault<PowerManager>()?.ExcessPower < 0 && (item.Slowdown += 100) < Info.LowPowerModifier)
				return;
			item.Slowdown = 0;
			// The cost is spent in step with the time: after n of T ticks, n/T of it.
			var costThisTick = item.TotalCost * (item.TotalTime - item.RemainingTime + 1) / item.TotalTime - (item.TotalCost - item.RemainingCost);
			if (costThisTick > 0 && (resources == null || !resources.TakeCash(costThisTick)))
				return;
			item.Started = true;
			item.RemainingCost -= costThisTick;
			item.RemainingTime--;
			if (!item.Done)
				return;
			if (unit.HasTraitInfo<BuildingInfo>())
			{
				self.World.Log($"PRODUCTION {Info.Type} {item.Item} ready to place for {Owner.InternalName} after {item.TotalTime} ticks");
				return;
			}

			Produce(self, unit, item);
		}

		/// <summary>The primary producer of this type, else the one with the highest ActorID.</summary>
		void Produce(Actor self, ActorInfo unit, ProductionItem item)
		{
			var type = unit.TraitInfo<BuildableInfo>().BuildAtProductionType ?? Info.Type;
			var producer = self.World.ActorsWithTrait<Production>()
				.Where(p => p.Actor.Owner == Owner && !p.Trait.IsTraitDisabled && !p.Trait.IsTraitPaused && p.Trait.Info.Produces.Contains(type))
				.OrderByDescending(p => p.Actor.TraitsImplementing<PrimaryBuilding>().Any(b => b.IsPrimary))
				.ThenByDescending(p => p.Actor.ActorID).FirstOrDefault().Actor;
			if (producer == null)
				return;
			queue.Remove(item);
			var exit = producer.Location + new CVec(0, producer.TraitOrDefault<Building>()?.Info.Height ?? 1);
			var inits = new TypeDictionary(new OwnerInit(Owner), new LocationInit(exit));
			var produced = self.World.CreateActor(unit.Name, inits);
			self.World.Log($"PRODUCED {produced} at {producer} after {item.TotalTime} ticks");
			foreach (var n in producer.TraitsImplementing<INotifyProduction>())
				n.UnitProduced(producer, produced, exit);
			foreach (var p in self.World.ActorsWithTrait<INotifyOtherProduction>().ToArray())
				p.Trait.UnitProducedByOther(p.Actor, producer, produced, type, inits);
		}
	}

	public partial class ClassicProductionQueueInfo : ProductionQueueInfo
	{
		public override object Create(ActorInitializer init) => new ClassicProductionQueue(init, this);
	}

	public partial class ClassicProductionQueue : ProductionQueue
	{
		public ClassicProductionQueue(ActorInitializer init, ClassicProductionQueueInfo info) : base(init, info) { }
	}

	public partial class PlayerResourcesInfo : TraitInfo
	{
		public readonly int DefaultCash = 5000;
		public override object Create(ActorInitializer init) => new PlayerResources(this);
	}

	public partial class PlayerResources
	{
		public int Cash, Resources, Earned, Spent;
		public PlayerResources(PlayerResourcesInfo info) { Cash = info.DefaultCash; }
		public int GetCashAndResources() => Cash + Resources;

		public bool TakeCash(int num, bool notifyLowFunds = false)
		{
			if (GetCashAndResources() < num)
				return false;
			var fromResources = Math.Min(Resources, num);
			Resources -= fromResources;
			Cash -= num - fromResources;
			Spent += num;
			return true;
		}

		public void GiveCash(int num)
		{
			Cash += num;
			Earned += Math.Max(0, num);
		}
	}

	public partial class PowerManagerInfo : TraitInfo
	{
		public override object Create(ActorInitializer init) => new PowerManager(init.Self);
	}

	/// <summary>Water: the sum of the enabled Power traits of the owner's actors in the world.</summary>
	public partial class PowerManager
	{
		readonly Actor self;
		public PowerManager(Actor self) { this.self = self; }
		IEnumerable<int> Amounts => self.World.Actors.Where(a => a.Owner == self.Owner && a.IsInWorld && !a.IsDead)
			.SelectMany(a => a.TraitsImplementing<Power>().Where(p => !p.IsTraitDisabled).Select(p => p.Info.Amount));
		public int PowerProvided => Amounts.Where(a => a > 0).Sum();
		public int PowerDrained => -Amounts.Where(a => a < 0).Sum();
		public int ExcessPower => PowerProvided - PowerDrained;
	}

	public partial class PowerInfo : ConditionalTraitInfo
	{
		public readonly int Amount = 0;
		public override object Create(ActorInitializer init) => new Power(this);
	}

	public partial class Power : ConditionalTrait<PowerInfo> { public Power(PowerInfo info) : base(info) { } }
}
