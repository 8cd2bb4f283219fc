// Stand-in for the engine's common actor traits: health, movement, cargo, vision, conditions,
// attacks. Each keeps the plain state its callers read and changes it in the plain way
// (a move steps one cell a tick, damage lowers HP and kills at zero).
using ZenlaTec.GameRules;
using ZenlaTec.Mods.Common.Activities;
using ZenlaTec.Mods.Common.Warheads;
using ZenlaTec.Traits;

namespace ZenlaTec.Mods.Common.Traits
{
	public partial class HealthInfo : TraitInfo
	{
		/// <summary>
		/// Orders start activities (Move, Attack, Guarding), and Mobile, Guard and AttackBase act
		/// in their Tick only while the matching activity is current, each moving the actor through
		/// Mobile.StepToward, which adds speed to a progress counter and changes cell once 1024 has
		/// built up. AttackBase fires when its reload reaches zero and calls Health.InflictDamage,
		/// which clamps HP between zero and MaxHP, notifies the actor's and its owner's listeners,
		/// and calls Die at zero. Conditions are held as tokens: ExternalCondition counts each
		/// grant down, ProximityExternalCondition keeps one token per nearby ally, and Cargo stacks
		/// one per passenger while the passengers are out of the world. Transforms waits for the
		/// frame's end before it swaps actors.
		/// </summary>
		public override object Create(ActorInitializer init) => new Health(init, this);
	}

	public partial class Health : ISync
	{
		public readonly HealthInfo Info;
		public int HP { get; private set; }
		public int MaxHP => Info.HP;
		public bool IsDead => HP <= 0;

		public Health(ActorInitializer init, HealthInfo info)
		{
			Info = info;
			var h = init.GetOrDefault<HealthInit>();
			HP = h != null ? info.HP * h.Value / 100 : info.HP;
		}

		public void InflictDamage(Actor self, Actor attacker, Damage damage, bool ignoreModifiers)
		{
			if (self.IsDead || damage.Value == 0)
				return;
			if (!ignoreModifiers && damage.Value > 0)
				damage = new Damage(Util.ApplyPercentageModifiers(damage.Value, self.TraitsImplementing<IDamageModifier>().Select(m => m.GetDamageModifier(attacker, damage))));
			HP = Math.Clamp(HP - damage.Value, 0, MaxHP);
			var e = new AttackInfo { Attacker = attacker, Damage = damage };
			self.World.Log($"DAMAGE {self} -{damage.Value} hp={HP}/{MaxHP} by {attacker?.ToString() ?? "none"}");
			foreach (var n in self.TraitsImplementing<INotifyDamage>().ToArray())
				n.Damaged(self, e);
			foreach (var n in self.Owner.PlayerActor.TraitsImplementing<INotifyDamage>().ToArray())
				n.Damaged(self, e);
			if (HP == 0)
				self.Die(e);
		}

		public void Kill(Actor self, Actor attacker) => InflictDamage(self, attacker, new Damage(Math.Max(1, HP)), true);
	}

	public partial class MobileInfo
	{
		public override object Create(ActorInitializer init) => new Mobile(init, this);

		/// <summary>A cell inside the map.</summary>
		public bool CanStayInCell(World world, CPos cell) => world.Map.Contains(cell);

		/// <summary>A cell inside the map with no building on it.</summary>
		public bool CanEnterCell(World world, Actor self, CPos cell) => world.Map.Contains(cell) &&
			!world.ActorMap.GetActorsAt(cell).Any(a => a != self && a.Info.HasTraitInfo<BuildingInfo>() && !IsFriendlyGate(a, self));
	}

	public partial class Mobile : IOccupySpace, IResolveOrder, ITick
	{
		public readonly MobileInfo Info;
		readonly Actor self;
		public WAngle Facing { get; set; }
		public readonly Locomotor Locomotor;
		public CPos? Destination { get; private set; }

