/*
 * Rule settings for a support power that summons actors; Create builds one
 * CovenantEgyptSummonPower bound to the owning actor and these settings.
 */
using ZenlaTec.Mods.Common.Effects;
using ZenlaTec.Mods.Common.Traits;
using ZenlaTec.Traits;
using ZenlaTec.Mods.Common.Projectiles;
namespace ZenlaTec.Mods.Covenant.Traits
{
	[Desc("Bounded Egyptian summons with an exact casting source, visible-cell targeting and native unit behavior.")]
	public class CovenantEgyptSummonPowerInfo : SupportPowerInfo
	{
		[ActorReference] public readonly string Actor;
		public readonly int WarningTicks;
		/// <summary>
		/// Count and Radius default to 5 and 2 when the rules omit them.
		/// </summary>
		public readonly int Count = 5, Radius = 2;
		public override object Create(ActorInitializer init) { return new CovenantEgyptSummonPower(init.Self, this); }
	}
}
