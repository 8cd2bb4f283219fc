namespace ZenlaTec.Mods.Covenant.Traits
{
	// CovenantExpansionFixtureInfo (in CovenantEgyptSupports.cs) creates this class; its parts
	// (CovenantExpansionFixture.cs, .2 … .9) come into the build with the playtest fixtures.
	public sealed partial class CovenantExpansionFixture { }
}
