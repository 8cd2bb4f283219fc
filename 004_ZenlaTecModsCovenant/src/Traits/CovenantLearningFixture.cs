/*
 * Runs a fixed series of scripted two-army combat rounds from a JSON plan and writes a JSON report
 * before exiting the game. WorldLoaded checks the environment, the map and the plan, then turns
 * the fixture on. From then on Tick drives every round: Prepare clears the field and spawns both
 * armies at a frame end, Commands issues orders at age 10, snapshots are taken every 25 ticks, and
 * Complete audits and records the round once one side is eliminated or the tick budget runs out.
 * The fields tick, next, started and index carry this schedule between calls, and any exception
 * ends the run through Finish.
 */
using System;
using System.IO;
using System.Text.Json;
using ZenlaTec.Graphics;
using ZenlaTec.Network;
using ZenlaTec.Primitives;
using ZenlaTec.Traits;
using ZenlaTec.Mods.Common.Traits;
using ZenlaTec.Mods.Common.Orders;
using System.Collections.Generic;
using System.Linq;

namespace ZenlaTec.Mods.Covenant.Traits
{
    public sealed class CovenantLearningFixture : IWorldLoaded, ITick
    {
        /// <summary>
        /// One unit kind in an army: Count copies of Type are spawned, and Cost and Work must equal
        /// the actor's own cost and build duration in the rules.
        /// </summary>
        public record Entry(string Type, string BaseType, int Count,int Cost,int Work);
        /// <summary>
        /// One round. Prepare accepts only west/east, compact/ranks, attack-move/defend, an even
        /// Gap of 4 to 24 and BudgetTicks of 250 to 1500; GrainBudget is checked only under schema
        /// 2.
        /// </summary>
        public record Experiment(string Id,string Group,string Side,string Formation,
            string Command,int Gap,int BudgetTicks,Entry[] A,Entry[] B,int GrainBudget);
        /// <summary>
        /// CaptureEvery of 0 turns screenshots off; WorldLoaded accepts 1 to 512 Cases.
        /// </summary>
        public record Plan(int SchemaVersion,int Seed,int CaptureEvery,Experiment[] Cases);
        /// <summary>
        /// Bookkeeping for one spawned actor. Water is the negated sum of enabled Power, so a unit
        /// that draws power gets a positive value, and Prepare rejects any Water of zero or less.
        /// </summary>
        sealed class Fighter {
            public Actor Actor; public Health Health; public CovenantAttackTelemetry Trace;
            public Entry Entry;
            public int InitialHP,Cost,Work,Water,Commands;
            public string InitialCell,Order,TargetCell;
        }
        World world; OrderManager manager; WorldRenderer renderer; Plan plan;
        readonly List<Fighter> a=new(),b=new();
        readonly List<object> rounds=new(),trace=new();
        /// <summary>
        /// next starts at 25, so the first round is prepared on tick 25. A started value of 0 means
        /// no round is running.
        /// </summary>
        bool active,finished,accelerated; int tick,next=25,index,started,outcomeAt,lastFrame,lastRenderTick,maximumRenderGap;
        int boundaryProjectiles;
        string outcome;
        readonly System.Diagnostics.Stopwatch elapsed=new();
        /// <summary>
        /// Valid only while index is below Cases.Length; Complete calls Finish as soon as index
        /// reaches that length.
        /// </summary>
        Experiment Current=>plan.Cases[index];
        static bool Alive(Fighter f)=>f.Actor.IsInWorld && !f.Actor.IsDead;

