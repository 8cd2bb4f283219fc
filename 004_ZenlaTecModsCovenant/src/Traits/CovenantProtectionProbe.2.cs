/*
 * Builds a small group for one player and checks which of its units the bot's squad manager
 * recruits into a protection squad after one simulated attack notice. The constructor removes the
 * player's mobile actors and spawns a priest, a healer, four spearmen and one enemy spearman, then
 * activates the player's CovenantBotTestPilot. At tick 100, Tick sends the notice and records the
 * squad's members, the type of its center unit and whether its target is valid.
 */
using ZenlaTec.Mods.Common;
using ZenlaTec.Mods.Common.Traits;
using ZenlaTec.Mods.Common.Traits.BotModules.Squads;
using ZenlaTec.Primitives;
using ZenlaTec.Traits;
namespace ZenlaTec.Mods.Covenant.Traits;

internal sealed class CovenantProtectionProbe
{
    private readonly World world;
    private readonly Player player;
    private readonly Actor attacker;
    private string[] members;
    private string centerType;
    private bool targetValid;

    public CovenantProtectionProbe(World world, Player player, Player enemy)
    {
        this.world = world;
        this.player = player;
        // ToArray builds the full list before any Dispose runs, so the collection being read is
        // not changed during the loop.
        foreach (var actor in world.Actors.Where(a => a.Owner == player && a.Info.HasTraitInfo<MobileInfo>()).ToArray())
            actor.Dispose();
        Create("ju_priest", player, new CPos(14, 34));
        Create("ju_healer", player, new CPos(14, 36));
        foreach (var cell in new[] { new CPos(13, 33), new CPos(15, 33), new CPos(13, 35), new CPos(15, 35) })
            Create("ju_spearman", player, cell);
        attacker = Create("ju_spearman", enemy, new CPos(19, 34));
        player.PlayerActor.Trait<CovenantBotTestPilot>().Activate(true);
    }

    private Actor Create(string type, Player owner, CPos cell)
    {
        var init = new TypeDictionary { new OwnerInit(owner), new LocationInit(cell) };
        // Units that have AutoTarget start on HoldFire, so none of them fires on its own.
        if (world.Map.Rules.Actors[type].TraitInfoOrDefault<AutoTargetInfo>() is { } info)
            init.Add(new StanceInit(info, UnitStance.HoldFire));
        return world.CreateActor(type, init);
    }

    public void Tick(int tick)
    {
        if (tick != 100)
            return;
        // Single throws unless exactly one enabled SquadManagerBotModule exists.
        var protection = player.PlayerActor.TraitsImplementing<SquadManagerBotModule>().Single(m => !m.IsTraitDisabled);
        var instigator = world.Actors.First(a => a.Owner == player && a.Info.Name == "ju_granary");
        ((IBotRespondToAttack)protection).RespondToAttack(player.PlayerActor.Trait<ModularBot>(), instigator,
            new AttackInfo { Attacker = attacker, Damage = new Damage(1) });
        var squad = protection.Squads.SingleOrDefault(s => s.Type == SquadType.Protection);
        members = squad?.Units.Select(a => a.Info.Name).OrderBy(n => n).ToArray() ?? Array.Empty<string>();
        centerType = squad?.CenterUnit()?.Info.Name;
        targetValid = squad != null && squad.IsTargetValid(squad.CenterUnit());
    }

    /// <summary>
    /// Passes only with four members that are all spearmen, so the priest and healer must have been
    /// left out; members is null before tick 100, which fails the length test.
    /// </summary>
    public bool Passed => members?.Length == 4 && members.All(n => n == "ju_spearman")
        && centerType == "ju_spearman" && targetValid;
    public object Report => new
    {
        members,
        centerType,
        targetValid,
        note = "Native defensive recruitment and target validation after a diagnostic attack notification; no damage is applied and this is not a full match.",
    };
}
