// Stand-in for the engine's building services and unit options that the playtest probes call:
// building repair paid step by step, selling with its refund and emitted infantry, capture by
// an envoy after a delay, damage modifiers, voices and a power that grants a condition to allies.
using ZenlaTec.Traits;

namespace ZenlaTec.Mods.Common.Traits
{
	public partial interface IDamageModifier { int GetDamageModifier(Actor attacker, Damage damage); }

	/// <summary>Repairs RepairStep HP (times the first bonus) every RepairInterval ticks, paying RepairPercent of the cost per full health.</summary>
	public partial class RepairableBuildingInfo : ConditionalTraitInfo
	{
		public readonly int RepairPercent = 20;
		public readonly int RepairStep = 7;
		public readonly int RepairInterval = 24;
		public readonly int[] RepairBonuses = { 100, 150, 175, 200, 220, 240, 260, 280, 300 };
		public override object Create(ActorInitializer init) => new RepairableBuilding(this);
	}

	public partial class RepairableBuilding : ConditionalTrait<RepairableBuildingInfo>, ITick
	{
		int ticks;
		public RepairableBuilding(RepairableBuildingInfo info) : base(info) { }
		public bool RepairActive { get; private set; }

		public void RepairBuilding(Actor self, Player player)
		{
			if (IsTraitDisabled || self.Owner != player)
				return;
			RepairActive = !RepairActive;
			ticks = Info.RepairInterval;
		}

		void ITick.Tick(Actor self)
		{
			var health = self.Trait<Health>();
			if (!RepairActive || --ticks > 0)
				return;
			ticks = Info.RepairInterval;
			if (health.HP >= health.MaxHP)
			{
				RepairActive = false;
				return;
			}

			var step = Math.Min(Info.RepairStep * Info.RepairBonuses[0] / 100, health.MaxHP - health.HP);
			var cost = Math.Max(1, (self.Info.TraitInfoOrDefault<ValuedInfo>()?.Cost ?? 0) * Info.RepairPercent * step / (100 * health.MaxHP));
			if (self.Owner.PlayerActor.Trait<PlayerResources>().TakeCash(cost))
				health.InflictDamage(self, self, new Damage(-step), true);
		}
	}

	/// <summary>The player actor passes the RepairBuilding order on to the target building.</summary>
	public partial class PlayerResources : IResolveOrder
	{
		void IResolveOrder.ResolveOrder(Actor self, Order order)
		{
			if (order.OrderString == "RepairBuilding" && order.Target.Type == TargetType.Actor)
				foreach (var r in order.Target.Actor.TraitsImplementing<RepairableBuilding>())
					r.RepairBuilding(order.Target.Actor, self.Owner);
		}
	}

	/// <summary>A unit service such as the repair tent: paused and disabled by conditions.</summary>
	public partial class RepairsUnitsInfo : ConditionalTraitInfo
	{
		public readonly int Interval = 7;
		public readonly int HpPerStep = 10;
		public readonly int ValuePercent = 20;
		public override object Create(ActorInitializer init) => new RepairsUnits(this);
	}

	/// <summary>
	/// Heals HpPerStep every Interval ticks to each unit that waits next to it for repair, paying ValuePercent of the
	/// unit's cost per full health; a step waits while the owner cannot pay or the service is paused.
	/// </summary>
	public partial class RepairsUnits : ConditionalTrait<RepairsUnitsInfo>, ITick
	{
		int ticks;
		public RepairsUnits(RepairsUnitsInfo info) : base(info) { }

		void ITick.Tick(Actor self)
		{
			if (IsTraitDisabled || IsTraitPaused || --ticks > 0)
				return;
			ticks = Info.Interval;
			var mobile = default(Mobile);
			foreach (var unit in self.World.Actors.Where(a => a.IsInWorld && a.CurrentActivity is RepairingAt r && r.Host == self &&
				(mobile = a.TraitOrDefault<Mobile>()) != null && mobile.CanEnterTargetNow(a, Target.FromActor(self))).ToArray())
			{
				var health = unit.Trait<Health>();
				var r = (RepairingAt)unit.CurrentActivity;
				var step = Math.Min(Info.HpPerStep, health.MaxHP - health.HP);

				// What the healing so far costs, less what was paid: the steps add up to the exact share of the cost.
				var cost = (int)((long)(unit.Info.TraitInfoOrDefault<ValuedInfo>()?.Cost ?? 0) * Info.ValuePercent * (r.Healed + step) / (100L * health.MaxHP)) - r.Paid;
				if (step > 0 && self.Owner.PlayerActor.Trait<PlayerResources>().TakeCash(cost))
				{
					r.Paid += cost;
					r.Healed += step;
					health.InflictDamage(unit, self, new Damage(-step), true);
				}

				if (health.HP >= health.MaxHP)
				{
					unit.CancelActivity();
					self.World.Log($"REPAIRED {unit} at {self}");
				}
			}
		}
	}

	public partial class RepairingAt : ZenlaTec.Activities.Activity { public readonly Actor Host; public int Healed, Paid; public RepairingAt(Actor host) { Host = host; } }

