/*
 * Holds state for one network acceptance run. Load reads and checks a JSON config whose path comes
 * from an environment variable, and it does so only once. Manager, WorldStarted and Evidence are
 * shared static state for other code. Write stores results as JSON files in the output directory,
 * and Fail writes a failing result with the collected evidence, then exits.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using ZenlaTec.Network;

namespace ZenlaTec.Mods.Covenant
{
	public sealed class CovenantNetworkTestConfig
	{
		public string Output { get; set; }
		/// <summary>
		/// The default is also the largest budget Load accepts.
		/// </summary>
		public int Budget { get; set; } = 67500;
		public string PasswordFile { get; set; }
		public string Name { get; set; }
		public string PeerName { get; set; }
		public string Slot { get; set; }
		public string Faction { get; set; }
		public string Mode { get; set; }
		public string Replay { get; set; }
		public bool WrongPassword { get; set; }
	}

	public static class CovenantNetworkTest
	{
		public static CovenantNetworkTestConfig Config { get; private set; }
		public static OrderManager Manager;
		public static bool WorldStarted;
		public static readonly Dictionary<string, object> Evidence = new();

		public static void Load()
		{
			var path = Environment.GetEnvironmentVariable("COVENANT_NETWORK_TEST_CONFIG");
			// Without the environment variable, Config stays null; once loaded, later calls do
			// nothing.
			if (path == null || Config != null)
				return;

			Config = JsonSerializer.Deserialize<CovenantNetworkTestConfig>(File.ReadAllText(path));
			// An explicitly configured automation run is not optional after this
			// point; malformed configuration must fail instead of manual fallback.
			if (!Path.IsPathFullyQualified(Config.Output) || Config.Budget is < 300 or > 67500 ||
				Config.Mode is not ("match" or "disconnect" or "survivor" or "lobby" or "replay" or "rejoin") ||
				Config.Faction is not ("judah" or "egypt" or "babylon"))
				throw new InvalidOperationException("Invalid explicit network acceptance configuration");
		}

		public static void Write(string name, object value)
		{
			var path = Path.Combine(Config.Output, name + ".json");
			// Writes to a .tmp file and then moves it over the target, so the final name only ever
			// receives a fully written file.
			File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(value, new JsonSerializerOptions { WriteIndented = true }));
			File.Move(path + ".tmp", path, overwrite: true);
		}

		public static void Fail(string reason)
		{
			Write("result", new { pass = false, reason, evidence = Evidence });
			// The exit is deferred until after the current tick.
			Game.RunAfterTick(Game.Exit);
		}
	}
}
