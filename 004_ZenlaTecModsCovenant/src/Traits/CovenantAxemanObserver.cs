/*
 * Records the lifecycle, production, hostile damage and death of eg_axeman actors in one world,
 * and runs a fixed laboratory scenario that checks those records. The observer is created only on
 * explicit environment request and subscribes to the world's actor added and removed events.
 * Production, damage, kill and per-tick calls must come from outside. Each anomaly becomes a named
 * failure that makes it unhealthy. Close detaches it and stops all recording, and Report then
 * assembles an anonymous object for JSON. The fixture spawns units, issues six controls at its
 * tick 100, closes the observer at tick 3000 and turns the serialized report into pass or fail
 * checks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using ZenlaTec.GameRules;
using ZenlaTec.Graphics;
using ZenlaTec.Mods.Common.Traits;
using ZenlaTec.Primitives;
using ZenlaTec.Traits;

namespace ZenlaTec.Mods.Covenant.Traits
{
    /// <summary>Exact ordinary lifecycle/production/damage/death/identity events. Queues are sampled.</summary>
    public sealed class CovenantAxemanObserver
    {
        /// <summary>
        /// Caps on tracked actors, logged events and queue samples. Reaching any cap records a
        /// failure instead of growing further.
        /// </summary>
        const int ActorLimit = 2048, EventLimit = 16384, QueueLimit = 8192;
        /// <summary>
        /// Maps each world to its live observer without keeping the world alive. Close removes the
        /// entry, so Find returns null afterwards.
        /// </summary>
        static readonly ConditionalWeakTable<World, CovenantAxemanObserver> Active = new();
        public static CovenantAxemanObserver Find(World world)
        { return Active.TryGetValue(world, out var observer) ? observer : null; }
        public static CovenantAxemanObserver Create(World world)
        {
            // An unset variable means no observation and returns null, so ordinary runs pay
            // nothing. Any other combination than mode "1" with one of the two accepted playtest
            // kinds throws rather than silently observing.
            var mode = Environment.GetEnvironmentVariable("COVENANT_AXEMAN_OBSERVER");
            if (mode == null) return null;
            var kind = Environment.GetEnvironmentVariable("COVENANT_PLAYTEST");
            if (mode != "1" || (kind != "skirmish-match" && kind != "axeman-observer-qualification"))
                throw new InvalidDataException("Axeman observer requires its explicit ordinary diagnostic or qualification.");
            if (kind == "skirmish-match")
            {
                // In a match run the job file named by this variable must be an absolute path and
                // must describe a pure observation. That means fixed experiment and candidate
                // strings, the observation flag true, the ordinary profile, and empty overrides
                // and genome arrays.
                var path = Environment.GetEnvironmentVariable("COVENANT_DEAP_JOB");
                if (!Path.IsPathFullyQualified(path ?? ""))
                    throw new InvalidDataException("Need an absolute observation job.");
                using var document = JsonDocument.Parse(File.ReadAllBytes(path));
                var root = document.RootElement;
                if (root.GetProperty("experiment").GetString() != "egypt-axeman-observation-v1"
                    || root.GetProperty("candidateId").GetString() != "deap-57f424b17ba5de6aa98a"
                    || root.GetProperty("axemanObservation").ValueKind != JsonValueKind.True
                    || root.GetProperty("profile").GetString() != "ordinary"
                    || root.GetProperty("overrides").GetArrayLength() != 0
                    || root.GetProperty("genome").GetArrayLength() != 0)
                    throw new InvalidDataException("Observation cannot mix with a numerical candidate.");
            }
            // Only one observer per world. A second Create for the same world throws instead of
            // replacing the first.
            return Find(world) != null
                ? throw new InvalidOperationException("Duplicate Axeman observer.") : new CovenantAxemanObserver(world);
        }
        /// <summary>
        /// Per-actor record keyed by actor ID. Present tracks whether the actor is currently in the
        /// world, so removal and readdition pairs can be checked.
        /// </summary>
        sealed class Track
        {
            public Actor Actor; public int AddedAt, Readditions, NativeProductions, OutboundEvents, InboundEvents;
            public int? KilledAt, RemovedAt;
            public bool Initial; public string InitialOwner; public long OutboundDamage, InboundDamage;
            public bool Present = true;
        }
        readonly World world; readonly int attachedAt; readonly Dictionary<uint, Track> tracks = new();
        readonly List<object> events = new(), queueSamples = new(); readonly List<string> failures = new();
        /// <summary>
        /// lastTick starts at -1 so the first Tick skips the continuity check. closedAt of -1 means
        /// still open, and every recording method returns early once it is set.
        /// </summary>
        int readditions, lastTick = -1, closedAt = -1;
        CovenantAxemanObserver(World world)
        {
            // Registration in Active and event subscription happen before the existing actors are
            // scanned. Axemen already in the world are recorded as initial, and any added
            // afterwards arrive through Added.
            this.world = world; attachedAt = world.WorldTick; Active.Add(world, this);
            world.ActorAdded += Added; world.ActorRemoved += Removed;
            // An observer attached after tick 0 could have missed earlier events, so it is marked
            // unhealthy but keeps recording.
            if (attachedAt != 0) Fail("late-observer-attachment");
            foreach (var actor in world.Actors.ToArray()) Register(actor, true);
        }
        /// <summary>
        /// Failures are deduplicated, so a repeated condition appears once however often it
        /// happens.
        /// </summary>
        void Fail(string reason) { if (!failures.Contains(reason)) failures.Add(reason); }
        /// <summary>
        /// Past EventLimit further events are dropped, and only the overflow failure remains as
        /// evidence.
        /// </summary>
        void Event(object value) { if (events.Count >= EventLimit) Fail("event-cap-overflow"); else events.Add(value); }
        static bool Axeman(Actor actor) { return actor?.Info?.Name == "eg_axeman"; }
        /// <summary>
        /// Snapshot of ID, type, owner and faction at call time. Later owner changes do not alter
        /// already logged events.
        /// </summary>
        static object Identity(Actor actor) { return actor == null ? null : new { id = actor.ActorID, actor = actor.Info.Name, owner = actor.Owner.InternalName, faction = actor.Owner.Faction.InternalName }; }
        void Register(Actor actor, bool initial)
        {
            // Non-axemen and anything arriving after Close are ignored.
            if (!Axeman(actor) || closedAt >= 0) return;
            // A known ID that is still present counts as a duplicate addition. One marked absent
            // is counted as a readdition both on the track and in the global total, and keeps its
            // original AddedAt.
            if (tracks.TryGetValue(actor.ActorID, out var existing))
            {
                if (existing.Present) Fail("duplicate-actor-addition");
                else { existing.Present = true; existing.Readditions++; readditions++; Event(new { tick = world.WorldTick, type = "readded", value = Identity(actor) }); }
                return;
            }
            if (tracks.Count >= ActorLimit) { Fail("actor-cap-overflow"); return; }
            // Entries are never removed from tracks, so removed actors stay in the report.
            tracks.Add(actor.ActorID, new Track { Actor = actor, AddedAt = world.WorldTick, Initial = initial, InitialOwner = actor.Owner.InternalName });
            Event(new { tick = world.WorldTick, type = "added", value = Identity(actor), initial });
        }
        void Added(Actor actor) { Register(actor, false); }
        void Removed(Actor actor)
        {
            // Untracked actors are ignored, which covers every non-axeman. A second removal
            // without a readdition in between is a failure.
            if (closedAt >= 0 || !tracks.TryGetValue(actor.ActorID, out var track)) return;
            // ??= keeps the first removal tick, even after a later readdition and removal.
            if (!track.Present) Fail("duplicate-actor-removal"); else { track.Present = false; track.RemovedAt ??= world.WorldTick; Event(new { tick = world.WorldTick, type = "removed", value = Identity(actor), killed = track.KilledAt != null }); }
        }
        /// <summary>
        /// Returns null for non-axemen without complaint. An axeman with no track means an event
        /// arrived for an actor the lifecycle events never reported, which is a failure.
        /// </summary>
        Track Known(Actor actor)
        {
            if (!Axeman(actor)) return null;
            if (tracks.TryGetValue(actor.ActorID, out var track)) return track;
            Fail("unregistered-native-Axeman-event"); return null;
        }
        public void Produced(Actor producer, Actor produced, string productionType)
        {
            if (closedAt >= 0 || !Axeman(produced)) return;
            var track = Known(produced); if (track == null) return;
            // Each tracked actor should get exactly one production notification. The count still
            // increments past one so the report shows the real number.
            if (++track.NativeProductions != 1) Fail("duplicate-native-production-notification");
            Event(new { tick = world.WorldTick, type = "native-production", value = Identity(produced), producer = Identity(producer), source = productionType, paymentEstablished = "not-established-by-notification" });
        }
        public void Damaged(Actor victim, AttackInfo attack)
        {
            // Only positive damage where the victim or the attacker is an axeman. For example, a
            // spearman hitting a royal guard is skipped.
            if (closedAt >= 0 || attack.Damage.Value <= 0 || !Axeman(victim) && !Axeman(attack.Attacker)) return;
            // A null attacker yields a null relation. That case is not filtered out, but it is
            // logged with relation "unknown" and adds to no totals.
            var relation = attack.Attacker?.Owner.RelationshipWith(victim.Owner);
            // Damage between allies, neutrals or oneself is dropped entirely.
            if (relation.HasValue && relation.Value != PlayerRelationship.Enemy) return;
            var target = Known(victim); var source = Known(attack.Attacker);
            // Totals are updated only for tracked axemen on either side, so an axeman attacking a
            // non-axeman updates only its outbound counters.
            if (relation == PlayerRelationship.Enemy)
            { if (target != null) { target.InboundEvents++; target.InboundDamage += attack.Damage.Value; } if (source != null) { source.OutboundEvents++; source.OutboundDamage += attack.Damage.Value; } }
            // healthAfter is read when this call runs, after the hit in the shown scenario's
            // usage. Overkill damage is logged in full.
            Event(new { tick = world.WorldTick, type = "damage", victim = Identity(victim), attacker = Identity(attack.Attacker), relation = relation?.ToString() ?? "unknown", damage = attack.Damage.Value, healthAfter = victim.TraitOrDefault<Health>()?.HP });
        }
        public void Killed(Actor victim, AttackInfo attack)
        {
            if (closedAt >= 0 || !Axeman(victim)) return;
            var track = Known(victim); if (track == null) return;
            // A repeated kill callback is a failure, and KilledAt is then overwritten with the
            // later tick.
            if (track.KilledAt.HasValue) Fail("duplicate-killed-callback");
            track.KilledAt = world.WorldTick;
            // The killed event carries the victim's cumulative outbound hostile totals up to this
            // moment.
            Event(new { tick = world.WorldTick, type = "killed", victim = Identity(victim), attacker = Identity(attack.Attacker), attackerRelation = attack.Attacker?.Owner.RelationshipWith(victim.Owner).ToString() ?? "unknown", sourcedHostileDamageEvents = track.OutboundEvents, sourcedHostileDamage = track.OutboundDamage });
        }
        public void Tick()
        {
            if (closedAt >= 0) return;
            // World ticks must arrive consecutively. For example, calls at 40 then 42, or 40
            // twice, fail.
            if (lastTick >= 0 && world.WorldTick != lastTick + 1) Fail("observer-tick-gap-or-duplicate");
            lastTick = world.WorldTick;
            // Every tick checks that all axemen in the world are tracked. Untracked ones mean
            // lifecycle events were missed or dropped, for instance by the actor cap.
            foreach (var actor in world.Actors.Where(Axeman)) if (!tracks.ContainsKey(actor.ActorID)) Fail("late-actor-registration");
            // Queue sampling runs only on world ticks divisible by 25, for example 25, 50 and 75.
            if (world.WorldTick % 25 != 0) return;
            if (queueSamples.Count >= QueueLimit) { Fail("queue-cap-overflow"); return; }
            // Only combatant players of the "egypt" faction are sampled.
            var players = world.Players.Where(p => p.Faction.InternalName == "egypt" && !p.NonCombatant).ToArray();
            // Read-only snapshot per player of cash, resources, the combined purse, and, for each
            // production queue, how many eg_axeman items are queued plus the current head item's
            // cost, payment and timing state.
            queueSamples.Add(new { tick = world.WorldTick, players = players.Select(p =>
            { var r = p.PlayerActor.Trait<PlayerResources>(); return new { player = p.InternalName, cash = r.Cash, resources = r.Resources, purse = r.GetCashAndResources(), queues = p.PlayerActor.TraitsImplementing<ProductionQueue>().Select(q =>
            { var head = q.CurrentItem(); return new { queue = q.Info.Type, queued = q.AllQueued().Count(i => i.Item == "eg_axeman"), head = head == null ? null : new { type = head.Item, total = head.TotalCost, remaining = head.RemainingCost, paid = head.ResourcesPaid, totalTime = head.TotalTime, remainingTime = head.RemainingTime, paused = head.Paused, done = head.Done, started = head.Started } }; }).ToArray() }; }).ToArray() });
        }
        public bool Healthy { get { return failures.Count == 0; } }
        /// <summary>
        /// Idempotent. It detaches the event handlers and frees the world's slot in Active, after
        /// which nothing more is recorded.
        /// </summary>
        public void Close() { if (closedAt >= 0) return; closedAt = world.WorldTick; world.ActorAdded -= Added; world.ActorRemoved -= Removed; Active.Remove(world); }
        /// <summary>
        /// Built on every access. Owner and aliveAtClose are read from the live actor at that
        /// moment. productionEvidence is "initial" for actors present at attach time, the
        /// unestablished-payment label for exactly one production notification, and
        /// "free-or-unclassified" otherwise.
        /// </summary>
        public object Report { get { return new {
            kind = "passive-ordinary-Axeman-observation-v1", attachedAt, lastTick, closedAt, healthy = Healthy, failures = failures.ToArray(), readditions,
            guards = new { actors = ActorLimit, events = EventLimit, queueSamples = QueueLimit, queueInterval = 25 },
            actors = tracks.Select(pair => new { id = pair.Key, type = "eg_axeman", addedAt = pair.Value.AddedAt, initial = pair.Value.Initial, initialOwner = pair.Value.InitialOwner, owner = pair.Value.Actor.Owner.InternalName, nativeProductionNotifications = pair.Value.NativeProductions, productionEvidence = pair.Value.Initial ? "initial" : pair.Value.NativeProductions == 1 ? "native-production-payment-unestablished" : "free-or-unclassified", killedAt = pair.Value.KilledAt, removedAt = pair.Value.RemovedAt, readditions = pair.Value.Readditions, aliveAtClose = pair.Value.Actor.IsInWorld && !pair.Value.Actor.IsDead, outboundHostileDamageEvents = pair.Value.OutboundEvents, inboundHostileDamageEvents = pair.Value.InboundEvents, outboundHostileDamage = pair.Value.OutboundDamage, inboundHostileDamage = pair.Value.InboundDamage }).ToArray(),
            events = events.ToArray(), queueSamples = queueSamples.ToArray(), limitations = "Native actor lifecycle, production, positive hostile damage and killed callbacks for eg_axeman only. Queues sampled25ticks read-only; no exact payment, affordability blocker, shot/TTK, AI-choice or causal stat-effect claim. Damage includes overkill; null attackers and removal without killed callback remain unknown. Observation ends at close; native delayed exit can continue unobserved." }; } }
    }

    /// <summary>Native Attack and native StartProduction only; no damage/stat/AI glue.</summary>
    public sealed class CovenantAxemanObserverFixture
    {
        readonly World world;
        readonly CovenantAxemanObserver observer;
        /// <summary>
        /// winner faces a weak enemy, loser faces a strong one, and negative gets no orders so it
        /// must see no hostile damage.
        /// </summary>
        readonly Actor winner, loser, negative, weakEnemy, strongEnemy;
        readonly Health loserHealth, weakHealth;
        readonly Player egypt;
        readonly PlayerResources resources;
        /// <summary>
        /// Spent is captured at construction, so checks measure only what the scenario spends.
        /// </summary>
        readonly int spentBefore;
        readonly List<object> controls = new();
        /// <summary>
        /// The fixture's own tick count, advanced once per Tick call and independent of the world
        /// tick.
        /// </summary>
        int tick; bool finished;
        /// <summary>
        /// Units with auto-targeting start in HoldFire, so fighting happens only through the
        /// explicit Attack orders.
        /// </summary>
        Actor Spawn(string type, CPos cell, Player owner)
        { var init = new TypeDictionary { new OwnerInit(owner), new LocationInit(cell) }; var auto = world.Map.Rules.Actors[type].TraitInfoOrDefault<AutoTargetInfo>(); if (auto != null) init.Add(new StanceInit(auto, UnitStance.HoldFire)); return world.CreateActor(type, init); }
        public CovenantAxemanObserverFixture(World world, WorldRenderer renderer)
        {
            if (world.Map.Title != "Commander Correctness Lab") throw new InvalidOperationException("Wrong Axeman qualification map.");
            this.world = world;
            egypt = world.Players.Single(p => p.InternalName == "Egypt");
            resources = egypt.PlayerActor.Trait<PlayerResources>(); spentBefore = resources.Spent;
            // The observer is created before any unit spawns, so all five axemen are registered
            // through the actor added event rather than as initial.
            observer = CovenantAxemanObserver.Create(world) ?? throw new InvalidOperationException("Require explicit Axeman instrumentation.");
            winner = Spawn("eg_axeman", new CPos(20, 8), egypt);
            weakEnemy = Spawn("ju_spearman", new CPos(21, 8), world.Players.Single(p => p.InternalName == "Judah"));
            loser = Spawn("eg_axeman", new CPos(20, 27), egypt);
            strongEnemy = Spawn("ba_royal_guard", new CPos(21, 27), world.Players.Single(p => p.InternalName == "Babylon"));
            negative = Spawn("eg_axeman", new CPos(43, 8), egypt);
            loserHealth = loser.Trait<Health>(); weakHealth = weakEnemy.Trait<Health>();
            Spawn("eg_palace", new CPos(7, 51), egypt); Spawn("eg_levy_yard", new CPos(18, 51), egypt); Spawn("eg_armory", new CPos(28, 51), egypt); Spawn("eg_well", new CPos(37, 51), egypt);
            Game.RunAfterTick(() => renderer.Viewport.Center(world.Map.CenterOfCell(new CPos(22, 20))));
            Console.WriteLine("COVENANT_PLAYTEST_STARTED axeman-observer-qualification");
        }
        /// <summary>
        /// Each order is logged as a control. The final check expects exactly six: four attacks,
        /// the cash grant and the production order.
        /// </summary>
        void Attack(Actor self, Actor target)
        { world.IssueOrder(new Order("Attack", self, Target.FromActor(target), false)); controls.Add(new { tick, control = "native-Attack-order", attacker = self.ActorID, target = target.ActorID }); }
        public void Tick()
        {
            if (finished) return;
            // The observer is ticked before the try block, so an exception inside it is not
            // converted into a report.
            tick++; observer.Tick();
            try
            {
                // Any observer failure ends the run at once with error "observer-integrity".
                if (!observer.Healthy) { Finish("observer-integrity"); return; }
                if (tick == 100)
                {
                    Attack(winner, weakEnemy); Attack(weakEnemy, winner); Attack(loser, strongEnemy); Attack(strongEnemy, loser);
                    resources.GiveCash(10000); controls.Add(new { tick, control = "laboratory-cash", amount = 10000 });
                    // Queues two axemen through the native production order. Finish expects them
                    // as the only actors with exactly one production notification.
                    world.IssueOrder(Order.StartProduction(egypt.PlayerActor, "eg_axeman", 2, true));
                    controls.Add(new { tick, control = "native-StartProduction-order", item = "eg_axeman", count = 2 });
                }
                if (tick == 2900) Game.RunAfterTick(Game.TakeScreenshot);
                // Every 250 ticks a progress file is overwritten beside the output file named by
                // COVENANT_TEST_OUTPUT.
                if (tick % 250 == 0)
                    File.WriteAllText(Path.Combine(Path.GetDirectoryName(Environment.GetEnvironmentVariable("COVENANT_TEST_OUTPUT")), "progress.json"), JsonSerializer.Serialize(new { tick, healthy = observer.Healthy, spent = resources.Spent - spentBefore }));
                if (tick == 3000) Finish();
            }
            catch (Exception failure) { Finish(failure.ToString()); }
        }
        void Finish(string error = null)
        {
            // finished guards against a second Finish. Closing first stops recording before the
            // report is taken.
            if (finished) return; finished = true; observer.Close();
            // Serializing to a JsonElement lets the checks read the report by the same property
            // names the JSON output uses.
            var report = JsonSerializer.SerializeToElement(observer.Report);
            var actorValues = report.GetProperty("actors").EnumerateArray().ToArray();
            var actors = actorValues.ToDictionary(a => a.GetProperty("id").GetUInt32());
            // Produced actors are those with exactly one native production notification.
            var produced = actorValues.Where(a => a.GetProperty("nativeProductionNotifications").GetInt32() == 1).ToArray();
            // Every check must be true to pass. They cover the 40 ms timestep, five tracked axemen
            // with two produced, both melee outcomes, a silent negative, both produced units
            // alive, exactly 480 spent, a sampled queue head of eg_axeman, six controls and no
            // readditions.
            var checks = new System.Collections.Generic.Dictionary<string, bool> {
                ["ordinary-native-timestep"] = world.Timestep == 40,
                ["attached-at-zero-and-healthy"] = observer.Healthy && report.GetProperty("attachedAt").GetInt32() == 0,
                ["exactly-three-controlled-and-two-native-produced-Axemen"] = actorValues.Length == 5 && produced.Length == 2,
                ["controlled-native-melee-caused-target-death"] = weakHealth.HP == 0 && actors[winner.ActorID].GetProperty("outboundHostileDamageEvents").GetInt32() > 0,
                ["controlled-native-melee-caused-Axeman-death"] = loserHealth.HP == 0 && actors[loser.ActorID].GetProperty("killedAt").ValueKind == JsonValueKind.Number && actors[loser.ActorID].GetProperty("inboundHostileDamageEvents").GetInt32() > 0,
                ["HoldFire-negative-no-hostile-events"] = actors[negative.ActorID].GetProperty("outboundHostileDamageEvents").GetInt32() == 0 && actors[negative.ActorID].GetProperty("inboundHostileDamageEvents").GetInt32() == 0,
                ["two-native-produced-identities-still-live"] = produced.All(a => a.GetProperty("aliveAtClose").GetBoolean()),
                ["controlled-native-queue-spent-exactly480"] = resources.Spent - spentBefore == 480,
                ["native-queue-head-observed-not-inferred-from-spawns"] = report.GetProperty("queueSamples").EnumerateArray().Any(s => s.GetProperty("players").EnumerateArray().Any(p => p.GetProperty("queues").EnumerateArray().Any(q => q.GetProperty("head") is { ValueKind: JsonValueKind.Object } head && head.GetProperty("type").GetString() == "eg_axeman"))),
                ["only-declared-six-laboratory-controls"] = controls.Count == 6,
                ["no-native-identity-readdition"] = report.GetProperty("readditions").GetInt32() == 0
            };
            // Any error, including an exception caught in Tick, fails the run regardless of the
            // checks.
            var passed = error == null && checks.Values.All(value => value); var output = Environment.GetEnvironmentVariable("COVENANT_TEST_OUTPUT");
            // The writer receives a serializer for the full report, a callback that writes it and
            // prints the pass or fail marker, a callback that writes the error to a separate
            // ".failure.json" file, and an action that schedules Game.Exit after 1500.
            CovenantFixtureReportWriter.Write(() => JsonSerializer.Serialize(new { fixture = "axeman-observer-qualification", passed, failure = error, tick, timestep = world.Timestep, map = world.Map.Title, checks, controls, observation = report, limitations = "Controlled ordinary-unit native melee, HoldFire negative and two normal queue productions with laboratory cash. No damage/stat/AI injection. Exact480Spent is a laboratory queue check, not an inference about full-match paid unit lifetimes or price effects." }, new JsonSerializerOptions { WriteIndented = true }), json =>
            {
                File.WriteAllText(output, json);
                Console.WriteLine($"COVENANT_PLAYTEST_{(passed ? "PASSED" : "FAILED")} axeman-observer-qualification");
            }, failure => File.WriteAllText(output + ".failure.json", JsonSerializer.Serialize(new { passed = false, error = failure.ToString() })),
            () => Game.RunAfterDelay(1500, Game.Exit));
        }
    }
}
