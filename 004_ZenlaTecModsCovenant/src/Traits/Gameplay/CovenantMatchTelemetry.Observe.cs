using System;
using System.Linq;
using ZenlaTec.Mods.Common.Traits;
using ZenlaTec.Mods.Common.Traits.BotModules.Squads;

namespace ZenlaTec.Mods.Covenant.Traits;

public sealed partial class CovenantMatchTelemetry
{
	/// <summary>
	/// One sample (the match fixture calls it every 25 ticks, a second) while the player is
	/// undecided: the water balance, and for every squad member its travel since the last sample
	/// and how long it has stood still without fighting; vehicles (units not on foot) are counted
	/// and the widest squad spread, in cells from the squad's center, kept.
	/// </summary>
	public void Observe(World world, Player player, Squad[] squads)
	{
		if (!enabled || player.WinState != WinState.Undefined)
			return;
		var tick = world.WorldTick;
		var water = player.PlayerActor.TraitOrDefault<PowerManager>();
		if (water != null)
		{
			waterSamples++;
			maximumWaterDemand = Math.Max(maximumWaterDemand, water.PowerDrained);
			if (water.ExcessPower < 0)
			{
				shortageSamples++;
				maximumShortageSamples = Math.Max(maximumShortageSamples, ++currentShortageSamples);
			}
			else
				currentShortageSamples = 0;
		}

		foreach (var squad in squads.Where(s => s.Units.Count > 0))
		{
			var center = squad.CenterPosition;
			var spread = squad.Units.Max(u => (long)Math.Sqrt((u.CenterPosition - center).HorizontalLengthSquared)) / 1024;
			maximumSquadSpread = Math.Max(maximumSquadSpread, (int)spread);
			foreach (var unit in squad.Units.Where(u => u.IsInWorld && !u.IsDead))
			{
				var position = unit.CenterPosition;
				if (unit.Info.TraitInfoOrDefault<MobileInfo>() is { } mobile && mobile.Locomotor != "foot")
					smallVehicleSamples++;
				if (!tracks.TryGetValue(unit.ActorID, out var track))
				{
					tracks[unit.ActorID] = new Track { Start = position, Last = position, LastObserved = tick, Type = unit.Info.Name };
					continue;
				}

				var moved = (long)Math.Sqrt((position - track.Last).HorizontalLengthSquared);
				track.Travel += moved;
				var fighting = combat.TryGetValue(unit.ActorID, out var fought) && tick - fought <= 25;
				track.SinceActive = moved > 0 || fighting ? 0 : track.SinceActive + tick - track.LastObserved;
				track.MaximumStationary = Math.Max(track.MaximumStationary, track.SinceActive);
				track.Last = position;
				track.LastObserved = tick;
			}
		}
	}
}
