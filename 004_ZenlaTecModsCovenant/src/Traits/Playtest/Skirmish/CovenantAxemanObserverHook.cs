/*
 * Passes an actor's damage, death and own production to the world's Axeman observer, looking the
 * observer up on each event; with no observer attached, the events are dropped.
 */
using ZenlaTec.Traits;

namespace ZenlaTec.Mods.Covenant.Traits;

[Desc("Hands the actor's production, damage and death to the world's Axeman observer, when one is attached.")]
public sealed class CovenantAxemanObserverHookInfo : TraitInfo<CovenantAxemanObserverHook> { }

public sealed class CovenantAxemanObserverHook : INotifyDamage, INotifyKilled, INotifyOtherProduction
{
	void INotifyDamage.Damaged(Actor self, AttackInfo e) => CovenantAxemanObserver.Find(self.World)?.Damaged(self, e);
	void INotifyKilled.Killed(Actor self, AttackInfo e) => CovenantAxemanObserver.Find(self.World)?.Killed(self, e);

	void INotifyOtherProduction.UnitProducedByOther(Actor self, Actor producer, Actor produced, string productionType, TypeDictionary init)
	{
		// Only this actor's own production is passed on, not that of other units.
		if (produced == self)
			CovenantAxemanObserver.Find(self.World)?.Produced(producer, produced, productionType);
	}
}
