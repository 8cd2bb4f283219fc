/*
 * Runs a bot combat test for one player. It clears the player's mobile actors, spawns a
 * six-soldier wave and activates the player's CovenantBotTestPilot trait. Tick, given a running
 * tick count, records from the enabled squad manager's squads when each wave joins an offensive
 * squad, which soldiers advance, and the worst squad overlap. At tick 1250 the second wave
 * replaces the first.
 */
#nullable enable
using System.Collections.Generic;
using System.Linq;
using ZenlaTec.Graphics;
using ZenlaTec.Mods.Common.Traits;
using ZenlaTec.Mods.Common.Traits.BotModules.Squads;
using ZenlaTec.Primitives;
using ZenlaTec.Traits;

namespace ZenlaTec.Mods.Covenant.Traits
{
	// Two six-fighter waves use the native squad manager and native combat traits: no money, HP or
	// targeting override. Discarding the first wave prevents old survivors from being borrowed by
	// the second.
	internal sealed class CovenantAggressionProbe
	{
		private const int WaveTicks = 1250;
		private readonly World world;
		private readonly Player player;
		private readonly string spear;
		private readonly string bow;
		private readonly List<Actor> soldiers = new();
		/// <summary>
		/// Spawn cell per actor ID, so distance is measured from each soldier's own start.
		/// </summary>
		private readonly Dictionary<uint, CPos> starts = new();
		/// <summary>
		/// Per-wave sets of qualifying IDs; a soldier counts once however many ticks it qualifies.
		/// </summary>
		private readonly HashSet<uint>[] advanced = { new(), new() };
		/// <summary>
		/// Launch tick per wave relative to that wave's spawn; -1 means not yet launched.
		/// </summary>
		private readonly int[] launchTicks = { -1, -1 };
		private int wave, overlaps;
		private SquadManagerBotModule module = null!;

		public CovenantAggressionProbe(World world, Player player)
		{
			this.world = world;
			this.player = player;
			(spear, bow) = player.Faction.InternalName switch
			{
				"egypt" => ("eg_spearman", "eg_archer"),
				"babylon" => ("ba_spearman", "ba_bowman"),
				_ => ("ju_spearman", "ju_slinger"),
			};
			// Factions other than egypt and babylon use the ju_ pair. The player's existing mobile
			// actors are removed so only probe soldiers can fill squads.
			foreach (var actor in world.Actors.Where(a => a.Owner == player
				&& a.Info.HasTraitInfo<MobileInfo>()).ToArray())
				actor.Dispose();
			SpawnWave();
			player.PlayerActor.Trait<CovenantBotTestPilot>().Activate(true);
		}

		private void SpawnWave()
		{
			for (var row = 0; row < 2; row++)
				for (var i = 0; i < 3; i++)
				{
					// Row 0 gets spearmen and row 1 the ranged type; for example, row 1 with i = 2
					// spawns at home + (3, 5).
					var loc = player.HomeLocation + new CVec(i + 1, row + 4);
					var unit = world.CreateActor(row == 0 ? spear : bow, new TypeDictionary
					{
						new OwnerInit(player),
						new LocationInit(loc),
					});
					soldiers.Add(unit);
					starts[unit.ActorID] = loc;
				}
		}

		private bool EnemyDirected(Squad squad)
		{
			// If the ActorToTarget node is absent or not numeric, or the actor no longer exists,
			// the squad is not enemy-directed.
			var target = squad.Serialize().Nodes.FirstOrDefault(n => n.Key == "ActorToTarget")?.Value.Value;
			Actor? actor = null;
			if (uint.TryParse(target, out var id))
				actor = world.GetActorById(id);
			return actor != null && player.RelationshipWith(actor.Owner) == PlayerRelationship.Enemy;
		}

		public void Tick(int tick)
		{
			// Cached on the first tick; Single throws unless exactly one module is enabled.
			module ??= player.PlayerActor.TraitsImplementing<SquadManagerBotModule>()
				.Single(m => !m.IsTraitDisabled);
			var squads = module.Squads;
			// Keeps the largest count of actor IDs found in more than one squad on any tick.
			overlaps = System.Math.Max(overlaps,
				squads.SelectMany(s => s.Units).GroupBy(a => a.ActorID).Count(g => g.Count() > 1));
			// For example, a first count of five at tick 1400 in wave 1 stores 150.
			if (launchTicks[wave] < 0 && squads
				.Where(s => s.Type is SquadType.Assault or SquadType.Rush)
				.SelectMany(s => s.Units).Count(soldiers.Contains) >= 5)
				launchTicks[wave] = tick - wave * WaveTicks;

			var attacking = squads.Where(s => s.Type is SquadType.Assault or SquadType.Rush && EnemyDirected(s))
				.SelectMany(s => s.Units).ToHashSet();
			// Squared distance must reach 64: (8, 0) gives 64 and qualifies, (5, 5) gives 50 and
			// does not.
			foreach (var unit in soldiers.Where(a => !a.IsDead && a.IsInWorld && !a.IsIdle && attacking.Contains(a)
				&& (a.Location - starts[a.ActorID]).LengthSquared >= 64))
				advanced[wave].Add(unit.ActorID);

			// This runs after the tick's checks, so tick 1250 still counts for the first wave.
			if (tick == WaveTicks)
			{
				foreach (var unit in soldiers.Where(a => !a.Disposed))
					unit.Dispose();
				soldiers.Clear();
				wave = 1;
				SpawnWave();
			}
		}

		public bool Passed
			=> launchTicks.All(t => t >= 0 && t <= 250) && advanced.All(a => a.Count >= 5) && overlaps == 0;

		public object Report => new
		{
			faction = player.Faction.InternalName,
			wave_size = 6,
			launch_ticks = launchTicks,
			advancing_fighters = advanced.Select(a => a.Count).ToArray(),
			max_simultaneous_member_overlaps = overlaps,
			coverage = "Two controlled six-fighter waves, fifty seconds apart, must each enter a native offensive squad within ten seconds. At least five must move eight cells from their own starting positions while active in an enemy-directed assault/rush. This measures attack departure, not eastward progress through impassable terrain or arrival at the enemy base. First-wave survivors are removed before replacements. No tactical orders, resources, timer overrides, scripted damage or custom movement. Not a full game.",
		};
	}
}
