/*
 * Every Interval bot ticks, this player-level bot module pairs actors of the configured support
 * types with ground squads run by the squad manager, and has them Guard a chosen member. It
 * gathers squads from every enabled squad manager and keeps the living, owned, guardable
 * non-support members of Assault, Rush and Protection squads as anchors. Supports already in a
 * native squad are left alone. A support-to-anchor map keeps a valid assignment and spreads the
 * rest across squads. With no anchors, supports guard the nearest home-type actor instead. The
 * countdown, order count and map go into saved games and are read back on load.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using ZenlaTec.FileFormats;
using ZenlaTec.Mods.Common.Activities;
using ZenlaTec.Mods.Common.Pathfinder;
using ZenlaTec.Mods.Common.Traits;
using ZenlaTec.Mods.Common.Traits.BotModules.Squads;
using ZenlaTec.Primitives;
using ZenlaTec.Traits;

namespace ZenlaTec.Mods.Covenant.Traits
{
	[TraitLocation(SystemActors.Player)]
	[Desc("Assigns excluded field specialists to native ground squads using native Guard orders.")]
	public class CovenantSupportBotModuleInfo : ConditionalTraitInfo, Requires<SquadManagerBotModuleInfo>
	{
		/// <summary>
		/// Actor type names treated as supports; these are also never picked as anchors.
		/// </summary>
		[ActorReference, FieldLoader.Require]
		public readonly HashSet<string> SupportTypes = new();

		/// <summary>
		/// Guard targets used only while no squad anchor exists.
		/// </summary>
		[ActorReference, FieldLoader.Require]
		public readonly HashSet<string> HomeTypes = new();

		/// <summary>
		/// Bot ticks between decision passes; values below 1 act as 1.
		/// </summary>
		public readonly int Interval = 25;

		public override object Create(ActorInitializer init) { return new CovenantSupportBotModule(init.Self, this); }
	}

	public sealed class CovenantSupportBotModule : ConditionalTrait<CovenantSupportBotModuleInfo>, IBotTick, IGameSaveTraitData
	{
		readonly World world;
		readonly Player player;
		/// <summary>
		/// Support ActorID mapped to the ActorID it was last ordered to guard.
		/// </summary>
		readonly Dictionary<uint, uint> assignments = new();
		int ticks;

		public IReadOnlyDictionary<uint, uint> Assignments => assignments;
		public int DecisionTicksRemaining => ticks;
		public int OrdersIssued { get; private set; }

		static bool Alive(Actor a) => a != null && a.IsInWorld && !a.IsDead;

		public CovenantSupportBotModule(Actor self, CovenantSupportBotModuleInfo info) : base(info)
		{
			world = self.World;
			player = self.Owner;
		}

		void IBotTick.BotTick(IBot bot)
		{
			// ticks starts at 0, so the first call drops to -1 and runs a pass at once; after
			// that, with Interval 25, a pass runs on every 25th call.
			if (--ticks > 0) return;
			ticks = Math.Max(1, Info.Interval);
			var squads = player.PlayerActor.TraitsImplementing<SquadManagerBotModule>()
				.Where(m => !m.IsTraitDisabled).SelectMany(m => m.Squads).ToArray();
			var assignedByNative = squads.SelectMany(s => s.Units).ToHashSet();
			// Each squad is cut to its eligible members, sorted by ID, and empty squads are
			// dropped, so every entry has an element [0].
			var protections = squads.Where(s => s.Type is SquadType.Assault or SquadType.Rush or SquadType.Protection)
				.Select(s => s.Units.Where(a => Alive(a) && a.Owner == player && a.Info.HasTraitInfo<GuardableInfo>()
					&& !Info.SupportTypes.Contains(a.Info.Name)).OrderBy(a => a.ActorID).ToArray())
				.Where(a => a.Length > 0).ToArray();
			var squadAnchors = protections.SelectMany(s => s).ToHashSet();
			var supports = world.Actors.Where(a => Alive(a) && a.Owner == player && Info.SupportTypes.Contains(a.Info.Name)
				&& a.Info.HasTraitInfo<GuardInfo>() && !assignedByNative.Contains(a)).OrderBy(a => a.ActorID).ToArray();
			// Drops entries for supports that are no longer eligible, so they stop counting toward
			// squad load.
			foreach (var id in assignments.Keys.Where(id => !supports.Any(a => a.ActorID == id)).ToArray()) assignments.Remove(id);
			var homes = world.Actors.Where(a => Alive(a) && a.Owner == player && Info.HomeTypes.Contains(a.Info.Name)
				&& a.Info.HasTraitInfo<GuardableInfo>()).ToArray();

			foreach (var support in supports)
			{
				assignments.TryGetValue(support.ActorID, out var assignedId);
				var assigned = world.GetActorById(assignedId);
				// An existing assignment is kept while its anchor is in a squad, or while no
				// squads exist and it is a home; once squads appear, a home assignment is
				// replaced.
				if (Alive(assigned) && assigned.Owner == player &&
					(squadAnchors.Contains(assigned) ||
					 (squadAnchors.Count == 0 && homes.Contains(assigned))))
				{
					// Guard is re-sent only to idle supports, so a busy support gets no repeated
					// orders.
					if (support.IsIdle) Guard(bot, support, assigned);
					continue;
				}

				Actor target = null;
				if (protections.Length > 0)
				{
					// Picks the squad with the fewest assigned supports, then the nearest
					// centroid, then the lowest first ID. The count reads assignments as this loop
					// updates them, so three new supports and two empty squads give one each, and
					// the third goes by distance.
					var squad = protections
						.OrderBy(s => assignments.Values.Count(id => s.Any(a => a.ActorID == id)))
						.ThenBy(s => (s.Select(a => a.CenterPosition).Average() - support.CenterPosition).LengthSquared)
						.ThenBy(s => s[0].ActorID).First();
					var infantry = squad.Where(a => a.Info.TraitInfoOrDefault<BuildableInfo>()?.Queue.Contains("Infantry") == true).ToArray();
					var center = squad.Select(a => a.CenterPosition).Average();
					// Squared distance is computed in long because an offset of 50000 squares to
					// 2.5 billion, past the int range.
					long From(Actor a) => (long)(a.CenterPosition.X - center.X) * (a.CenterPosition.X - center.X) +
						(long)(a.CenterPosition.Y - center.Y) * (a.CenterPosition.Y - center.Y);
					// Prefers infantry-queue members, taking the one nearest the squad centroid
					// and breaking ties by lower ID.
					target = (infantry.Length > 0 ? infantry : squad).OrderBy(From).ThenBy(a => a.ActorID).First();
				}
				else
					target = homes.OrderBy(a => (a.CenterPosition - support.CenterPosition).LengthSquared).ThenBy(a => a.ActorID).FirstOrDefault();

				if (target != null)
					Guard(bot, support, target);
				else if (assignments.Remove(support.ActorID))
				{
					bot.QueueOrder(new Order("Stop", support, false));
					OrdersIssued++;
				}
			}
		}

		void Guard(IBot bot, Actor support, Actor target)
		{
			bot.QueueOrder(new Order("Guard", support, Target.FromActor(target), false));
			assignments[support.ActorID] = target.ActorID;
			OrdersIssued++;
		}

		List<MiniYamlNode> IGameSaveTraitData.IssueTraitData(Actor self)
		{
			if (IsTraitDisabled) return null;
			return new List<MiniYamlNode>
			{
				new("Ticks", FieldSaver.FormatValue(ticks)),
				new("OrdersIssued", FieldSaver.FormatValue(OrdersIssued)),
				new("Assignments", new MiniYaml("", assignments.OrderBy(kv => kv.Key).Select(kv =>
					new MiniYamlNode(FieldSaver.FormatValue(kv.Key), FieldSaver.FormatValue(kv.Value))).ToList()))
			};
		}

		void IGameSaveTraitData.ResolveTraitData(Actor self, MiniYaml data)
		{
			if (world.IsReplay) return;
			var t = data.NodeWithKeyOrDefault("Ticks"); if (t != null) ticks = FieldLoader.GetValue<int>("Ticks", t.Value.Value);
			var o = data.NodeWithKeyOrDefault("OrdersIssued"); if (o != null) OrdersIssued = FieldLoader.GetValue<int>("OrdersIssued", o.Value.Value);
			// Cleared first so entries missing from the save do not survive the load.
			assignments.Clear();
			var a = data.NodeWithKeyOrDefault("Assignments");
			if (a != null) foreach (var n in a.Value.Nodes)
				assignments[FieldLoader.GetValue<uint>("Support", n.Key)] = FieldLoader.GetValue<uint>("Anchor", n.Value.Value);
		}
	}
}
