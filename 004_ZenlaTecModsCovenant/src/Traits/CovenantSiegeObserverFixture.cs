/*
 * Runs a scripted siege-observer qualification on the "Commander Correctness Lab" map when
 * COVENANT_PLAYTEST names this mode. It spawns three HoldFire siege attackers at load and a fourth
 * at tick 25, each facing an enemy headquarters target in its own lane, plus one HoldFire tower
 * beside an enemy camp. On fixed ticks it issues attack orders, transfers owners and takes
 * screenshots. At tick 3000 it checks the observer's JSON report against each actor's native
 * attack telemetry. If COVENANT_PLAYTEST selects axeman qualification instead, every tick goes to
 * that fixture. The checks, orders and interventions collections are shared by the tick schedule
 * and Finish, which writes the report once and exits the game.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using ZenlaTec.Graphics;
using ZenlaTec.Mods.Common.Traits;
using ZenlaTec.Primitives;
using ZenlaTec.Traits;

namespace ZenlaTec.Mods.Covenant.Traits
{
	public class CovenantSiegeObserverFixtureInfo : TraitInfo<CovenantSiegeObserverFixture>
	{
	}

	public sealed class CovenantSiegeObserverFixture : IWorldLoaded, ITick
	{
		const string Mode = "siege-observer-qualification";
		World world;
		WorldRenderer renderer;
		CovenantSiegeObserver observer;
		readonly List<Actor> positive = new();
		readonly List<Actor> targets = new();
		readonly List<object> interventions = new();
		readonly Dictionary<uint, int> orders = new();
		readonly Dictionary<Actor, Health> health = new();
		readonly Dictionary<string, bool> checks = new();
		Actor negative, negativeTarget;
		int tick, ramTransferTick;
		bool finished;
		CovenantAxemanObserverFixture? axemanFixture;

		Player Player(string name) => world.Players.Single(p => p.InternalName == name);

		/// <summary>
		/// Any actor with an AutoTarget trait is spawned in HoldFire, so it attacks only when
		/// ordered. Actors with Health are recorded so Finish can report each target's HP.
		/// </summary>
		Actor Spawn(string type, CPos cell, Player owner)
		{
			var init = new TypeDictionary { new OwnerInit(owner), new LocationInit(cell) };
			var stance = world.Map.Rules.Actors[type].TraitInfoOrDefault<AutoTargetInfo>();
			if (stance != null)
				init.Add(new StanceInit(stance, UnitStance.HoldFire));
			var actor = world.CreateActor(type, init);
			var actorHealth = actor.TraitOrDefault<Health>();
			if (actorHealth != null)
				this.health.Add(actor, actorHealth);
			return actor;
		}

		/// <summary>
		/// Dead or removed actors get no order. Each issued order bumps that actor's count and logs
		/// an intervention, which the tick-3000 checks tally.
		/// </summary>
		void Attack(Actor actor, Actor target)
		{
			if (!actor.IsInWorld || actor.IsDead || !target.IsInWorld || target.IsDead)
				return;
			var targetForOrder = Target.FromActor(target);
			world.IssueOrder(new Order("Attack", actor, ref targetForOrder, false));
			orders[actor.ActorID] = orders.GetValueOrDefault(actor.ActorID) + 1;
			interventions.Add(new { tick, kind = "native-Attack-order", actor = actor.ActorID, owner = actor.Owner.InternalName, target = target.ActorID });
		}

		/// <summary>
		/// The owner change is deferred to frame end. Stance is set to HoldFire again afterwards,
		/// so the new owner's auto-targeting cannot fire on its own.
		/// </summary>
		void Transfer(Actor actor, Player owner)
		{
			world.AddFrameEndTask(_ =>
			{
				var previous = actor.Owner.InternalName;
				actor.ChangeOwnerSync(owner);
				actor.Trait<AutoTarget>().SetStance(actor, UnitStance.HoldFire);
				interventions.Add(new { tick, kind = "controlled-native-owner-transfer-and-HoldFire", actor = actor.ActorID, previous, current = owner.InternalName });
			});
		}

		void IWorldLoaded.WorldLoaded(World w, WorldRenderer wr)
		{
			// Axeman mode needs only a regular world and takes over the trait before the map-title
			// check.
			if (w.Type == WorldType.Regular &&
				Environment.GetEnvironmentVariable("COVENANT_PLAYTEST") == "axeman-observer-qualification")
			{
				axemanFixture = new CovenantAxemanObserverFixture(w, wr);
				return;
			}

			if (w.Type != WorldType.Regular || w.Map.Title != "Commander Correctness Lab" ||
				Environment.GetEnvironmentVariable("COVENANT_PLAYTEST") != Mode)
				return;
			world = w;
			renderer = wr;
			// Each lane puts the attacker at (20, index) and its target one row up at (28, index -
			// 1); for example, index 8 gives (20,8) and (28,7).
			foreach (var (type, index, ownerName, targetName, targetOwner) in new[]
			{
				("ju_sling_engine", 8, "Judah", "eg_palace", "Egypt"),
				("eg_stone_thrower", 25, "Egypt", "ba_citadel", "Babylon"),
				("ba_ram", 42, "Babylon", "ju_royal_camp", "Judah")
			})
			{
				positive.Add(Spawn(type, new CPos(20, index), Player(ownerName)));
				targets.Add(Spawn(targetName, new CPos(28, index - 1), Player(targetOwner)));
			}

			negative = Spawn("ba_siege_tower", new CPos(49, 32), Player("Egypt"));
			negativeTarget = Spawn("ju_royal_camp", new CPos(54, 30), Player("Judah"));

			// A null observer means instrumentation is off, and the run aborts here instead of
			// producing a meaningless pass.
			observer = CovenantSiegeObserver.Create(w)
				?? throw new InvalidOperationException("Observer qualification requires explicit instrumentation.");
			Game.RunAfterTick(() => renderer.Viewport.Center(w.Map.CenterOfCell(new CPos(34, 35))));
			Console.WriteLine("COVENANT_PLAYTEST_STARTED " + Mode);
		}

		void ITick.Tick(Actor self)
		{
			if (axemanFixture != null)
			{
				axemanFixture.Tick();
				return;
			}

			// observer stays null when this mode is not active, so those worlds do nothing here.
			if (observer == null || finished)
				return;
			tick++;
			observer.Tick();
			try
			{
				// rows is filled only at tick 3000, and the local functions below are called only
				// after that.
				Dictionary<uint, JsonElement> rows = null;
				long AggregateCount(Actor a, string key) => rows[a.ActorID].GetProperty("owners")
					.EnumerateObject().Sum(p => p.Value.GetProperty(key).GetInt64());
				bool IdentityRegistered(Actor a) => rows.ContainsKey(a.ActorID);
				bool InitialRegistration(Actor a) => rows[a.ActorID].GetProperty("initial").GetBoolean() &&
					rows[a.ActorID].GetProperty("registeredAt").GetInt32() == 0;
				bool ParticipatedFromStart(Actor a) => AggregateCount(a, "Preparations") > 0 &&
					AggregateCount(a, "LaunchCallbacks") > 0;
				bool ObserverEqualsNativePreparationLedger(Actor a)
				{
					var native = a.Trait<CovenantAttackTelemetry>();
					// Both native ledgers must stay under 250 entries, so the equality compares
					// counts that have not been capped.
					return native.Shots.Count < 250 &&
						native.Preparations.Count < 250 &&
						AggregateCount(a, "Preparations") == native.Preparations.Count &&
						observer.ValidLaunches(a) == native.Shots.Count &&
						AggregateCount(a, "LaunchCallbacks") == native.FireAuthorizations.Count;
				}

				// The tower and its target are added together, keeping positive[i] paired with
				// targets[i]. The observer is expected to record its registration at tick 25.
				if (tick == 25)
					world.AddFrameEndTask(_ =>
					{
						positive.Add(Spawn("ba_siege_tower", new CPos(20, 59), Player("Babylon")));
						targets.Add(Spawn("eg_palace", new CPos(28, 58), Player("Egypt")));
					});
				if (tick == 100)
					for (var i = 0; i < positive.Count; i++)
						Attack(positive[i], targets[i]);
				if (tick == 1000)
					Transfer(negative, Player("Neutral"));
				// positive[2] is the ram. Setting ramTransferTick to a nonzero value makes this
				// transfer happen only once, after its first native shot.
				if (ramTransferTick == 0 && positive[2].Trait<CovenantAttackTelemetry>().Shots.Count > 0)
				{
					ramTransferTick = tick;
					Transfer(positive[2], Player("Egypt"));
				}

				if (ramTransferTick > 0 && tick == ramTransferTick + 25)
					Attack(positive[2], targets[2]);
				if (tick == 2000)
					Transfer(negative, Player("Egypt"));
				// The camera follows the lanes. Tick 250 centres on (27,25), tick 400 on (27,59),
				// and ticks 1500 and 2975 on the negative tower at (52,32).
				if (tick is 175 or 250 or 325 or 400 or 1500 or 2975)
				{
					var x = tick >= 1500 ? 52 : 27;
					var y = tick == 175 ? 8 : tick == 250 ? 25 : tick == 325 ? 42 : tick == 400 ? 59 : 32;
					Game.RunAfterTick(() =>
					{
						renderer.Viewport.Center(world.Map.CenterOfCell(new CPos(x, y)));
						Game.TakeScreenshot();
					});
				}

				// A progress snapshot is written every 250 ticks into the directory of the final
				// output file.
				if (tick % 250 == 0)
					File.WriteAllText(Path.Combine(Path.GetDirectoryName(Environment.GetEnvironmentVariable("COVENANT_TEST_OUTPUT"))!, "progress.json"),
						JsonSerializer.Serialize(new { tick, actors = positive.Select(a => new { id = a.ActorID, type = a.Info.Name, owner = a.Owner.InternalName, position = a.Location.ToString(), alive = a.IsInWorld && !a.IsDead }).ToArray() }));
				if (tick != 3000)
					return;

				observer.Close();
				var report = JsonSerializer.SerializeToElement(observer.Report);
				rows = report.GetProperty("tracks").EnumerateArray().ToDictionary(a => a.GetProperty("id").GetUInt32());
				// tracked holds the four positives plus the negative tower, which is the five
				// registrations the report should hold.
				var tracked = positive.Append(negative).ToArray();
				checks["all-four-native-siege-types-present"] = positive.Select(a => a.Info.Name).ToHashSet().SetEquals(new[] { "ju_sling_engine", "eg_stone_thrower", "ba_ram", "ba_siege_tower" });
				checks["observer-healthy-no-late-registration"] = observer.Healthy;
				checks["exactly-five-distinct-registered-actors"] = rows.Count == 5 && tracked.All(IdentityRegistered);
				checks["four-initial-identities-registered-at-zero"] = positive.Take(3).Append(negative).All(InitialRegistration);
				checks["late-tower-hooked-at-native-add"] = !rows[positive[3].ActorID].GetProperty("initial").GetBoolean() &&
					rows[positive[3].ActorID].GetProperty("registeredAt").GetInt32() == 25;
				checks["every-positive-actually-prepares-and-launches"] = positive.All(ParticipatedFromStart);
				checks["independent-unsaturated-preparation-and-launch-equality"] = tracked.All(ObserverEqualsNativePreparationLedger);
				checks["bounded-examples-overflow-with-uncapped-aggregates"] = rows.Values.Any(a => a.GetProperty("eventOverflow").GetInt32() > 0);
				checks["native-range-and-delay-authorizations-match"] = tracked.All(a =>
					{
						var native = a.Trait<CovenantAttackTelemetry>();
						return native.Preparations.All(p => p.InRange) && native.FireAuthorizations.All(f => f.Matched);
					});
				checks["all-positive-native-range-contacts-sampled"] = positive.All(a => observer.InRangeSamples(a) > 0);
				checks["HoldFire-contact-is-not-counted-as-a-shot"] = observer.InRangeSamples(negative) > 0 &&
					AggregateCount(negative, "Preparations") == 0 && AggregateCount(negative, "LaunchCallbacks") == 0;
				// Three readditions match the three owner transfers: the ram once and the negative
				// tower twice.
				checks["native-readd-does-not-duplicate-hooks"] = report.GetProperty("readditions").GetInt32() == 3;
				checks["actual-owner-segments-retained"] = rows[negative.ActorID].GetProperty("ownerChanges").GetInt32() == 2 &&
					rows[positive[2].ActorID].GetProperty("ownerChanges").GetInt32() == 1 &&
					rows[positive[2].ActorID].GetProperty("owners").TryGetProperty("Babylon", out var babylon) &&
					rows[positive[2].ActorID].GetProperty("owners").TryGetProperty("Egypt", out var egypt) &&
					babylon.GetProperty("LaunchCallbacks").GetInt64() > 0 &&
					egypt.GetProperty("LaunchCallbacks").GetInt64() > 0;
				// Five orders means the four at tick 100 plus one more to the ram. Eight
				// interventions means those five orders plus three transfers.
				checks["only-predeclared-test-orders"] = orders.Values.Sum() == 5 && !orders.ContainsKey(negative.ActorID) && interventions.Count == 8;
				checks["normal-native-timestep"] = world.Timestep == 40;
				Finish();
			}
			catch (Exception error)
			{
				// Any failure while reading the report, such as a missing row or property, becomes
				// the error text of a failed report.
				Finish(error.ToString());
			}
		}

		void Finish(string? error = null)
		{
			// Finish runs only once, so a later exception cannot overwrite a written result.
			if (finished)
				return;
			finished = true;
			// Exactly 15 checks must be recorded, so an exception partway through the checks
			// leaves the run failed even if every recorded check is true.
			var passed = error == null && checks.Count == 15 && checks.Values.All(v => v);
			var output = Environment.GetEnvironmentVariable("COVENANT_TEST_OUTPUT")!;
			// The builder closes the observer again before serializing, since Finish can also be
			// reached from an exception before tick 3000. The callbacks that follow write the
			// success JSON or a separate failure file, and the last one exits the game after a
			// delay.
			CovenantFixtureReportWriter.Write(() =>
			{
				observer.Close();
				return JsonSerializer.Serialize(new
				{
					mode = Mode,
					passed,
					error,
					tick,
					map = world.Map.Title,
					timestep = world.Timestep,
					checks,
					observer = observer.Report,
					interventions,
					ramTransferTick,
					actors = positive.Select((a, i) => new { id = a.ActorID, a.Info.Name, targetId = targets[i].ActorID, targetHP = health[targets[i]].HP, targetDisposed = targets[i].Disposed, orders = orders.GetValueOrDefault(a.ActorID) }).ToArray(),
					nonAttackingTower = negative.ActorID,
					limitations = "Purpose-specific observer qualification only. Four spawned ordinary siege actors and native HQ targets in separate lanes; HoldFire negative tower beside an enemy HQ. Four initial native Attack orders at100; ram transfer after its first observed native launch and one further Attack25ticks later; negative transfers at1000/2000. Three controlled native transfers restore HoldFire. No AI activation, paid queues, fog qualification, battle-win/clearance criterion, numerical override or damage injection. Transfers test observed ownership/readdition, not every capture-with-delayed-fire path. Existing legacy closeout acceptance remains unchanged."
				}, new JsonSerializerOptions { WriteIndented = true });
			},
			json =>
			{
				File.WriteAllText(output, json);
				Console.WriteLine("COVENANT_PLAYTEST_" + (passed ? "PASSED " : "FAILED ") + Mode);
			}, failure =>
			{
				Console.WriteLine("COVENANT_PLAYTEST_FAILED " + Mode + " report-finalization " + failure);
				File.WriteAllText(output + ".failure.json", JsonSerializer.Serialize(new { mode = Mode, passed = false, tick, phase = "report-finalization", error = failure.ToString() }, new JsonSerializerOptions { WriteIndented = true }));
			}, () => Game.RunAfterDelay(2000, Game.Exit));
		}
	}
}