		public Mobile(ActorInitializer init, MobileInfo info)
		{
			Info = info;
			self = init.Self;
			Facing = init.GetOrDefault<FacingInit>()?.Value ?? default;
			Locomotor = new Locomotor(info);
			self.SubCell = SubCell.FullCell;
		}

		public (CPos Cell, SubCell SubCell)[] OccupiedCells() => new[] { (self.Location, self.SubCell) };
		public bool CanStayInCell(CPos cell) => Info.CanStayInCell(self.World, cell);

		/// <summary>Infantry share a cell: the first of five subcells that no other mobile actor holds.</summary>
		public SubCell GetAvailableSubCell(CPos cell, SubCell preferred = SubCell.Any, Actor ignoreActor = null)
		{
			if (!Info.CanEnterCell(self.World, self, cell))
				return SubCell.Invalid;
			var taken = self.World.ActorMap.GetActorsAt(cell).Where(a => a != self && a != ignoreActor).Select(a => a.SubCell).ToHashSet();
			for (var s = SubCell.First; s < SubCell.First + 5; s++)
				if (!taken.Contains(s))
					return s;
			return SubCell.Invalid;
		}

		public void SetPosition(Actor self, CPos cell, SubCell subCell = SubCell.Any)
		{
			self.Location = cell;
			self.SubCell = subCell == SubCell.Any ? SubCell.FullCell : subCell;
		}

		public void SetPosition(Actor self, WPos pos) => SetPosition(self, new CPos(pos.X / 1024, pos.Y / 1024));

		public void MoveTo(CPos cell) { Destination = cell; self.QueueActivity(new Move(cell)); }

		void IResolveOrder.ResolveOrder(Actor self, Order order)
		{
			if (order.OrderString is "Move" or "AttackMove")
			{
				MoveTo(order.Target.Cell);
				((Move)self.CurrentActivity).AttackMove = order.OrderString == "AttackMove";
			}
			else if (order.OrderString == "Stop")
			{
				Destination = null;
				self.CancelActivity();
			}
		}

		/// <summary>
		/// Moves Speed world units (times the actor's speed modifiers) a tick toward the cell, a cell (1024 units) at a
		/// time; false when the next cell is blocked. A destination reached or blocked ends the move.
		/// </summary>
		public bool StepToward(CPos cell)
		{
			var next = self.Location + new CVec(Math.Sign(cell.X - self.Location.X), Math.Sign(cell.Y - self.Location.Y));
			if (next == self.Location)
				return false;

			// Round a blocked cell: the free neighbour nearest the goal, if it is nearer than here.
			if (!Info.CanEnterCell(self.World, self, next))
			{
				var here = (cell - self.Location).LengthSquared;
				next = Enumerable.Range(0, 9).Where(i => i != 4).Select(i => self.Location + new CVec(i % 3 - 1, i / 3 - 1))
					.Where(c => (cell - c).LengthSquared < here && Info.CanEnterCell(self.World, self, c))
					.OrderBy(c => (cell - c).LengthSquared).FirstOrDefault(self.Location);
				if (next == self.Location)
					return false;
			}

			Facing = FacingOf(next - self.Location);
			progress += Math.Max(1, Util.ApplyPercentageModifiers(Info.Speed, self.TraitsImplementing<ISpeedModifier>().Select(m => m.GetSpeedModifier())));
			if (progress >= 1024)
			{
				progress -= 1024;
				self.Location = next;
			}

			return true;
		}

		int progress;

		void ITick.Tick(Actor self)
		{
			if (Destination is not { } d || self.CurrentActivity is not Move)
				return;
			if (!StepToward(d) || self.Location == d)
			{
				Destination = null;
				progress = 0;
				self.CancelActivity();
			}
		}
	}

	public enum BlockedByActor { None, Immovable, Stationary, All }

	public partial class Locomotor
	{
		readonly MobileInfo info;
		public Locomotor(MobileInfo info) { this.info = info; }
		public short MovementCostToEnterCell(Actor actor, CPos srcNode, CPos destNode, BlockedByActor check, Actor ignoreActor, bool ignoreSelf) =>
			info.CanEnterCell(actor.World, actor, destNode) ? (short)1 : short.MaxValue;
	}

