/*
 * Drives an animation fixture that spawns each tested unit once per facing, gives it an action
 * against a staged target, and records the animation frames, facings, positions and defeat frames
 * it shows. The constructor picks the unit set from environment variables and pins two private
 * animation fields by reflection. StartWave clears the previous wave's actors and ore, then builds
 * one Case per tested unit for a single direction and stores them in both the cumulative case list
 * and the current wave array. Passed and Report read the accumulated cases after all waves; Passed
 * expects one wave for each of the eight directions.
 */
namespace ZenlaTec.Mods.Covenant.Traits
{
	using ZenlaTec;
	using ZenlaTec.Graphics;
	using ZenlaTec.Mods.Common;
	using ZenlaTec.Mods.Common.Effects;
	using ZenlaTec.Mods.Common.Traits;
	using ZenlaTec.Mods.Common.Traits.Render;
	using ZenlaTec.Primitives;
	using ZenlaTec.Traits;
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Linq;
	using System.Reflection;
	using System.Text.Json;

	internal sealed partial class CovenantAnimationProbe
	{
		/// <summary>
		/// Eight one-cell steps, indexed by the same direction number that Spawn turns into a
		/// facing of direction * 128, so eight steps cover a full turn.
		/// </summary>
		static readonly CVec[] Directions =
		{
			new CVec(0, -1), new CVec(-1, -1), new CVec(-1, 0), new CVec(-1, 1),
			new CVec(0, 1), new CVec(1, 1), new CVec(1, 0), new CVec(1, -1),
		};

		/// <summary>
		/// Staging cells, picked by a unit's index in ActionUnits modulo seven; for example
		/// ju_archer at index 7 shares the first site with ju_spearman.
		/// </summary>
		static readonly CPos[] Sites =
		{
			new CPos(10, 31), new CPos(22, 31), new CPos(33, 31), new CPos(44, 31),
			new CPos(10, 46), new CPos(26, 46), new CPos(44, 46),
		};

		readonly World world;
		readonly WorldRenderer renderer;
		readonly Player player;
		readonly Player enemy;
		readonly IResourceLayer resources;
		/// <summary>
		/// Either the full baseline list or one unit named by the environment variable; it decides
		/// which units each wave spawns and how many cases Passed expects.
		/// </summary>
		readonly string[] testedUnits;
		readonly bool earlyActionCaptures;
		/// <summary>
		/// Set only when early action captures are enabled; it is the JSON path that RecordFlight
		/// overwrites.
		/// </summary>
		readonly string flightRecorder;
		readonly FieldInfo infantryAnimation;
		readonly FieldInfo effectAnimation;
		/// <summary>
		/// Accumulates across every wave, while current holds only the cases started by the latest
		/// StartWave.
		/// </summary>
		readonly List<Case> cases = new List<Case>();
		/// <summary>
		/// Every actor made by Spawn, including victims and the capture building, so the next wave
		/// can dispose of them.
		/// </summary>
		readonly List<Actor> temporary = new List<Actor>();
		readonly List<object> captures = new List<object>();
		Actor captureTarget;
		bool captureStarted;
		bool captureCancelled;
		bool captureMoved;
		WPos envoyBeforeCancel;
		int captureCancellations;
		Case[] current = Array.Empty<Case>();
		int wave = -1;

		public CovenantAnimationProbe(World world, WorldRenderer renderer, Player player)
		{
			this.world = world;
			this.renderer = renderer;
			this.player = player;
			// A named unit must appear in ActionUnits, so extension units can be tested one at a
			// time but never run in the default set.
			var unit = Environment.GetEnvironmentVariable("COVENANT_ANIMATION_UNIT");
			if (!string.IsNullOrEmpty(unit) && !ActionUnits.Contains(unit))
				throw new InvalidOperationException("Unknown animation fixture unit: " + unit);
			testedUnits = string.IsNullOrEmpty(unit) ? BaselineActions : new[] { unit };
			earlyActionCaptures = Environment.GetEnvironmentVariable("COVENANT_EARLY_ACTION_CAPTURES") == "1";
			if (earlyActionCaptures)
			{
				if (testedUnits.Length != 1 || testedUnits[0] != "ju_sling_engine")
					throw new InvalidOperationException("Early captures require the single Sling Engine diagnostic fixture");
				// The recorder file is placed in the directory of the test output file, and that
				// directory is created before the first record is written.
				var output = Environment.GetEnvironmentVariable("COVENANT_TEST_OUTPUT") ??
					throw new InvalidOperationException("Diagnostic output path is missing");
				flightRecorder = Path.Combine(Path.GetDirectoryName(output), "animation-flight-recorder.json");
				Directory.CreateDirectory(Path.GetDirectoryName(output));
				RecordFlight(0, "constructed");
			}

			enemy = world.Players.Single(p => p.InternalName == "Egypt");
			resources = world.WorldActor.Trait<IResourceLayer>();
			// Both private fields are resolved once here, so a missing field fails at construction
			// rather than partway through a wave.
			infantryAnimation = typeof(WithInfantryBody).GetField("DefaultAnimation", BindingFlags.Instance | BindingFlags.NonPublic) ??
				throw new InvalidOperationException("Pinned infantry animation field changed");
			effectAnimation = typeof(SpriteEffect).GetField("anim", BindingFlags.Instance | BindingFlags.NonPublic) ??
				throw new InvalidOperationException("Pinned effect animation field changed");
		}

