/*
 * Trait that always reports the render player as unlocked.
 */
using ZenlaTec.Traits;

namespace ZenlaTec.Mods.Covenant.Traits
{
    public class CovenantObjectiveObserverInfo : TraitInfo<CovenantObjectiveObserver> { }

    public sealed class CovenantObjectiveObserver : IUnlocksRenderPlayer
    {
        public bool RenderPlayerUnlocked => true;
    }
}
