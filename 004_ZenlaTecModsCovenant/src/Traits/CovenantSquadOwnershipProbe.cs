/*
 * Sets up a scripted scenario against the native squad manager and records counts that Passed
 * compares to fixed expectations. The constructor removes every mobile actor and spawns nine
 * player spearmen in a 3x3 block plus one enemy attacker. It then pushes the manager's private
 * timers far out by reflection. Tick runs each step only when called with that exact tick number.
 * At 100 it forms an attack force and raises a defense alert. At 110 and 111 it replaces the units
 * with six new ones. At 112 it alerts again, and at 150 it runs discovery and counts where the new
 * units ended up.
 */
using System.Collections.Generic;
using System.Linq;
using ZenlaTec.FileFormats;
using ZenlaTec.Mods.Common.Traits;
using ZenlaTec.Mods.Common.Traits.BotModules.Squads;
using ZenlaTec.Primitives;
using ZenlaTec.Traits;
namespace ZenlaTec.Mods.Covenant.Traits
{
    internal sealed class CovenantSquadOwnershipProbe
    {
        /// <summary>
        /// Reaches private instance members of SquadManagerBotModule through reflection.
        /// </summary>
        const System.Reflection.BindingFlags Private = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic;
        readonly World world; readonly Player player; readonly SquadManagerBotModule module; readonly Actor attacker;
        int assaultBefore, protectionAfter, overlapAfter;
        /// <summary>
        /// -1 marks a count not yet measured, so Passed stays false if tick 112 or 150 never runs.
        /// </summary>
        readonly List<Actor> fresh = new(); int freshActiveBeforeDiscovery = -1, freshWaitingAfterDiscovery = -1, freshDefendersAfterDiscovery = -1;
        public CovenantSquadOwnershipProbe(World world, Player player, Player enemy)
        {
            this.world = world; this.player = player;
            // Snapshot with ToArray before disposing, since disposal changes the world's actor
            // set.
            foreach (var m in world.Actors.Where(a => a.Info.HasTraitInfo<MobileInfo>()).ToArray()) m.Dispose();
            for (var y = 0; y < 3; y++) for (var x = 0; x < 3; x++) Create(player, new CPos(13+x,33+y));
            attacker = Create(enemy, new CPos(19,34));
            player.PlayerActor.Trait<CovenantBotTestPilot>().Activate(true);
            module = player.PlayerActor.TraitsImplementing<SquadManagerBotModule>().Single(m => !m.IsTraitDisabled);
            // Huge countdowns keep the module's own rush and attack-force timers from firing
            // during the run.
            typeof(SquadManagerBotModule).GetField("rushTicks", Private).SetValue(module, 1000000);
            typeof(SquadManagerBotModule).GetField("minAttackForceDelayTicks", Private).SetValue(module, 1000000);
        }
        Actor Create(Player owner, CPos cell)
        {
            var stance = world.Map.Rules.Actors["ju_spearman"].TraitInfo<AutoTargetInfo>();
            // HoldFire keeps the spearmen from engaging on their own.
            return world.CreateActor("ju_spearman", new TypeDictionary { new OwnerInit(owner), new LocationInit(cell), new StanceInit(stance, UnitStance.HoldFire) });
        }
        public void Tick(int tick)
        {
            var bot = player.PlayerActor.Trait<ModularBot>();
            if (tick == 100)
            {
                typeof(SquadManagerBotModule).GetMethod("CreateAttackForce", Private).Invoke(module, new object[]{bot});
                assaultBefore = module.Squads.Where(s => s.Type == SquadType.Assault).Sum(s => s.Units.Count);
                NotifyDefense(bot);
                protectionAfter = module.Squads.Where(s => s.Type == SquadType.Protection).Sum(s => s.Units.Count);
                // Counts actors that sit in more than one squad; Passed requires none.
                overlapAfter = module.Squads.SelectMany(s => s.Units).GroupBy(a => a.ActorID).Count(g => g.Count() > 1);
            }
            if (tick == 105)
                typeof(SquadManagerBotModule).GetField("assignRolesTicks", Private).SetValue(module, 1000000);
            if (tick == 110)
                foreach (var actor in world.Actors.Where(a => a.Owner == player && a.Info.HasTraitInfo<MobileInfo>()).ToArray()) actor.Dispose();
            if (tick == 111)
                for (var y = 0; y < 2; y++) for (var x = 0; x < 3; x++) fresh.Add(Create(player, new CPos(13+x,33+y)));
            if (tick == 112)
            {
                NotifyDefense(bot);
                var active = (HashSet<Actor>)typeof(SquadManagerBotModule).GetField("activeUnits", Private).GetValue(module);
                freshActiveBeforeDiscovery = fresh.Count(active.Contains);
            }
            if (tick == 150)
            {
                typeof(SquadManagerBotModule).GetMethod("FindNewUnits", Private).Invoke(module, new object[]{bot});
                var waiting = (List<Actor>)typeof(SquadManagerBotModule).GetField("unitsHangingAroundTheBase", Private).GetValue(module);
                // Passed needs none of the replacements waiting near base and all six in
                // Protection squads.
                freshWaitingAfterDiscovery = waiting.Count(fresh.Contains);
                freshDefendersAfterDiscovery = module.Squads.Where(s => s.Type == SquadType.Protection).SelectMany(s => s.Units).Count(fresh.Contains);
            }
        }
        void NotifyDefense(ModularBot bot)
        {
            // The defense alert is raised on the player's first granary; First throws if there is
            // none.
            var granary = world.Actors.First(a => a.Owner == player && a.Info.Name == "ju_granary");
            ((IBotRespondToAttack)module).RespondToAttack(bot, granary, new AttackInfo { Attacker = attacker, Damage = new Damage(1) });
        }
        public bool Passed => assaultBefore == 9 && protectionAfter == 9 && overlapAfter == 0
            && freshActiveBeforeDiscovery == 6 && freshWaitingAfterDiscovery == 0 && freshDefendersAfterDiscovery == 6;
        public object Report => new {assaultBefore, protectionAfter, overlapAfter, freshActiveBeforeDiscovery, freshWaitingAfterDiscovery, freshDefendersAfterDiscovery,
            note="Nine real units transfer from native assault to defense. Six replacements are then recruited into native defense before their first native discovery scan; discovery must not also enqueue them for assault. Automatic group/discovery timers held only for this controlled native transition. No scripted damage or custom pathfinding."};
    }
}
