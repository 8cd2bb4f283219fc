/*
 * Trait info whose Create ignores the actor initializer and returns a new CovenantPlaytest
 * instance on every call.
 */
using System; using System.IO; using System.Collections.Generic; using System.Linq;
using ZenlaTec.Activities; using ZenlaTec.Graphics; using ZenlaTec.Mods.Common.Activities; using ZenlaTec.Mods.Common.Traits; using ZenlaTec.Mods.Common.Traits.BotModules.Squads; using ZenlaTec.Traits;
using System.Text.Json;
namespace ZenlaTec.Mods.Covenant.Traits
{
	[Desc("Local proving-ground camera and opt-in automated acceptance tests.")]
	public class CovenantPlaytestInfo : TraitInfo
	{
		public override object Create(ActorInitializer init) { return new CovenantPlaytest(); }
	}
}
