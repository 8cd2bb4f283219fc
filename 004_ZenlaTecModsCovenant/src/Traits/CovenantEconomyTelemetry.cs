/*
 * Records what its actor observes of native harvesting, refinery deliveries, production, damage
 * and owner changes, under two independent switches read once per trait instance.
 * COVENANT_RECORD_ECONOMY_TELEMETRY set to 1 fills Gathered and Delivered. A calibration
 * COVENANT_PLAYTEST mode fills the counters, the examples and Produced, which the calibration
 * trait reads for its checks and reports.
 */
using System.Collections.Generic;
using ZenlaTec.Mods.Common.Traits;
using ZenlaTec.Traits;

namespace ZenlaTec.Mods.Covenant.Traits
{
    [Desc("Opt-in acceptance-test observation of native harvesting and deliveries.")]
    public class CovenantEconomyTelemetryInfo : TraitInfo
    {
        public override object Create(ActorInitializer init) { return new CovenantEconomyTelemetry(); }
    }

    /// <summary>
    /// Gathers and deliveries are recorded when COVENANT_RECORD_ECONOMY_TELEMETRY is "1"; the
    /// counters fill only in an economy calibration playtest.
    /// </summary>
    public class CovenantEconomyTelemetry : INotifyHarvestAction, INotifyResourceAccepted, INotifyProduction, INotifyDamage, INotifyOwnerChanged
    {
        /// <summary>
        /// This is a field initializer, so the variable is read when the trait is constructed, and
        /// later changes do not affect existing actors.
        /// </summary>
        readonly bool enabled = System.Environment.GetEnvironmentVariable("COVENANT_RECORD_ECONOMY_TELEMETRY") == "1";
        public readonly List<Gather> Gathered = new();
        public readonly List<Delivery> Delivered = new();
        readonly bool calibration = System.Environment.GetEnvironmentVariable("COVENANT_PLAYTEST") is "economy-calibration-pass" or "economy-calibration-twin";
        public readonly List<object> DeliveryExamples = new();
        public readonly List<object> Produced = new();
        public long AcceptedCount { get; private set; }
        public long CreditedValue { get; private set; }
        public int DeliveryEvents { get; private set; }
        public int DeliveryOverflow { get; private set; }
        public int GatherEvents { get; private set; }
        public int DamageEvents { get; private set; }
        public int OwnerChanges { get; private set; }
        /// <summary>
        /// GatherEvents counts in calibration whether or not the record switch is on.
        /// </summary>
        void INotifyHarvestAction.Harvested(Actor self,string resourceType) { if (enabled) Gathered.Add(new Gather(self.World.WorldTick, resourceType, self.Location)); if (calibration) GatherEvents++; }
        void INotifyHarvestAction.MovingToResources(Actor self,CPos cell) { }
        void INotifyHarvestAction.MovementCancelled(Actor self) { }
        /// <summary>
        /// Counting applies only when the notified actor is itself the refinery, and value is added
        /// as given. The first 64 deliveries are kept as examples and the rest only counted: 70
        /// deliveries leave 64 examples and DeliveryOverflow 6.
        /// </summary>
        void INotifyResourceAccepted.OnResourceAccepted(Actor self,Actor refinery,string resourceType,int count,int value) { if (enabled && self==refinery && count>0) Delivered.Add(new Delivery(self.World.WorldTick, resourceType, count, value)); if (!calibration || self!=refinery) return; DeliveryEvents++; AcceptedCount += count; CreditedValue += value; if (DeliveryExamples.Count < 64) DeliveryExamples.Add(new { tick = self.World.WorldTick, refinery = refinery.ActorID, player = self.Owner.InternalName, type = resourceType, count, value }); else DeliveryOverflow++; }

        void INotifyProduction.UnitProduced(Actor self,Actor other,CPos exit)
        {
            // other is the produced actor and exit its exit cell; each entry becomes part of the
            // calibration report.
            if (calibration) Produced.Add(new { tick = self.World.WorldTick, building = self.ActorID, actor = other.ActorID, type = other.Info.Name, player = other.Owner.InternalName, cell = exit.ToString() });
        }

        void INotifyDamage.Damaged(Actor self, ZenlaTec.Traits.AttackInfo e)
        {
            if (calibration) DamageEvents++;
        }

        void INotifyOwnerChanged.OnOwnerChanged(Actor self, Player oldOwner, Player newOwner)
        {
            if (calibration) OwnerChanges++;
        }

        public record Gather(int Tick,string Type,CPos Cell); public record Delivery(int Tick,string Type,int Count,int Value);
    }
}
