/*
 * Configures and holds the state of a player bot module for objective selection, which requires a
 * SquadManagerBotModule. Targets are scored from a per-actor-type priority table, and buildings
 * that must be destroyed fall back to a fixed priority. CurrentTarget reads a squad's chosen
 * target back out of that squad's serialized form, and the test fixture relies on it. The tick
 * counter and the Decisions and ObjectivesSelected counters are saved and restored through
 * game-save data, and small predicates pick out own units, siege types and visible enemy
 * combatants.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZenlaTec;
using ZenlaTec.Mods.Common.Traits;
using ZenlaTec.Mods.Common.Traits.BotModules.Squads;
using ZenlaTec.Traits;

namespace ZenlaTec.Mods.Covenant.Traits
{
    [TraitLocation(SystemActors.Player)]
    [Desc("Coarse visible-objective selection; native squads retain all tactical orders and retreat decisions.")]
    public class CovenantObjectiveBotModuleInfo : ConditionalTraitInfo, Requires<SquadManagerBotModuleInfo>
    {
        public override object Create(ActorInitializer init) { return new CovenantObjectiveBotModule(init.Self, this); }
        public readonly int Interval = 125;
        public readonly int SearchRadius = 48;
        /// <summary>
        /// Used only for types missing from Priorities, and clamped to at least 0 in
        /// TargetPriority.
        /// </summary>
        public readonly int FallbackStructurePriority = 5;
        [ActorReference] public readonly HashSet<string> SiegeTypes = new();
        public readonly Dictionary<string, int> Priorities = new();
    }

    public sealed partial class CovenantObjectiveBotModule : ConditionalTrait<CovenantObjectiveBotModuleInfo>, IBotTick, IGameSaveTraitData
    {
        readonly World world;
        readonly Player player;
        int ticks;
        public int ObjectivesSelected { get; private set; }
        public int Decisions { get; private set; }
        public uint LastSelectedActorId { get; private set; }
        public CovenantObjectiveBotModule(Actor self, CovenantObjectiveBotModuleInfo info) : base(info)
        {
            world = self.World;
            player = self.Owner;
        }
        static bool Alive(Actor a) { return a != null && a.IsInWorld && !a.IsDead; }
        /// <summary>
        /// A configured entry wins even when it is 0 or negative; otherwise a building with
        /// MustBeDestroyed gets Math.Max(0, fallback), e.g. 5 by default or 0 if the fallback were
        /// -3, and every other actor gets 0.
        /// </summary>
        internal static int TargetPriority(CovenantObjectiveBotModuleInfo info, Actor a)
        {
            if (info.Priorities.TryGetValue(a.Info.Name, out var configured))
                return configured;
            return a.Info.HasTraitInfo<BuildingInfo>() && a.Info.HasTraitInfo<MustBeDestroyedInfo>()
                ? Math.Max(0, info.FallbackStructurePriority) : 0;
        }
        int Priority(Actor a) { return TargetPriority(Info, a); }

        /// <summary>
        /// Reads the "ActorToTarget" node from the squad's serialized data and parses it as a uint
        /// actor ID; without that node the result is null.
        /// </summary>
        public static Actor CurrentTarget(World world, Squad squad)
        {
            var node = squad.Serialize().NodeWithKeyOrDefault("ActorToTarget");
            return node != null ? world.GetActorById(FieldLoader.GetValue<uint>("ActorToTarget", node.Value.Value)) : null;
        }

        List<MiniYamlNode> IGameSaveTraitData.IssueTraitData(Actor self)
        {
            // A disabled trait writes no save data.
            return IsTraitDisabled ? null : new()
            {
                new MiniYamlNode("Ticks", FieldSaver.FormatValue(ticks)),
                new MiniYamlNode("Decisions", FieldSaver.FormatValue(Decisions)),
                new MiniYamlNode("ObjectivesSelected", FieldSaver.FormatValue(ObjectivesSelected))
            };
        }

        void IGameSaveTraitData.ResolveTraitData(Actor self, MiniYaml data)
        {
            // Replays keep their current counters; unknown keys are parsed but ignored.
            if (world.IsReplay) return;
            foreach (var node in data.Nodes)
            {
                // Every node value is parsed as an int before its key is checked.
                var value = FieldLoader.GetValue<int>(node.Key, node.Value.Value);
                if (node.Key == "Ticks") ticks = value;
                else if (node.Key == "Decisions") Decisions = value;
                else if (node.Key == "ObjectivesSelected") ObjectivesSelected = value;
            }
        }

        bool IsOwnUnit(Actor a) { return Alive(a) && a.Owner == player; }

        bool IsSiege(Actor a) { return Info.SiegeTypes.Contains(a.Info.Name); }

        /// <summary>
        /// Requires a living enemy that has attack capability and that this player can currently
        /// view, so fogged or shrouded actors never qualify.
        /// </summary>
        bool IsVisibleEnemyCombatant(Actor a)
        {
            return Alive(a) && a.Owner.RelationshipWith(player) == PlayerRelationship.Enemy &&
                a.Info.HasTraitInfo<AttackBaseInfo>() && a.CanBeViewedByPlayer(player);
        }
    }
}
