// Stand-in for the engine's actor runtime: an actor holds the traits its rules create, its
// owner, cell, conditions and life state. Plain state and state changes only, no simulation.
using ZenlaTec.Mods.Common.Traits;
using ZenlaTec.Traits;

namespace ZenlaTec
{
	public partial class Actor
	{
		public const int InvalidConditionToken = -1;
		public readonly uint ActorID;
		public readonly ActorInfo Info;
		public readonly World World;
		public Player Owner { get; internal set; }
		public CPos Location { get; internal set; }
		public SubCell SubCell { get; internal set; }
		/// <summary>
		/// This is only the cell centre at height zero, so subcells and movement between cells
		/// never show; the engine reads the position from the occupy-space trait.
		/// </summary>
		public WPos CenterPosition => new WPos(1024 * Location.X + 512, 1024 * Location.Y + 512, 0);
		public bool IsInWorld { get; internal set; }
		public bool IsDead { get; internal set; }
		public bool Disposed { get; private set; }
		public Activities.Activity CurrentActivity { get; internal set; }
		public bool IsIdle => CurrentActivity == null;
		public IOccupySpace OccupiesSpace => TraitOrDefault<IOccupySpace>();

		readonly List<object> traits = new();
		readonly Dictionary<string, int> conditions = new();
		readonly Dictionary<int, string> tokens = new();
		int nextToken = 1;

		internal Actor(World world, string name, TypeDictionary inits)
		{
			World = world;
			ActorID = world.NextActorID();
			Info = world.Map.Rules.Actors[name];
			Owner = inits.GetOrDefault<OwnerInit>()?.Value(world) ?? world.WorldActor?.Owner;
			Location = inits.GetOrDefault<LocationInit>()?.Value ?? default;
			var init = new ActorInitializer(this, inits);
			foreach (var info in Info.TraitInfos<TraitInfo>())
				if (info.Create(init) is { } trait)
					traits.Add(trait);
			foreach (var t in TraitsImplementing<ConditionalTraitBase>())
				t.Initialize(this);
			foreach (var t in TraitsImplementing<INotifyCreated>().ToArray())
				t.Created(this);
		}

		public T Trait<T>() => TraitOrDefault<T>() ?? throw new InvalidOperationException($"Actor {Info.Name} has no {typeof(T).Name}");
		public T TraitOrDefault<T>() => traits.OfType<T>().FirstOrDefault();
		public IEnumerable<T> TraitsImplementing<T>() => traits.OfType<T>();

		internal IReadOnlyDictionary<string, int> Conditions => conditions;

		public int GrantCondition(string condition)
		{
			if (string.IsNullOrEmpty(condition))
				return InvalidConditionToken;
			conditions[condition] = conditions.GetValueOrDefault(condition) + 1;
			tokens[nextToken] = condition;
			UpdateConditions();
			return nextToken++;
		}

		public int RevokeCondition(int token)
		{
			if (!tokens.Remove(token, out var condition))
				throw new InvalidOperationException($"Condition token {token} is not held by {Info.Name}");
			conditions[condition]--;
			UpdateConditions();
			return InvalidConditionToken;
		}

		void UpdateConditions()
		{
			foreach (var t in TraitsImplementing<ConditionalTraitBase>().ToArray())
				t.ConditionsChanged(this);
		}

		public void ChangeOwner(Player newOwner)
		{
			var old = Owner;
			Owner = newOwner;
			foreach (var n in TraitsImplementing<INotifyOwnerChanged>())
				n.OnOwnerChanged(this, old, newOwner);
			World.Log($"OWNER {Info.Name} #{ActorID} {old?.InternalName} -> {newOwner.InternalName}");
		}

		/// <summary>
		/// This replaces the current activity; the engine can also queue a new one behind it.
		/// </summary>
		public void QueueActivity(Activities.Activity activity) { CurrentActivity = activity; }
		public void CancelActivity() { CurrentActivity = null; }

		public void Kill(Actor attacker)
		{
			if (IsDead)
				return;
			var health = TraitOrDefault<Health>();
			if (health != null)
				health.Kill(this, attacker);
			else
				Die(new AttackInfo { Attacker = attacker, Damage = new Damage(0) });
		}

