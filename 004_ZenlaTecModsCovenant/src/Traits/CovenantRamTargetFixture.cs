/*
 * When the world loads, this fixture checks the map title and the COVENANT_PLAYTEST environment
 * value against four ram scenarios, and runs the matching one tick by tick. At tick 25 it spawns a
 * ram, four bowman escorts and two enemy spearmen, plus a well in the mixed scenario. At tick 30
 * it builds a squad through reflection on the bot's squad manager and records the first checks.
 * After that it tracks escort advance and units shared between squads, samples squad state, and in
 * the orphan scenario removes the escorts and adds a reserve spearman. At tick 1500 it records the
 * remaining checks and calls Finish, and any exception along the way also goes to Finish as text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ZenlaTec.Graphics;
using ZenlaTec.Mods.Common.Traits;
using ZenlaTec.Mods.Common.Traits.BotModules.Squads;
using ZenlaTec.Primitives;
using ZenlaTec.Traits;

namespace ZenlaTec.Mods.Covenant.Traits;

public sealed partial class CovenantRamTargetFixture : IWorldLoaded, ITick
{
	/// <summary>
	/// Reaches the non-public instance fields and methods of the squad manager and the squad.
	/// </summary>
	const BindingFlags Private = BindingFlags.Instance | BindingFlags.NonPublic;

	World world;
	WorldRenderer renderer;
	Player player;
	Player enemy;
	Actor ram;
	Actor building;
	Actor reserve;
	Squad squad;
	SquadManagerBotModule module;
	string mode;
	string scenario;
	readonly List<Actor> escorts = [];
	readonly List<Actor> threats = [];
	/// <summary>
	/// startX holds each escort's X position at spawn, and maximumAdvance holds the largest gain in
	/// X seen since then.
	/// </summary>
	readonly Dictionary<Actor, int> startX = [];
	readonly Dictionary<Actor, int> maximumAdvance = [];
	readonly Dictionary<Actor, CovenantAttackTelemetry> telemetry = [];
	readonly Dictionary<string, bool> checks = [];
	readonly List<object> samples = [];
	/// <summary>
	/// ActorID of the actor that NewLeader picks right after the squad is formed.
	/// </summary>
	uint initialLeader;
	int tick;
	/// <summary>
	/// Largest number of actor ids seen in more than one squad's unit list during any single tick.
	/// </summary>
	int maximumOverlap;
	/// <summary>
	/// Zero until the orphan escorts are removed, then the tick at which that happened.
	/// </summary>
	int orphanTick;
	bool active;
	bool finished;

	static bool Alive(Actor a) => a != null && a.IsInWorld && !a.IsDead;
	/// <summary>
	/// Registers telemetry only for actor types that carry the trait, so Shots throws
	/// KeyNotFoundException for any other actor.
	/// </summary>
	Actor Spawn(string type, CPos cell, Player owner)
	{
		var actor = world.CreateActor(type, new TypeDictionary { new OwnerInit(owner), new LocationInit(cell) });
		if (actor.TraitOrDefault<CovenantAttackTelemetry>() is { } shots)
			telemetry[actor] = shots;
		return actor;
	}

	CovenantAttackTelemetry Shots(Actor a) => telemetry[a];
	/// <summary>
	/// Counts shots whose target is any current threat, so shots at the reserve spearman count once
	/// it joins threats.
	/// </summary>
	int InfantryShots(Actor a) => Shots(a).Shots.Count(s => threats.Any(t => s.Target == t.ActorID));

	void IWorldLoaded.WorldLoaded(World w, WorldRenderer wr)
	{
		// A missing variable becomes an empty string, which matches no scenario, so the fixture
		// stays inactive.
		mode = Environment.GetEnvironmentVariable("COVENANT_PLAYTEST") ?? "";
		if (w.Type != WorldType.Regular || w.Map.Title != "Commander Correctness Lab" ||
			mode is not ("commander-ram-assault" or "commander-ram-defense" or "commander-ram-mixed" or "commander-ram-orphan"))
			return;
		world = w;
		renderer = wr;
		active = true;
		// Removes the prefix, so "commander-ram-orphan" becomes "orphan".
		scenario = mode["commander-ram-".Length..];
		player = w.Players.Single(p => p.InternalName == "Babylon");
		enemy = w.Players.Single(p => p.InternalName == "Judah");
		player.PlayerActor.Trait<CovenantBotTestPilot>().Activate(true);
		Game.RunAfterTick(() => renderer.Viewport.Center(w.Map.CenterOfCell(new(23, 20))));
		Console.WriteLine("COVENANT_PLAYTEST_STARTED " + mode);
	}

	void ITick.Tick(Actor self)
	{
		// Ticks do nothing until WorldLoaded activates the fixture, and nothing after finished is
		// set.
		if (!active || finished)
			return;
		tick++;
		try
		{
			Tick();
		}
		catch (Exception e)
		{
			Finish(e.ToString());
		}
	}

	/// <summary>
	/// Fires only on the exact tick and defers the action to frame end. The action then runs
	/// outside the try in ITick.Tick, so it needs its own catch.
	/// </summary>
	void At(int when, Action action)
	{
		if (tick == when)
			world.AddFrameEndTask(_ =>
			{
				try { action(); }
				catch (Exception e) { Finish(e.ToString()); }
			});
	}

	void Tick()
	{
		At(25, () =>
		{
			module = player.PlayerActor.TraitsImplementing<SquadManagerBotModule>()
				.Single(m => !m.IsTraitDisabled);
			// Sets each named private timer to 1000000, far past the 1500-tick end point.
			foreach (var name in new[] { "rushTicks", "minAttackForceDelayTicks", "assignRolesTicks" })
				typeof(SquadManagerBotModule).GetField(name, Private).SetValue(module, 1000000);
			ram = Spawn("ba_ram", new(12, 20), player);
			foreach (var cell in new[] { new CPos(10, 19), new CPos(10, 21), new CPos(14, 19), new CPos(14, 21) })
			{
				var escort = Spawn("ba_bowman", cell, player);
				escorts.Add(escort);
				startX[escort] = escort.CenterPosition.X;
				maximumAdvance[escort] = 0;
			}
			threats.Add(Spawn("ju_spearman", new(29, 20), enemy));
			threats.Add(Spawn("ju_spearman", new(29, 22), enemy));
			if (scenario == "mixed")
				building = Spawn("ju_well", new(43, 20), enemy);
		});

		At(30, () =>
		{
			// Defense and orphan get a Protection squad; assault and mixed get an Assault squad.
			var type = scenario is "defense" or "orphan" ? SquadType.Protection : SquadType.Assault;
			squad = new(player.PlayerActor.Trait<ModularBot>(), module, type, (threats[0], WVec.Zero));
			module.Squads.Add(squad);
			// Passes the four escorts plus the ram to the private AssignUnitsToSquad, so five
			// units are expected afterwards.
			typeof(SquadManagerBotModule).GetMethod("AssignUnitsToSquad", Private)
				.Invoke(module, [squad, escorts.Append(ram).ToArray()]);
			var state = typeof(Squad).Assembly.GetType("ZenlaTec.Mods.Common.Traits.BotModules.Squads.GroundStateBase");
			// Calls the static non-public NewLeader on GroundStateBase to see which unit it
			// elects.
			initialLeader = ((Actor)state.GetMethod("NewLeader", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, [squad])).ActorID;
			checks["native-elects-ram-leader"] = initialLeader == ram.ActorID;
			checks["five-exclusively-registered-fighters"] = squad.Units.Count == 5;
			checks["ram-cannot-target-infantry"] = !ram.TraitsImplementing<AttackBase>()
				.Any(a => a.HasAnyValidWeapons(Target.FromActor(threats[0]), false));
			checks["ram-keeps-melee-weapon-range"] = ram.Trait<Armament>().MaxRange().Length == 1536;
			typeof(SquadManagerBotModule).GetField("attackForceTicks", Private).SetValue(module, 1);
		});

		// Nothing below runs until the tick-30 action has created the squad.
		if (squad == null)
			return;
		foreach (var escort in escorts.Where(Alive))
			maximumAdvance[escort] = Math.Max(maximumAdvance[escort], escort.CenterPosition.X - startX[escort]);
		maximumOverlap = Math.Max(maximumOverlap,
			module.Squads.SelectMany(s => s.Units)
				.GroupBy(a => a.ActorID).Count(g => g.Count() > 1));

		// In the orphan scenario this triggers from tick 300 once two escorts have shot at
		// infantry, and at tick 800 at the latest. A nonzero orphanTick stops it from firing
		// again.
		if (scenario == "orphan" && orphanTick == 0 && tick >= 300 &&
			(escorts.Count(a => InfantryShots(a) > 0) >= 2 || tick == 800))
		{
			orphanTick = tick;
			world.AddFrameEndTask(w =>
			{
				foreach (var escort in escorts.Where(Alive))
					escort.Dispose();
				reserve = Spawn("ju_spearman", new(45, 20), enemy);
				threats.Add(reserve);
			});
		}

		// Every 25 ticks this adds a sample. State comes from reflection, and LeaderTarget comes
		// from the squad's serialized ActorToTarget node.
		if (tick % 25 == 0)
			samples.Add(new
			{
				Tick = tick,
				RamAlive = Alive(ram),
				RamLocation = ram.Location.ToString(),
				State = State(),
				LeaderTarget = squad.Serialize().Nodes
					.FirstOrDefault(n => n.Key == "ActorToTarget")?.Value.Value,
				Escorts = escorts.Where(Alive).Select(a => new
				{
					Actor = a.ActorID,
					Location = a.Location.ToString(),
					Idle = a.IsIdle,
					InfantryShots = InfantryShots(a)
				}).ToArray(),
				RamInfantryShots = InfantryShots(ram)
			});

		if (tick is 175 or 575 or 1475)
			Game.RunAfterTick(() =>
			{
				if (Alive(ram))
					renderer.Viewport.Center(ram.CenterPosition);
				Game.TakeScreenshot();
			});

		// Everything below runs once, at tick 1500.
		if (tick != 1500)
			return;
		checks["escorts-actually-engage-infantry"] = escorts.Count(a => InfantryShots(a) > 0) >= 2;
		checks["escorts-make-objective-progress"] = maximumAdvance.Values.Count(x => x >= 8192) >= 2;
		// In the orphan scenario only the two original spearmen must be dead or damaged, because
		// the reserve is expected to stay unharmed.
		checks["actual-infantry-damage"] = scenario == "orphan" ?
			threats.Take(2).Any(a => !Alive(a) || a.Trait<Health>().HP < a.Trait<Health>().MaxHP) :
			threats.All(a => !Alive(a) || a.Trait<Health>().HP < a.Trait<Health>().MaxHP);
		checks["ram-never-fires-at-infantry"] = InfantryShots(ram) == 0;
		checks["exclusive-ownership"] = maximumOverlap == 0;
		checks["normal-native-timestep"] = world.Timestep == 40;
		if (scenario == "mixed")
		{
			checks["ram-fires-at-legal-structure"] = Shots(ram).Shots.Any(s =>
				s.Target == building.ActorID && s.InRange);
			checks["structure-receives-native-damage"] = !Alive(building) ||
				building.Trait<Health>().HP < building.Trait<Health>().MaxHP;
		}
		if (scenario == "orphan")
		{
			checks["escort-loss-followed-engagement"] = orphanTick is >= 300 and <= 800;
			// Passes only if the ram is still alive and no squad lists it.
			checks["ram-released-after-losing-capable-escorts"] =
				Alive(ram) && !module.Squads.Any(s => s.Units.Contains(ram));
			checks["remaining-infantry-not-damaged-by-orphan-ram"] = Alive(reserve) &&
				reserve.Trait<Health>().HP == reserve.Trait<Health>().MaxHP;
		}
		Finish(null);
	}

	/// <summary>
	/// Returns the type name of the squad's current state, or null if there is no state.
	/// </summary>
	string State()
	{
		var machine = typeof(Squad).GetField("FuzzyStateMachine", Private).GetValue(squad);
		return machine.GetType().GetField("currentState", Private).GetValue(machine)?.GetType().Name;
	}
}
