/*
 * Speaks a low-water warning for the local owner and leaves the timing to
 * CovenantWaterWarningPolicy. Each tick passes the real run time and whether excess power is
 * negative. Only a sound that actually plays is counted and timestamped. The fixture info simply
 * creates a CovenantWaterWarningFixture.
 */
using ZenlaTec.Mods.Common.Traits;
using ZenlaTec.Traits;

namespace ZenlaTec.Mods.Covenant.Traits
{
	/// <summary>Attach only in a player trait branch. Reads local PowerManager state and plays one optional sound; no world orders.</summary>
	[Desc("Local-owner water advice with stable-shortage debounce and a recovery-safe cooldown. No gameplay orders.")]
	public sealed class CovenantWaterWarningInfo : TraitInfo, Requires<PowerManagerInfo>
	{
		[Desc("Milliseconds of continuous shortage before speaking.")]
		public readonly int Debounce = 1000;
		[Desc("Minimum real milliseconds between warnings, including across recovery.")]
		public readonly int Cooldown = 60000;

		public override object Create(ActorInitializer init) => new CovenantWaterWarning(init.Self, this);
	}

	public sealed class CovenantWaterWarning : ITick
	{
		readonly CovenantWaterWarningPolicy policy;
		readonly PowerManager water;
		public int NotificationsPlayed { get; private set; }
		public long LastNotificationTime { get; private set; }

		public CovenantWaterWarning(Actor self, CovenantWaterWarningInfo info)
		{
			water = self.Trait<PowerManager>();
			policy = new CovenantWaterWarningPolicy(info.Debounce, info.Cooldown);
		}

		void ITick.Tick(Actor self)
		{
			var world = self.World;
			var now = Game.RunTime;
			// For a non-local owner, a decided game or a save being loaded, the policy is still
			// updated, but with no shortage reported, and nothing plays.
			if (self.Owner != world.LocalPlayer || self.Owner.WinState != WinState.Undefined
				|| world.IsLoadingGameSave)
			{
				policy.Update(now, false);
				return;
			}
			// The counter and timestamp change only when the policy allows a warning and
			// PlayNotification returns true.
			if (policy.Update(now, water.ExcessPower < 0)
				&& Game.Sound.PlayNotification(world.Map.Rules, self.Owner,
					"Speech", "CovenantWaterLow", self.Owner.Faction.InternalName))
			{
				NotificationsPlayed++;
				LastNotificationTime = now;
			}
		}
	}

	/// <summary>Optional presentation fixture: opt in by adding this top-level diagnostics/warning branch.</summary>
	[Desc("Opt-in native low-water warning lifecycle and real OpenAL routing check.")]
	public sealed class CovenantWaterWarningFixtureInfo : TraitInfo
	{
		public override object Create(ActorInitializer init) => new CovenantWaterWarningFixture();
	}
}
