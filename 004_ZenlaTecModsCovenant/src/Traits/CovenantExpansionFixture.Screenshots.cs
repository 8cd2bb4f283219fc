/*
 * Sets up game-world test scenes for screenshots and records pass or fail results for each named
 * condition through Check. The setup methods place buildings and units at fixed cells, seed the
 * per-actor dictionaries below and move the camera with Focus. Later step methods damage, kill,
 * re-own or move those actors and then test what changed. The wall steps depend on each other in
 * the order StageWalls, CompleteWalls, Settle, StopNativeWalkers, because each one reads fields
 * that the step before it assigned. The nested classes at the end hold the state of chariot
 * volleys, balance fights, siege runs and queued units.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZenlaTec.Effects;
using ZenlaTec.Graphics;
using ZenlaTec.Mods.Common.Graphics;
using ZenlaTec.Mods.Common.Terrain;
using ZenlaTec.Mods.Common.Traits;
using ZenlaTec.Mods.Common.Traits.Render;
using ZenlaTec.Traits;

namespace ZenlaTec.Mods.Covenant.Traits
{
	// Builds real native play fixtures to screenshot the accepted economy,
	// army, Gate, and Tablet procedures
	public sealed partial class CovenantExpansionFixture : IWorldLoaded, ITick
	{
		/// <summary>
		/// These start as empty arrays rather than null, so calls such as echoOriginals.Contains
		/// work before any actors are assigned.
		/// </summary>
		Actor[] echoOriginals = Array.Empty<Actor>(), selectedOriginals = Array.Empty<Actor>(), legionCopies = Array.Empty<Actor>();
		readonly List<ChariotVolley> chariotVolleys = new();
		readonly List<object> chariotRounds = new();
		Actor[] firstPhantoms = Array.Empty<Actor>();
		/// <summary>
		/// Holds three entries, the same count as ChariotDamage below, so the two arrays line up by
		/// position.
		/// </summary>
		static readonly string[] ChariotTypes = { "eg_light_chariot", "eg_war_chariot", "eg_royal_chariot_archer" };
		static readonly int[] ChariotDamage = { 600, 1150, 1800 };
		readonly List<object> balanceRounds = new();

		readonly List<BalanceFight> balanceFights = new();
		readonly List<BalanceSiege> balanceSiege = new();
		/// <summary>
		/// BalanceMinimumSpeed and BalanceMaximumReload also have four entries, so each one lines
		/// up by index with a siege type here.
		/// </summary>
		static readonly string[] BalanceSiegeTypes = { "ju_sling_engine", "eg_stone_thrower", "ba_ram", "ba_siege_tower" };
		static readonly int[] BalanceMinimumSpeed = { 65, 65, 55, 50 };
		static readonly int[] BalanceMaximumReload = { 75, 75, 55, 65 };
		readonly Dictionary<string, bool> checks = new();
		readonly List<object> events = new(), samples = new();
		readonly List<Actor> movers = new();
		/// <summary>
		/// The keys are actors, so each mover needs its own entry. SetUpMovement and SetUpArt seed
		/// these entries when they spawn a unit.
		/// </summary>
		readonly Dictionary<Actor, CPos> destinations = new();
		readonly Dictionary<Actor, HashSet<int>> directions = new();
		readonly Dictionary<Actor, WPos> previous = new();
		/// <summary>
		/// SetUpMovement sets all four counters to zero for each mover, so code that reads them
		/// never meets a missing key.
		/// </summary>
		readonly Dictionary<Actor, int> facingErrors = new(), largestFacingErrors = new(), facingStreaks = new(), largestFacingStreaks = new();
		readonly Dictionary<Actor, HashSet<WPos>> restPositions = new();
		readonly Dictionary<Actor, HashSet<int>> restFacings = new();
		/// <summary>
		/// Hash sets, so a frame number is counted only once however often it is seen.
		/// </summary>
		readonly HashSet<int> gateClosedFrames = new(), gateDamagedFrames = new();
		readonly List<object> gateVisualErrors = new();
		int previousGatePosition = -1;
		readonly Dictionary<string, PendingUnit> pendingUnits = new();
		readonly HashSet<string> unitsQueued = new();
		readonly Dictionary<string, CovenantBirthTelemetry.Birth> births = new();
		readonly Dictionary<string, bool> blockedExitResults = new();
		readonly Dictionary<string, object> productionWorkRecords = new();
		readonly List<Actor> constructed = new();
		readonly Dictionary<string, ProductionQueue> queues = new();
		/// <summary>
		/// Keeps the attacker's target and the target's starting HP under one name, so the damage
		/// dealt can be measured later against StartHp.
		/// </summary>
		readonly Dictionary<string, (Actor Attacker, Actor Target, int StartHp)> fights = new();
		Actor[] passengers = Array.Empty<Actor>();
		Actor[] unloadBlockers = Array.Empty<Actor>();
		readonly CPos intelligenceCell = new(65, 8);
		readonly List<Actor> cornerWalkers = new();

		/// <summary>
		/// Eight unit steps, starting at (0,-1) and turning through the diagonals to (1,-1). With Y
		/// growing downward this runs counter-clockwise on the map, one step per compass sector.
		/// </summary>
		static readonly CVec[] Compass =
		{
			new(0, -1), new(-1, -1), new(-1, 0), new(-1, 1),
			new(0, 1), new(1, 1), new(1, 0), new(1, -1)
		};

		#region Art and combat
		void SetUpArt()
		{
			// Places the buildings in rows of four, six cells apart. For example, index 5 gives
			// (7+1*6, 28+1*6) = (13,34).
			artBuildings = TestBuildings.Select((id, i) => Building(id, new CPos(7 + i % 4 * 6, 28 + i / 4 * 6))).ToArray();
			// Arena returns a cell, and the (4,4) offset moves the unit grid inside it.
			artOrigin = Arena(25, 25, new CPos(34, 28), false) + new CVec(4, 4);
			for (var i = 0; i < TestUnits.Length; i++)
			{
				// Uses the same row-of-four layout with a five-cell pitch, so index 6 lands at
				// artOrigin + (10,5).
				var unit = Spawn(TestUnits[i], artOrigin + new CVec(i % 4 * 5, i / 4 * 5));
				movers.Add(unit);
				world.Selection.Add(unit);
				directions[unit] = new HashSet<int>();
				previous[unit] = unit.CenterPosition;
			}
			Focus(new CPos(36, 39));
		}

		object ScreenPosition(Actor actor)
		{
			// Projects the actor's world center through Screen3DPosition and then into viewport
			// pixels, so the reported X and Y match what the screenshot shows.
			var viewport = renderer.Viewport;
			var offsetWorld = renderer.Screen3DPosition(actor.CenterPosition);
			var screen = viewport.WorldToViewPx(offsetWorld);
			return new { actor.Info.Name, screen.X, screen.Y };
		}

		void Reload()
		{
			// Passes only if every mover is still alive and every direction set holds all eight
			// sectors.
			Check(
				"original-units-all-eight-native-directions",
				movers.All(Alive) && directions.Values.All(d => d.Count == 8));
			// Only buildings that have a death animation are hit, each for 60% of its max HP.
			// Integer division truncates, so a MaxHP of 1000 takes 600.
			foreach (var building in artBuildings.Where(a => a.Info.HasTraitInfo<WithDeathAnimationInfo>()))
				building.InflictDamage(player.PlayerActor, new Damage(building.Trait<Health>().MaxHP * 60 / 100));
		}

		void HealReload()
		{
			// Twice the max HP is enough to destroy a building from full health. Take(3) limits
			// this to the first three buildings.
			foreach (var b in artBuildings.Take(3))
				b.InflictDamage(player.PlayerActor, new Damage(b.Trait<Health>().MaxHP * 2));
		}

		void UnitReload()
		{
			// Destroys the first four movers the same way, with twice their max HP.
			foreach (var unit in movers.Take(4))
				unit.InflictDamage(player.PlayerActor, new Damage(unit.Trait<Health>().MaxHP * 2));
		}
		#endregion

		#region Tablet
		void SelectLegionOriginals()
		{
			// Turns the pending IDs from legionPower into live actors, in the same order.
			selectedOriginals = legionPower.PendingOriginalIds.Select(world.GetActorById).ToArray();
			// Requires exactly six picks, each drawn from echoOriginals.
			Check(
				"tablet-six-of-eight-ordinary-originals-only",
				selectedOriginals.Length == 6 && selectedOriginals.All(a => echoOriginals.Contains(a)));
			// At this stage there must be no echoes yet and exactly one warning summon.
			Check("tablet-warning-not-instant-duplicates", Echoes().Length == 0 && Summons("ba_legions_warning").Length == 1);
			// Each of the first three picks is disturbed in a different way: the first is killed,
			// the second goes to the enemy, and the third is boxed in by walls on its four
			// orthogonal sides. Indexing here needs at least three picks.
			selectedOriginals[0].InflictDamage(player.PlayerActor, new Damage(selectedOriginals[0].Trait<Health>().MaxHP * 2));
			selectedOriginals[1].ChangeOwner(enemy);
			foreach (var offset in new[] { new CVec(0, -1), new CVec(-1, 0), new CVec(0, 1), new CVec(1, 0) })
				Spawn("ba_wall", selectedOriginals[2].Location + offset);
		}

		/// <summary>
		/// True when the actor is one of echoOriginals.
		/// </summary>
		bool Duplicate(Actor actor) => echoOriginals.Contains(actor);
		#endregion

		#region Egypt
		void StageEgypt()
		{
			Building("eg_well", new CPos(7, 30));
			Building("eg_well", new CPos(10, 30));
			Building("eg_levy_yard", new CPos(15, 30));
			Building("eg_granary", new CPos(18, 31));
			Building("eg_armory", new CPos(8, 39));
			Building("eg_survey_house", new CPos(15, 39));
			Building("eg_house_magicians", new CPos(8, 46));
			egyptTemple = Building("eg_temple_ra", new CPos(16, 46));
			egyptMagician = Spawn("eg_magician_priest", new CPos(24, 39));
			laborCart = Spawn("eg_servant_cart", new CPos(25, 40));
			hostileLaborCart = Spawn("ju_grain_cart", new CPos(26, 41), enemy);
			// Stop orders keep both carts at their spawn cells.
			world.IssueOrder(new Order("Stop", laborCart, false));
			world.IssueOrder(new Order("Stop", hostileLaborCart, false));
			var arena = Arena(14, 12, new CPos(40, 43), false);
			egyptSpellCell = arena + new CVec(5, 5);
			spellObserver = Spawn("eg_spearman", egyptSpellCell + new CVec(0, 1));
			serpentPatient = Spawn("ju_shield_guard", egyptSpellCell + new CVec(3, 0), enemy);
			serpentPatientStart = Hp(serpentPatient);
			// Single throws unless exactly one player has this internal name, so the map must
			// define each of these three players once.
			eyeAlly = world.Players.Single(p => p.InternalName == "EgyptAlly");
			eyeRival = world.Players.Single(p => p.InternalName == "EgyptRival");
			eyeThird = world.Players.Single(p => p.InternalName == "EgyptThird");
			rivalTemple = Building("eg_temple_ra", new CPos(30, 20), eyeRival);
			thirdTemple = Building("eg_temple_ra", new CPos(40, 8), eyeThird);
			eyeProbe = new CPos(10, 8);
			eyeRemote = Arena(8, 8, new CPos(55, 8), false) + new CVec(2, 2);
			// Adds 8 units of Ore at eyeRemote, the same cell where eyeHidden spawns.
			world.WorldActor.Trait<IResourceLayer>().AddResource("Ore", eyeRemote, 8);
			eyeHidden = Spawn("ju_ambusher", eyeRemote, enemy);
			eyeMoving = Spawn("ju_spearman", eyeRemote + new CVec(4, 4), enemy);
			eyeMoveStart = eyeMoving.Location;
			Focus(egyptTemple.Location);
		}

		void StartPhantom()
		{
			timedPhantom = Spawn("eg_phantom", egyptSpellCell);
		}

		/// <summary>
		/// The World parameter is unused. It only gives the method a signature that takes a World.
		/// </summary>
		void StealSight(World _)
		{
			Spawn("ju_scout_rider", egyptSpellCell + new CVec(1, 0), enemy);
		}

		bool Stolen(Actor actor) => actor.Owner == enemy && actor.Info.Name == "ju_scout_rider";

		/// <summary>
		/// Filters AllCells through Map.Contains before counting, so only cells on the map that
		/// this observer can see are counted.
		/// </summary>
		object Coverage(Player observer) => new
		{
			Player = observer.InternalName,
			Visible = world.Map.AllCells.Count(c => world.Map.Contains(c) && observer.Shroud.IsVisible(c))
		};

		/// <summary>
		/// True only when the cell is visible to both the player and the ally.
		/// </summary>
		bool BothVisible(CPos c) => player.Shroud.IsVisible(c) && eyeAlly.Shroud.IsVisible(c);

		void RebuildTemple(World _)
		{
			// Rebuilds on the same cell as egyptTemple, (16,46).
			rebuiltTemple = Building("eg_temple_ra", new CPos(16, 46));
		}
		#endregion

		#region Jews
		void StageJews()
		{
			Building("ju_well", new CPos(7, 30));
			Building("ju_temple_court", new CPos(8, 39));
			Building("ju_armory", new CPos(15, 39));
			Building("ju_muster", new CPos(15, 30));
			sanctuary = Building("ju_tabernacle", new CPos(8, 48));
			sanctuaryCell = sanctuary.Location;
			retainedElite = Spawn("ju_mighty_man", new CPos(25, 44));
			var arena = Arena(12, 10, new CPos(35, 43), false);
			arkTarget = Building("ju_watchtower", arena + new CVec(4, 3), enemy);
			// strikeCell is the cell that holds the watchtower's center, which can differ from the
			// cell where it was placed.
			strikeCell = world.Map.CellContaining(arkTarget.CenterPosition);
			arkTroop = Spawn("ju_shield_guard", strikeCell + new CVec(2, 0), enemy);
			friendlyControl = Spawn("ju_spearman", strikeCell + new CVec(0, 2));
			neutralControl = Spawn("ju_spearman", strikeCell + new CVec(1, 2),
				world.Players.Single(p => p.InternalName == "Neutral"));
			hostileWall = Spawn("ju_wall", strikeCell + new CVec(-2, 1), enemy);
			friendlyWall = Spawn("ju_wall", strikeCell + new CVec(2, 1));
			neutralWall = Spawn("ju_wall", strikeCell + new CVec(3, 1), world.Players.Single(p => p.InternalName == "Neutral"));
			Focus(strikeCell);
		}

		bool Procession(Actor actor) => actor.Owner == player && actor.Info.Name == "ju_ark_procession";
		bool Tabernacle(Actor actor) => actor.Owner == player && actor.Info.Name == "ju_tabernacle";

		/// <summary>
		/// Disposes the current target if it still exists, then builds a new enemy watchtower at
		/// strikeCell. That leaves one target at the strike point.
		/// </summary>
		void SpawnReplacementArk(World _)
		{
			if (Alive(arkTarget))
				arkTarget.Dispose();
			arkTarget = Building("ju_watchtower", strikeCell, enemy);
		}
		#endregion

		#region Unit movement
		void SetUpMovement()
		{
			movementOrigin = Arena(24, 24, new CPos(25, 34), false) + new CVec(7, 5);
			for (var i = 0; i < TestUnits.Length; i++)
			{
				var unit = Spawn(TestUnits[i], movementOrigin + new CVec(i % 4 * 5, i / 4 * 5));
				movers.Add(unit);
				previous[unit] = unit.CenterPosition;
				directions[unit] = new HashSet<int>();
				facingErrors[unit] = 0;
				// A chained assignment that sets the three tracking counters to zero in one
				// statement.
				largestFacingErrors[unit] = facingStreaks[unit] = largestFacingStreaks[unit] = 0;
				restPositions[unit] = new HashSet<WPos>();
				restFacings[unit] = new HashSet<int>();
				// A Stop order for each unit, so every unit starts at rest.
				world.IssueOrder(new Order("Stop", unit, false));
			}
			Focus(movementOrigin);
		}

		/// <summary>
		/// Sorts the recorded sectors, so the output order does not depend on the hash set.
		/// </summary>
		object FacingResult(Actor actor) => new
		{
			Name = actor.Info.Name,
			Sectors = directions[actor].OrderBy(d => d),
			Errors = facingErrors[actor],
			DistinctRestPositions = restPositions[actor].Count,
			LargestError = largestFacingErrors[actor],
			LargestStreak = largestFacingStreaks[actor],
			DistinctRestFacings = restFacings[actor].Count
		};
		#endregion

		#region Construction
		void StageConstruction()
		{
			var core = Building(ActorType("ju_royal_camp", "eg_palace"), new CPos(8, 32));
			constructionCenter = core.Location + new CVec(2, 2);
			// Indexes the player's queues by queue type. If two queues share a type, the later one
			// replaces the earlier.
			foreach (var queue in player.PlayerActor.TraitsImplementing<ProductionQueue>())
				queues[queue.Info.Type] = queue;
			var wallet = player.PlayerActor.Trait<PlayerResources>();
			wallet.GiveCash(50000);
			// spentBefore is taken after the cash grant, so the spending measured later excludes
			// the grant.
			spentBefore = wallet.Spent;
			// Babylon is tested first, then Egypt, and anything else gets the ju list. Each plan
			// has fifteen entries, including two wells.
			buildingPlan = Babylon
				? new[] { "ba_well", "ba_well", "ba_storehouse", "ba_barracks", "ba_cavalry_yard", "ba_observatory", "ba_armory",
					"ba_temple_nebo", "ba_siege_works", "ba_workshop", "ba_ziggurat", "ba_gate_tower", "ba_wall", "ba_gate", "ba_gate_ns" }
				: Egypt
				? new[] { "eg_well", "eg_well", "eg_granary", "eg_levy_yard", "eg_chariot_yard", "eg_survey_house", "eg_armory",
					"eg_house_magicians", "eg_monument_works", "eg_workshop", "eg_temple_ra", "eg_guard_tower",
					"eg_wall", "eg_gate", "eg_gate_ns" }
				: new[] { "ju_well", "ju_well", "ju_granary", "ju_muster", "ju_stable", "ju_scribe_house", "ju_armory",
					"ju_temple_court", "ju_siege_yard", "ju_repair_tent", "ju_tabernacle", "ju_watchtower", "ju_wall", "ju_gate", "ju_gate_ns" };
			// Repeated ids count once per entry, so the two wells add their cost twice. Test unit
			// costs are included as well.
			expectedSpend = buildingPlan.Concat(TestUnits).Sum(id => Info(id).TraitInfo<ValuedInfo>().Cost);
			Focus(constructionCenter);
		}

		/// <summary>
		/// An id counts as found once its queue can no longer build it.
		/// </summary>
		bool Found(string id) { return !Queue(id).CanBuild(Info(id)); }

		bool Finished(Actor actor)
		{
			// Actors whose IDs are in pendingBuildingBaseline were there before, so only new
			// actors of the pending type owned by the player count as finished.
			return actor.Owner == player && actor.Info.Name == pendingBuilding && !pendingBuildingBaseline.Contains(actor.ActorID)
				;
		}

		bool Ready(ProductionItem item) { return item.Item == pendingBuilding && item.Done; }

		Actor PlaceStructure(CPos cell)
		{
			return Spawn(WallType, cell);
		}

		object UnitBirths(KeyValuePair<string, CovenantBirthTelemetry.Birth> p)
		{ return new { Id = p.Value.Unit.ActorID, Factory = p.Value.Producer.Info.Name, Cell = p.Value.Cell.ToString(), Blocked = blockedExitResults[p.Key] }; }

		#endregion

		#region Wall closure
		void StageWalls()
		{
			Clear();
			player.Shroud.ExploreAll();
			// The span is the line-build range minus one and must be between 6 and 8, or setup
			// throws.
			wallSpan = Info(WallType).TraitInfo<LineBuildInfo>().Range - 1;
			if (wallSpan < 6 || wallSpan > 8)
				throw new InvalidOperationException("Unsupported wall fixture range");
			// Corners of a square with side wallSpan, in the order top-left, top-right,
			// bottom-right, bottom-left relative to wallOrigin.
			wallCorners = new[] { new CVec(0, 0), new CVec(wallSpan, 0), new CVec(wallSpan, wallSpan), new CVec(0, wallSpan) };
			wallOrigin = Arena(15, 15, new CPos(30, 43), true) + new CVec(3, 3);
			Spawn(ActorType("ju_royal_camp", "eg_palace"), wallOrigin + new CVec(3, 3));
			Focus(wallOrigin + new CVec(4, 4));
		}

		bool Built(Actor actor)
		{
			return actor.Info.Name == WallType;
		}

		bool WallUnlocked(ProductionQueue q) { return q.CanBuild(Info(WallType)); }
		bool Ordered(ProductionItem item)
		{
			return item.Item == WallType && item.Done;
		}

		void CompleteWalls()
		{
			var walls = world.Actors.Where(a => a.IsInWorld && a.Info.Name == WallType).ToArray();
			// The perimeter of a square with side wallSpan has 4*wallSpan cells. With a span of 7
			// that is 28 walls, along with all four corners placed.
			Check("paid-line-build-closed-enclosure", wallCorner == 4 && walls.Length == 4 * wallSpan);
			events.Add(new
			{
				Span = wallSpan,
				Corners = wallCorner,
				Placed = walls.Select(a => new { a.ActorID, Cell = a.Location.ToString() }).ToArray()
			});
			// Expected sprite frames, matched by index to wallCorners. SingleOrDefault yields null
			// for an empty corner cell, which fails that corner.
			var expected = new[] { 6, 12, 9, 3 };
			Check("all-four-native-wall-corner-masks", wallCorners.Select((c, i) => {
				var a = walls.SingleOrDefault(w => w.Location == wallOrigin + c);
				return a != null && a.TraitsImplementing<WithSpriteBody>().Single().DefaultAnimation.CurrentFrame == expected[i];
			}).All(ok => ok));
			for (var c = 0; c < 4; c++)
			{
				var corner = wallCorners[c];
				// Points from the corner toward the square's interior. For the corner (wallSpan,0)
				// this gives (-1,1).
				var outside = new CVec(corner.X == 0 ? 1 : -1, corner.Y == 0 ? 1 : -1);
				for (var n = 0; n < 2; n++)
				{
					var type = n == 0 ? ActorType("ju_spearman", "eg_spearman") : ActorType("ju_covered_wagon", "eg_supply_wagon");
					// Each walker spawns one or two diagonal steps into the square. Its target is
					// the cell diagonally past the corner, on the far side of the wall.
					var walker = Spawn(type, wallOrigin + corner + outside * (n + 1), enemy);
					var inside = wallOrigin + corner - outside;
					cornerWalkers.Add(walker);
					// An empty path means the pathfinder cannot cross the corner when stationary
					// actors block it.
					Check($"corner-{c}-{n}-no-native-path", walker.Trait<Mobile>().PathFinder
						.FindPathToTargetCell(walker, new[] { walker.Location }, inside, BlockedByActor.Stationary).Count == 0);
					Move(walker, inside);
				}
			}
			// Picks the wall cell four steps along the top edge as the breach to destroy later.
			wallBreach = walls.SingleOrDefault(a => a.Location == wallOrigin + new CVec(4, 0));
			Game.RunAfterTick(Game.TakeScreenshot);
		}

		void Settle()
		{
			// All eight walkers must still be alive and strictly within the square's bounds.
			Check(
				"infantry-and-wagons-cannot-sneak-through-corners",
				cornerWalkers.Count == 8 && cornerWalkers.All(a =>
					Alive(a) && a.Location.X > wallOrigin.X && a.Location.X < wallOrigin.X + wallSpan
					&& a.Location.Y > wallOrigin.Y && a.Location.Y < wallOrigin.Y + wallSpan));
			// The null-conditional skips the damage if no wall stood at the breach cell.
			wallBreach?.InflictDamage(player.PlayerActor, new Damage(wallBreach.Trait<Health>().MaxHP * 2));
		}

		void StopNativeWalkers()
		{
			// Once the breach is gone, every walker must have a path to the cell just north of it.
			Check(
				"destroyed-wall-opens-native-path",
				!Alive(wallBreach) && cornerWalkers.Count == 8 && cornerWalkers.All(
					a => a.Trait<Mobile>().PathFinder.FindPathToTargetCell(
						a, new[] { a.Location }, wallOrigin + new CVec(4, -1), BlockedByActor.Stationary).Count > 0));
			foreach (var walker in cornerWalkers)
				Move(walker, wallOrigin + new CVec(4, -1));
		}

		/// <summary>
		/// True once the actor's row is above the square's top edge, the side where the breach
		/// opened.
		/// </summary>
		bool Inside(Actor a) => a.Location.Y < wallOrigin.Y;
		#endregion

		/// <summary>
		/// One group of chariots firing at one target, with their attack traces, the target's
		/// starting HP and the set of units that have stopped.
		/// </summary>
		sealed class ChariotVolley
		{
			public string Name;
			public Actor[] Units;
			public Actor Target;
			public CovenantAttackTelemetry[] Traces;
			public int StartingHp;
			public int ExpectedBase;
			public bool Structure;
			public readonly HashSet<Actor> Stopped = new();
		}

		/// <summary>
		/// One mighty unit against its opponents, with its attack trace and an end tick.
		/// </summary>
		sealed class BalanceFight
		{
			public string Name;
			public Actor Mighty;
			public Actor[] Opponents;
			public CovenantAttackTelemetry Trace;
			public int EndTick;
		}

		/// <summary>
		/// A siege unit's goal cell, arrival time, HP inside the damage window and damage dealt.
		/// </summary>
		sealed class BalanceSiege
		{
			public Actor Unit;
			public Actor Target;
			public CPos Goal;
			public int Arrival;
			public int WindowHp;
			public int Damage;
		}

		/// <summary>
		/// A unit being produced: its exit barriers, the ticks at which it was queued, blocked,
		/// released and started, and the native and projected work and cost.
		/// </summary>
		sealed class PendingUnit
		{
			public string Type;
			public Actor Producer;
			public Actor[] Barriers;
			public int BlockedAt;
			public int ReleasedAt;
			public int QueuedAt;
			public int StartedAt;
			public int NativeWork;
			public int NativeCost;
			public int ProjectedWork;
			public int ProjectedCost;
			public int LowWaterTicks;
			public string PowerAtStart;
		}
	}
}