	public partial class BuildingInfo : TraitInfo
	{
		public readonly int Width = 1, Height = 1;
		public override object Create(ActorInitializer init) => new Building(init.Self, this);
	}

	public partial class Building : IOccupySpace
	{
		readonly Actor self;
		public readonly BuildingInfo Info;
		public Building(Actor self, BuildingInfo info) { this.self = self; Info = info; }
		public (CPos Cell, SubCell SubCell)[] OccupiedCells() =>
			Enumerable.Range(0, Info.Width * Info.Height).Select(i => (self.Location + new CVec(i % Info.Width, i / Info.Width), SubCell.FullCell)).ToArray();
	}

	public partial class MustBeDestroyedInfo : TraitInfo<MustBeDestroyed> { }
	public partial class MustBeDestroyed { }
	public partial class GuardableInfo : TraitInfo<Guardable> { }
	public partial class Guardable { }

	public partial class GuardInfo
	{
		public override object Create(ActorInitializer init) => new Guard();
	}

	/// <summary>A Guard order keeps the actor next to the guarded actor until another order or the guarded actor's death.</summary>
	public partial class Guard : IResolveOrder, ITick
	{
		void IResolveOrder.ResolveOrder(Actor self, Order order)
		{
			if (order.OrderString == "Guard" && order.Target.Type == TargetType.Actor)
				self.QueueActivity(new Guarding(order.Target.Actor));
		}

		void ITick.Tick(Actor self)
		{
			if (self.CurrentActivity is not Guarding g)
				return;
			if (g.Guarded.IsDead || !g.Guarded.IsInWorld)
			{
				self.CancelActivity();
				return;
			}

			if ((g.Guarded.Location - self.Location).LengthSquared > 2)
				self.TraitOrDefault<Mobile>()?.StepToward(g.Guarded.Location);
		}
	}

	public partial class RevealsShroudInfo : ConditionalTraitInfo
	{
		public readonly WDist Range = WDist.FromCells(5);
		public override object Create(ActorInitializer init) => new RevealsShroud(this);
	}

	public partial class RevealsShroud : ConditionalTrait<RevealsShroudInfo> { public RevealsShroud(RevealsShroudInfo info) : base(info) { } }

	public partial class RevealsMapInfo : ConditionalTraitInfo
	{
		public override object Create(ActorInitializer init) => new RevealsMap(this);
	}

	public partial class RevealsMap : ConditionalTrait<RevealsMapInfo> { public RevealsMap(RevealsMapInfo info) : base(info) { } }

	public partial class DetectCloakedInfo
	{
		public readonly WDist Range = WDist.FromCells(5);
		public override object Create(ActorInitializer init) => new DetectCloaked(this);
	}

	public partial class DetectCloaked : ConditionalTrait<DetectCloakedInfo> { public DetectCloaked(DetectCloakedInfo info) : base(info) { } }

	public partial class TargetableInfo : ConditionalTraitInfo
	{
		public readonly HashSet<string> TargetTypes = new();
		public override object Create(ActorInitializer init) => new Targetable(this);
	}

	public partial class Targetable : ConditionalTrait<TargetableInfo> { public Targetable(TargetableInfo info) : base(info) { } }

	/// <summary>Grants its condition to the actor when another actor asks, for a number of ticks.</summary>
	public partial class ExternalConditionInfo
	{
		public override object Create(ActorInitializer init) => new ExternalCondition(this);
	}

	public partial class ExternalCondition : ITick
	{
		public readonly ExternalConditionInfo Info;
		readonly List<(int Token, int Remaining)> grants = new();
		public ExternalCondition(ExternalConditionInfo info) { Info = info; }
		public bool CanGrantCondition(Actor source) => Info.TotalCap <= 0 || grants.Count < Info.TotalCap;

