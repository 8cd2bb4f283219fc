/*
 * Runs a scripted combat playtest on one map when an environment variable names a known drill.
 * Each profile in the chosen plan is fought twice, once as laid out and once mirrored east to
 * west, with both armies spawned fresh each time. The world tick drives a fixed schedule per
 * round: Prepare clears actors that have health and spawns the armies, Commands issues the opening
 * orders ten ticks later, outcomes are polled, a progress sample is written every 25 ticks, and
 * CompleteRound records checks and a round summary. Plan, round and mode are shared state that
 * most helpers read through computed properties. Finish writes a JSON report, prints pass or fail,
 * and exits the game.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using ZenlaTec;
using ZenlaTec.Graphics;
using ZenlaTec.Mods.Common.Activities;
using ZenlaTec.Mods.Common.Graphics;
using ZenlaTec.Mods.Common.Traits;
using ZenlaTec.Mods.Common.Warheads;
using ZenlaTec.Mods.Common.Widgets;
using ZenlaTec.Primitives;
using ZenlaTec.Traits;

namespace ZenlaTec.Mods.Covenant.Traits
{
	/// <summary>
	/// Sits on the world actor, so one instance sees world load and every world tick; it stays
	/// inert unless WorldLoaded sets active.
	/// </summary>
	[TraitLocation(SystemActors.World)]
	public sealed class CovenantFactionCombatFixture : IWorldLoaded, ITick
	{
		/// <summary>
		/// One unit line in an army: an actor type and how many copies SpawnArmy creates, in order.
		/// </summary>
		record Entry(string Type, int Count);
		/// <summary>
		/// A matchup. Grain is the exact total cost each side must reach, as checked in Prepare. A
		/// and B are the two armies, Defense forces objective rounds, and AOrder chooses side A's
		/// opening order: attack-move, none, intercept-ram, move-through, idle-defense or
		/// broad-advance.
		/// </summary>
		record Profile(string Name, int Grain, Entry[] A, Entry[] B, bool Defense = false, string AOrder = "attack-move");

		/// <summary>
		/// Used only by faction-combat. Profiles ending in -ram-defense count as defense rounds
		/// through the Defense property, even though only the last row sets the flag.
		/// </summary>
		static readonly Profile[] CombatPlan =
		[
			new("egypt-babylon-spears", 1680, [new("eg_spearman", 14)], [new("ba_spearman", 12)]),
			new("egypt-judah-spears", 1200, [new("eg_spearman", 10)], [new("ju_spearman", 10)]),
			new("egypt-babylon-bows", 1440, [new("eg_archer", 9)], [new("ba_bowman", 8)]),
			new("light-chariots-scouts", 4500, [new("eg_light_chariot", 9)], [new("ba_scout_rider", 10)]),
			new("war-chariots-lancers", 2600, [new("eg_war_chariot", 4)], [new("ba_lancer", 4)]),
			new("axes-swords", 3120, [new("eg_axeman", 13)], [new("ba_swordsman", 12)]),
			new("egypt-spears-ram-defense", 2400, [new("eg_spearman", 20)], RamScreen()),
			new("egypt-axes-ram-defense", 2400, [new("eg_axeman", 10)], RamScreen()),
			new("judah-spears-ram-defense", 2400, [new("ju_spearman", 20)], RamScreen()),
			new("war-chariots-two-ram-defense", 2600, [new("eg_war_chariot", 4)], [new("ba_ram", 2), new("ba_spearman", 2), new("ba_bowman", 4)], true),
		];

		/// <summary>
		/// Builds a new array on every call, so the profiles that use it don't share one instance.
		/// </summary>
		static Entry[] RamScreen() => [new("ba_ram", 1), new("ba_spearman", 5), new("ba_bowman", 5)];
		static readonly Profile[] ArcherPlan =
		[
			new("egypt-babylon-bows", 1440, [new("eg_archer", 9)], [new("ba_bowman", 8)]),
			new("egypt-judah-bows", 1440, [new("eg_archer", 9)], [new("ju_archer", 8)]),
			new("judah-babylon-bows", 1440, [new("ju_archer", 8)], [new("ba_bowman", 8)]),
		];
		/// <summary>
		/// Swaps the armies so the former B side attacks; grain and order are kept.
		/// </summary>
		static readonly Profile[] ArcherControlPlan = ArcherPlan.Select(p => new Profile("reverse-" + p.Name, p.Grain, p.B, p.A)).ToArray();
		/// <summary>
		/// AOrder none means no orders for either side, and Prepare then places the armies four
		/// columns apart, at x 33 and 37.
		/// </summary>
		static readonly Profile[] StationaryArcherPlan = ArcherPlan.Select(p => p with { Name = "stationary-" + p.Name, AOrder = "none" }).ToArray();
		/// <summary>
		/// Only the name differs from ArcherPlan; the single-column layout comes from BowGeometry
		/// being true for this mode.
		/// </summary>
		static readonly Profile[] ColumnArcherPlan = ArcherPlan.Select(p => p with { Name = "column-" + p.Name }).ToArray();
		/// <summary>
		/// Compact mode places A at x 32 and B at x 35 in three-row blocks; with AOrder none,
		/// nobody is ordered.
		/// </summary>
		static readonly Profile[] CompactArcherPlan = ArcherPlan.Select(p => p with { Name = "compact-" + p.Name, AOrder = "none" }).ToArray();
		/// <summary>
		/// Names gain a second prefix, for example reverse-compact-egypt-babylon-bows.
		/// </summary>
		static readonly Profile[] CompactArcherControlPlan = CompactArcherPlan.Select(p => p with { Name = "reverse-" + p.Name, A = p.B, B = p.A }).ToArray();
		/// <summary>
		/// Grain changes per row because the chariot count changes while the other side stays at 25
		/// or 10 units; Prepare requires both sums to equal it.
		/// </summary>
		static readonly Profile[] ChariotCounterPlan =
		[
			new("light-babylon-bows", 4500, [new("eg_light_chariot", 9)], [new("ba_bowman", 25)]),
			new("light-judah-bows", 4500, [new("eg_light_chariot", 9)], [new("ju_archer", 25)]),
			new("light-babylon-spears", 3500, [new("eg_light_chariot", 7)], [new("ba_spearman", 25)]),
			new("light-judah-spears", 3000, [new("eg_light_chariot", 6)], [new("ju_spearman", 25)]),
			new("light-babylon-scouts", 4500, [new("eg_light_chariot", 9)], [new("ba_scout_rider", 10)]),
			new("babylon-scouts-judah-bows", 4500, [new("ba_scout_rider", 10)], [new("ju_archer", 25)]),
		];
		/// <summary>
		/// These opening arrays are shared, so each instance appears in two OpeningPlan profiles.
		/// </summary>
		static readonly Entry[] EgyptOpening = [new("eg_light_chariot", 2), new("eg_spearman", 5), new("eg_archer", 5)];
		static readonly Entry[] JudahOpening = [new("ju_scout_rider", 3), new("ju_spearman", 4), new("ju_archer", 4)];
		static readonly Entry[] BabylonOpening = [new("ba_scout_rider", 2), new("ba_spearman", 3), new("ba_bowman", 6)];
		static readonly Profile[] OpeningPlan =
		[
			new("egypt-babylon-opening", 2400, EgyptOpening, BabylonOpening),
			new("egypt-judah-opening", 2400, EgyptOpening, JudahOpening),
			new("judah-babylon-opening", 2400, JudahOpening, BabylonOpening),
		];
		/// <summary>
		/// Archer matchups plus two siege-screen profiles that mix engines with infantry.
		/// </summary>
		static readonly Profile[] ModelBaselinePlan = ArcherPlan.Concat(
		[
			new("egypt-judah-siege-screen", 2000, [new("eg_stone_thrower", 2), new("eg_spearman", 5)], [new("ju_sling_engine", 2), new("ju_spearman", 5)]),
			new("egypt-babylon-siege-screen", 2800, [new("eg_stone_thrower", 2), new("eg_spearman", 5), new("eg_archer", 5)], [new("ba_ram", 2), new("ba_spearman", 6), new("ba_bowman", 2)]),
		]).ToArray();
		/// <summary>
		/// Appends one eg_archer to side A of each siege-screen profile and leaves Grain unchanged;
		/// all other profiles pass through as they are.
		/// </summary>
		static readonly Profile[] ModelCandidatePlan = ModelBaselinePlan.Select(p => p.Name.Contains("siege-screen", StringComparison.Ordinal)
			? p with { A = [.. p.A, new Entry("eg_archer", 1)] } : p).ToArray();
		/// <summary>
		/// Other plans slice this array by position: indices 0 to 2 are archers, 3 to 7 are
		/// intercept profiles, and 8 to 11 are chariot profiles.
		/// </summary>
		static readonly Profile[] RolePlan = ArcherPlan.Concat(
		[
			new("egypt-spears-intercept", 2400, [new("eg_spearman", 20)], RamScreen(), true, "intercept-ram"),
			new("judah-spears-intercept", 2400, [new("ju_spearman", 20)], RamScreen(), true, "intercept-ram"),
			new("egypt-mixed-intercept", 2400, [new("eg_spearman", 12), new("eg_archer", 6)], RamScreen(), true, "intercept-ram"),
			new("judah-mixed-intercept", 2400, [new("ju_spearman", 11), new("ju_archer", 6)], RamScreen(), true, "intercept-ram"),
			new("babylon-mixed-intercept", 2400, [new("ba_spearman", 12), new("ba_bowman", 4)], RamScreen(), true, "intercept-ram"),
			new("light-chariots-bows-attack", 4500, [new("eg_light_chariot", 9)], [new("ba_bowman", 25)]),
			new("light-chariots-bows-drive", 4500, [new("eg_light_chariot", 9)], [new("ba_bowman", 25)], false, "move-through"),
			new("war-chariots-swords-attack", 2600, [new("eg_war_chariot", 4)], [new("ba_swordsman", 10)]),
			new("war-chariots-swords-drive", 2600, [new("eg_war_chariot", 4)], [new("ba_swordsman", 10)], false, "move-through"),
		]).ToArray();
		/// <summary>
		/// Takes the three mixed intercept profiles (indices 5 to 7) and emits two profiles for
		/// each. The first is an idle-defense variant and the second the unchanged intercept with
		/// -ram appended, for example egypt-mixed-idle-defense and egypt-mixed-intercept-ram, six
		/// profiles in all.
		/// </summary>
		static readonly Profile[] RamCounterplayPlan = RolePlan.Skip(5).Take(3)
			.SelectMany(p => new[] { p with { Name = p.Name.Replace("-intercept", "-idle-defense", StringComparison.Ordinal), AOrder = "idle-defense" }, p with { Name = p.Name + "-ram" }}).ToArray();
		/// <summary>
		/// Keeps the three -intercept-ram entries and renames them, for example to
		/// egypt-mixed-broad-advance. Defense stays true, so the ram still attacks the objective.
		/// </summary>
		static readonly Profile[] RamAdvancePlan = RamCounterplayPlan
			.Where(p => p.AOrder == "intercept-ram")
			.Select(p => p with { Name = p.Name.Replace("-intercept-ram", "-broad-advance", StringComparison.Ordinal), AOrder = "broad-advance" }).ToArray();

		/// <summary>
		/// Side A and side B of the current round; Prepare clears and refills them.
		/// </summary>
		readonly List<Fighter> a = [], b = [];
		/// <summary>
		/// rounds gets one summary per finished round and samples one snapshot per 25 elapsed
		/// ticks; both go into the final report.
		/// </summary>
		readonly List<object> rounds = [], samples = [];
		/// <summary>
		/// Results keyed by profile, direction and check name. Finish compares the count of keys
		/// with a per-mode total, so adding or dropping a check changes that expected total.
		/// </summary>
		readonly Dictionary<string, bool> checks = [];

		World world;
		WorldRenderer renderer;
		/// <summary>
		/// Set only in defense rounds; Prepare resets these fields to null or zero first.
		/// </summary>
		Actor objective;
		Health objectiveHealth;
		CPos objectiveInitialCell;
		Player objectiveInitialOwner;
		/// <summary>
		/// next is the tick of the next Prepare, first 25 and then 100 ticks after each round.
		/// started is the tick of the current Prepare and 0 between rounds, which pauses per-round
		/// logic. lastRenderFrame starts at -1, so the first tick always registers a frame.
		/// </summary>
		int tick, round, started, outcomeAt, next = 25, objectiveInitialHP, lastRenderFrame = -1, lastRenderAt, longestNoRenderTicks;
		/// <summary>
		/// capturedOpening turns true at the 75-tick screenshot; a decided round can't end early
		/// before then.
		/// </summary>
		bool active, finished, capturedOpening;
		string outcome;
		string mode;
		Profile[] Plan;

		/// <summary>
		/// Ticks allowed per round after Prepare; a round still undecided at this limit is recorded
		/// as unresolved.
		/// </summary>
		int Budget => mode == "faction-safety" ? 750 : 1500;
		/// <summary>
		/// True for every accepted mode except faction-combat; it adds checks and lets side B's
		/// ownership change.
		/// </summary>
		bool Roles => mode != "faction-combat";
		bool RamCounterplay => mode is "faction-ram-counterplay" or "faction-ram-advance";
		bool Compact => mode is "faction-archer-compact" or "faction-archer-compact-controls";
		bool BowGeometry => mode is "faction-archer-stationary" or "faction-archer-column" || Compact;
		/// <summary>
		/// Each profile spans two rounds: rounds 0 and 1 use Plan[0], rounds 2 and 3 use Plan[1],
		/// and so on.
		/// </summary>
		Profile Current => Plan[round / 2];
		bool Reverse => round % 2 == 1;
		bool Defense => Current.Defense || Current.Name.EndsWith("-ram-defense", StringComparison.Ordinal);

		static bool Alive(Fighter f) => f.Actor.IsInWorld && !f.Actor.IsDead;
		/// <summary>
		/// Mirrors x in odd rounds, so 25 becomes 46 and 45 becomes 26, while y is kept. Every
		/// spawn, order cell and formation check passes through here, so both directions use
		/// matching geometry.
		/// </summary>
		CPos Cell(int x, int y) => new(Reverse ? 71 - x : x, y);

		/// <summary>
		/// Defers an action to the end of the world frame and routes any exception into Finish, so
		/// a failed setup still produces a report.
		/// </summary>
		void Frame(Action action)
		{
			world.AddFrameEndTask(_ =>
			{
				try { action(); }
				catch (Exception exception) { Finish(exception.ToString()); }
			});
		}

		/// <summary>
		/// Enables the fixture only for a regular world on the map titled Commander Correctness Lab
		/// with an accepted COVENANT_PLAYTEST value; otherwise active stays false and Tick does
		/// nothing.
		/// </summary>
		void IWorldLoaded.WorldLoaded(World w, WorldRenderer wr)
		{
			mode = Environment.GetEnvironmentVariable("COVENANT_PLAYTEST");
			if (w.Type != WorldType.Regular || w.Map.Title != "Commander Correctness Lab"
				|| mode is not ("faction-combat" or "faction-safety" or "faction-roles" or "faction-archers" or "faction-archer-controls" or "faction-model-candidate" or "faction-ram-counterplay" or "faction-archer-stationary" or "faction-archer-column" or "faction-opening-mixes" or "faction-archer-compact" or "faction-model-baseline" or "faction-archer-compact-controls" or "faction-chariots" or "faction-chariot-counters" or "faction-ram-advance"))
				return;
			// faction-ram-advance is tested before RamCounterplay, which also matches it.
			// faction-archers is the only accepted mode left over, and it gets ArcherPlan.
			Plan = mode == "faction-combat" ? CombatPlan : mode == "faction-roles" ? RolePlan
				: mode == "faction-ram-advance" ? RamAdvancePlan
				: RamCounterplay ? RamCounterplayPlan
				: mode == "faction-safety" ? [RolePlan[3], RolePlan[4], RolePlan[7]]
				: mode == "faction-archer-controls" ? ArcherControlPlan
				: mode == "faction-archer-stationary" ? StationaryArcherPlan
				: mode == "faction-archer-column" ? ColumnArcherPlan
				: mode == "faction-archer-compact" ? CompactArcherPlan
				: mode == "faction-archer-compact-controls" ? CompactArcherControlPlan
				: mode == "faction-chariot-counters" ? ChariotCounterPlan
				: mode == "faction-opening-mixes" ? OpeningPlan
				: mode == "faction-model-baseline" ? ModelBaselinePlan
				: mode == "faction-model-candidate" ? ModelCandidatePlan
				: mode == "faction-chariots" ? RolePlan[8..]
				: ArcherPlan;
			world = w;
			renderer = wr;
			active = true;
			// Centres the view after the current tick, on column 40 in role modes or 35 otherwise,
			// at row 35.
			Game.RunAfterTick(() => renderer.Viewport.Center(w.Map.CenterOfCell(new CPos(Roles ? 40 : 35, 35))));
			Console.WriteLine("COVENANT_PLAYTEST_STARTED " + mode);
		}

		/// <summary>
		/// Creates the units of every entry in order, using a running index n across entries to
		/// choose each spawn cell. It records each unit's starting state in a Fighter, and the list
		/// order later matters for the formation check.
		/// </summary>
		void SpawnArmy(Entry[] entries, List<Fighter> group, int x, bool left)
		{
			var n = 0;
			foreach (var entry in entries)
			{
				for (var i = 0; i < entry.Count; i++)
				{
					// The type prefix decides the owner: eg_ gives Egypt, ba_ gives Babylon, and
					// any other prefix gives Judah.
					var ownerName = entry.Type.StartsWith("eg_", StringComparison.Ordinal) ? "Egypt" : entry.Type.StartsWith("ba_", StringComparison.Ordinal) ? "Babylon" : "Judah";
					var owner = world.Players.Single(p => p.InternalName == ownerName);
					// In role modes side B must be hostile to A, so a B unit whose faction already
					// owns an A unit goes to Egypt. In babylon-mixed-intercept, for example, both
					// sides are Babylonian types, so B becomes Egyptian-owned.
					if (Roles && group == b && a.Any(f => f.Actor.Owner == owner))
					{
						owner = world.Players.Single(p => p.InternalName == "Egypt");
					}
					var info = world.Map.Rules.Actors[entry.Type];
					// Compact fills three-row columns (n 0 to 2 at x, rows 34 to 36, then n 3 to 5
					// at x+1). The bow layout stacks everyone in one column from row 27, two rows
					// apart. The default uses five-row columns (rows 31 to 39) and steps x by 2
					// every five units away from the enemy, so unit 7 of side A at x 25 lands on
					// 23,35.
					var spawn = Compact ? Cell(x + n / 3, 34 + n % 3)
						: (BowGeometry ? Cell(x, 27 + n * 2)
						: Cell(x + (left ? -1 : 1) * (n / 5) * 2, 31 + n % 5 * 2));
					// Every unit starts in Defend stance, which Prepare's stance check expects.
					var actor = world.CreateActor(entry.Type, new TypeDictionary
					{
						new OwnerInit(owner),
						new StanceInit(info.TraitInfo<AutoTargetInfo>(), UnitStance.Defend),
						new LocationInit(spawn),
					});
					var health = actor.Trait<Health>();
					// Water negates the summed power of the unit's enabled power traits, so a
					// power draw reads as positive. PositiveWarheadsExcludeAllies is true when no
					// positive-damage warhead lists allies as valid, and a unit without armaments
					// also counts as true.
					group.Add(new Fighter
					{
						Actor = actor,
						Health = health,
						Trace = actor.Trait<CovenantAttackTelemetry>(),
						Cost = info.TraitInfo<ValuedInfo>().Cost,
						Work = info.TraitInfo<BuildableInfo>().BuildDuration,
						Water = -actor.TraitsImplementing<Power>()
							.Where(p => !p.IsTraitDisabled)
							.Sum(p => p.GetEnabledPower()),
						InitialHP = health.HP,
						InitialStance = actor.Trait<AutoTarget>().Stance,
						InitialCell = spawn,
						PositiveWarheadsExcludeAllies = actor.TraitsImplementing<Armament>().All(arm =>
							arm.Weapon.Warheads.OfType<DamageWarhead>().Where(w => w.Damage > 0)
								.All(w => !w.ValidRelationships.HasRelationship(PlayerRelationship.Ally))),
					});
					n++;
				}
			}
		}

		/// <summary>
		/// Resets per-round state, builds both armies and any objective, and records the setup
		/// checks. Setting started here is what lets Tick run the round.
		/// </summary>
		void Prepare()
		{
			// Removes every actor that has health, including the previous round's units and
			// objective, so none of them can take part.
			foreach (var actor in world.Actors.Where(actor => actor.Info.HasTraitInfo<HealthInfo>()).ToArray())
				actor.Dispose();
			a.Clear();
			b.Clear();
			objective = null;
			objectiveHealth = null;
			objectiveInitialHP = 0;
			outcome = null;
			outcomeAt = 0;
			capturedOpening = false;
			started = tick;
			// Side A's column is 32 for compact, 33 for AOrder none, 27 for defense and 25
			// otherwise. Side B's is 35, 37 or 45, and Compact wins over the other cases.
			SpawnArmy(Current.A, a, Compact ? 32 : Current.AOrder == "none" ? 33 : Defense ? 27 : 25, true);
			SpawnArmy(Current.B, b, Compact ? 35 : Current.AOrder == "none" ? 37 : 45, false);
			// Compact rounds record whether each unit can reach every opposing unit with at least
			// one armament; the declared-orders check later requires this.
			if (Compact)
				foreach (var f in a.Concat(b))
					f.AllEnemiesInitiallyInRange = (a.Contains(f) ? b : a).All(g => f.Actor.TraitsImplementing<Armament>()
						.Any(arm => Target.FromActor(g.Actor).IsInRange(f.Actor.CenterPosition, arm.MaxRange())));
			// Defense rounds add an armory at 18,34 (mirrored in odd rounds), owned by A's first
			// unit, for B's ram to attack. Its starting state feeds the outcome and formation
			// checks.
			if (Defense)
			{
				objective = world.CreateActor("ju_armory", new TypeDictionary
				{
					new OwnerInit(a[0].Actor.Owner),
					new LocationInit(Cell(18, 34)),
				});
				objectiveHealth = objective.Trait<Health>();
				objectiveInitialHP = objectiveHealth.HP;
				objectiveInitialCell = objective.Location;
				objectiveInitialOwner = objective.Owner;
			}
			// The direction suffix keeps the two mirrored rounds of a profile under separate keys.
			var name = Current.Name + (Reverse ? "-east-" : "-west-");
			// Both sides must sum to exactly the profile's Grain.
			checks[name + "exact-native-grain"] = a.Sum(f => f.Cost) == Current.Grain && b.Sum(f => f.Cost) == Current.Grain;
			checks[name + "full-native-health"] = a.Concat(b).All(f => f.InitialHP == f.Health.MaxHP);
			// Requires telemetry and positive Water and Work on every unit.
			checks[name + "observers-and-native-water"] = a.Concat(b).All(f => f.Trace != null && f.Water > 0 && f.Work > 0);
			checks[name + "same-native-player-stance"] = a.Concat(b).All(f => f.InitialStance == UnitStance.Defend);
			if (Roles)
				checks[name + "native-enemy-ownership"] = a.All(f => b.All(g => f.Actor.Owner.RelationshipWith(g.Actor.Owner) == PlayerRelationship.Enemy));
		}

		/// <summary>
		/// Sends one order through the world and records it on the fighter: a count, the order
		/// string, the target actor id for actor targets, and the cell text when one is given.
		/// </summary>
		void Issue(Fighter f, string order, Target target, CPos? cell = null)
		{
			world.IssueOrder(new Order(order, f.Actor, target, false));
			f.OrdersIssued++;
			f.Order = order;
			f.OrderedTarget = target.Type == TargetType.Actor ? target.Actor.ActorID : null;
			f.OrderedCell = cell?.ToString();
		}

		/// <summary>
		/// Runs once, 10 ticks into a round. Side A's order follows AOrder, side B always advances
		/// on A, and in defense rounds B's ram attacks the objective instead.
		/// </summary>
		void Commands()
		{
			// Nobody is ordered, but Order is still set to none so the declared-orders check can
			// confirm it.
			if (Current.AOrder == "none")
			{
				foreach (var f in a.Concat(b))
					f.Order = "none";
				return;
			}
			// Only marks A and then falls through to B's orders. A gets no order below because
			// Defense is true and AOrder isn't broad-advance.
			if (Current.AOrder == "idle-defense")
				foreach (var f in a)
					f.Order = "none";
			if (Current.AOrder == "intercept-ram")
			{
				foreach (var f in a)
				{
					// Single throws unless B holds exactly one ba_ram; the exception reaches
					// Tick's catch and ends the run.
					var ram = b.Single(g => g.Actor.Info.Name == "ba_ram");
					Issue(f, "Attack", Target.FromActor(ram.Actor));
				}
			}
			else if (!Defense || Current.AOrder == "broad-advance")
			{
				foreach (var f in a)
				{
					// Move-through drives to x 56, past B's starting column of 45; attack-move and
					// broad-advance stop at 45.
					var cell = Cell(Current.AOrder == "move-through" ? 56 : 45, 35);
					Issue(f, Current.AOrder == "move-through" ? "Move" : "AttackMove",
						Target.FromCell(world, cell), cell);
				}
			}

			foreach (var f in b)
			{
				var ram = Defense && f.Actor.Info.Name == "ba_ram";
				// B heads for x 24 in defense rounds and x 25 otherwise, which is A's default
				// starting column.
				var cell = Cell(Defense ? 24 : 25, 35);
				Issue(f, ram ? "Attack" : "AttackMove",
					ram ? Target.FromActor(objective) : Target.FromCell(world, cell), ram ? null : cell);
			}
		}

		/// <summary>
		/// Builds the report block for one side: totals, alive cost, survivors, and each unit's
		/// setup, orders and telemetry. A unit that is dead or out of the world reports final
		/// health 0.
		/// </summary>
		object Army(List<Fighter> group) =>
			new
			{
				Cost = group.Sum(f => f.Cost),
				Work = group.Sum(f => f.Work),
				Water = group.Sum(f => f.Water),
				AliveCost = group.Where(Alive).Sum(f => f.Cost),
				Survivors = group.Count(Alive),
				Units = group.Select(f => new
				{
					f.Actor.ActorID,
					Type = f.Actor.Info.Name,
					f.Cost,
					f.Work,
					f.Water,
					InitialHealth = f.InitialHP,
					FinalHealth = Alive(f) ? f.Health.HP : 0,
					Alive = Alive(f),
					InitialStance = f.InitialStance.ToString(),
					Owner = f.Actor.Owner.InternalName,
					f.Order,
					f.OrdersIssued,
					f.OrderedTarget,
					f.OrderedCell,
					Cell = f.InitialCell.ToString(),
					f.Moved,
					f.AllEnemiesInitiallyInRange,
					f.Trace.KilledAt,
					f.Trace.Killer,
					f.Trace.CrushedAt,
					f.Trace.Crusher,
					f.Trace.KillerRelationship,
					f.Trace.FriendlyDamage,
					f.Trace.HostileDamage,
					Shots = f.Trace.Shots.ToArray(),
					Preparations = f.Trace.Preparations.ToArray(),
					FireAuthorizations = f.Trace.FireAuthorizations.ToArray(),
				}).ToArray(),
			};

		/// <summary>
		/// Closes a round: it settles the outcome, writes per-round checks, appends the summary,
		/// takes a screenshot and schedules the next Prepare 100 ticks later.
		/// </summary>
		void CompleteRound()
		{
			// Uses the same precedence as Tick. A lost objective comes first, then mutual
			// elimination, then B wiped out (held or a-wins), then A wiped out outside defense;
			// A's loss alone decides nothing in defense rounds.
			var result = Defense && objectiveHealth.HP == 0 ? "objective-lost"
				: !a.Any(Alive) && !b.Any(Alive) ? "mutual-elimination"
				: !b.Any(Alive) ? (Defense ? "held" : "a-wins")
				: !Defense && !a.Any(Alive) ? "b-wins"
				: null;
			// Only a changed result replaces outcome and its time, which is measured from started
			// just as in Tick.
			if (result != null && result != outcome)
			{
				outcome = result;
				outcomeAt = tick - started;
			}
			// A round that reaches its budget without a result is recorded as unresolved.
			outcome ??= "unresolved";
			var name = Current.Name + (Reverse ? "-east-" : "-west-");
			// Move-through rounds don't require A to fire because A is only driving through; B
			// must fire in every round.
			checks[name + (Roles ? "native-contact-observed" : "both-armies-fired")] =
				(Current.AOrder == "move-through" || a.Any(f => f.Trace.Shots.Count > 0)) && b.Any(f => f.Trace.Shots.Count > 0);
			if (Roles)
			{
				// With AOrder none every unit must keep its spawn cell, and in compact rounds must
				// also have started in range of all enemies. Otherwise each side's last Order must
				// match what Commands sends.
				checks[name + "declared-native-orders"] = Current.AOrder == "none"
					? a.Concat(b).All(f => f.Order == "none" && !f.Moved && (!Compact || f.AllEnemiesInitiallyInRange))
					: a.All(f => f.Order == (Current.AOrder == "idle-defense" ? "none" : Current.AOrder == "intercept-ram" ? "Attack" : Current.AOrder == "move-through" ? "Move" : "AttackMove"))
						&& b.All(f => f.Order == (Defense && f.Actor.Info.Name == "ba_ram" ? "Attack" : "AttackMove"));
				// A unit has a kill time exactly when it's no longer alive, and any recorded crush
				// must share that kill time and killer.
				checks[name + "native-casualty-observers"] = a.Concat(b).All(f =>
					f.Trace.KilledAt.HasValue == !Alive(f)
						&& (!f.Trace.CrushedAt.HasValue
							|| (f.Trace.KilledAt == f.Trace.CrushedAt && f.Trace.Killer == f.Trace.Crusher)));
			}
			if (RamCounterplay)
			{
				// Expects exactly one order per unit, or none for A units in idle-defense rounds.
				checks[name + "single-initial-orders"] = a.All(f => f.OrdersIssued == (Current.AOrder == "idle-defense" ? 0 : 1))
					&& b.All(f => f.OrdersIssued == 1);
				// Recomputes the default layout, A from x 27 westward and B from x 45 eastward, in
				// SpawnArmy's order. A's unit 6, for example, must be at 25,33.
				checks[name + "exact-initial-formation"] = a.Select((f, i) => f.InitialCell == Cell(27 - i / 5 * 2, 31 + i % 5 * 2)).All(v => v)
					&& b.Select((f, i) => f.InitialCell == Cell(45 + i / 5 * 2, 31 + i % 5 * 2)).All(v => v)
					&& objectiveInitialCell == Cell(18, 34) && objectiveInitialOwner == a[0].Actor.Owner;
			}
			if (mode == "faction-safety" || RamCounterplay)
			{
				checks[name + "positive-warheads-exclude-allies"] = a.Concat(b).All(f => f.PositiveWarheadsExcludeAllies);
				checks[name + "no-observed-friendly-damage"] = a.Concat(b).All(f => f.Trace.FriendlyDamage == 0);
			}
			// At least one unit on either side must have lost health.
			checks[name + "actual-health-loss"] = a.Concat(b).Any(f => f.Health.HP < f.InitialHP);
			// Every preparation must be in range and every authorization matched, and the
			// authorizations with ShotIndex 0 or more must equal the shots fired.
			checks[name + "native-fire-authorization"] = a.Concat(b).All(f =>
				f.Trace.Preparations.All(s => s.InRange) && f.Trace.FireAuthorizations.All(s => s.Matched)
					&& f.Trace.FireAuthorizations.Count(s => s.ShotIndex >= 0) == f.Trace.Shots.Count);
			rounds.Add(new
			{
				Profile = Current.Name,
				Reverse = Reverse ? "east" : "west",
				Defense,
				AOrder = Current.AOrder,
				Budget, StartedTick = started, EndedTick = tick, DurationTicks = tick - started,
				Outcome = outcome, OutcomeTick = outcomeAt,
				A = Army(a), B = Army(b),
				Objective = objective == null ? null : new
				{
					Type = objective.Info.Name,
					objective.ActorID,
					Owner = objectiveInitialOwner.InternalName,
					Cell = objectiveInitialCell.ToString(),
					InitialHealth = objectiveInitialHP,
					FinalHealth = objectiveHealth.HP,
					Observer = true,
				},
				OrderPolicy = Current.AOrder == "broad-advance"
					? "One initial native AttackMove to the incoming formation's cell for every defender; incoming ram attacks the common building, escorts AttackMove. No repeated or reactive orders."
					: Current.AOrder == "intercept-ram"
						? "One initial native Attack on the ram for every defender; incoming ram attacks the common building, escorts AttackMove. No repeated targeting."
					: Current.AOrder == "move-through"
						? "One native Move through ordinary infantry with native evasion enabled; enemies AttackMove. No crush dummy or damage injection."
					: Defense ? "Idle native defenders, incoming ram Attack and escort AttackMove; common unarmed armory, no focus-fire micro."
						: Compact ? "Compact native 3x3 blocks with every opposing actor initially in weapon range. No orders; native Defend acquisition and every-tick stationary-cell audit."
						: Current.AOrder == "none" ? "Full-health single columns start four cells apart; no movement or attack orders, native Defend acquisition. Every tick audits unchanged native cells."
						: BowGeometry ? "Single columns start twenty cells apart; one initial AttackMove each, native movement, acquisition and combat."
						: "One initial AttackMove per full-health unit, mirrored formation; native acquisition, range, evasion, crush and damage.",
			});
			// The screenshot is taken after the current tick.
			Game.RunAfterTick(Game.TakeScreenshot);
			round++;
			// With started at 0, Tick skips round logic until the Prepare at next.
			started = 0;
			next = tick + 100;
			// Ends after the mirrored round of the last profile; three profiles end after round 6.
			if (round == Plan.Length * 2)
				Finish();
		}

		void ITick.Tick(Actor self)
		{
			if (!active || finished)
				return;
			tick++;
			try
			{
				// Remembers the last tick on which the render frame counter moved, so stalls are
				// measured in ticks.
				if (Game.RenderFrame != lastRenderFrame)
				{
					lastRenderFrame = Game.RenderFrame;
					lastRenderAt = tick;
				}
				longestNoRenderTicks = Math.Max(longestNoRenderTicks, tick - lastRenderAt);
				// Forty-millisecond fixed logic ticks and one-shot screenshots are
				// meaningless if the Windows message loop is hung. Treat ten real
				// seconds without a new render frame as a visual-evidence failure.
				if (longestNoRenderTicks >= 250)
				{
					Finish("No rendered frames for ten seconds; restore the game window before another visual test.");
					return;
				}
				// Prepare is deferred to frame end and sets started there, so round logic begins
				// on the following tick.
				if (tick == next)
				{
					Frame(Prepare);
					return;
				}
				if (started == 0)
					return;
				// Moved stays true once an alive unit leaves its spawn cell, even if it later
				// returns.
				foreach (var unit in a.Concat(b).Where(Alive))
					if (unit.Actor.Location != unit.InitialCell)
						unit.Moved = true;
				var t = tick - started;
				if (t == 10)
					Commands();
				if (t == 75)
				{
					capturedOpening = true;
					Game.RunAfterTick(Game.TakeScreenshot);
				}
				// The outcome is polled only after orders exist, and once set it isn't changed
				// here; CompleteRound may still replace it.
				if (t >= 10 && outcome == null)
				{
					if (Defense && objectiveHealth.HP == 0) outcome = "objective-lost";
					else if (!a.Any(Alive) && !b.Any(Alive)) outcome = "mutual-elimination";
					else if (!b.Any(Alive)) outcome = Defense ? "held" : "a-wins";
					else if (!Defense && !a.Any(Alive)) outcome = "b-wins";
					if (outcome != null) outcomeAt = t;
				}
				if (t % 25 == 0)
				{
					var sample = new
					{
						Tick = tick, Profile = Current.Name, Reverse = Reverse ? "east" : "west", Elapsed = t,
						RenderFrame = Game.RenderFrame,
						A = a.Where(Alive).Select(f => new { ID = f.Actor.ActorID, f.Health.HP, Cell = f.Actor.Location.ToString(), Activity = f.Actor.CurrentActivity?.GetType().Name }).ToArray(),
						B = b.Where(Alive).Select(f => new { ID = f.Actor.ActorID, f.Health.HP, Cell = f.Actor.Location.ToString(), Activity = f.Actor.CurrentActivity?.GetType().Name }).ToArray(),
						ObjectiveHealth = objectiveHealth?.HP, Outcome = outcome,
					};
					samples.Add(sample);
					// Overwrites progress.json with the latest sample, in the folder of the report
					// path.
					File.WriteAllText(Path.Combine(Path.GetDirectoryName(Environment.GetEnvironmentVariable("COVENANT_TEST_OUTPUT")), "progress.json"), JsonSerializer.Serialize(sample));
				}
				// A round ends at the budget, or 10 ticks after an outcome once the 75-tick
				// screenshot exists. An outcome at 40 ends the round at 75, and one at 90 ends it
				// at 100.
				if (t >= Budget || outcome != null && capturedOpening && t >= outcomeAt + 10)
					CompleteRound();
			}
			catch (Exception exception) { Finish(exception.ToString()); }
		}

		/// <summary>
		/// Runs once, on normal completion, a render stall or any caught exception; it writes the
		/// report and schedules an exit.
		/// </summary>
		void Finish(string error = null)
		{
			if (finished)
				return;
			finished = true;
			checks["normal-native-timestep"] = world.Timestep == 40;
			checks["all-predefined-mirrored-rounds"] = rounds.Count == Plan.Length * 2;
			// Needs no error and an exact key count plus 2 global keys. Per profile that is 14
			// keys, or 20 in role modes, 24 in safety and 28 in ram modes, so faction-combat's ten
			// profiles need 142 keys.
			var success = error == null && checks.Count == Plan.Length * (RamCounterplay ? 28 : mode == "faction-safety" ? 24 : Roles ? 20 : 14) + 2 && checks.Values.All(v => v);
			// A failed report write makes the run fail and is printed.
			try
			{
				File.WriteAllText(Environment.GetEnvironmentVariable("COVENANT_TEST_OUTPUT"), JsonSerializer.Serialize(new
				{
					Drill = mode, Mirrors = Roles ? 3 : 2, Seed = world.LobbyInfo.GlobalSettings.RandomSeed,
					Map = world.Map.Title, Timestep = world.Timestep, FinalTick = tick,
					Success = success, Error = error, Checks = checks, Rounds = rounds, Samples = samples,
					Lifecycle = new { RenderedFrames = Game.RenderFrame, LongestNoRenderTicks = longestNoRenderTicks, Threshold = 250 },
					Limitation = "Observational equal-grain setup with explicit native Defend stance for every army, not paid recruitment, equal water/queue throughput, powers, human micro, AI build orders or full games. Two mirrored formations per profile, not an independent win-rate sample. Budget exhaustion is unresolved, never a draw/win. Army grain excludes the common 80000-HP unarmed armory. No wells: native shortage does not slow existing combatants; measured base recruitment work is not actual parallel-queue time. Firing authorization checks native preparation before FireDelay and pairs each launch by armament/barrel; raw launch positions/ranges remain recorded. No runtime stats, health, damage, movement, randomness or targeting rules are modified."
						+ (RamCounterplay ? " Babylon mirror attackers retain Babylon actor types but use the Egyptian enemy owner; no faction economy or powers are tested. Objective anchor cells mirror, not its complete asymmetric building footprint." : ""),
				}, new JsonSerializerOptions { WriteIndented = true }));
			}
			catch (Exception exception) { success = false; Console.WriteLine(exception.ToString()); }
			Console.WriteLine("COVENANT_PLAYTEST_" + (success ? "PASSED" : "FAILED") + " " + mode);
			// The exit is scheduled after a 2000 delay, so the console result is printed first.
			Game.RunAfterDelay(2000, Game.Exit);
		}

		/// <summary>
		/// Per-unit record of setup values, the last order and observed movement, which Army
		/// serialises.
		/// </summary>
		sealed class Fighter
		{
			public Actor Actor;
			public Health Health;
			public CovenantAttackTelemetry Trace;
			/// <summary>
			/// Work is the build duration and Water the negated enabled power.
			/// </summary>
			public int Cost, Work, Water, InitialHP;
			public UnitStance InitialStance;
			/// <summary>
			/// Last order string sent, or none when the unit is deliberately left unordered.
			/// </summary>
			public string Order;
			public int OrdersIssued;
			public uint? OrderedTarget;
			public string OrderedCell;
			public CPos InitialCell;
			public bool Moved;
			public bool AllEnemiesInitiallyInRange;
			public bool PositiveWarheadsExcludeAllies;
		}
	}
}