		public CPos FocusCell
		{
			get
			{
				// With several units there is no single site to watch, so a fixed central cell is
				// used instead.
				if (testedUnits.Length != 1)
					return new CPos(29, 39);
				return Sites[Array.IndexOf(ActionUnits, testedUnits[0]) % Sites.Length];
			}
		}

		static readonly string[] BaselineActions =
		{
			"ju_spearman", "ju_slinger", "ju_grain_cart", "ju_scout_rider", "ju_envoy", "ju_healer", "ju_sling_engine",
		};
		/// <summary>
		/// Baseline units come first, so their indices line up one to one with the seven sites.
		/// </summary>
		static readonly string[] ActionUnits = BaselineActions.Concat(new[]
		{
			"ju_archer", "ju_shield_guard", "ju_ambusher", "ju_benjaminite_bowman", "ju_mighty_man",
		}).ToArray();

		static bool Alive(Actor actor)
		{
			return actor != null && actor.IsInWorld && !actor.IsDead;
		}

		ZenlaTec.Graphics.Animation Animation(Actor actor)
		{
			// A sprite body takes priority; otherwise exactly one enabled infantry body must
			// exist, because Single throws when there are none or several.
			var sprite = actor.TraitsImplementing<WithSpriteBody>().FirstOrDefault(b => !b.IsTraitDisabled);
			if (sprite != null)
				return sprite.DefaultAnimation;

			// Infantry use the sibling pinned type; this observer receives no write
			// access beyond the probe and intentionally keeps gameplay sources pure.
			var infantry = actor.TraitsImplementing<WithInfantryBody>().Single(b => !b.IsTraitDisabled);
			return (ZenlaTec.Graphics.Animation)infantryAnimation.GetValue(infantry);
		}

		Actor Spawn(string type, CPos cell, Player owner, int direction, int health = 100)
		{
			// Hold-fire is applied to units with auto-targeting, so an actor engages only through
			// the orders StartWave issues.
			var init = new TypeDictionary { new OwnerInit(owner), new LocationInit(cell), new HealthInit(health) };
			if (world.Map.Rules.Actors[type].HasTraitInfo<MobileInfo>())
				init.Add(new FacingInit(new WAngle(direction * 128)));
			if (world.Map.Rules.Actors[type].HasTraitInfo<AutoTargetInfo>())
				init.Add(new StanceInit(world.Map.Rules.Actors[type].TraitInfo<AutoTargetInfo>(), UnitStance.HoldFire));
			var actor = world.CreateActor(type, init);
			temporary.Add(actor);
			return actor;
		}

		CPos Site(string type, CPos near, CVec targetOffset)
		{
			var info = world.Map.Rules.Actors[type].TraitInfo<MobileInfo>();
			var targetInfo = world.Map.Rules.Actors["ju_grain_cart"].TraitInfo<MobileInfo>();
			// Takes the first cell within radius 9 that the unit can enter and whose offset cell a
			// grain cart can enter; a grain cart also needs room for 12 ore. If no cell qualifies,
			// First throws.
			return world.Map.FindTilesInCircle(near, 9)
				.First(cell => info.CanEnterCell(world, null, cell, SubCell.FullCell, null, BlockedByActor.All) &&
					targetInfo.CanEnterCell(world, null, cell + targetOffset, SubCell.FullCell, null, BlockedByActor.All) &&
					(type != "ju_grain_cart" || resources.CanAddResource("Ore", cell, 12)));
		}