		public int GrantCondition(Actor self, Actor source, int duration = 0, int remaining = 0)
		{
			if (!CanGrantCondition(source))
				return Actor.InvalidConditionToken;
			var token = self.GrantCondition(Info.Condition);
			grants.Add((token, duration > 0 ? duration : -1));
			self.World.Log($"CONDITION {Info.Condition} granted to {self} by {source} for {duration} ticks");
			return token;
		}

		public bool TryRevokeCondition(Actor self, Actor source, int token)
		{
			var i = grants.FindIndex(g => g.Token == token);
			if (i < 0)
				return false;
			grants.RemoveAt(i);
			self.RevokeCondition(token);
			self.World.Log($"CONDITION {Info.Condition} revoked from {self} by {source}");
			return true;
		}

		void ITick.Tick(Actor self)
		{
			for (var i = grants.Count - 1; i >= 0; i--)
			{
				var (token, remaining) = grants[i];
				if (remaining < 0)
					continue;
				if (--remaining > 0)
				{
					grants[i] = (token, remaining);
					continue;
				}

				grants.RemoveAt(i);
				self.RevokeCondition(token);
				self.World.Log($"CONDITION {Info.Condition} expired on {self}");
			}
		}
	}

	public partial class ProximityExternalConditionInfo
	{
		public override object Create(ActorInitializer init) => new ProximityExternalCondition(this);
	}

	/// <summary>While enabled, grants Condition to the other allied actors within Range, and revokes it when they leave.</summary>
	public partial class ProximityExternalCondition : ConditionalTrait<ProximityExternalConditionInfo>, ITick, INotifyRemovedFromWorld
	{
		readonly Dictionary<Actor, int> tokens = new();
		public ProximityExternalCondition(ProximityExternalConditionInfo info) : base(info) { }
		ExternalCondition On(Actor a) => a.TraitsImplementing<ExternalCondition>().FirstOrDefault(c => c.Info.Condition == Info.Condition);

		void ITick.Tick(Actor self) => Update(self, IsTraitDisabled || !self.IsInWorld ? new HashSet<Actor>() : self.World.FindActorsInCircle(self.CenterPosition, Info.Range)
			.Where(a => a != self && !a.IsDead && a.Owner.RelationshipWith(self.Owner) == PlayerRelationship.Ally).ToHashSet());

		void INotifyRemovedFromWorld.RemovedFromWorld(Actor self) => Update(self, new HashSet<Actor>());

		void Update(Actor self, HashSet<Actor> inRange)
		{
			foreach (var a in tokens.Keys.Where(a => !inRange.Contains(a)).ToArray())
			{
				if (!a.IsDead)
					On(a)?.TryRevokeCondition(a, self, tokens[a]);
				tokens.Remove(a);
			}

			foreach (var a in inRange.Where(a => !tokens.ContainsKey(a)))
				if (On(a) is { } c && c.CanGrantCondition(self))
					tokens[a] = c.GrantCondition(a, self);
		}
	}

	public partial class TransformsInfo
	{
		public override object Create(ActorInitializer init) => new Transforms(this);
	}

	/// <summary>The DeployTransform order replaces the actor with IntoActor at Offset from its cell, for the same owner, with its health share and selection, where IntoActor's footprint fits.</summary>
	public partial class Transforms : ConditionalTrait<TransformsInfo>, IResolveOrder
	{
		public Transforms(TransformsInfo info) : base(info) { }

