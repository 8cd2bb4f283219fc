namespace ZenlaTec.Mods.Covenant.Traits
{
	using ZenlaTec;
	using ZenlaTec.Graphics;
	using ZenlaTec.Mods.Common;
	using ZenlaTec.Mods.Common.Traits;
	using ZenlaTec.Primitives;
	using ZenlaTec.Traits;
	using System.Text.Json;

	/// <summary>Opt-in army-water fixture.</summary>
	[Desc("Opt-in army water accounting, transport, deployment and native well-recovery checks.")]
	public sealed class CovenantArmyWaterFixtureInfo : TraitInfo<CovenantArmyWaterFixture> { }
}
