/*
 * Feeds the water warning policy a series of timed shortage readings and collects the times at
 * which Update returns true, checking debounce and cooldown on three series.
 */
using ZenlaTec.Mods.Covenant.Traits;

namespace ZenlaTec.Tests.Covenant.Traits;

public class WaterWarningPolicyTests
{
    [Theory]
    // (time in ms, shortage) steps; the expected warnings.
    [InlineData("0:1 500:1 999:1 1000:1 1500:1", "1000")]
    [InlineData("0:1 900:0 1000:1 1900:1 2000:1", "2000")]
    [InlineData("0:1 1000:1 2000:0 3000:1 4000:1 61000:1 62000:1", "1000 61000")]
    public void WarnsAfterAnUnbrokenDebounceAndKeepsTheCooldownAcrossRecovery(string steps, string expected)
    {
        // The policy needs 1000 ms of unbroken shortage before a warning and 60000 ms between
        // warnings. In the third row the shortage returns at 3000, but the next warning waits
        // until 61000, which is 60000 after the first.
        var policy = new CovenantWaterWarningPolicy(1000, 60000);
        // Update keeps state and is called from inside Where, so the query must be enumerated only
        // once; string.Join does that, in step order.
        var warned = steps.Split(' ').Select(s => s.Split(':')).Where(s => policy.Update(long.Parse(s[0]), s[1] == "1")).Select(s => s[0]);
        Assert.Equal(expected, string.Join(" ", warned));
    }
}