		void IResolveOrder.ResolveOrder(Actor self, Order order)
		{
			if (order.OrderString != "DeployTransform" || IsTraitDisabled || self.IsDead || !self.IsInWorld)
				return;
			var into = self.World.Map.Rules.Actors[Info.IntoActor];
			var cell = self.Location + Info.Offset;
			if (into.TraitInfoOrDefault<BuildingInfo>() is { } bi && !BuildingUtils.CanPlaceBuilding(self.World, cell, into, bi, self))
			{
				self.World.Log($"TRANSFORM {self} into {Info.IntoActor} refused: the footprint is blocked");
				return;
			}

			var inits = new TypeDictionary(new OwnerInit(self.Owner), new LocationInit(cell), new SkipMakeAnimsInit());
			if (self.TraitOrDefault<Health>() is { } health)
				inits.Add(new HealthInit((health.HP * 100 + health.MaxHP - 1) / health.MaxHP));
			foreach (var n in self.TraitsImplementing<INotifyTransform>().ToArray())
				n.BeforeTransform(self);
			self.World.AddFrameEndTask(w =>
			{
				if (self.IsDead || !self.IsInWorld)
					return;
				foreach (var n in self.TraitsImplementing<INotifyTransform>().ToArray())
					n.OnTransform(self);
				var selected = w.Selection.Contains(self);
				self.Dispose();
				var a = w.CreateActor(Info.IntoActor, inits);
				if (selected)
					w.Selection.Add(a);
				foreach (var n in self.TraitsImplementing<INotifyTransform>().ToArray())
					n.AfterTransform(a);
			});
		}
	}

	/// <summary>Grants its condition for the make animation's length after the actor is built.</summary>
	public partial class WithMakeAnimationInfo : TraitInfo
	{
		public readonly string Condition = null;
		public readonly int Length = 25;
		public override object Create(ActorInitializer init) => new WithMakeAnimation(init, this);
	}

	public partial class WithMakeAnimation : INotifyAddedToWorld, ITick
	{
		readonly WithMakeAnimationInfo info;
		readonly bool skip;
		int token = Actor.InvalidConditionToken, remaining;
		public WithMakeAnimation(ActorInitializer init, WithMakeAnimationInfo info) { this.info = info; skip = init.Contains<SkipMakeAnimsInit>(); }

		void INotifyAddedToWorld.AddedToWorld(Actor self)
		{
			if (skip || info.Condition == null || remaining > 0)
				return;
			token = self.GrantCondition(info.Condition);
			remaining = info.Length;
		}

		void ITick.Tick(Actor self)
		{
			if (token != Actor.InvalidConditionToken && --remaining <= 0)
				token = self.RevokeCondition(token);
		}
	}

	public partial class GrantConditionOnTerrainInfo
	{
		public override object Create(ActorInitializer init) => new GrantConditionOnTerrain(this);
	}

	/// <summary>Grants its condition while the actor's cell has one of its terrain types.</summary>
	public partial class GrantConditionOnTerrain : ITick
	{
		readonly GrantConditionOnTerrainInfo info;
		int token = Actor.InvalidConditionToken;
		public GrantConditionOnTerrain(GrantConditionOnTerrainInfo info) { this.info = info; }

		void ITick.Tick(Actor self)
		{
			var on = info.TerrainTypes.Contains(self.World.Map.GetTerrainInfo(self.Location).Type);
			if (on && token == Actor.InvalidConditionToken)
				token = self.GrantCondition(info.Condition);
			else if (!on && token != Actor.InvalidConditionToken)
				token = self.RevokeCondition(token);
		}
	}

	public partial class CargoInfo
	{
		public readonly HashSet<string> UnloadTerrainTypes = new();
		public readonly string[] InitialUnits = Array.Empty<string>();
		public override object Create(ActorInitializer init) => new Cargo(init, this);
	}

	/// <summary>Passengers leave the world while inside; Unload takes the last one out (not yet placed).</summary>
	public partial class Cargo : INotifyAddedToWorld, IResolveOrder
	{
		public readonly CargoInfo Info;
		readonly Actor self;
		readonly List<Actor> passengers = new();
		readonly Stack<int> loadedTokens = new();
		bool initialLoaded;
		public IEnumerable<Actor> Passengers => passengers;
		public int PassengerCount => passengers.Count;

		public Cargo(ActorInitializer init, CargoInfo info) { Info = info; self = init.Self; }