		internal void Die(AttackInfo attack)
		{
			if (IsDead)
				return;
			IsDead = true;
			World.Log($"KILLED {Info.Name} #{ActorID} ({Owner?.InternalName}) by {attack.Attacker?.Info.Name ?? "none"}");
			foreach (var n in TraitsImplementing<INotifyKilled>().ToArray())
				n.Killed(this, attack);
			World.AddFrameEndTask(w => Dispose());
		}

		public void Dispose()
		{
			if (Disposed)
				return;
			if (IsInWorld && !IsDead)
				World.Log($"REMOVED {this} ({Owner?.InternalName})");
			if (IsInWorld)
				World.Remove(this);
			foreach (var n in TraitsImplementing<INotifyActorDisposing>().ToArray())
				n.Disposing(this);
			Disposed = true;
			World.Forget(this);
		}

		public bool CanBeViewedByPlayer(Player player) => player == null || Owner == player ||
			(player.Shroud.IsVisible(Location) && TraitsImplementing<Cloak>().All(c => c.IsVisible(this, player)));
		public bool AppearsHostileTo(Actor a) => Owner.RelationshipWith(a.Owner) == PlayerRelationship.Enemy;
		public string[] GetEnabledTargetTypes() => TraitsImplementing<Targetable>().Where(t => !t.IsTraitDisabled).SelectMany(t => t.Info.TargetTypes).ToArray();
		/// <summary>
		/// Always true in this stub; the engine compares the actor's height with the terrain below
		/// it.
		/// </summary>
		public bool IsAtGroundLevel() => true;
		public override string ToString() => $"{Info.Name} #{ActorID}";
	}

	public partial class ActorInitializer
	{
		public readonly Actor Self;
		public World World => Self.World;
		readonly TypeDictionary dict;
		public ActorInitializer(Actor self, TypeDictionary dict) { Self = self; this.dict = dict; }
		public T Get<T>() => dict.Get<T>();
		public T GetOrDefault<T>() => dict.GetOrDefault<T>();
		public bool Contains<T>(TraitInfo info) => dict.Contains<T>();
		public bool Contains<T>() => dict.Contains<T>();
	}

	/// <summary>Actor inits by type.</summary>
	public partial class TypeDictionary : IEnumerable<object>
	{
		readonly List<object> items = new();
		public TypeDictionary() { }
		public TypeDictionary(params object[] items) { this.items.AddRange(items); }
		public void Add(object o) => items.Add(o);
		public void Remove(object o) => items.Remove(o);
		public T Get<T>() => items.OfType<T>().First();
		public T GetOrDefault<T>() => items.OfType<T>().FirstOrDefault();
		public bool Contains<T>() => items.OfType<T>().Any();
		public IEnumerator<object> GetEnumerator() => items.GetEnumerator();
		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => items.GetEnumerator();
	}

}

namespace ZenlaTec.Traits
{
	public partial interface ActorInit { }
	public partial interface ISingleInstanceInit { }

	public abstract partial class ValueActorInit<T> : ActorInit
	{
		public readonly T Value;
		protected ValueActorInit(T value) { Value = value; }
	}

	public partial class OwnerInit : ActorInit
	{
		public readonly string InternalName;
		readonly Player player;
		public OwnerInit(string playerName) { InternalName = playerName; }
		public OwnerInit(Player player) { this.player = player; InternalName = player.InternalName; }
		public Player Value(World world) => player ?? world.Players.First(p => p.InternalName == InternalName);
	}

	public partial class FacingInit : ValueActorInit<WAngle> { public FacingInit(WAngle value) : base(value) { } }
	public partial class SkipMakeAnimsInit : ActorInit { }
	public partial class FactionInit : ValueActorInit<string> { public FactionInit(string value) : base(value) { } }
}

namespace ZenlaTec.Mods.Common.Traits
{
	public partial class HealthInit : ZenlaTec.Traits.ActorInit
	{
		public readonly int Value;
		public HealthInit(int value, bool allowZero = false) { Value = value; }
	}
}
