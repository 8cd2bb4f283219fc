using System;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace ZenlaTec.Mods.Covenant.Traits;

public sealed partial class CovenantRamTargetFixture
{
	/// <summary>
	/// Writes the report once: four checks at tick 30 and six at tick 1500, two more in the mixed
	/// scenario and three more in the orphan one; all must be present and true.
	/// </summary>
	void Finish(string error)
	{
		if (finished)
			return;
		finished = true;
		var expected = 10 + (scenario == "mixed" ? 2 : scenario == "orphan" ? 3 : 0);
		var passed = error == null && checks.Count == expected && checks.Values.All(v => v);
		CovenantFixtureReportWriter.Write(
			() => JsonSerializer.Serialize(new
			{
				mode,
				scenario,
				passed,
				error,
				tick,
				map = world.Map.Title,
				timestep = world.Timestep,
				checks,
				initialLeader,
				ram = ram?.ActorID,
				orphanTick,
				maximumOverlap,
				maximumAdvance = maximumAdvance.ToDictionary(kv => kv.Key.ActorID.ToString(), kv => kv.Value),
				shots = telemetry.ToDictionary(kv => kv.Key.ActorID.ToString(), kv => kv.Value.Shots),
				samples
			}, new JsonSerializerOptions { WriteIndented = true }),
			json => File.WriteAllText(Environment.GetEnvironmentVariable("COVENANT_TEST_OUTPUT"), json),
			exception => Console.WriteLine("COVENANT_PLAYTEST_REPORT_FAILED " + exception.Message),
			() =>
			{
				Console.WriteLine("COVENANT_PLAYTEST_" + (passed ? "PASSED " : "FAILED ") + mode);
				Game.RunAfterDelay(2000, Game.Exit);
			});
	}
}
