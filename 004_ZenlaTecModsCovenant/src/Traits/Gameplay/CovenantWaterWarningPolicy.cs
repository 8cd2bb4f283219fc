namespace ZenlaTec.Mods.Covenant.Traits
{
	/// <summary>
	/// Decides when the water warning speaks: once a shortage has lasted the debounce without a
	/// break, and the cooldown has passed since the last warning. A tick without shortage starts
	/// the run over; the cooldown outlives recoveries.
	/// </summary>
	public sealed class CovenantWaterWarningPolicy
	{
		readonly int debounce, cooldown;
		long? shortageSince, lastWarning;

		public CovenantWaterWarningPolicy(int debounceMs, int cooldownMs)
		{
			debounce = debounceMs;
			cooldown = cooldownMs;
		}

		public bool Update(long nowMs, bool shortage)
		{
			if (!shortage)
			{
				shortageSince = null;
				return false;
			}

			shortageSince ??= nowMs;
			if (nowMs - shortageSince < debounce || nowMs - lastWarning < cooldown)
				return false;

			lastWarning = nowMs;
			return true;
		}
	}
}
