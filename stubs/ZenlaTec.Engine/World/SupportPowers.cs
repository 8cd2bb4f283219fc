// Stand-in for the engine's support powers: the player's manager keeps one charging instance
// per order name for the powers its actors carry, and activates it on that order when charged.
using ZenlaTec.Orders;
using ZenlaTec.Traits;

namespace ZenlaTec
{
	public enum MouseButton { None, Left, Right }
	public partial class MouseInput { public MouseButton Button = MouseButton.Left; }
}

namespace ZenlaTec.Orders
{
	public partial interface IOrderGenerator { IEnumerable<Order> Order(World world, CPos cell, int2 worldPixel, MouseInput mi); }
}

namespace ZenlaTec.Mods.Common.Traits
{
	public partial class SupportPowerInfo : ConditionalTraitInfo
	{
		public readonly string LaunchSound = null;
		public override object Create(ActorInitializer init) => new SupportPower(init.Self, this);
	}

	public partial class SupportPower : ConditionalTrait<SupportPowerInfo>
	{
		public readonly Actor Self;

		public SupportPower(Actor self, SupportPowerInfo info) : base(info) { Self = self; }

		public virtual SupportPowerInstance CreateInstance(string key, SupportPowerManager manager) => new(key, Info, manager);

		public virtual void SelectTarget(Actor self, string order, SupportPowerManager manager) =>
			self.World.OrderGenerator = new SelectGenericPowerTarget(order, manager, Info, MouseButton.Left);

		/// <summary>The launch: spends the charge of this power's instance.</summary>
		public virtual void Activate(Actor self, Order order, SupportPowerManager manager)
		{
			manager.Powers.Values.FirstOrDefault(p => p.Instances.Contains(this))?.ResetTimer();
			self.World.Log($"POWER {Info.OrderName} cast by {self} ({self.Owner.InternalName}) at {order.Target}");
		}

		public void PlayLaunchSounds()
		{
			if (Info.LaunchSound != null)
				Game.Sound.PlayToPlayer(SoundType.UI, Self.Owner, Info.LaunchSound, Self.CenterPosition);
		}
	}

	public partial class SupportPowerInstance
	{
		public readonly string Key;
		public readonly SupportPowerInfo Info;
		public readonly SupportPowerManager Manager;
		public readonly List<SupportPower> Instances = new();
		public int remainingSubTicks;

		public SupportPowerInstance(string key, SupportPowerInfo info, SupportPowerManager manager)
		{
			Key = key;
			Info = info;
			Manager = manager;
			if (!info.StartFullyCharged)
				ResetTimer();
		}

		/// <summary>A power of the owner's is enabled, and the owner has the power's prerequisites.</summary>
		public bool Active => Instances.Any(i => !i.IsTraitDisabled && !i.IsTraitPaused) &&
			ProductionQueue.HasPrerequisites(Manager.Self.Owner, Info.Prerequisites);
		public bool Ready => Active && remainingSubTicks == 0;
		public int RemainingTicks => remainingSubTicks / 100;

		public void ResetTimer() => remainingSubTicks = Info.ChargeInterval * 100;

		public virtual void Tick()
		{
			if (Active && remainingSubTicks > 0)
			{
				remainingSubTicks = Math.Max(0, remainingSubTicks - 100);
				if (remainingSubTicks == 0)
					Manager.Self.World.Log($"POWER {Key} ready for {Manager.Self.Owner.InternalName}");
			}
		}

		public virtual void Target()
		{
			var power = Instances.FirstOrDefault(i => !i.IsTraitDisabled);
			power?.SelectTarget(power.Self, Key, Manager);
		}

		public virtual void Activate(Order order)
		{
			if (!Ready)
				return;
			// The power of the actor the order names, else the first one that can fire.
			var ready = Instances.Where(i => !i.IsTraitDisabled && !i.IsTraitPaused).ToArray();
			var power = ready.FirstOrDefault(i => order.Target.Type == TargetType.Actor && order.Target.Actor == i.Self) ?? ready.FirstOrDefault();
			power?.Activate(power.Self, order, Manager);
		}

		public virtual string IconOverlayTextOverride() => null;
		public virtual string TooltipTimeTextOverride() => null;
	}

	public partial class SupportPowerManagerInfo : TraitInfo
	{
		public override object Create(ActorInitializer init) => new SupportPowerManager(init.Self);
	}

	public partial class SupportPowerManager : ITick, IResolveOrder
	{
		public readonly Actor Self;
		readonly Dictionary<string, SupportPowerInstance> powers = new();

		/// <summary>The owner's powers as they stand now.</summary>
		public Dictionary<string, SupportPowerInstance> Powers { get { Refresh(); return powers; } }
		public SupportPowerManager(Actor self) { Self = self; }

		/// <summary>Joins the powers of the owner's actors in the world to their instances, by order name.</summary>
		void Refresh()
		{
			var current = Self.World.Actors.Where(a => a.Owner == Self.Owner && a.IsInWorld && !a.IsDead)
				.SelectMany(a => a.TraitsImplementing<SupportPower>()).ToList();
			foreach (var p in current)
			{
				if (!powers.TryGetValue(p.Info.OrderName, out var instance))
					powers[p.Info.OrderName] = instance = p.CreateInstance(p.Info.OrderName, this);
				if (!instance.Instances.Contains(p))
					instance.Instances.Add(p);
			}

			foreach (var (key, instance) in powers.ToArray())
			{
				instance.Instances.RemoveAll(p => !current.Contains(p));
				if (instance.Instances.Count == 0)
					powers.Remove(key);
			}
		}

		void ITick.Tick(Actor self)
		{
			Refresh();
			foreach (var p in powers.Values.ToArray())
				p.Tick();
		}

		void IResolveOrder.ResolveOrder(Actor self, Order order)
		{
			Refresh();
			if (Powers.TryGetValue(order.OrderString, out var p))
			{
				if (!p.Ready)
					self.World.Log($"POWER {order.OrderString} not ready ({p.RemainingTicks} ticks left)");
				p.Activate(order);
			}
		}
	}

	/// <summary>Turns a click on a cell into the power's order, targeted at that cell.</summary>
	public partial class SelectGenericPowerTarget : IOrderGenerator
	{
		protected readonly string order;
		protected readonly SupportPowerManager manager;

		public SelectGenericPowerTarget(string order, SupportPowerManager manager, SupportPowerInfo info, MouseButton button)
		{
			this.order = order;
			this.manager = manager;
		}

		public IEnumerable<Order> Order(World world, CPos cell, int2 worldPixel, MouseInput mi) => OrderInner(world, cell, worldPixel, mi);

		protected virtual IEnumerable<Order> OrderInner(World world, CPos cell, int2 worldPixel, MouseInput mi)
		{
			// Any mouse button issues the order in this stub, and the info and button given to the
			// constructor go unused; the engine's generator issues it only for its expected
			// button.
			if (world.Map.Contains(cell))
				yield return new Order(order, manager.Self, Target.FromCell(world, cell), false) { SuppressVisualFeedback = true };
		}
	}
}
