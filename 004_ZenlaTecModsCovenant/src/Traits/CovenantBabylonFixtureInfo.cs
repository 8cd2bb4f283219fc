/*
 * Trait info whose Create builds a new Babylon fixture on each call, plus a world-loaded, ticking
 * expansion fixture type.
 */
using ZenlaTec.Traits;

namespace ZenlaTec.Mods.Covenant.Traits;

[Desc("Opt-in Babylonian opening economy, production, movement and combat acceptance fixture.")]
public class CovenantBabylonFixtureInfo : TraitInfo
{
	/// <summary>
	/// The initializer is ignored, so no fixture receives per-actor settings.
	/// </summary>
	public override object Create(ActorInitializer init) { return new CovenantBabylonFixture(); }
}

public sealed partial class CovenantExpansionFixture : IWorldLoaded, ITick
{
}
