// Stand-in for the engine's modular bot: a bot player's ModularBot ticks the enabled bot
// modules on its player actor; the squad manager gathers idle units into squads that attack
// or flee (decided through the Mamdani fuzzy system), the builders queue and place items.
using AI.Fuzzy.Library;
using ZenlaTec.Graphics;
using ZenlaTec.Mods.Common.Traits.BotModules.Squads;
using ZenlaTec.Traits;

namespace ZenlaTec.Mods.Common.Traits
{
	public partial interface IBot
	{
		Player Player { get; }
		void QueueOrder(Order order);
	}

	public partial interface IBotTick { void BotTick(IBot bot); }

	public partial class ModularBotInfo : TraitInfo
	{
		[FieldLoader.Require]
		public readonly string Type = null;
		public readonly string Name = null;
		public override object Create(ActorInitializer init) => new ModularBot(init.Self, this);
	}

	public partial class ModularBot : IBot, ITick, IWorldLoaded
	{
		public readonly ModularBotInfo Info;
		readonly Actor self;
		public bool IsEnabled { get; private set; }
		public Player Player { get; private set; }
		public ModularBot(Actor self, ModularBotInfo info) { this.self = self; Info = info; }

		public void Activate(Player p)
		{
			if (IsEnabled)
				return;
			IsEnabled = true;
			Player = p;
			self.World.Log($"BOT {Info.Type} active for {p.InternalName}");
		}

		/// <summary>
		/// Each order is issued at once here; the engine's bot gathers queued orders and sends them
		/// over the following ticks.
		/// </summary>
		public void QueueOrder(Order order) => self.World.IssueOrder(order);

		void IWorldLoaded.WorldLoaded(World w, WorldRenderer wr)
		{
			if (self.Owner.IsBot && self.Owner.BotType == Info.Type)
				Activate(self.Owner);
		}

		void ITick.Tick(Actor self)
		{
			if (!IsEnabled)
				return;
			foreach (var t in self.TraitsImplementing<IBotTick>().ToArray())
				if (t is not ConditionalTraitBase c || !c.Disabled)
					t.BotTick(this);
		}
	}

	/// <summary>Grants Condition to its actor when the owner is one of the listed bots.</summary>
	public partial class GrantConditionOnBotOwnerInfo : TraitInfo
	{
		[FieldLoader.Require]
		public readonly string Condition = null;
		public readonly string[] Bots = Array.Empty<string>();
		public override object Create(ActorInitializer init) => new GrantConditionOnBotOwner(init.Self, this);
	}

	public partial class GrantConditionOnBotOwner : INotifyCreated
	{
		readonly GrantConditionOnBotOwnerInfo info;
		public GrantConditionOnBotOwner(Actor self, GrantConditionOnBotOwnerInfo info) { this.info = info; }

		void INotifyCreated.Created(Actor self)
		{
			// Checked only on creation here; the engine also grants or revokes the condition when
			// the owner changes.
			if (self.Owner is { IsBot: true } owner && info.Bots.Contains(owner.BotType))
				self.GrantCondition(info.Condition);
		}
	}

	public partial class SquadManagerBotModuleInfo : ConditionalTraitInfo
	{
		public readonly int SquadSize = 4;
		public readonly int AttackForceInterval = 75;
		public readonly int RushInterval = 600;
		public readonly int AssignRolesInterval = 50;
		public readonly int MinimumAttackForceDelay = 0;
		public override object Create(ActorInitializer init) => new SquadManagerBotModule(init.Self, this);
	}

	public partial class SquadManagerBotModule : ConditionalTrait<SquadManagerBotModuleInfo>, IBotTick
	{
		readonly World world;
		readonly Player player;
		public readonly List<Squad> Squads = new();
		int rushTicks, minAttackForceDelayTicks, assignRolesTicks, attackForceTicks;
		HashSet<Actor> activeUnits = new();
		List<Actor> unitsHangingAroundTheBase = new();

		public SquadManagerBotModule(Actor self, SquadManagerBotModuleInfo info) : base(info)
		{
			world = self.World;
			player = self.Owner;
			rushTicks = info.RushInterval;
			assignRolesTicks = info.AssignRolesInterval;
			attackForceTicks = info.AttackForceInterval;
			minAttackForceDelayTicks = info.MinimumAttackForceDelay;
		}

		internal Player Player => player;
		IBot bot;

