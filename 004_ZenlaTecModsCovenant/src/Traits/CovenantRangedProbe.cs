/*
 * Runs a range scenario driven by tick numbers passed to Tick. At tick 25 it clears every mobile
 * actor except grain carts. At tick 50 it spawns a slinger and six hold-fire enemy spearmen, then
 * orders the slinger and the player's watchtower to attack. At tick 650 it spawns an intruder that
 * moves past the tower. The other properties read the attack telemetry and health of these actors,
 * Passed combines them, and Report exposes them.
 */
using System.Linq;
using ZenlaTec.Mods.Common.Traits;
using ZenlaTec.Primitives;
using ZenlaTec.Traits;

namespace ZenlaTec.Mods.Covenant.Traits;

internal sealed class CovenantRangedProbe
{
	readonly World world;
	readonly Player player;
	readonly Player enemy;
	readonly Actor tower;
	readonly CPos towerStart;

	/// <summary>
	/// These are set inside frame-end tasks and stay null until those tasks run.
	/// </summary>
	Actor slinger, slingFirst, slingSecond, towerFirst, towerSecond, slingOutside, towerOutside, intruder;
	CPos slingerStart;
	CPos intruderGoal;
	bool intruderArrived;

	/// <summary>
	/// Single throws unless there is exactly one Egypt player and exactly one watchtower owned by
	/// the player.
	/// </summary>
	public CovenantRangedProbe(World world, Player player)
	{
		this.world = world;
		this.player = player;
		enemy = world.Players.Single(p => p.InternalName == "Egypt");
		tower = world.Actors.Single(a => a.Owner == player && a.Info.Name == "ju_watchtower");
		towerStart = tower.Location;
	}

	/// <summary>
	/// With holdFire, the stance comes from the type's AutoTargetInfo. The actor is then placed on
	/// the nearest movable cell, so a blocked cell still yields a usable position.
	/// </summary>
	Actor Spawn(string type, Player owner, CPos cell, bool holdFire, int health = 100)
	{
		var init = new TypeDictionary { new OwnerInit(owner), new LocationInit(cell), new HealthInit(health) };
		if (holdFire)
			init.Add(new StanceInit(world.Map.Rules.Actors[type].TraitInfo<AutoTargetInfo>(), UnitStance.HoldFire));
		var actor = world.CreateActor(type, init);
		var spawn = actor.Trait<IMove>().NearestMoveableCell(cell);
		actor.Trait<IPositionable>().SetPosition(actor, spawn);
		return actor;
	}

	public void Tick(int tick)
	{
		if (tick == 25)
			world.AddFrameEndTask(w =>
			{
				// ToArray takes a snapshot so that disposing actors does not change the sequence
				// being enumerated.
				foreach (var actor in w.Actors.Where(a => a.Info.HasTraitInfo<MobileInfo>() && a.Info.Name != "ju_grain_cart").ToArray())
					actor.Dispose();
			});

		if (tick == 50)
			world.AddFrameEndTask(w =>
			{
				slinger = Spawn("ju_slinger", player, new CPos(8, 37), false);
				slingerStart = slinger.Location;
				slingFirst = Spawn("ju_spearman", enemy, new CPos(12, 37), true, 35);
				slingSecond = Spawn("ju_spearman", enemy, new CPos(12, 38), true, 35);
				slingOutside = Spawn("ju_spearman", enemy, new CPos(14, 41), true);
				towerFirst = Spawn("ju_spearman", enemy, new CPos(23, 29), true, 25);
				towerSecond = Spawn("ju_spearman", enemy, new CPos(24, 31), true, 25);
				towerOutside = Spawn("ju_spearman", enemy, new CPos(30, 29), true);

				w.IssueOrder(new Order("Attack", slinger, Target.FromActor(slingFirst), false));
				w.IssueOrder(new Order("Attack", tower, Target.FromActor(towerFirst), false));
			});

		if (tick == 650)
			world.AddFrameEndTask(w =>
			{
				intruder = Spawn("ju_spearman", enemy, new CPos(23, 33), false);
				intruderGoal = intruder.Trait<IMove>().NearestMoveableCell(new CPos(27, 33));
				w.IssueOrder(new Order("Move", intruder, Target.FromCell(w, intruderGoal), false));
			});

		// Checked every tick, and stays true once set. A squared distance of at most 1 means the
		// intruder is on the goal cell or on one of its four orthogonal neighbours.
		if (Alive(intruder) && (intruder.Location - intruderGoal).LengthSquared <= 1)
			intruderArrived = true;
	}

	static bool Alive(Actor actor) { return actor != null && actor.IsInWorld && !actor.IsDead; }
	/// <summary>
	/// A null actor counts as neither alive nor defeated, so an actor that never spawned cannot
	/// pass.
	/// </summary>
	static bool Defeated(Actor actor) { return actor != null && !Alive(actor); }
	static bool Unharmed(Actor actor) { return Alive(actor) && actor.Trait<Health>().HP == actor.Trait<Health>().MaxHP; }

	CovenantAttackTelemetry SlingTrace => slinger?.Trait<CovenantAttackTelemetry>();
	CovenantAttackTelemetry TowerTrace => tower.Trait<CovenantAttackTelemetry>();

	/// <summary>
	/// Before the slinger spawns, SlingTrace is null, and the lifted comparison Count &gt; 0 yields
	/// false.
	/// </summary>
	bool RangeRespected => SlingTrace?.Shots.Count > 0 && TowerTrace.Shots.Count > 0 &&
		SlingTrace.Shots.Concat(TowerTrace.Shots).All(s => s.InRange) &&
		SlingTrace.Shots.All(s => s.MaximumRange == 4608) && TowerTrace.Shots.All(s => s.MaximumRange == 6144);

	/// <summary>
	/// The slinger must never have left its start cell, and each of its shots needs a distance
	/// above 1536 and a facing error of at most 64.
	/// </summary>
	bool SlingerStoodOff => Alive(slinger) && slinger.Location == slingerStart && SlingTrace.Shots.All(s => s.Distance > 1536 && s.FacingError <= 64);
	bool NativeRetarget => Defeated(slingFirst) && Defeated(slingSecond) && Defeated(towerFirst) && Defeated(towerSecond);
	/// <summary>
	/// The intruder must have arrived and be alive but damaged, the tower must be untouched, and
	/// the tower must have shot at the intruder.
	/// </summary>
	bool MoveOrderSurvivedFire => intruderArrived && Alive(intruder) && !Unharmed(intruder) && Unharmed(tower) && TowerTrace.Shots.Any(s => s.Target == intruder.ActorID);
	public bool Passed => RangeRespected && SlingerStoodOff && NativeRetarget && MoveOrderSurvivedFire &&
		tower.Location == towerStart && Unharmed(slingOutside) && Unharmed(towerOutside);

	/// <summary>
	/// IntruderHealth is 0 whenever the intruder is not alive.
	/// </summary>
	public object Report => new
	{
		RangeRespected,
		SlingerStoodOff,
		NativeRetarget,
		MoveOrderSurvivedFire,
		IntruderArrived = intruderArrived,
		IntruderHealth = Alive(intruder) ? intruder.Trait<Health>().HP : 0,
		IntruderGoal = intruderGoal.ToString(),
		TowerRemainsAnchored = tower.Location == towerStart,
		TowerUnharmed = Unharmed(tower),
		SlingOutsideUnharmed = Unharmed(slingOutside),
		TowerOutsideUnharmed = Unharmed(towerOutside),
		SlingShots = SlingTrace?.Shots,
		TowerShots = TowerTrace.Shots
	};
}
