/*
 * Collects harvesting and refinery delivery events for later inspection, but only when the
 * COVENANT_RECORD_ECONOMY_TELEMETRY environment variable is exactly "1"; otherwise both lists stay
 * empty. Each entry records the world tick of its event.
 */
using System;
using System.Collections.Generic;
using ZenlaTec;
using ZenlaTec.Mods.Common.Traits;
using ZenlaTec.Traits;

namespace ZenlaTec.Mods.Covenant.Traits;

[Desc("Opt-in acceptance-test observation of native harvesting and deliveries.")]
public class CovenantEconomyTelemetryInfo : TraitInfo
{
    public override object Create(ActorInitializer init) { return new CovenantEconomyTelemetry(); }
}

public class CovenantEconomyTelemetry : INotifyHarvestAction, INotifyResourceAccepted
{
    /// <summary>
    /// The variable is read once when the trait is created, so changing it later has no effect on
    /// existing actors.
    /// </summary>
    readonly bool enabled = Environment.GetEnvironmentVariable("COVENANT_RECORD_ECONOMY_TELEMETRY") == "1";
    public readonly List<Gather> Gathered = [];
    public readonly List<Delivery> Delivered = [];

    public record Gather(int Tick, string Type, CPos Cell);
    public record Delivery(int Tick, string Type, int Count, int Value);

    void INotifyHarvestAction.Harvested(Actor self, string resourceType)
    {
        if (enabled) Gathered.Add(new Gather(self.World.WorldTick, resourceType, self.Location));
    }

    void INotifyHarvestAction.MovingToResources(Actor self, CPos cell) { }
    void INotifyHarvestAction.MovementCancelled(Actor self) { }

    void INotifyResourceAccepted.OnResourceAccepted(Actor self, Actor refinery, string resourceType, int count, int value)
    {
        // A delivery is recorded only from the refinery's own notification and only with a
        // positive count, keeping both the count and its value.
        if (enabled && self == refinery && count > 0) Delivered.Add(new Delivery(self.World.WorldTick, resourceType, count, value));
    }
}