        /// <summary>
        /// Mirrors x around 71 for the east side, so x=30 becomes 41; y is never changed.
        /// </summary>
        CPos Cell(int x,int y)=>new(Current.Side=="east"?71-x:x,y);
        /// <summary>
        /// The fixture stays inactive unless the variable, a regular world and the map title all
        /// match; Tick then returns at once.
        /// </summary>
        void IWorldLoaded.WorldLoaded(World w, WorldRenderer wr) {
            if (Environment.GetEnvironmentVariable("COVENANT_PLAYTEST")!="balance-learning"
                || w.Type!=WorldType.Regular||w.Map.Title!="Balance Learning Lab") return;
            world=w; renderer=wr;
            try {
                // The order manager is read from a non-public World field. A missing field throws,
                // and the catch below reports it through Finish.
                manager=(OrderManager)typeof(World).GetField("OrderManager",System.Reflection.BindingFlags.Instance|System.Reflection.BindingFlags.NonPublic)!.GetValue(w)!;
                var path=Environment.GetEnvironmentVariable("COVENANT_BALANCE_PLAN");
                // A null path becomes "" and fails this check.
                if (!Path.IsPathFullyQualified(path??"")) throw new InvalidDataException("Need an absolute learning plan.");
                plan=JsonSerializer.Deserialize<Plan>(File.ReadAllText(path),
                    new JsonSerializerOptions { PropertyNameCaseInsensitive=true })!;
                // The run must be a single human client on a non-dedicated, non-replay world with
                // 40 ms timesteps, and its seed must match the plan's.
                if (plan.SchemaVersion is not (1 or 2) ||plan.Cases.Length is <1 or>512
                    ||plan.CaptureEvery<0||w.Timestep!=40||w.LobbyInfo.GlobalSettings.RandomSeed!=plan.Seed
                    ||!ReferenceEquals(manager.World,w)||manager.LobbyInfo.GlobalSettings.Dedicated
                    ||manager.LobbyInfo.Clients.Count(c=>!c.IsBot)!=1||w.IsReplay)
                    throw new InvalidDataException("Invalid single-client native learning scope.");
                var rate=Environment.GetEnvironmentVariable("COVENANT_BALANCE_ACCELERATE");
                // Only the exact strings "0" and "1" are accepted, so the mode can never be left
                // to a default.
                if (rate is not ("0"or"1")) throw new InvalidDataException("Declare scheduler mode explicitly.");
                accelerated=rate=="1";
                // Tick re-applies this scale on every tick, keeping it in force after the setup.
                manager.ReceiveTickScale(accelerated?0.025f:1f);
                active=true; elapsed.Start();
                Game.RunAfterTick(()=>renderer.Viewport.Center(w.Map.CenterOfCell(new CPos(36,35))));
            } catch (Exception e) { Finish(e.ToString()); }
        }
        /// <summary>
        /// n counts across all entries, so the second entry's units continue the formation where
        /// the first entry's stopped.
        /// </summary>
        void Spawn(Entry[] entries,List<Fighter> group,bool left) {
            var n=0;
            foreach(var e in entries) {
                // Each entry allows 1 to 32 units, and base types are limited to the three
                // prefixes that pick an owner below.
                if (e.Count is <1 or>32||!e.Type.StartsWith("bal_",StringComparison.Ordinal)
                    ||!e.BaseType.StartsWith("eg_",StringComparison.Ordinal)&&!e.BaseType.StartsWith("ju_",StringComparison.Ordinal)
                    &&!e.BaseType.StartsWith("ba_",StringComparison.Ordinal))
                    throw new InvalidDataException("Invalid experimental actor.");
                var info=world.Map.Rules.Actors[e.Type]; var baseInfo=world.Map.Rules.Actors[e.BaseType];
                // The experimental actor may differ from its base actor only in cost and build
                // time as declared; hit points must stay the same.
                if (info.TraitInfo<ValuedInfo>().Cost!=e.Cost
                    ||info.TraitInfo<BuildableInfo>().BuildDuration!=e.Work
                    ||info.TraitInfo<HealthInfo>().HP!=baseInfo.TraitInfo<HealthInfo>().HP)
                    throw new InvalidDataException("Native economic alias mismatch or undeclared health change.");
                // Single throws unless exactly one player has the chosen internal name.
                var owner=world.Players.Single(p=>p.InternalName==(e.BaseType.StartsWith("eg_",StringComparison.Ordinal)?"Egypt":e.BaseType.StartsWith("ba_",StringComparison.Ordinal)?"Babylon":"Judah"));
                for(var i=0;i<e.Count;i++,n++) {
                    // Compact, Gap 8, left, n=5: x=36-(4+1)=31 and y=31+1=32. Ranks, n=7:
                    // x=36-(4+2)=30 and y=29+2*2=33. Cell then mirrors these for east.
                    var x=36+(left?-1:1)*(Current.Gap/2+(Current.Formation=="compact"?n/4:n/5*2));
                    var y=Current.Formation=="compact"?31+n%4:29+n%5*2;
                    var cell=Cell(x,y);
                    if (!world.Map.Contains(cell)) throw new InvalidDataException("Formation outside map.");
                    var created=world.CreateActor(e.Type,new TypeDictionary {
                        new OwnerInit(owner),new LocationInit(cell),
                        new StanceInit(info.TraitInfo<AutoTargetInfo>(),UnitStance.Defend)});
                    var health=created.Trait<Health>();
                    group.Add(new Fighter{Actor=created,Entry=e,Health=health,InitialHP=health.HP,
                        Trace=created.Trait<CovenantAttackTelemetry>(),Cost=e.Cost,Work=e.Work,
                        InitialCell=cell.ToString(),
                        Water=-created.TraitsImplementing<Power>().Where(p=>!p.IsTraitDisabled)
                            .Sum(p=>p.GetEnabledPower())});
                }
            }
        }
        /// <summary>
        /// Runs at a frame end. It resets the field, spawns both armies from the current case and
        /// rejects any army that breaks the experiment's rules.
        /// </summary>
        void Prepare() {
            if (Current.Side is not ("west"or"east")||Current.Formation is not("compact"or"ranks")
                ||Current.Command is not("attack-move"or"defend")||Current.BudgetTicks is <250 or>1500
                ||Current.Gap is<4 or>24||Current.Gap%2!=0) throw new InvalidDataException("Invalid experiment.");
            // Reset each round, so schema 1 always reports 0.
            boundaryProjectiles=0;
            if (plan.SchemaVersion==2) {
                // Any lingering projectile is removed as an explicit declared boundary,
                // counted per round rather than an uncounted omission.
                boundaryProjectiles=world.Effects.Count(e=>e is ZenlaTec.GameRules.IProjectile);
                world.RemoveAll(e=>e is ZenlaTec.GameRules.IProjectile);
                if (world.Effects.Any(e=>e is ZenlaTec.GameRules.IProjectile))
                    throw new InvalidDataException("Learning boundary still has projectiles.");
            }
            // ToArray takes a copy first, so disposing actors does not change the sequence being
            // walked. Every actor with health is removed, not just the fighters.
            foreach(var actor in world.Actors.Where(x=>x.Info.HasTraitInfo<HealthInfo>()).ToArray()) actor.Dispose();
            // Setting started to the current tick starts the round, and Tick measures age from it.
            a.Clear(); b.Clear(); outcome=null; outcomeAt=0; started=tick;
            Spawn(Current.A,a,left:true); Spawn(Current.B,b,left:false);
            if (plan.SchemaVersion==2) {
                // Each side's total declared cost must fit within the budget, and the budget must
                // lie between 1500 and 3000.
                if (Current.GrainBudget is<1500 or>3000
                    ||a.Sum(f=>f.Cost)>Current.GrainBudget||b.Sum(f=>f.Cost)>Current.GrainBudget)
                    throw new InvalidDataException("Declared native army exceeds its experimental funding.");
            }
            // Checks both armies: 1 to 32 units per side, every cross pair at war, full health,
            // positive power draw and the Defend stance.
            if (a.Count is <1 or>32 || b.Count is <1 or>32
                || a.Any(f=>b.Any(g=>f.Actor.Owner.RelationshipWith(g.Actor.Owner)!=PlayerRelationship.Enemy))
                || a.Concat(b).Any(f=>f.InitialHP!=f.Health.MaxHP || f.Water<=0
                    || f.Actor.Trait<AutoTarget>().Stance!=UnitStance.Defend))
                throw new InvalidDataException("Invalid native army.");
        }
        /// <summary>
        /// Called at age 10. Under defend, orders stay "none" with zero commands; otherwise each
        /// unit attack-moves to the opponent's side of the centre on row 34. With Gap 8, A aims at
        /// x=40 and B at x=32, before mirroring.
        /// </summary>
        void Commands() {
            foreach(var side in new[]{a,b}) foreach(var f in side) {
                f.Order="none";
                if (Current.Command=="defend") continue;
                var cell=Cell(36+(ReferenceEquals(side,a)?1:-1)*Current.Gap/2,34);
                world.IssueOrder(new Order("AttackMove",f.Actor,
                    Target.FromCell(world,cell),false));
                f.Commands++;
                f.Order="AttackMove";
                f.TargetCell=cell.ToString();
            }
        }
        /// <summary>
        /// All ticks are made relative to the round's start. grain is the budget left unspent under
        /// schema 2 and 0 otherwise.
        /// </summary>
        object Army(List<Fighter> group)=>new{
            cost=group.Sum(f=>f.Cost),work=group.Sum(f=>f.Work),power=group.Sum(f=>f.Water),
            grain=plan.SchemaVersion==2?Current.GrainBudget-group.Sum(f=>f.Cost):0,
            survivors=group.Count(Alive),
            actors=group.Select(f=>new{id=f.Actor.ActorID,type=f.Entry.Type,baseType=f.Entry.BaseType,cost=f.Cost,
                work=f.Work,power=f.Water,initialHP=f.InitialHP,
                finalHP=Alive(f)?f.Health.HP:0,survived=Alive(f),
                initialCell=f.InitialCell,owner=f.Actor.Owner.InternalName,
                f.Commands,f.Order,f.TargetCell,
                eliminatedTick=f.Trace.KilledAt is null?(int?)null:f.Trace.KilledAt.Value-started,
                crushedTick=f.Trace.CrushedAt is null?(int?)null:f.Trace.CrushedAt.Value-started,
                f.Trace.FriendlyDamage,f.Trace.HostileDamage,
                shots=f.Trace.Shots.Select(s=>s with{Tick=s.Tick-started}).ToArray(),
                preparations=f.Trace.Preparations.Select(s=>s with{Tick=s.Tick-started}).ToArray(),
                authorizations=f.Trace.FireAuthorizations.Select(s=>s with{LaunchTick=s.LaunchTick-started}).ToArray()
            }).ToArray()};
        void Complete() {
            // A side wins only if it has a survivor and the other has none; if both still have
            // units, the round is unresolved.
            var winner=!a.Any(Alive)&&!b.Any(Alive)?"mutual-elimination":
                !b.Any(Alive)?"a-wins":!a.Any(Alive)?"b-wins":"unresolved";
            // A fixed-budget draw is censored. A successfully resolved encounter
            // notes its elimination time and waits a short declared cleanup period
            // for hit/malfunction effects to finish; censoring is not a 750 tick rule.
            if (winner=="unresolved"&&tick-started!=Current.BudgetTicks)
                throw new InvalidDataException("Early censoring.");
            // The audit needs exactly one command per unit under attack-move, no friendly damage,
            // KilledAt set exactly for dead units, every preparation in range, every authorization
            // matched, and one authorization with a shot index for each recorded shot.
            if (a.Concat(b).Any(f=>
                    f.Commands!=(Current.Command=="defend"?0:1)
                    ||f.Trace.FriendlyDamage!=0
                    ||(f.Trace.KilledAt is not null)==Alive(f)
                    || f.Trace.Preparations.Any(s=>!s.InRange)
                    || f.Trace.FireAuthorizations.Any(s=>!s.Matched)
                    || f.Trace.FireAuthorizations.Count(s=>s.ShotIndex>=0)!=f.Trace.Shots.Count))
                throw new InvalidDataException("Native order, casualty or firing audit failed.");
            rounds.Add(new{Current.Id,Current.Group,Current.Side,Current.Formation,Current.Command,Current.Gap,
                Current.BudgetTicks,Current.GrainBudget,boundaryProjectiles,elapsedTicks=tick-started,winner,
                outcomeTick=outcomeAt,A=Army(a),B=Army(b)});
            // Screenshots every CaptureEvery-th case; with 3 these are indexes 0, 3 and 6.
            if (plan.CaptureEvery>0&&index%plan.CaptureEvery==0)
                Game.RunAfterTick(Game.TakeScreenshot);
            // Setting started to 0 stops the round logic, and the next Prepare is scheduled 25
            // ticks later.
            index++; started=0; next=tick+25;
            if (index==plan.Cases.Length) Finish();
        }
        void ITick.Tick(Actor self) {
            if (!active||finished) return;
            manager.ReceiveTickScale(accelerated?0.025f:1f);
            tick++;
            try {
                // lastRenderTick follows the last tick on which the render frame counter changed,
                // so the gap counts ticks with no new frame.
                if (Game.RenderFrame!=lastFrame) { lastFrame=Game.RenderFrame; lastRenderTick=tick; }
                maximumRenderGap=Math.Max(maximumRenderGap,tick-lastRenderTick);
                // The fixed-duration rounds contain no pauses or replay seeks, so a
                // 250 tick render gap or native desynchronization is an instrumentation failure.
                if (maximumRenderGap>=250||world.Timestep!=40||manager.IsOutOfSync)
                    throw new InvalidDataException("Native rendering/timestep/synchronization failure.");
                // Returning here keeps the round logic from running on the tick that schedules
                // Prepare.
                if (tick==next) {
                    // Set up the next round at the end of the current frame.
                    world.AddFrameEndTask(_=>{ try { Prepare(); } catch(Exception e){ Finish(e.ToString()); } });
                    return;
                }
                if (started==0) return;
                var age=tick-started;
                if (age==10) Commands();
                if (age==30&&plan.CaptureEvery>0&&index%plan.CaptureEvery==0)
                    Game.RunAfterTick(Game.TakeScreenshot);
                // Snapshot every 25 ticks of age: hit points, cell and shot count per unit, with
                // dead units shown as 0 and null.
                if (age%25==0)
                    trace.Add(new{Current.Id,age,actors=a.Concat(b).Select(f=>new{
                        id=f.Actor.ActorID,hp=Alive(f)?f.Health.HP:0,
                        cell=Alive(f)?f.Actor.Location.ToString():null,
                        shots=f.Trace.Shots.Count}).ToArray()});
                // An elimination is recorded only once and only from age 10, after orders have
                // gone out.
                if (age>=10&&outcome is null) {
                    if (!a.Any(Alive)||!b.Any(Alive)){ outcome="elimination"; outcomeAt=age; }
                }
                // After an elimination, the round waits until age max(30, outcomeAt+10): an
                // elimination at age 12 completes at 30, one at age 100 at 110. Otherwise it ends
                // at the budget, where Complete accepts an unresolved result.
                if (age>=Current.BudgetTicks||(outcome!=null
                        &&age>=Math.Max(30,outcomeAt+10))) Complete();
            } catch(Exception e) { Finish(e.ToString()); }
        }
        /// <summary>
        /// Runs at most once because of the finished flag. It can run before plan, world or manager
        /// are set, which is why the report uses null-conditional reads. It passes only with no
        /// error, every round recorded and a render gap under 250.
        /// </summary>
        void Finish(string error=null) {
            if (finished) return; finished=true; elapsed.Stop();
            var ok=error is null&&rounds.Count==plan.Cases.Length&&maximumRenderGap<250;
            try {
                // A failure to write the report marks the run as failed and prints the exception.
                File.WriteAllText(Environment.GetEnvironmentVariable("COVENANT_TEST_OUTPUT")!,
                    JsonSerializer.Serialize(new{schema=plan?.SchemaVersion,scenario="balance-learning",passed=ok,error,
                        map=world?.Map.Title,randomSeed=world?.LobbyInfo.GlobalSettings.RandomSeed,
                        timestepMs=world?.Timestep,ticks=tick,accelerated,
                        clientTimestepMs=manager?.SuggestedTimestep,
                        wallSeconds=elapsed.Elapsed.TotalSeconds,maximumRenderGap,
                        rounds,trace,limitations="Spawned economic aliases and native combat, not paid queues, powers, full games, mixed audio or human balance. Unresolved is censored; continuous asset margin is not a win probability. Native 40ms world ticks; optional wall-clock scheduling only."
                    },new JsonSerializerOptions{WriteIndented=true}));
            } catch(Exception e) { ok=false; Console.WriteLine(e.ToString()); }
            // The console line always states the pass or fail result, even when the report could
            // not be written.
            Console.WriteLine("COVENANT_PLAYTEST_"+(ok?"PASSED":"FAILED")+" balance-learning");
            Game.RunAfterDelay(1000,Game.Exit);
        }
    }
}
