using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using ZenlaTec.Graphics;
using ZenlaTec.Mods.Common.Traits;
using ZenlaTec.Traits;

namespace ZenlaTec.Mods.Covenant.Traits
{
	/// <summary>
	/// Runs only with COVENANT_PLAYTEST=water-warning. The local player starts in a water
	/// shortage; the fixture then builds a well of the player's faction (recovery), removes it
	/// again (a second shortage inside the cooldown) and checks that the warning spoke once,
	/// only after the debounce. It writes a JSON report to COVENANT_TEST_OUTPUT and exits.
	/// </summary>
	public sealed class CovenantWaterWarningFixture : IWorldLoaded, ITick
	{
		const string Mode = "water-warning";
		readonly Dictionary<string, bool> checks = new();
		World world;
		Player player;
		CovenantWaterWarning warning;
		PowerManager water;
		Actor well;
		int tick;
		bool finished;

		void IWorldLoaded.WorldLoaded(World w, WorldRenderer wr)
		{
			if (w.Type != WorldType.Regular || Environment.GetEnvironmentVariable("COVENANT_PLAYTEST") != Mode || w.LocalPlayer == null)
				return;
			world = w;
			player = w.LocalPlayer;
			warning = player.PlayerActor.Trait<CovenantWaterWarning>();
			water = player.PlayerActor.Trait<PowerManager>();
			Console.WriteLine("COVENANT_PLAYTEST_STARTED " + Mode);
		}

		void ITick.Tick(Actor self)
		{
			if (world == null || finished)
				return;
			tick++;
			if (tick == 1)
				checks["starts-in-shortage"] = water.ExcessPower < 0;
			// 20 ticks are 800 ms, inside the one-second debounce.
			if (tick == 20)
				checks["silent-during-debounce"] = warning.NotificationsPlayed == 0;
			if (tick == 50)
			{
				checks["one-warning-after-debounce"] = warning.NotificationsPlayed == 1;
				well = world.CreateActor(player.Faction.InternalName[..2] + "_well", new TypeDictionary { new OwnerInit(player), new LocationInit(player.HomeLocation + new CVec(-3, 3)) });
			}

			if (tick == 60)
				checks["well-recovers-supply"] = water.ExcessPower >= 0;
			if (tick == 100)
				well.Dispose();
			if (tick == 200)
			{
				checks["silent-inside-cooldown-across-recovery"] = water.ExcessPower < 0 && warning.NotificationsPlayed == 1;
				Finish();
			}
		}

		void Finish()
		{
			finished = true;
			var passed = checks.Values.All(v => v);
			var path = Environment.GetEnvironmentVariable("COVENANT_TEST_OUTPUT");
			if (!string.IsNullOrEmpty(path))
				File.WriteAllText(path, JsonSerializer.Serialize(new
				{
					playtest = Mode, success = passed, ticks = tick, map = world.Map.Title, checks,
					notifications = warning.NotificationsPlayed, lastNotificationTime = warning.LastNotificationTime
				}, new JsonSerializerOptions { WriteIndented = true }));
			Console.WriteLine("COVENANT_PLAYTEST_" + (passed ? "PASSED " : "FAILED ") + Mode);
			Game.RunAfterTick(Game.Exit);
		}
	}
}