	/// <summary>A Repair order takes a damaged unit next to the target's RepairsUnits and keeps it there until healed.</summary>
	public partial class RepairableInfo : TraitInfo
	{
		public override object Create(ActorInitializer init) => new Repairable();
	}

	public partial class Repairable : IResolveOrder, ITick
	{
		void IResolveOrder.ResolveOrder(Actor self, Order order)
		{
			if (order.OrderString == "Repair" && order.Target.Type == TargetType.Actor && order.Target.Actor.TraitOrDefault<RepairsUnits>() != null &&
				self.Trait<Health>().HP < self.Trait<Health>().MaxHP)
				self.QueueActivity(new RepairingAt(order.Target.Actor));
		}

		void ITick.Tick(Actor self)
		{
			if (self.CurrentActivity is not RepairingAt r)
				return;
			if (r.Host.IsDead || !r.Host.IsInWorld)
				self.CancelActivity();
			else if (!self.Trait<Mobile>().CanEnterTargetNow(self, Target.FromActor(r.Host)))
				self.Trait<Mobile>().StepToward(r.Host.Location);
		}
	}

	/// <summary>Sell order: refunds RefundPercent of the cost and removes the building.</summary>
	public partial class SellableInfo : ConditionalTraitInfo
	{
		public readonly int RefundPercent = 50;
		public override object Create(ActorInitializer init) => new Sellable(this);
	}

	public partial class Sellable : ConditionalTrait<SellableInfo>, IResolveOrder
	{
		public Sellable(SellableInfo info) : base(info) { }

		void IResolveOrder.ResolveOrder(Actor self, Order order)
		{
			if (order.OrderString != "Sell" || IsTraitDisabled || self.IsDead)
				return;
			foreach (var n in self.TraitsImplementing<INotifySold>().ToArray())
				n.Selling(self);
			var refund = (self.Info.TraitInfoOrDefault<ValuedInfo>()?.Cost ?? 0) * Info.RefundPercent / 100;
			self.Owner.PlayerActor.Trait<PlayerResources>().GiveCash(refund);
			self.World.Log($"SOLD {self} for {refund}");
			foreach (var n in self.TraitsImplementing<INotifySold>().ToArray())
				n.Sold(self);
			self.World.AddFrameEndTask(w => self.Dispose());
		}
	}

	/// <summary>On sale, infantry worth ValuePercent of the building's cost step out, the listed types in turn.</summary>
	public partial class EmitInfantryOnSellInfo : TraitInfo
	{
		public readonly string[] ActorTypes = Array.Empty<string>();
		public readonly int ValuePercent = 40;
		public override object Create(ActorInitializer init) => new EmitInfantryOnSell(this);
	}

	public partial class EmitInfantryOnSell : INotifySold
	{
		readonly EmitInfantryOnSellInfo info;
		public EmitInfantryOnSell(EmitInfantryOnSellInfo info) { this.info = info; }
		void INotifySold.Selling(Actor self) { }

		void INotifySold.Sold(Actor self)
		{
			var value = (self.Info.TraitInfoOrDefault<ValuedInfo>()?.Cost ?? 0) * info.ValuePercent / 100;
			var cells = self.World.Map.FindTilesInCircle(self.Location, 4).Where(c => !self.Trait<Building>().OccupiedCells().Any(o => o.Cell == c)).ToArray();
			for (var i = 0; info.ActorTypes.Length > 0; i++)
			{
				var type = info.ActorTypes[i % info.ActorTypes.Length];
				var cost = self.World.Map.Rules.Actors[type].TraitInfoOrDefault<ValuedInfo>()?.Cost ?? 0;
				if (cost <= 0 || cost > value || i >= cells.Length)
					break;
				value -= cost;
				var owner = self.Owner;
				var cell = cells[i];
				self.World.AddFrameEndTask(w => w.CreateActor(type, new TypeDictionary(new OwnerInit(owner), new LocationInit(cell))));
			}
		}
	}

	public partial interface ICaptureProgressWatcher { void Update(Actor self, Actor captor, Actor target, int progress, int total); }

	public partial class CapturableInfo : ConditionalTraitInfo
	{
		public override object Create(ActorInitializer init) => new Capturable(this);
	}

	public partial class Capturable : ConditionalTrait<CapturableInfo> { public Capturable(CapturableInfo info) : base(info) { } }

	/// <summary>CaptureActor: walks next to an enemy Capturable, then after CaptureDelay ticks takes it over (and is consumed).</summary>
	public partial class CapturesInfo : ConditionalTraitInfo
	{
		public readonly int CaptureDelay = 50;
		public readonly bool ConsumedByCapture = true;
		public override object Create(ActorInitializer init) => new Captures(this);
	}

	public partial class Capturing : ZenlaTec.Activities.Activity { public readonly Actor Target; public Capturing(Actor target) { Target = target; } }