		void StartWave(int direction)
		{
			// Destroy the created wave wholesale so the next wave sees an actually
			// empty battlefield.
			foreach (var actor in temporary.ToArray().Where(Alive))
				actor.Dispose();
			// Ore is cleared from every map cell so that a grain cart's harvest depends only on
			// the ore added in this wave.
			temporary.Clear();
			foreach (var cell in world.Map.AllCells)
				resources.ClearResources(cell);
			wave = direction;
			// The capture flags describe only the current wave, so they are reset here, but the
			// cancellation count keeps accumulating across waves.
			captureStarted = captureCancelled = captureMoved = false;
			var started = new List<Case>();
			// The loop walks ActionUnits rather than testedUnits, so a unit keeps the same site
			// index whether it runs alone or in the baseline set.
			for (var i = 0; i < ActionUnits.Length; i++)
			{
				var type = ActionUnits[i];
				if (!testedUnits.Contains(type))
					continue;
				// The footprint sets how far away the target stands: 1 cell for melee types, 3 for
				// the sling engine and 2 for the rest. For example, direction 2 with the sling
				// engine gives (-1, 0) * 3 = (-3, 0).
				var footprint = type == "ju_spearman" || type == "ju_shield_guard" || type == "ju_mighty_man" ? 1 :
					type == "ju_sling_engine" ? 3 : 2;
				var offset = Directions[direction] * footprint;
				var cell = Site(type, Sites[i % Sites.Length], offset);
				var actor = Spawn(type, cell, player, direction, 100);
				var sequence = type == "ju_grain_cart" ? "harvest" : type == "ju_envoy" ? "present" : "shoot";
				var image = actor.Trait<RenderSprites>().GetImage(actor);
				var item = new Case
				{
					Actor = actor,
					Type = type,
					Image = image,
					Sequence = sequence,
					Direction = direction,
					Frames = type == "ju_spearman" || type == "ju_slinger" ? 4 : 3,
					ExpectedDeathFrames = type == "ju_spearman" || type == "ju_slinger" ? 8 :
						type == "ju_scout_rider" || type == "ju_grain_cart" || type == "ju_healer" || type == "ju_sling_engine" ? 4 : 1,
					DeathSequence = world.Map.Sequences.HasSequence(image, "die") ? world.Map.Sequences.GetSequence(image, "die") : null,
				};
				cases.Add(item);
				started.Add(item);
				if (type == "ju_grain_cart")
				{
					// 11 ore stays under the 12 that Site confirmed could be added, and the
					// Harvest order targets the cart's own cell.
					resources.AddResource("Ore", cell, 11);
					world.IssueOrder(new Order("Harvest", actor, Target.FromCell(world, cell), false));
				}
				else if (type == "ju_envoy")
				{
					var building = world.Map.Rules.Actors["ju_scribe_house"];
					// The building is sought within 8 cells of a point four steps along the wave's
					// direction, and it belongs to the enemy so that it can be captured.
					var origin = cell + Directions[direction] * 4;
					var target = world.Map.FindTilesInCircle(origin, 8).First(c =>
						BuildingUtils.CanPlaceBuilding(world, c, building, building.TraitInfo<BuildingInfo>(), null));
					captureTarget = Spawn("ju_scribe_house", target, enemy, direction, 100);
					var mobile = actor.Trait<Mobile>();
					var adjacent = false;
					// Candidates are the cells with squared distance at most 2 from the building's
					// location, which covers the orthogonal and diagonal neighbours as well as the
					// location itself. The first pose from which the envoy can enter the building
					// is kept.
					foreach (var point in world.Map.FindTilesInCircle(captureTarget.Location, 7)
							.Where(c => (c - captureTarget.Location).LengthSquared <= 2))
					{
						// Construct the precondition directly instead of issuing Move
						// orders, which are independently subject to contextual capture
						// cancellation against the stationary target.
						actor.Trait<IPositionable>().SetPosition(actor, point);
						if (mobile.CanEnterTargetNow(actor, Target.FromActor(captureTarget)))
						{
							adjacent = true;
							break;
						}
					}
					if (!adjacent)
						throw new InvalidOperationException("No adjacent capture pose for direction " + direction);
				}
				else
				{
					// The healer is given a friendly spearman at 10 health to treat, while every
					// other unit attacks an enemy grain cart that has been ordered to stop.
					var combat = type == "ju_healer";
					var victim = Spawn(combat ? "ju_spearman" : "ju_grain_cart",
						cell + offset, combat ? player : enemy, direction, combat ? 10 : 100);
					if (!combat)
						world.IssueOrder(new Order("Stop", victim, false));
					world.IssueOrder(new Order("Attack", actor, Target.FromActor(victim), false));
				}
			}
			// Only this wave's cases are exposed to the per-tick observation code.
			current = started.ToArray();
		}

