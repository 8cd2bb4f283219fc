/*
 * Schedules a delayed summon for the casting player. While countdown is non-negative, each tick
 * counts it down. When it runs out, the power spawns up to summon.Count copies of summon.Actor on
 * visible, enterable cells within summon.Radius of target. A change of owner, death, disabling,
 * pausing or defeat cancels the pending cast and disposes the warning actor. Pending state goes
 * into save data, and targeting accepts only visible map cells.
 */
using System.Collections.Generic;
using System.Linq;
using ZenlaTec.Effects;
using ZenlaTec.Graphics;
using ZenlaTec.Mods.Common.Effects;
using ZenlaTec.Mods.Common.Traits;
using ZenlaTec.Orders;
using ZenlaTec.Primitives;
using ZenlaTec.Traits;
using ZenlaTec.Widgets;

namespace ZenlaTec.Mods.Covenant.Traits
{
	public partial class CovenantEgyptSummonPower : SupportPower, ITick, INotifyRemovedFromWorld, ISync, IGameSaveTraitData
	{
		readonly CovenantEgyptSummonPowerInfo summon;
		[Sync] CPos target;
		/// <summary>
		/// A value of -1 means no summon is pending; Cancel restores it.
		/// </summary>
		[Sync] int countdown = -1;
		Player castingOwner;
		Actor warning;

		public CovenantEgyptSummonPower(Actor self, CovenantEgyptSummonPowerInfo info) : base(self, info)
		{
			summon = info;
		}

		/// <summary>
		/// The order generator uses this to reject cells outside the map or hidden from the owner.
		/// </summary>
		public bool CanTarget(CPos cell)
		{
			return Self.World.Map.Contains(cell) && Self.Owner.Shroud.IsVisible(cell);
		}

		public override SupportPowerInstance CreateInstance(string key, SupportPowerManager manager)
		{
			return new EgyptInstance(key, summon, manager);
		}

		public override void SelectTarget(Actor self, string order, SupportPowerManager manager)
		{
			self.World.OrderGenerator = new EgyptTarget(order, manager, this);
		}

		void Cancel()
		{
			countdown = -1;

			if (warning != null && !warning.Disposed)
				warning.Dispose();

			warning = null;
		}

		void ITick.Tick(Actor self)
		{
			if (countdown < 0)
				return;

			if (self.Owner != castingOwner || self.IsDead || IsTraitDisabled || IsTraitPaused || castingOwner.WinState == WinState.Lost)
			{
				Cancel();
				return;
			}

			// With post-decrement, a countdown of 2 returns twice (2 to 1, 1 to 0) and fires on
			// the third tick, leaving -1.
			if (countdown-- > 0)
				return;

			// These are copied before Cancel because the spawn runs at frame end, when the fields
			// may hold another cast.
			var center = target;
			var owner = castingOwner;

			Cancel();

			self.World.AddFrameEndTask(w =>
			{
				// The checks repeat because the actor may change between this tick and the end of
				// the frame.
				if (!self.IsInWorld || self.IsDead || self.Owner != owner || IsTraitDisabled || IsTraitPaused)
					return;

				var mobile = w.Map.Rules.Actors[summon.Actor].TraitInfoOrDefault<MobileInfo>();
				var made = 0;
				foreach (var cell in w.Map.FindTilesInCircle(center, summon.Radius, false))
				{
					if (!owner.Shroud.IsVisible(cell))
						continue;

					// Without MobileInfo, visibility is the only check a cell must pass.
					if (mobile is not null && (!mobile.CanStayInCell(w, cell) || !mobile.CanEnterCell(w, null, cell)))
						continue;

					w.CreateActor(summon.Actor, new TypeDictionary(new OwnerInit(owner), new LocationInit(cell)));

					// If fewer cells qualify, fewer than summon.Count actors appear.
					if (++made >= summon.Count)
						break;
				}
			});
		}

		void INotifyRemovedFromWorld.RemovedFromWorld(Actor self)
		{
			Cancel();
		}

		List<MiniYamlNode> IGameSaveTraitData.IssueTraitData(Actor self)
		{
			// An idle power saves nothing, and a warning ID of 0 records that no warning actor
			// exists.
			if (countdown >= 0)
			{
				return new List<MiniYamlNode>()
				{
					new MiniYamlNode("Countdown", FieldSaver.FormatValue(countdown)),
					new MiniYamlNode("Target", FieldSaver.FormatValue(target)),
					new MiniYamlNode("CastingOwner", castingOwner.InternalName),
					new MiniYamlNode("Warning", FieldSaver.FormatValue(warning?.ActorID ?? 0))
				};
			}

			return null;
		}

		void IGameSaveTraitData.ResolveTraitData(Actor self, MiniYaml data)
		{
			// Replays keep their own state.
			if (self.World.IsReplay)
				return;

			// Each key must be present and exactly one player must match the saved name, otherwise
			// the indexer or Single throws.
			var nodes = data.Nodes.ToDictionary(n => n.Key, n => n.Value.Value);
			countdown = FieldLoader.GetValue<int>("Countdown", nodes["Countdown"]);
			target = FieldLoader.GetValue<CPos>("Target", nodes["Target"]);
			castingOwner = self.World.Players.Single(p => p.InternalName == nodes["CastingOwner"]);

			var warningId = FieldLoader.GetValue<uint>("Warning", nodes["Warning"]);
			warning = warningId == 0 ? null : self.World.GetActorById(warningId);
		}

		class EgyptInstance : SupportPowerInstance
		{
			public EgyptInstance(string key, SupportPowerInfo info, SupportPowerManager manager)
				: base(key, info, manager) { }
		}

		partial class EgyptTarget : SelectGenericPowerTarget
		{
			readonly CovenantEgyptSummonPower power;
			protected override IEnumerable<Order> OrderInner(World world, CPos cell, int2 pixel, MouseInput input)
			{
				// Base orders pass only when CanTarget accepts the cell, so clicks on hidden or
				// off-map cells produce nothing.
				foreach (var order in base.OrderInner(world, cell, pixel, input))
					if (power.CanTarget(cell))
						yield return order;
			}
		}
	}
}