		void IBotTick.BotTick(IBot bot)
		{
			this.bot = bot;
			Squads.RemoveAll(s => { s.Units.RemoveAll(a => a.IsDead || !a.IsInWorld || a.Owner != player); return !s.IsValid; });
			activeUnits.RemoveWhere(a => a.IsDead || a.Owner != player);
			unitsHangingAroundTheBase.RemoveAll(a => a.IsDead || a.Owner != player);
			if (--assignRolesTicks <= 0)
			{
				assignRolesTicks = Info.AssignRolesInterval;
				FindNewUnits(bot);
			}

			if (--rushTicks <= 0)
			{
				rushTicks = Info.RushInterval;
				TryToRushAttack(bot);
			}

			if (--attackForceTicks <= 0)
			{
				attackForceTicks = Info.AttackForceInterval;
				foreach (var s in Squads.ToArray())
					s.Update();
			}

			if (--minAttackForceDelayTicks <= 0)
			{
				minAttackForceDelayTicks = Info.MinimumAttackForceDelay;
				CreateAttackForce(bot);
			}
		}

		void AssignUnitsToSquad(Squad squad, IEnumerable<Actor> units)
		{
			foreach (var a in units)
			{
				squad.Units.Add(a);
				activeUnits.Add(a);
				unitsHangingAroundTheBase.Remove(a);
			}
		}

		void FindNewUnits(IBot bot)
		{
			foreach (var a in world.Actors.Where(a => a.Owner == player && a.IsInWorld && !a.IsDead && !activeUnits.Contains(a) &&
				a.Info.HasTraitInfo<AttackBaseInfo>() && a.Info.HasTraitInfo<MobileInfo>() && !Info.ExcludeFromSquadsTypes.Contains(a.Info.Name)).ToArray())
			{
				unitsHangingAroundTheBase.Add(a);
				activeUnits.Add(a);
			}
		}

		/// <summary>The closest enemy in view; with none in view, the closest enemy (bots know where the enemy bases are).</summary>
		internal Actor FindClosestEnemy(WPos pos)
		{
			var enemies = world.Actors.Where(a => a.IsInWorld && !a.IsDead && a.Owner.RelationshipWith(player) == PlayerRelationship.Enemy &&
				a.Info.HasTraitInfo<HealthInfo>()).OrderBy(a => (a.CenterPosition - pos).LengthSquared).ThenBy(a => a.ActorID).ToArray();
			return enemies.FirstOrDefault(a => a.CanBeViewedByPlayer(player)) ?? enemies.FirstOrDefault();
		}

		void TryToRushAttack(IBot bot)
		{
			if (unitsHangingAroundTheBase.Count < Info.SquadSize * 2)
				return;
			var target = FindClosestEnemy(unitsHangingAroundTheBase[0].CenterPosition);
			if (target == null)
				return;
			var rush = new Squad(bot, this, SquadType.Rush, (target, WVec.Zero));
			AssignUnitsToSquad(rush, unitsHangingAroundTheBase.ToArray());
			Squads.Add(rush);
		}

		void CreateAttackForce(IBot bot)
		{
			if (unitsHangingAroundTheBase.Count < Info.SquadSize)
				return;
			var target = FindClosestEnemy(unitsHangingAroundTheBase[0].CenterPosition);
			if (target == null)
				return;
			var squad = new Squad(bot, this, SquadType.Assault, (target, WVec.Zero));
			AssignUnitsToSquad(squad, unitsHangingAroundTheBase.ToArray());
			Squads.Add(squad);
			world.Log($"SQUAD {SquadType.Assault} of {squad.Units.Count} for {player.InternalName} -> {target}");
		}
	}

	public partial class BaseBuilderBotModuleInfo : ConditionalTraitInfo
	{
		public readonly HashSet<string> BuildingQueues = new() { "Building" };
		public readonly HashSet<string> PowerTypes = new();
		public readonly HashSet<string> RefineryTypes = new();
		public readonly HashSet<string> ConstructionYardTypes = new();
		public readonly string[] BuildingTypes = Array.Empty<string>();
		public readonly int StructureProductionInactiveDelay = 125;
		public override object Create(ActorInitializer init) => new BaseBuilderBotModule(init.Self, this);
	}

	/// <summary>Queues the next building (water first while in deficit) and places finished ones near the base.</summary>
	public partial class BaseBuilderBotModule : ConditionalTrait<BaseBuilderBotModuleInfo>, IBotTick
	{
		readonly Actor self;
		BaseBuilderQueueManager[] builders = Array.Empty<BaseBuilderQueueManager>();
		public BaseBuilderBotModule(Actor self, BaseBuilderBotModuleInfo info) : base(info) { this.self = self; }

