// Stand-in for the engine's bot modules, the parts the commander lab fixtures reach (issue 8, PB1).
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
