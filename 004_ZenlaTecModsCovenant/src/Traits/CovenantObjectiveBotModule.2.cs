/*
 * Keeps the bot module's counters and read-only helpers: how many decisions and objective
 * selections it has made, the last actor it selected, how an actor's target priority is found, and
 * which actors count as squad members, siege types or visible armed enemies. CurrentTarget reads a
 * squad's target by serializing the squad and parsing its "ActorToTarget" entry. The tick and
 * decision counters go into game saves under the same three keys that are read back on load.
 */
using System; using System.Linq; using System.Runtime.CompilerServices; using System.IO; using System.Collections.Generic;
using ZenlaTec.Mods.Common.Traits; using ZenlaTec.Mods.Common.Traits.BotModules.Squads; using ZenlaTec.Traits;
namespace ZenlaTec.Mods.Covenant.Traits {
public sealed partial class CovenantObjectiveBotModule : ConditionalTrait<CovenantObjectiveBotModuleInfo>, IBotTick, IGameSaveTraitData {
	/// <summary>
	/// ticks is private, yet it is saved and restored together with the two public counters.
	/// </summary>
	readonly World world; readonly Player player; int ticks;
	public int ObjectivesSelected { get; private set; }
	public int Decisions { get; private set; }
	public uint LastSelectedActorId { get; private set; }
	public CovenantObjectiveBotModule(Actor self, CovenantObjectiveBotModuleInfo info) : base(info) { world = self.World; player = self.Owner; }
	static bool Alive(Actor a) { return a != null && a.IsInWorld && !a.IsDead; }
	/// <summary>
	/// A configured name wins and is returned unclamped. Otherwise only a building that also must
	/// be destroyed gets FallbackStructurePriority, floored at 0 (so -5 gives 0, 40 stays 40).
	/// Every other actor gets 0.
	/// </summary>
	internal static int TargetPriority(CovenantObjectiveBotModuleInfo info, Actor a) {
		if (!info.Priorities.TryGetValue(a.Info.Name, out var p))
			return a.Info.HasTraitInfo<BuildingInfo>() && a.Info.HasTraitInfo<MustBeDestroyedInfo>() ? Math.Max(0, info.FallbackStructurePriority) : 0;
		return p;
	}
	int Priority(Actor a) { return TargetPriority(Info, a); }
	/// <summary>
	/// Returns null when the serialized squad has no "ActorToTarget" node. Otherwise the stored id
	/// is parsed as a uint and looked up in the world.
	/// </summary>
	public static Actor CurrentTarget(World world, Squad squad) {
		var id = squad.Serialize().NodeWithKeyOrDefault("ActorToTarget");
		return id == null ? null : world.GetActorById(FieldLoader.GetValue<uint>("ActorToTarget", id.Value.Value));
	}
	List<MiniYamlNode> IGameSaveTraitData.IssueTraitData(Actor self) {
		// A disabled module writes nothing, so nothing is restored for it on load.
		if (IsTraitDisabled) return null;
		return new List<MiniYamlNode> { new MiniYamlNode("Ticks", FieldSaver.FormatValue(ticks)), new MiniYamlNode("Decisions", FieldSaver.FormatValue(Decisions)), new MiniYamlNode("ObjectivesSelected", FieldSaver.FormatValue(ObjectivesSelected)) };
	}
	/// <summary>
	/// Replays keep their counters at zero. Each node is parsed as an int before its key is
	/// checked, and unknown keys are ignored.
	/// </summary>
	void IGameSaveTraitData.ResolveTraitData(Actor self, MiniYaml data) {
		if (world.IsReplay) return;
		foreach (var n in data.Nodes) { var v = FieldLoader.GetValue<int>(n.Key, n.Value.Value);
			if (n.Key == "Ticks") ticks = v; else if (n.Key == "Decisions") Decisions = v; else if (n.Key == "ObjectivesSelected") ObjectivesSelected = v; }
	}
	bool IsSquadInput(Actor a) { return Alive(a) && a.Owner == player; }
	bool IsSiege(Actor a) { return Info.SiegeTypes.Contains(a.Info.Name); }
	/// <summary>
	/// An actor counts as seen only if it is alive, hostile, armed with an AttackBase trait and
	/// currently viewable by this player, so actors under fog or shroud are left out.
	/// </summary>
	bool CanSee(Actor a) { return Alive(a) && a.Owner.RelationshipWith(player) == PlayerRelationship.Enemy && a.Info.HasTraitInfo<AttackBaseInfo>() && a.CanBeViewedByPlayer(player); }
}
}