		void IBotTick.BotTick(IBot bot)
		{
			if (builders.Length == 0)
				builders = self.TraitsImplementing<ProductionQueue>().Where(q => Info.BuildingQueues.Contains(q.Info.Type))
					.Select(q => new BaseBuilderQueueManager(this, q)).ToArray();
			foreach (var b in builders)
				b.Tick(bot, self);
		}
	}

	public partial class BaseBuilderQueueManager
	{
		readonly BaseBuilderBotModule module;
		readonly ProductionQueue queue;
		int failCount, failRetryTicks;
		public BaseBuilderQueueManager(BaseBuilderBotModule module, ProductionQueue queue) { this.module = module; this.queue = queue; }

		internal void Tick(IBot bot, Actor self)
		{
			if (failRetryTicks > 0 && --failRetryTicks > 0)
				return;
			var current = queue.CurrentItem();
			var world = self.World;
			if (current != null && current.Done)
			{
				var origin = world.Actors.Where(a => a.Owner == self.Owner && a.IsInWorld && module.Info.ConstructionYardTypes.Contains(a.Info.Name))
					.Select(a => a.Location).DefaultIfEmpty(self.Owner.HomeLocation).First();
				var unit = world.Map.Rules.Actors[current.Item];
				// Every building takes the first placeable cell on square rings of radius 2 to 13
				// around the yard; the engine picks the spot by building type.
				var cell = Enumerable.Range(2, 12).SelectMany(r => Enumerable.Range(-r, 2 * r + 1).SelectMany(d => new[] { origin + new CVec(d, -r), origin + new CVec(d, r), origin + new CVec(-r, d), origin + new CVec(r, d) }))
					.FirstOrDefault(c => BuildingUtils.CanPlaceBuilding(world, c, unit, unit.TraitInfo<BuildingInfo>(), null));
				if (cell == default)
				{
					failCount++;
					failRetryTicks = module.Info.StructureProductionInactiveDelay;
					return;
				}

				bot.QueueOrder(new Order("PlaceBuilding", self, Target.FromCell(world, cell), false) { TargetString = current.Item, ExtraData = self.ActorID });
				return;
			}

			if (current != null)
				return;
			var water = self.TraitOrDefault<PowerManager>();
			var buildable = queue.BuildableItems().ToArray();
			var next = water != null && water.ExcessPower < 0 ? buildable.FirstOrDefault(a => module.Info.PowerTypes.Contains(a.Name)) : null;
			next ??= module.Info.BuildingTypes.Select(n => buildable.FirstOrDefault(a => a.Name == n)).Where(a => a != null)
				.OrderBy(a => world.Actors.Count(x => x.Owner == self.Owner && x.Info == a)).FirstOrDefault();
			if (next != null && self.Trait<PlayerResources>().GetCashAndResources() >= queue.GetProductionCost(next))
				bot.QueueOrder(Order.StartProduction(self, next.Name, 1));
		}
	}

	public partial class UnitBuilderBotModuleInfo : ConditionalTraitInfo
	{
		public readonly int Interval = 50;
		public override object Create(ActorInitializer init) => new UnitBuilderBotModule(init.Self, this);
	}

	/// <summary>Every Interval ticks, queues in each idle queue the listed unit furthest below its share, within its limit.</summary>
	public partial class UnitBuilderBotModule : ConditionalTrait<UnitBuilderBotModuleInfo>, IBotTick
	{
		readonly Actor self;
		int ticks;
		public UnitBuilderBotModule(Actor self, UnitBuilderBotModuleInfo info) : base(info) { this.self = self; }

		void IBotTick.BotTick(IBot bot)
		{
			if (++ticks % Math.Max(1, Info.Interval) != 0)
				return;
			foreach (var q in self.TraitsImplementing<ProductionQueue>().Where(q => Info.UnitQueues.Contains(q.Info.Type) && !q.AllQueued().Any()))
			{
				int Owned(ActorInfo a) => self.World.Actors.Count(x => x.Owner == self.Owner && x.Info == a && !x.IsDead);
				var unit = (Info.UnitsToBuild ?? new Dictionary<string, int>()).Select(kv => (Info: self.World.Map.Rules.Actors.GetValueOrDefault(kv.Key), Share: kv.Value))
					.Where(u => u.Info != null && q.CanBuild(u.Info) && (Info.UnitLimits == null || !Info.UnitLimits.TryGetValue(u.Info.Name, out var limit) || Owned(u.Info) < limit))
					.OrderBy(u => Owned(u.Info) * 100 / Math.Max(1, u.Share)).Select(u => u.Info).FirstOrDefault();
				if (unit != null)
					bot.QueueOrder(Order.StartProduction(self, unit.Name, 1));
			}
		}
	}
}