		/// <summary>Takes the passenger in while the weights stay within MaxWeight; each passenger grants LoadedCondition once.</summary>
		public bool Load(Actor self, Actor passenger)
		{
			var weight = passenger.Trait<Passenger>().Info.Weight;
			if (passengers.Sum(p => p.Trait<Passenger>().Info.Weight) + weight > Info.MaxWeight)
				return false;
			passengers.Add(passenger);
			if (passenger.IsInWorld)
				self.World.Remove(passenger);
			passenger.Trait<Passenger>().Transport = self;
			if (Info.LoadedCondition != null)
				loadedTokens.Push(self.GrantCondition(Info.LoadedCondition));
			self.World.Log($"LOADED {passenger} into {self}");
			return true;
		}

		public Actor Unload(Actor self, Actor passenger = null)
		{
			passenger ??= passengers.Last();
			passengers.Remove(passenger);
			passenger.Trait<Passenger>().Transport = null;
			if (loadedTokens.Count > 0)
				self.RevokeCondition(loadedTokens.Pop());
			return passenger;
		}

		void INotifyAddedToWorld.AddedToWorld(Actor self)
		{
			if (initialLoaded)
				return;
			initialLoaded = true;
			foreach (var name in Info.InitialUnits)
			{
				var passenger = self.World.CreateActor(false, name, new TypeDictionary(new OwnerInit(self.Owner), new LocationInit(self.Location)));
				if (!Load(self, passenger))
					passenger.Dispose();
			}
		}

		void IResolveOrder.ResolveOrder(Actor self, Order order)
		{
			if (order.OrderString == "Unload")
				while (passengers.Count > 0)
				{
					var p = Unload(self);
					p.Trait<Mobile>().SetPosition(p, self.Location);
					self.World.Add(p);
				}
		}
	}

	public partial class PassengerInfo : TraitInfo
	{
		public readonly int Weight = 1;
		public override object Create(ActorInitializer init) => new Passenger(this);
	}

	public partial class Passenger : IResolveOrder, INotifyKilled
	{
		public readonly PassengerInfo Info;
		public Actor Transport { get; internal set; }
		public Passenger(PassengerInfo info) { Info = info; }

		public void OnEjectedFromKilledCargo(Actor self) => self.World.Log($"EJECTED {self} at {self.Location} subcell {(int)self.SubCell}");

		void IResolveOrder.ResolveOrder(Actor self, Order order)
		{
			if (order.OrderString == "EnterTransport" && order.Target.Type == TargetType.Actor && order.Target.Actor.TraitOrDefault<Cargo>() is { } cargo)
				cargo.Load(order.Target.Actor, self);
		}

		void INotifyKilled.Killed(Actor self, AttackInfo e) { }
	}

	public enum UnitStance { HoldFire, ReturnFire, Defend, AttackAnything }

	public partial class AutoTargetInfo
	{
		public readonly UnitStance InitialStance = UnitStance.AttackAnything;
		public readonly bool AllowMovement = true;
		public override object Create(ActorInitializer init) => new AutoTarget(this) { Stance = init.GetOrDefault<StanceInit>()?.Value ?? InitialStance };
	}

	/// <summary>Idle or attack-moving armed actors attack the nearest visible actor in scan range that their weapon is valid against; an override trait chooses first.
	/// In Defend stance the scan range is the weapon's and the attack ends when the target leaves it.</summary>
	public partial class AutoTarget : ConditionalTrait<AutoTargetInfo>, ITick
	{
		public UnitStance Stance;
		public bool AllowMove => Info.AllowMovement;
		public AutoTarget(AutoTargetInfo info) : base(info) { Stance = info.InitialStance; }
		public bool HasValidTargetPriority(Actor self, Player owner, string[] targetTypes) => true;

		/// <summary>ScanRadius cells, or at -1 or in Defend stance the longest range of the actor's armaments.</summary>
		WDist ScanRange(Actor self) => Info.ScanRadius > 0 && Stance == UnitStance.AttackAnything ? WDist.FromCells(Info.ScanRadius) :
			new WDist(self.TraitsImplementing<Armament>().Select(a => a.MaxRange().Length).DefaultIfEmpty(0).Max());

