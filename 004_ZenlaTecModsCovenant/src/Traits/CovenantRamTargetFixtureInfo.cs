namespace ZenlaTec.Mods.Covenant.Traits
{
	using ZenlaTec;
	using ZenlaTec.Mods.Common.Traits;
	using ZenlaTec.Mods.Common.Traits.BotModules.Squads;
	using ZenlaTec.Traits;

	/// <summary>
	/// Opt-in native ram-led target evaluation, escorts, siege and escort-loss
	/// acceptance.
	/// </summary>
	[Desc("Opt-in native ram-led target evaluation, escorts, siege and escort-loss acceptance.")]
	public class CovenantRamTargetFixtureInfo : TraitInfo
	{
		/// <summary>
		/// Each actor gets a new fixture; nothing from the initializer is used.
		/// </summary>
		public override object Create(ActorInitializer init) { return new CovenantRamTargetFixture(); }
	}
}