		void RecordFlight(int tick, string stage)
		{
			// The file is written to a temporary path and then moved over the target, so a reader
			// never sees a half-written JSON file.
			File.WriteAllText(flightRecorder + ".tmp", JsonSerializer.Serialize(new
			{
				tick, stage, renderFrame = Game.RenderFrame, wave, captures = captures.Count,
				earlyActionCaptures, testedUnits, requested = true,
			}));
			File.Move(flightRecorder + ".tmp", flightRecorder, true);
		}

		/// <summary>
		/// Each of the eight waves adds one case per tested unit. The envoy must also record one
		/// capture cancellation per wave.
		/// </summary>
		public bool Passed => cases.Count == testedUnits.Length * 8 &&
			cases.All(c => c.Passed) && captureCancellations == (testedUnits.Contains("ju_envoy") ? 8 : 0);

		/// <summary>
		/// Sets are sorted and the position and facing sets are reduced to counts, so the report
		/// shows distinct values rather than raw samples. complete is true only for a single-unit
		/// run.
		/// </summary>
		public object Report => new
		{
			testedUnits, earlyActionCaptures,
			complete = testedUnits.Length == 1,
			coverage = "Combat/capture/medical action catalog; passive support, transport, infiltration and deployment use expansion fixtures.",
			cases = cases.Select(c => new
			{
				c.Type, c.Direction, c.Sequence, c.Frames, c.ExpectedDeathFrames,
				actionFrames = c.ActionFrames.OrderBy(f => f),
				actionFacings = c.ActionFacings.OrderBy(f => f),
				actionPositions = c.ActionPositions.Count,
				restPositions = c.RestPositions.Count,
				restFacings = c.RestFacings.Count,
				c.Restored, c.Removed, c.Released, c.Rendered,
				deathFrames = c.DeathFrames.OrderBy(f => f),
				deathPositions = c.DeathPositions.Count, c.Passed,
			}),
			capture = captureCancellations,
			captures = captures,
			note = "Native orders in an isolated stationary-target presentation fixture, not full-game balance. Defeat damage is scripted. Read-only reflection observes pinned SDK animation clocks. Defeat loops are shared non-directional falls, tested from all eight initial facings.",
		};

		/// <summary>One directional action/recovery cycle of a single fixture unit,
		/// with its rest pose and defeat frames.</summary>
		sealed class Case
		{
			public Actor Actor;
			public string Type;
			public string Image;
			public string Sequence;
			public int Direction;
			public int Frames;
			public int ExpectedDeathFrames;
			public ISpriteSequence DeathSequence;
			/// <summary>
			/// Distinct action frame indices seen; Passed requires exactly 0 to Frames - 1, for
			/// example {0, 1, 2} when Frames is 3.
			/// </summary>
			public readonly HashSet<int> ActionFrames = new HashSet<int>();
			public readonly HashSet<int> DeathFrames = new HashSet<int>();
			public readonly HashSet<int> ActionFacings = new HashSet<int>();
			/// <summary>
			/// The position sets must each hold one entry, showing that the unit did not move
			/// during the action, at rest or while dying.
			/// </summary>
			public readonly HashSet<WPos> ActionPositions = new HashSet<WPos>();
			public readonly HashSet<WPos> RestPositions = new HashSet<WPos>();
			public readonly HashSet<WPos> DeathPositions = new HashSet<WPos>();
			public readonly HashSet<int> RestFacings = new HashSet<int>();
			public bool Restored;
			public bool Removed;
			public bool Released;
			public bool Rendered;

			/// <summary>
			/// A case fails when the image has no die sequence or its length differs from
			/// ExpectedDeathFrames. Each defeat frame index must appear, and the only facing seen
			/// during the action must be the wave's direction.
			/// </summary>
			public bool Passed => DeathSequence != null &&
				DeathSequence.Length == ExpectedDeathFrames && ActionFrames.SetEquals(Enumerable.Range(0, Frames)) &&
				ActionFacings.SetEquals(new[] { Direction }) &&
				ActionPositions.Count == 1 && RestPositions.Count == 1 && RestFacings.Count == 1 &&
				Restored && Removed && Released && Rendered && DeathPositions.Count == 1 &&
				DeathFrames.SetEquals(Enumerable.Range(0, DeathSequence.Length));
		}
	}

}