		void ITick.Tick(Actor self)
		{
			if (IsTraitDisabled || Stance < UnitStance.Defend || !(self.IsIdle || self.CurrentActivity is Move { AttackMove: true }) || self.World.WorldTick % 10 != 0)
				return;
			var attack = self.TraitsImplementing<AttackBase>().FirstOrDefault(a => !a.IsTraitDisabled);
			if (attack == null)
				return;
			foreach (var o in self.TraitsImplementing<IOverrideAutoTarget>())
				if (o.TryGetAutoTargetOverride(self, out var t))
				{
					attack.AttackTarget(self, t, Stance == UnitStance.AttackAnything);
					return;
				}

			var stances = attack.UnforcedAttackTargetStances();
			var target = self.World.FindActorsInCircle(self.CenterPosition, ScanRange(self))
				.Where(a => a != self && !a.IsDead && (stances & self.Owner.RelationshipWith(a.Owner)) != 0 && a.CanBeViewedByPlayer(self.Owner) && attack.HasAnyValidWeapons(Target.FromActor(a)))
				.OrderBy(a => (a.CenterPosition - self.CenterPosition).LengthSquared).FirstOrDefault();
			if (target != null)
				attack.AttackTarget(self, Target.FromActor(target), Stance == UnitStance.AttackAnything);
		}
	}

	public partial interface IOverrideAutoTarget { bool TryGetAutoTargetOverride(Actor self, out Target target); }
	public partial interface IDisableEnemyAutoTarget { bool DisableEnemyAutoTarget(Actor self, Actor attacker); }

	/// <summary>Turns to a target in range and fires its first armament's weapon at it every ReloadDelay ticks; steps closer when out of range.</summary>
	public partial class AttackBaseInfo : ConditionalTraitInfo
	{
		public override object Create(ActorInitializer init) => new AttackBase(init.Self, this);
	}

	public partial class AttackBase : ConditionalTrait<AttackBaseInfo>, IResolveOrder, ITick
	{
		readonly Actor self;
		Target target;
		int reload;

		public AttackBase(Actor self, AttackBaseInfo info) : base(info) { this.self = self; }
		Armament armament => self.TraitOrDefault<Armament>();
		public Target CurrentTarget => target;
		WeaponInfo Weapon => armament?.Info.WeaponInfo;
		public int Damage => Weapon?.Warheads.OfType<DamageWarhead>().Sum(w => w.Damage) ?? 0;

		/// <summary>The relationships the weapon's warheads are valid against; neutral actors only when ordered.</summary>
		public PlayerRelationship UnforcedAttackTargetStances() =>
			(Weapon?.Warheads.OfType<Warhead>().Aggregate(PlayerRelationship.None, (r, w) => r | w.ValidRelationships) ?? PlayerRelationship.None) & ~PlayerRelationship.Neutral;

		/// <summary>A weapon whose warheads may hit the target's owner (healing weapons hit allies only, and only damaged ones).</summary>
		public bool HasAnyValidWeapons(in Target t, bool checkForCenterTargetingWeapons = false, bool reloadingIsInvalid = false)
		{
			if (Weapon == null || t.Type != TargetType.Actor || t.Actor.TraitOrDefault<Health>() is not { } health)
				return false;
			var relationship = self.Owner.RelationshipWith(t.Actor.Owner);
			return Weapon.Warheads.OfType<Warhead>().Any(w => w.ValidRelationships.HasFlag(relationship) && !(w is DamageWarhead { Damage: < 0 } && health.HP >= health.MaxHP));
		}
		public bool HasAnyValidWeapons(ref Target t) => HasAnyValidWeapons(in t, false, false);
		public WDist GetMaximumRangeVersusTarget(in Target t) => Weapon?.Range ?? WDist.Zero;

		// An attack-move goes on once its fight is over.
		ZenlaTec.Activities.Activity resume;
		bool chase;

