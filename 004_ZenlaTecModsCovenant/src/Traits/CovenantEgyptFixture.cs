/*
 * Runs a scripted playtest on the "Egypt Proving Ground" map, but only when COVENANT_PLAYTEST is
 * "egypt-core". It records named pass/fail checks and a timeline of events as it goes. The steps
 * build on each other. RecordStart snapshots actor IDs and removes the levy yard, so the
 * prerequisite checks can expect infantry to be locked and orders to be refused. RestoreLevyYard
 * and StartPaidProduction then unlock and buy units, and StageMovers picks them out through
 * Produced, which depends on the baseline of IDs. Any exception in a step ends the run through
 * Finish, which writes the JSON report to COVENANT_TEST_OUTPUT, prints the verdict, then takes a
 * screenshot and exits.
 */
using System.Collections.Immutable; using System.Linq; using System.Text.Json; using ZenlaTec; using ZenlaTec.Graphics; using ZenlaTec.Mods.Common.Activities; using ZenlaTec.Mods.Common.HitShapes; using ZenlaTec.Mods.Common.Orders; using ZenlaTec.Mods.Common.Projectiles; using ZenlaTec.Mods.Common.Traits; using ZenlaTec.Mods.Common.Traits.Air;
using ZenlaTec.Primitives; using ZenlaTec.Traits; using ZenlaTec.Network; using ZenlaTec.Mods.Common.Terrain; using ZenlaTec.FileSystem; using ZenlaTec.Mods.Common.UtilityCommands;
using ZenlaTec.Activities; using System;
using System.Collections.Generic;
using System.IO;
using ZenlaTec.Mods.Common.Warheads;
namespace ZenlaTec.Mods.Covenant.Traits {
public sealed partial class CovenantEgyptFixture : IWorldLoaded, ITick
{
	/// <summary>
	/// Set in WorldLoaded; economy and both queues stay null unless the playtest is active, and
	/// Tick returns early in that case.
	/// </summary>
	World world; WorldRenderer renderer; Player player, enemy; PlayerResources economy; ProductionQueue infantry, buildings; Actor[] originalCarts;
	/// <summary>
	/// baseline holds the actor IDs present at the latest snapshot, so Produced returns only actors
	/// created after it; checks keeps one result per name, and a recheck overwrites it.
	/// </summary>
	HashSet<uint> baseline; readonly Dictionary<string, bool> checks = new();
	readonly List<object> events = new();
	/// <summary>
	/// Keyed by the two starting carts, which RecordStart seeds; DeliveredEnough reads delivered by
	/// indexer and throws for any actor not seeded there.
	/// </summary>
	readonly Dictionary<Actor, int> cargo = new(), delivered = new();
	/// <summary>
	/// Per-mover sets created in StageMovers: directions gathers distinct headings, and each
	/// resting set must end with exactly one entry for no-idle-jitter to pass.
	/// </summary>
	readonly Dictionary<Actor, HashSet<int>> directions = new(), restingFacings = new();
	readonly Dictionary<Actor, HashSet<WPos>> restingPositions = new();
	readonly Dictionary<Actor, WPos> previous = new();
	readonly Dictionary<Actor, CPos> goals = new(), stagingGoals = new();
	readonly HashSet<Actor> stagedStops = new();
	readonly Dictionary<Actor, CovenantAttackTelemetry> attackTelemetry = new();
	readonly List<Actor> movers = new(), targets = new();
	readonly HashSet<uint> exited = new();
	readonly HashSet<string> placed = new();
	/// <summary>
	/// tick counts playtest ticks; while movementStart is 0, FinishMovement and StartFights do
	/// nothing.
	/// </summary>
	int tick, spentAtStart, arrivedLegs, movementFacingErrors, accepted, movementStart;
	CVec movementOffset;
	bool active, finished;
	static readonly string[] Core = { "eg_palace","eg_granary","eg_well","eg_levy_yard","eg_servant_cart","eg_spearman","eg_archer" };
	/// <summary>
	/// Eight one-cell offsets, one per compass direction, starting at (0,-1) and stepping round
	/// each neighbour in turn.
	/// </summary>
	static readonly CVec[] Compass = { new(0,-1), new(-1,-1), new(-1,0), new(-1,1), new(0,1), new(1,1), new(1,0), new(1,-1) };
	/// <summary>
	/// Null, removed and dead actors all count as gone.
	/// </summary>
	static bool Alive(Actor actor) { return actor != null && actor.IsInWorld && !actor.IsDead; }
	/// <summary>
	/// Overwrites any earlier result for the same name but appends an event every time, so events
	/// keeps the full history while checks keeps only the latest result.
	/// </summary>
	void Check(string name, bool passed) { checks[name] = passed; events.Add(new { tick, check = name, passed }); if (!passed) Console.WriteLine("COVENANT_EGYPT_CHECK_FAILED " + name); }
	/// <summary>
	/// Fires only on the exact tick given; the action runs at frame end, and a throw from it ends
	/// the run as a failure through Finish.
	/// </summary>
	void At(int when, Action action) { if (tick == when) world.AddFrameEndTask(_ => { try { action(); } catch (Exception e) { Finish(e.ToString()); } }); }
	void Move(Actor actor, CPos cell) { world.IssueOrder(new Order("Move", actor, Target.FromCell(world, cell), false)); }
	Actor Spawn(string type, CPos cell, Player owner) { return world.CreateActor(type, new TypeDictionary { new OwnerInit(owner), new LocationInit(cell) }); }
	/// <summary>
	/// Recomputed on every read: the player's living actors whose IDs are not in the current
	/// baseline.
	/// </summary>
	Actor[] Produced { get { return world.Actors.Where(a => a.Owner == player && Alive(a) && !baseline.Contains(a.ActorID)).ToArray(); } }
	void IWorldLoaded.WorldLoaded(World w, WorldRenderer wr)
	{
		// Other world types and maps return before any field is set.
		if (w.Type != WorldType.Regular || w.Map.Title != "Egypt Proving Ground") return;
		world = w; renderer = wr;
		player = w.Players.Single(p => p.InternalName == "Egypt"); enemy = w.Players.Single(p => p.InternalName == "Judah");
		Game.RunAfterTick(() => renderer.Viewport.Center(w.Map.CenterOfCell(new CPos(17, 32))));
		// Only the exact value "egypt-core" turns the fixture on; any other value, or none, leaves
		// Tick returning at once.
		active = Environment.GetEnvironmentVariable("COVENANT_PLAYTEST") == "egypt-core";
		if (!active) return;
		// Spent is snapshotted so that later checks compare only what was spent during the run.
		economy = player.PlayerActor.Trait<PlayerResources>(); spentAtStart = economy.Spent;
		// Single throws unless the player has exactly one Infantry queue and exactly one Building
		// queue.
		infantry = player.PlayerActor.TraitsImplementing<ProductionQueue>().Single(q => q.Info.Type == "Infantry");
		buildings = player.PlayerActor.TraitsImplementing<ProductionQueue>().Single(q => q.Info.Type == "Building");
		Console.WriteLine("COVENANT_PLAYTEST_STARTED egypt-core");
	}
	void ITick.Tick(Actor self)
	{
		// tick increments before the step runs, so the first step sees tick 1; once finished is
		// set, no further steps run.
		if (!active || finished) return; tick++;
		try { Tick(); } catch (Exception e) { Finish(e.ToString()); }
	}
	void ObserveArrival()
	{
		// A leg counts only when there are exactly three goals and every goal actor is alive on
		// its goal cell; with two of three arrived, arrival is false and arrivedLegs is unchanged.
		bool now = goals.Count == 3 && goals.All(p => Alive(p.Key) && p.Key.Location == p.Value);
		if (now) arrivedLegs++;
		events.Add(new {tick, arrival = now, goals = goals.Select(p => new {actor=p.Key.Info.Name, at=p.Key.Location.ToString(), goal=p.Value.ToString()}).ToArray()});
	}
	void PlaceBuildings()
	{
		string[] buildable = { "eg_well","eg_levy_yard","eg_granary" };
		for (int i = 0; i < buildable.Length; i++) {
			string type = buildable[i];
			// A type already standing counts as placed and is skipped, so no second copy is
			// placed.
			if (Produced.Any(a => a.Info.Name == type)) { placed.Add(type); continue; }
			// Placement is tried only on every tenth tick, and only for a type whose queued item
			// is done.
			if (tick % 10 != 0 || !buildings.AllQueued().Any(q => q.Item == type && q.Done)) continue;
			var info = world.Map.Rules.Actors[type]; var building = info.TraitInfo<BuildingInfo>();
			// Scans the cells within 12 of (12,28) and orders placement at the first cell that is
			// both placeable and close enough to the base, then stops scanning for that type.
			foreach (var cell in world.Map.FindTilesInCircle(new CPos(12,28), 12))
				if (BuildingUtils.CanPlaceBuilding(world, cell, info, building, null) && building.IsCloseEnoughToBase(world, player, info, cell))
				{ world.IssueOrder(new Order("PlaceBuilding", player.PlayerActor, Target.FromCell(world, cell), false) { TargetString = type, ExtraData = player.PlayerActor.ActorID }); break; }
		}
	}
	void WriteProgress()
	{
		// Writes progress.json next to the final report path; if the variable is unset, the
		// directory is null and CreateDirectory throws.
		var dir = Path.GetDirectoryName(Environment.GetEnvironmentVariable("COVENANT_TEST_OUTPUT"));
		Directory.CreateDirectory(dir!);
		File.WriteAllText(Path.Combine(dir!, "progress.json"), JsonSerializer.Serialize(new{tick, checks, spent=economy.Spent-spentAtStart, earned=economy.Earned,
			arrivedLegs, movementFacingErrors, movementStart, delivered=delivered.Select(p=>new{actor=p.Key.ActorID,value=p.Value}),
			live=world.Actors.Where(a=>a.Owner==player&&Alive(a)&&a.OccupiesSpace!=null).Select(a=>new{actor=a.Info.Name,at=a.Location.ToString(),activity=a.CurrentActivity?.GetType().Name})}, new JsonSerializerOptions{WriteIndented=true}));
	}
	void Finish(string error = null)
	{
		if (finished) return; finished = true;
		// Passing needs no error, at least 16 recorded checks and every one of them true; for
		// example, 15 passing checks still give a failed verdict.
		bool passed = error == null && checks.Count >= 16 && checks.Values.All(v => v);
		string output = Environment.GetEnvironmentVariable("COVENANT_TEST_OUTPUT")!;
		try
		{
			Directory.CreateDirectory(Path.GetDirectoryName(output)!);
			File.WriteAllText(output, JsonSerializer.Serialize(new {
				mode="egypt-core", passed, tick, error, map=world.Map.Title, timestep=world.Timestep, checks, events, arrivedLegs,
				movementFacingErrors, movementStart, spent=economy.Spent-spentAtStart, baseline=3080, accepted,
				delivered=delivered.Select(p=>new{actor=p.Key.ActorID,value=p.Value}), movement=movers.Select(a=>new{actor=a.Info.Name,directions=directions[a].Count,resting=restingPositions[a].Count,facing=restingFacings[a].Count,attacks=attackTelemetry.TryGetValue(a,out var t)?t.Shots.Count:0}),
				claim="Three unit types, eight two-cell legs on a flat map, two harvesters, paid production and two directed infantry fights. Not full roster, sorcery, siege, large-army or full-match acceptance." }, new JsonSerializerOptions{WriteIndented=true}));
		}
		catch (Exception e) { passed = false; Console.WriteLine(e.ToString()); }
		// A failed report write has already set passed to false, so the verdict printed here is
		// FAILED.
		Console.WriteLine("COVENANT_PLAYTEST_" + (passed?"PASSED":"FAILED") + " egypt-core");
		// The screenshot is taken after one second and the game exits after two.
		Game.RunAfterDelay(1000, Game.TakeScreenshot); Game.RunAfterDelay(2000, Game.Exit);
	}
	/// <summary>
	/// Takes the first baseline of IDs, records each starting cart's stored contents with zero
	/// delivered, and checks the palette and conditions before the levy yard is removed.
	/// </summary>
	void RecordStart(){baseline=world.Actors.Select(a=>a.ActorID).ToHashSet();
			originalCarts=world.Actors.Where(a=>a.Owner==player&&a.Info.Name=="eg_servant_cart").ToArray();
			foreach(var c in originalCarts){cargo[c]=c.Trait<ZenlaTec.Traits.IStoresResources>().ContentsSum;delivered[c]=0;}
			Check("two-native-starting-carts",originalCarts.Length==2);
			// Every item in every production queue must appear in the roster's Units or Buildings
			// list.
			Check("palette-isolated",player.PlayerActor.TraitsImplementing<ProductionQueue>().SelectMany(q=>q.AllItems()).All(a=>CovenantEgyptRoster.Units.Concat(CovenantEgyptRoster.Buildings).Contains(a.Name)));
			Check("no-judah-spiritual-conditions",Core.All(id=>!world.Map.Rules.Actors[id].TraitInfos<ExternalConditionInfo>().Any(c=>c.Condition=="covenant-rally"||c.Condition=="priest-encouragement")));
			// Single throws unless exactly one Egyptian levy yard exists; disposing it sets up the
			// locked-prerequisite steps that follow.
			world.Actors.Single(a=>a.Owner==player&&a.Info.Name=="eg_levy_yard").Dispose();}
	void CheckPrerequisiteLoss()
	{
		// With the levy yard gone, neither infantry type may be buildable; the three production
		// orders that follow, one of them for a Judah unit, must all be refused.
		Check("prerequisite-loss",!infantry.CanBuild(world.Map.Rules.Actors["eg_spearman"])&&!infantry.CanBuild(world.Map.Rules.Actors["eg_archer"]));
		world.IssueOrder(Order.StartProduction(player.PlayerActor,"eg_spearman",1,true));world.IssueOrder(Order.StartProduction(player.PlayerActor,"eg_archer",1,true));
		world.IssueOrder(Order.StartProduction(player.PlayerActor,"ju_spearman",1,true));
	}
	/// <summary>
	/// Passes only if the infantry queue is empty and spending is unchanged since WorldLoaded.
	/// </summary>
	void CheckRejectedOrders(){Check("rejected-locked-orders",!infantry.AllQueued().Any()&&economy.Spent==spentAtStart);}
	void RestoreLevyYard(){Spawn("eg_levy_yard",new CPos(8,36),player);}
	/// <summary>
	/// Resets baseline first, so Produced afterwards returns only what this paid production makes.
	/// </summary>
	void StartPaidProduction(){baseline=world.Actors.Select(a=>a.ActorID).ToHashSet();Check("prerequisite-restoration",infantry.CanBuild(world.Map.Rules.Actors["eg_spearman"])&&infantry.CanBuild(world.Map.Rules.Actors["eg_archer"]));
			foreach(string t in new[]{"eg_spearman","eg_archer","eg_servant_cart","eg_well","eg_levy_yard","eg_granary"})world.IssueOrder(Order.StartProduction(player.PlayerActor,t,1,true));
	}
	void StageMovers(){movers.AddRange(Produced.Where(a=>a.Info.Name is "eg_spearman" or "eg_archer" or "eg_servant_cart").OrderBy(a=>a.Info.Name));
			// Expects one spearman, one archer and one cart. Sorted by name they go to staging
			// cells on row 40 at x 24, 29 and 34: the archer at 24, the cart at 29 and the
			// spearman at 34.
			Check("paid-unit-count",movers.Count==3);for(int i=0;i<movers.Count;i++){var u=movers[i];stagingGoals[u]=new CPos(24+i*5,40);Move(u,stagingGoals[u]);
			// Telemetry is kept only for movers that carry the trait, so the report shows 0
			// attacks for the others.
			directions[u]=new HashSet<int>();restingPositions[u]=new HashSet<WPos>();restingFacings[u]=new HashSet<int>();previous[u]=u.CenterPosition;if(u.TraitOrDefault<CovenantAttackTelemetry>() is {} telemetry)attackTelemetry[u]=telemetry;}}
	bool ReachedStaging(Actor a){return Alive(a)&&a.Location==stagingGoals[a]&&a.IsIdle;}
	bool RestingAtStaging(Actor a){return Alive(a)&&a.Location==stagingGoals[a]&&a.IsIdle;}
	/// <summary>
	/// Samples arrival one last time, requires eight arrived legs with all eight headings seen by
	/// each mover and no facing errors, then orders the living movers to stop.
	/// </summary>
	void FinishMovement(){if(movementStart==0) return;
			ObserveArrival();
			Check("eight-way-travel",movers.Count==3&&arrivedLegs==8&&directions.Values.All(d=>d.Count==8));Check("movement-facing",movementFacingErrors==0);foreach(var a in movers.Where(Alive))world.IssueOrder(new Order("Stop",a,false));}
	/// <summary>
	/// Requires every mover alive with one resting position and one facing. Then each non-cart
	/// mover gets a Judah shield guard spawned two cells east of it and an order to attack that
	/// guard.
	/// </summary>
	void StartFights(){if(movementStart==0) return;Check("no-idle-jitter",movers.All(Alive)&&restingPositions.Values.All(p=>p.Count==1)&&restingFacings.Values.All(f=>f.Count==1));var combatants=movers.Where(a=>a.Info.Name!="eg_servant_cart").ToArray();foreach(var u in combatants){var target=Spawn("ju_shield_guard",u.Location+new CVec(2,0),enemy);targets.Add(target);world.IssueOrder(new Order("Attack",u,Target.FromActor(target),false));}
			Game.RunAfterTick(()=>renderer.Viewport.Center(world.Map.CenterOfCell(new CPos(29,39))));}
	void CenterOnFights(){renderer.Viewport.Center(world.Map.CenterOfCell(new CPos(29,39)));}
	bool HasExited(Actor a){return exited.Contains(a.ActorID);}
	bool IsOwnGranary(Actor a){return a.Owner==player&&a.Info.Name=="eg_granary";}
	/// <summary>
	/// A cart counts as done once it has delivered 12 or more.
	/// </summary>
	bool DeliveredEnough(Actor a){return delivered[a]>=12;}
}
}