namespace ZenlaTec.Mods.Common.Traits.BotModules.Squads
{
	public enum SquadType { Assault, Air, Rush, Protection, Naval }

	public partial class Squad
	{
		public readonly List<Actor> Units = new();
		public readonly SquadType Type;
		internal readonly IBot Bot;
		internal readonly SquadManagerBotModule SquadManager;
		StateMachine FuzzyStateMachine = new();
		Actor targetActor;

		public Squad(IBot bot, SquadManagerBotModule squadManager, SquadType type, (Actor Actor, WVec Offset) target)
		{
			Bot = bot;
			SquadManager = squadManager;
			Type = type;
			targetActor = target.Actor;
			// Every squad type starts in the ground attack-move state here; the engine picks the
			// first state by type, with its own states for air, naval and protection squads.
			FuzzyStateMachine.ChangeState(this, new GroundUnitsAttackMoveState());
		}

		public bool IsValid => Units.Count > 0;
		public Actor TargetActor { get => targetActor; set => targetActor = value; }
		public bool IsTargetValid(Actor a = null) => (a ?? targetActor) is { IsInWorld: true, IsDead: false };
		public WPos CenterPosition => Units.Count == 0 ? default : new WPos((int)Units.Average(u => u.CenterPosition.X), (int)Units.Average(u => u.CenterPosition.Y), 0);
		public Actor CenterUnit() => Units.OrderBy(u => (u.CenterPosition - CenterPosition).LengthSquared).ThenBy(u => u.ActorID).FirstOrDefault();
		public void Update() => FuzzyStateMachine.Update(this);

		public MiniYaml Serialize()
		{
			var nodes = new List<MiniYamlNode>
			{
				new("Type", FieldSaver.FormatValue(Type)),
				new("Units", string.Join(",", Units.Select(u => u.ActorID)))
			};
			if (targetActor != null)
				nodes.Add(new MiniYamlNode("ActorToTarget", FieldSaver.FormatValue(targetActor.ActorID)));
			return new MiniYaml("", nodes);
		}
	}

	partial class StateMachine
	{
		IState currentState;
		public void ChangeState(Squad squad, IState state)
		{
			currentState = state;
			state.Activate(squad);
		}

		public void Update(Squad squad) => currentState?.Tick(squad, this);
	}

	partial interface IState
	{
		void Activate(Squad squad);
		void Tick(Squad squad, StateMachine machine);
	}

	abstract partial class GroundStateBase
	{
		/// <summary>The slowest unit leads, then the lowest ActorID.</summary>
		protected static Actor NewLeader(Squad squad) => squad.Units.OrderBy(u => u.Info.TraitInfoOrDefault<MobileInfo>()?.Speed ?? 0).ThenBy(u => u.ActorID).FirstOrDefault();

		protected static Actor[] NearbyEnemies(Squad squad) => squad.Units.Count == 0 ? Array.Empty<Actor>() :
			squad.SquadManager.Player.World.FindActorsInCircle(squad.CenterPosition, WDist.FromCells(8))
				.Where(a => !a.IsDead && a.Info.HasTraitInfo<AttackBaseInfo>() && a.Owner.RelationshipWith(squad.SquadManager.Player) == PlayerRelationship.Enemy).ToArray();
	}

	sealed partial class GroundUnitsAttackMoveState : GroundStateBase, IState
	{
		public void Activate(Squad squad) { }

		public void Tick(Squad squad, StateMachine machine)
		{
			if (!squad.IsValid)
				return;
			if (!squad.IsTargetValid())
				squad.TargetActor = squad.SquadManager.FindClosestEnemy(squad.CenterPosition);
			if (squad.TargetActor == null)
				return;
			if (!AttackOrFleeFuzzy.Default.CanAttack(squad.Units, NearbyEnemies(squad)))
			{
				machine.ChangeState(squad, new GroundUnitsFleeState());
				return;
			}

			// A unit that cannot hit the target attack-moves to it.
			foreach (var u in squad.Units.Where(u => u.IsIdle))
				squad.Bot.QueueOrder(u.TraitsImplementing<AttackBase>().Any(a => a.HasAnyValidWeapons(Target.FromActor(squad.TargetActor)))
					? new Order("Attack", u, Target.FromActor(squad.TargetActor), false)
					: new Order("AttackMove", u, Target.FromCell(u.World, squad.TargetActor.Location), false));
		}
	}