		/// <summary>Without chase the attack ends once the target is out of the weapon's range.</summary>
		public void AttackTarget(Actor self, Target t, bool chase = true)
		{
			target = t;
			this.chase = chase;
			resume = self.CurrentActivity is Move { AttackMove: true } ? self.CurrentActivity : null;
			self.QueueActivity(new Attack(t));
		}

		void IResolveOrder.ResolveOrder(Actor self, Order order)
		{
			if (order.OrderString == "Attack" && !IsTraitDisabled)
				AttackTarget(self, order.Target);
			else if (order.OrderString is "Stop" or "Move")
				target = Target.Invalid;
		}

		void ITick.Tick(Actor self)
		{
			if (reload > 0)
				reload--;
			if (armament != null)
				armament.ReloadRemaining = reload;
			if (target.Type != TargetType.Actor || self.CurrentActivity is not Attack || Weapon == null)
				return;
			var victim = target.Actor;
			// Range is measured to the nearest cell the victim takes.
			var aim = victim.OccupiesSpace?.OccupiedCells().Select(c => (CPos?)c.Cell).OrderBy(c => (c.Value - self.Location).LengthSquared).FirstOrDefault() ?? victim.Location;
			var outOfRange = (self.World.Map.CenterOfCell(aim) - self.CenterPosition).HorizontalLengthSquared > Weapon.Range.LengthSquared;
			if (victim.IsDead || !victim.IsInWorld || !HasAnyValidWeapons(target) || (outOfRange && !chase))
			{
				target = Target.Invalid;
				self.CancelActivity();
				if (resume != null)
					self.QueueActivity(resume);
				return;
			}

			if (outOfRange)
			{
				self.TraitOrDefault<Mobile>()?.StepToward(aim);
				return;
			}

			// Turns to face the target before it fires.
			var offset = victim.CenterPosition - self.CenterPosition;
			if (self.TraitOrDefault<IFacing>() is { } facing && (offset.X != 0 || offset.Y != 0))
				facing.Facing = offset.Yaw;
			if (reload > 0)
				return;
			reload = armament.ReloadRemaining = Util.ApplyPercentageModifiers(Weapon.ReloadDelay, self.TraitsImplementing<IReloadModifier>().Select(m => m.GetReloadModifier()));
			foreach (var n in self.TraitsImplementing<INotifyAttack>().Concat(armament.NotifyAttacks).ToArray())
				n.PreparingAttack(self, target, armament, null);
			foreach (var n in self.TraitsImplementing<INotifyAttack>().Concat(armament.NotifyAttacks).ToArray())
				n.Attacking(self, target, armament, null);
			var damage = Util.ApplyPercentageModifiers(Damage, self.TraitsImplementing<IFirepowerModifier>().Select(m => m.GetFirepowerModifier()));
			victim.TraitOrDefault<Health>()?.InflictDamage(victim, self, new Damage(damage), false);
		}
	}

	public partial class ArmamentInfo
	{
		public override object Create(ActorInitializer init) => new Armament(this);
	}

	public partial class Armament
	{
		public readonly ArmamentInfo Info;
		public Armament(ArmamentInfo info) { Info = info; }
	}

	public partial class Barrel { }
	public partial interface INotifyAttack
	{
		void Attacking(Actor self, in Target target, Armament a, Barrel barrel);
		void PreparingAttack(Actor self, in Target target, Armament a, Barrel barrel);
	}
}

namespace ZenlaTec.Mods.Common.Activities
{
	using ZenlaTec.Activities;

	public partial class Move : Activity { public readonly CPos Destination; public Move(CPos destination) { Destination = destination; } }
	public partial class Attack : Activity { public readonly ZenlaTec.Traits.Target Target; public Attack(ZenlaTec.Traits.Target target) { Target = target; } }
	public partial class Guarding : Activity { public readonly Actor Guarded; public Guarding(Actor guarded) { Guarded = guarded; } }
}
