// Stand-in for the engine's bot modules, the parts the commander lab fixtures reach.
using ZenlaTec.Traits;
namespace ZenlaTec.Mods.Common.Traits
{
	public partial class BaseBuilderBotModule
	{
		/// <summary>A queue manager for each building queue, from the moment the module is enabled.</summary>
		protected override void TraitEnabled(Actor self)
		{
			if (builders.Length == 0)
				builders = self.TraitsImplementing<ProductionQueue>().Where(q => Info.BuildingQueues.Contains(q.Info.Type))
					.Select(q => new BaseBuilderQueueManager(this, q)).ToArray();
		}
	}
}

namespace ZenlaTec.Mods.Common.Traits
{
	/// <summary>Grants Condition to its actor when the owner plays one of the listed factions.</summary>
	public partial class GrantConditionOnFactionInfo : TraitInfo
	{
		[FieldLoader.Require]
		public readonly string Condition = null;
		public readonly HashSet<string> Factions = new();
		public override object Create(ActorInitializer init) => new GrantConditionOnFaction(this);
	}

	public partial class GrantConditionOnFaction : INotifyCreated
	{
		readonly GrantConditionOnFactionInfo info;
		public GrantConditionOnFaction(GrantConditionOnFactionInfo info) { this.info = info; }

		void INotifyCreated.Created(Actor self)
		{
			if (self.Owner?.Faction != null && info.Factions.Contains(self.Owner.Faction.InternalName))
				self.GrantCondition(info.Condition);
		}
	}
}
