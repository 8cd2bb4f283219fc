/*
 * Runs a two-wave test of whether the bot sends fresh infantry into attack squads. The constructor
 * removes the player's mobile actors, spawns six soldiers near home and activates the test pilot.
 * Tick must then be called with a count taken from that start. Each tick it reads the enabled
 * squad manager's squads and records wave launch times, soldiers that advanced, and units shared
 * between squads. At tick 1250 the first wave is replaced.
 */
using System.Collections.Generic;
using System.Linq;
using ZenlaTec.Mods.Common.Traits;
using ZenlaTec.Mods.Common.Traits.BotModules.Squads;
using ZenlaTec.Primitives;
using ZenlaTec.Traits;

namespace ZenlaTec.Mods.Covenant.Traits
{
	internal sealed class CovenantAggressionProbe
	{
		const int WaveTicks = 1250;
		readonly World world;
		readonly Player player;
		readonly string spear, bow;
		readonly List<Actor> soldiers = new();
		readonly Dictionary<uint, CPos> starts = new();
		readonly HashSet<uint>[] advanced = { new(), new() };
		readonly int[] launchTicks = { -1, -1 };
		int wave;
		int overlaps;
		SquadManagerBotModule module;

		public CovenantAggressionProbe(World world, Player player)
		{
			this.world = world;
			this.player = player;
			(spear, bow) = player.Faction.InternalName switch { "egypt" => ("eg_spearman", "eg_archer"), "babylon" => ("ba_spearman", "ba_bowman"), _ => ("ju_spearman", "ju_slinger") };
			foreach (var a in world.Actors.Where(a => a.Owner == player && a.Info.HasTraitInfo<MobileInfo>()).ToArray()) a.Dispose();
			SpawnWave();
			player.PlayerActor.Trait<CovenantBotTestPilot>().Activate(true);
		}

		void SpawnWave()
		{
			for (var row = 0; row < 2; row++)
				for (var column = 0; column < 3; column++)
				{
					// Three columns by two rows are offset from home. Row 0 takes the spear type
					// and row 1 the ranged type, giving three of each.
					var location = player.HomeLocation + new CVec(column + 1, row + 4);
					var soldier = world.CreateActor(row == 0 ? spear : bow, new TypeDictionary { new OwnerInit(player), new LocationInit(location) });
					soldiers.Add(soldier);
					starts[soldier.ActorID] = location;
				}
		}

		bool EnemyDirected(Squad squad)
		{
			// A squad without an ActorToTarget node yields null, which fails the parse and counts
			// as not enemy-directed.
			var target = squad.Serialize().Nodes.FirstOrDefault(n => n.Key == "ActorToTarget")?.Value.Value;
			return uint.TryParse(target, out var id) && world.GetActorById(id) is { } a && player.RelationshipWith(a.Owner) == PlayerRelationship.Enemy;
		}

		public void Tick(int tick)
		{
			module ??= player.PlayerActor.TraitsImplementing<SquadManagerBotModule>().Single(m => !m.IsTraitDisabled);
			var squads = module.Squads;
			// Only the highest count seen is kept, so a single tick with one actor listed twice
			// fails the run.
			overlaps = System.Math.Max(overlaps, squads.SelectMany(s => s.Units).GroupBy(a => a.ActorID).Count(g => g.Count() > 1));
			if (launchTicks[wave] < 0 && squads.Where(s => s.Type == SquadType.Assault || s.Type == SquadType.Rush).SelectMany(s => s.Units).Count(soldiers.Contains) >= 5)
				launchTicks[wave] = tick - wave * WaveTicks;
			var attacking = squads.Where(s => s.Type == SquadType.Assault || s.Type == SquadType.Rush).Where(EnemyDirected).SelectMany(s => s.Units).ToHashSet();
			// LengthSquared >= 64 means a straight-line distance of at least eight cells: an
			// offset of (6,6) gives 72 and counts, while (5,6) gives 61 and does not.
			foreach (var a in soldiers.Where(a => !a.IsDead && a.IsInWorld && !a.IsIdle && attacking.Contains(a) && (a.Location - starts[a.ActorID]).LengthSquared >= 64))
				advanced[wave].Add(a.ActorID);
			if (tick == WaveTicks)
			{
				foreach (var a in soldiers.Where(a => !a.Disposed)) a.Dispose();
				soldiers.Clear();
				wave = 1;
				SpawnWave();
			}
		}

		/// <summary>
		/// Each launch must fall within 250 ticks (25 × 10) of its wave's start, so an unset value
		/// of -1 fails.
		/// </summary>
		public bool Passed { get { return launchTicks.All(t => t >= 0 && t <= 25 * 10) && advanced.All(a => a.Count >= 5) && overlaps == 0; } }
		public object Report { get { return new { player.Faction.InternalName, fightersPerWave = 6, departureTicks = launchTicks, advancedControlledUnits = advanced.Select(a => a.Count).ToArray(), squadOverlaps = overlaps, criterion = "Two controlled six-fighter waves, fifty seconds apart, must each enter a native offensive squad within ten seconds. At least five must move eight cells from their own starting positions while active in an enemy-directed assault/rush. This measures attack departure, not eastward progress through impassable terrain or arrival at the enemy base. First-wave survivors are removed before replacements. No tactical orders, resources, timer overrides, scripted damage or custom movement. Not a full game." }; }
		}
	}
}