	public partial class Captures : ConditionalTrait<CapturesInfo>, IResolveOrder, ITick
	{
		int progress;
		public Captures(CapturesInfo info) : base(info) { }

		void IResolveOrder.ResolveOrder(Actor self, Order order)
		{
			if (order.OrderString != "CaptureActor" || order.Target.Type != TargetType.Actor)
				return;
			var capturable = order.Target.Actor.TraitOrDefault<Capturable>();
			if (IsTraitDisabled || capturable == null || capturable.IsTraitDisabled)
				return;
			progress = 0;
			self.QueueActivity(new Capturing(order.Target.Actor));
		}

		void Report(Actor self, Actor target, int total)
		{
			foreach (var w in self.TraitsImplementing<ICaptureProgressWatcher>().Concat(target.TraitsImplementing<ICaptureProgressWatcher>()).ToArray())
				w.Update(self, self, target, progress, total);
		}

		void ITick.Tick(Actor self)
		{
			if (self.CurrentActivity is not Capturing c)
			{
				if (progress > 0)
				{
					progress = 0;
					self.World.Log($"CAPTURE cancelled by {self}");
				}

				return;
			}

			var target = c.Target;
			if (target.IsDead || !target.IsInWorld || target.Owner == self.Owner || target.Trait<Capturable>().IsTraitDisabled)
			{
				self.CancelActivity();
				Report(self, target, 0);
				return;
			}

			var mobile = self.Trait<Mobile>();
			if (!mobile.CanEnterTargetNow(self, Target.FromActor(target)))
			{
				mobile.StepToward(target.Location);
				return;
			}

			progress++;
			Report(self, target, Info.CaptureDelay);
			if (progress < Info.CaptureDelay)
				return;
			target.ChangeOwner(self.Owner);
			progress = 0;
			self.CancelActivity();
			Report(self, target, 0);
			if (Info.ConsumedByCapture)
				self.World.AddFrameEndTask(w => self.Dispose());
		}
	}

	public partial class VoicedInfo
	{
		public override object Create(ActorInitializer init) => new Voiced(this);
	}

	/// <summary>Plays the voice set's clip for a phrase (with its DefaultPrefix and DefaultVariant) to the actor's owner.</summary>
	public partial class Voiced : IVoiced
	{
		readonly VoicedInfo info;
		public Voiced(VoicedInfo info) { this.info = info; }
		public string VoiceSet => info.VoiceSet;

		public bool PlayVoice(Actor self, string phrase, string variant)
		{
			if (!self.World.Map.Rules.Voices.TryGetValue(VoiceSet.ToLowerInvariant(), out var voices) || !voices.Voices.TryGetValue(phrase, out var clips) || clips.Length == 0)
				return false;
			return Game.Sound.PlayToPlayer(SoundType.World, self.Owner, voices.DefaultPrefix + clips[0] + voices.DefaultVariant, self.CenterPosition) != null;
		}
	}

	public partial class SupportPowerInstance
	{
		public bool Disabled => !Active;
		public int TotalTicks => Info.ChargeInterval;
	}

	public enum PowerState { Normal, Low, Critical }

	public partial class PowerManager
	{
		public PowerState PowerState => ExcessPower >= 0 ? PowerState.Normal : PowerState.Low;
	}
}

namespace ZenlaTec.Traits
{
	public partial interface IVoiced
	{
		string VoiceSet { get; }
		bool PlayVoice(Actor self, string phrase, string variant);
	}
}

namespace ZenlaTec.Mods.Common
{
	public static partial class Util
	{
		/// <summary>Applies each percentage in turn: 100 with 80 gives 80.</summary>
		public static int ApplyPercentageModifiers(int number, IEnumerable<int> percentages) =>
			(int)percentages.Aggregate((long)number, (n, p) => n * p / 100);
	}
}

namespace ZenlaTec.Mods.Common.Traits
{
	/// <summary>A support power that grants Condition for Duration ticks to the caster's allies within Range of the target cell.</summary>
	public partial class GrantExternalConditionPowerInfo : SupportPowerInfo
	{
		public readonly string Condition = null;
		public readonly int Duration = 0;
		public readonly WDist Range = WDist.FromCells(3);
		public override object Create(ActorInitializer init) => new GrantExternalConditionPower(init.Self, this);
	}

	public partial class GrantExternalConditionPower : SupportPower
	{
		readonly GrantExternalConditionPowerInfo info;
		public GrantExternalConditionPower(Actor self, GrantExternalConditionPowerInfo info) : base(self, info) { this.info = info; }

		public override void Activate(Actor self, Order order, SupportPowerManager manager)
		{
			base.Activate(self, order, manager);
			foreach (var a in self.World.FindActorsInCircle(order.Target.CenterPosition, info.Range))
				if (!a.IsDead && a.Owner.RelationshipWith(self.Owner) == PlayerRelationship.Ally)
					a.TraitsImplementing<ExternalCondition>().FirstOrDefault(c => c.Info.Condition == info.Condition && c.CanGrantCondition(self))
						?.GrantCondition(a, self, info.Duration);
		}
	}
}
