/*
 * Chooses an attack target for an actor in place of its normal auto-targeting: a visible, hostile,
 * must-be-destroyed building nearby that one of its enabled attacks can hit. It does this only
 * when the trait is enabled, the stance is AttackAnything with movement allowed, and the owner's
 * player actor has CovenantObjectiveBotModuleInfo. Candidates are ranked by that module's
 * priority, and the first one reachable through WithPathFrom is returned. Moving toward the target
 * and firing are left to other code.
 */
namespace ZenlaTec.Mods.Covenant.Traits {
using System.Linq;
using ZenlaTec.Mods.Common;
using ZenlaTec.Mods.Common.Traits;
using ZenlaTec.Traits;

/// <summary>AI artillery acquires nearby visible structures; native activities handle approach and firing.</summary>
[Desc("AI artillery acquires nearby visible structures; native activities handle approach and firing.")]
public class CovenantSiegeAutoTargetInfo : ConditionalTraitInfo, Requires<AutoTargetInfo>, Requires<AttackBaseInfo>
{
    public override object Create(ActorInitializer init) { return new CovenantSiegeAutoTarget(this); }
    /// <summary>
    /// Search radius in cells around the actor's centre.
    /// </summary>
    public readonly int ApproachRadius = 12;
}

public sealed class CovenantSiegeAutoTarget : ConditionalTrait<CovenantSiegeAutoTargetInfo>, IOverrideAutoTarget
{
    public CovenantSiegeAutoTarget(CovenantSiegeAutoTargetInfo info) : base(info) { }

    bool IOverrideAutoTarget.TryGetAutoTargetOverride(Actor self, out Target target)
    {
        target = Target.Invalid;
        if (IsTraitDisabled)
            return false;

        var autoTarget = self.Trait<AutoTarget>();
        if (autoTarget.Stance != UnitStance.AttackAnything || !autoTarget.AllowMove)
            return false;

        var policy = self.Owner.PlayerActor.Info.TraitInfoOrDefault<CovenantObjectiveBotModuleInfo>();
        if (policy == null)
            return false;

        // Keeps only enabled attacks whose unforced stances include enemies, since an enemy
        // building is the target.
        var attacks = self.TraitsImplementing<AttackBase>()
            .Where(a => a.IsTraitEnabled() && a.UnforcedAttackTargetStances().HasRelationship(PlayerRelationship.Enemy))
            .ToArray();
        // Ranks by bot priority, then by ActorID so ties keep a fixed order, and passes at most
        // eight candidates on for the path checks.
        var candidates = self.World.FindActorsInCircle(self.CenterPosition, WDist.FromCells(Info.ApproachRadius))
            .Where(a => a.IsInWorld && !a.IsDead && a.Info.HasTraitInfo<BuildingInfo>() &&
                CovenantObjectiveBotModule.TargetPriority(policy, a) > 0 &&
                a.Info.HasTraitInfo<MustBeDestroyedInfo>() && a.AppearsHostileTo(self) &&
                a.CanBeViewedByPlayer(self.Owner) &&
                autoTarget.HasValidTargetPriority(self, a.Owner, a.GetEnabledTargetTypes()) &&
                !a.TraitsImplementing<IDisableEnemyAutoTarget>().Any(t => t.DisableEnemyAutoTarget(a, self)) &&
                attacks.Any(ab =>
                {
                    var t = Target.FromActor(a);
                    return ab.HasAnyValidWeapons(t);
                }))
            .OrderByDescending(a => CovenantObjectiveBotModule.TargetPriority(policy, a))
            .ThenBy(a => a.ActorID)
            .Take(8);
        var directPathTarget = candidates.WithPathFrom(self, a =>
        {
            // Cannot be empty, because every candidate already passed attacks.Any with the same
            // weapon check, so Max does not throw.
            var maxRange = attacks
                .Where(ab =>
                {
                    var t = Target.FromActor(a);
                    return ab.HasAnyValidWeapons(t);
                })
                .Max(ab =>
                {
                    var t = Target.FromActor(a);
                    return ab.GetMaximumRangeVersusTarget(t).Length;
                });
            var diagonal = maxRange.MultiplyBySqrtTwoOverTwo();
            // Nine offsets: the building's own position and eight points at the longest weapon
            // range around it, on the axes and the diagonals.
            return new[]
            {
                WVec.Zero,
                new WVec(maxRange, 0, 0), new WVec(-maxRange, 0, 0),
                new WVec(0, maxRange, 0), new WVec(0, -maxRange, 0),
                new WVec(diagonal, diagonal, 0), new WVec(-diagonal, diagonal, 0),
                new WVec(-diagonal, -diagonal, 0), new WVec(diagonal, -diagonal, 0)
            };
        }).FirstOrDefault().Item1;
        // No candidate produced a result from WithPathFrom, so normal targeting is used and target
        // stays invalid.
        if (directPathTarget == null)
            return false;

        target = Target.FromActor(directPathTarget);
        return true;
    }
}
}