	sealed partial class GroundUnitsFleeState : GroundStateBase, IState
	{
		public void Activate(Squad squad)
		{
			foreach (var u in squad.Units)
				squad.Bot.QueueOrder(new Order("Move", u, Target.FromCell(u.World, squad.SquadManager.Player.HomeLocation), false));
			squad.SquadManager.Player.World.Log($"SQUAD of {squad.Units.Count} for {squad.SquadManager.Player.InternalName} flees");
		}

		public void Tick(Squad squad, StateMachine machine)
		{
			if (squad.Units.All(u => u.IsIdle))
				machine.ChangeState(squad, new GroundUnitsAttackMoveState());
		}
	}

	/// <summary>
	/// Attack or flee, from the health of both sides and their relative strength (sum of HP times
	/// damage), through a Mamdani fuzzy system: attack when the output lies above the middle.
	/// </summary>
	public sealed partial class AttackOrFleeFuzzy
	{
		public static readonly AttackOrFleeFuzzy Default = new();
		readonly MamdaniFuzzySystem system = new();
		readonly FuzzyVariable ownHealth, enemyHealth, strength, output;

		public AttackOrFleeFuzzy()
		{
			FuzzyVariable Variable(string name, params (string Term, double A, double B, double C, double D)[] terms)
			{
				var v = new FuzzyVariable(name, 0, 100);
				foreach (var t in terms)
					v.Terms.Add(new FuzzyTerm(t.Term, new TrapezoidMembershipFunction(t.A, t.B, t.C, t.D)));
				return v;
			}

			system.Input.Add(ownHealth = Variable("OwnHealth", ("Low", 0, 0, 20, 50), ("Normal", 20, 50, 50, 80), ("High", 50, 80, 100, 100)));
			system.Input.Add(enemyHealth = Variable("EnemyHealth", ("Low", 0, 0, 20, 50), ("Normal", 20, 50, 50, 80), ("High", 50, 80, 100, 100)));
			system.Input.Add(strength = Variable("RelativeStrength", ("Weak", 0, 0, 30, 50), ("Equal", 30, 50, 50, 70), ("Strong", 50, 70, 100, 100)));
			system.Output.Add(output = Variable("AttackOrFlee", ("Flee", 0, 0, 30, 50), ("Attack", 50, 70, 100, 100)));
			system.Rules.AddRange(new[]
			{
				"if RelativeStrength is Strong then AttackOrFlee is Attack",
				"if (RelativeStrength is Equal) and (OwnHealth is High or OwnHealth is Normal) then AttackOrFlee is Attack",
				"if (RelativeStrength is Equal) and (OwnHealth is Low) then AttackOrFlee is Flee",
				"if (RelativeStrength is Weak) and (EnemyHealth is High or EnemyHealth is Normal) then AttackOrFlee is Flee",
				"if (RelativeStrength is Weak) and (EnemyHealth is Low) and (OwnHealth is High) then AttackOrFlee is Attack"
			});
		}

		static double HealthPercent(IReadOnlyCollection<Actor> actors)
		{
			var healths = actors.Select(a => a.TraitOrDefault<Health>()).Where(h => h != null).ToArray();
			return healths.Length == 0 ? 0 : 100.0 * healths.Sum(h => h.HP) / healths.Sum(h => h.MaxHP);
		}

		static double Strength(IReadOnlyCollection<Actor> actors) => actors.Sum(a =>
			(double)(a.TraitOrDefault<Health>()?.HP ?? 0) * a.TraitsImplementing<AttackBase>().Sum(t => t.Damage));

		public bool CanAttack(IReadOnlyCollection<Actor> ownUnits, IReadOnlyCollection<Actor> enemyUnits)
		{
			if (enemyUnits.Count == 0)
				return true;
			var own = Strength(ownUnits);
			var foes = Strength(enemyUnits);
			var result = system.Calculate(new Dictionary<FuzzyVariable, double>
			{
				[ownHealth] = HealthPercent(ownUnits),
				[enemyHealth] = HealthPercent(enemyUnits),
				[strength] = own + foes == 0 ? 50 : 100 * own / (own + foes)
			});
			return result[output] > 50;
		}
	}
}
