using System.Linq;
using ZenlaTec.Mods.Common.Traits;
using ZenlaTec.Mods.Common.Traits.BotModules.Squads;
using ZenlaTec.Traits;

namespace ZenlaTec.Mods.Covenant.Traits
{
	public sealed partial class CovenantObjectiveBotModule
	{
		/// <summary>
		/// Every Interval ticks, one decision: each native attack squad (assault or rush) gets the
		/// highest-priority enemy actor the player can see now within SearchRadius cells of the
		/// squad, nearest first on ties. A squad without siege units that is in contact with a
		/// visible enemy combatant keeps its native target. Only a changed target counts as a
		/// selection.
		/// </summary>
		void IBotTick.BotTick(IBot bot)
		{
			if (++ticks < Info.Interval)
				return;
			ticks = 0;
			var squads = player.PlayerActor.TraitsImplementing<SquadManagerBotModule>().Where(m => !m.IsTraitDisabled)
				.SelectMany(m => m.Squads).Where(s => s.Type is SquadType.Assault or SquadType.Rush).ToArray();
			if (squads.Length == 0)
				return;
			Decisions++;
			foreach (var squad in squads)
			{
				var units = squad.Units.Where(IsOwnUnit).ToArray();
				if (units.Length == 0)
					continue;
				var center = squad.CenterPosition;
				var nearby = world.FindActorsInCircle(center, WDist.FromCells(Info.SearchRadius)).ToArray();
				if (!units.Any(IsSiege) && nearby.Any(a => IsVisibleEnemyCombatant(a) &&
					(a.CenterPosition - center).HorizontalLengthSquared <= WDist.FromCells(6).LengthSquared))
					continue;
				var objective = nearby.Where(a => Alive(a) && a.Owner.RelationshipWith(player) == PlayerRelationship.Enemy &&
						Priority(a) > 0 && a.CanBeViewedByPlayer(player))
					.OrderByDescending(Priority).ThenBy(a => (a.CenterPosition - center).HorizontalLengthSquared).ThenBy(a => a.ActorID)
					.FirstOrDefault();
				if (objective == null || CurrentTarget(world, squad) == objective)
					continue;
				squad.TargetActor = objective;
				ObjectivesSelected++;
				LastSelectedActorId = objective.ActorID;
			}
		}
	}
}
