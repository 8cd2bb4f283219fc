/*
 * Runs a scripted production playtest of one faction's bot on a specific lab map, switched on only
 * by an environment variable naming the faction and stage. Once the world loads it builds a base,
 * seeds units and ore, hands the player to the bot's production modules, and then, each tick,
 * records queued items, unit births, unit-limit peaks and periodic samples. The mid and late
 * stages remove one produced siege unit at tick 1100, and the recovery stage removes every cart
 * then. A fixed end tick or any exception calls Finish, which evaluates named checks and writes a
 * JSON report. It then prints a pass or fail line and exits the game.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ZenlaTec.Graphics;
using ZenlaTec.Mods.Common.Traits;
using ZenlaTec.Primitives;
using ZenlaTec.Traits;

namespace ZenlaTec.Mods.Covenant.Traits
{
	public sealed class CovenantRecruitmentFixture : IWorldLoaded, ITick
	{
		/// <summary>
		/// One queue item as first seen: the tick it appeared and, once a birth is matched to it,
		/// the ID of the actor it produced.
		/// </summary>
		sealed class Started
		{
			public ProductionItem Item;
			public int Tick;
			public uint? Produced;
		}

		/// <summary>
		/// Kept in the order items were first seen, so birth matching pairs each birth with the
		/// oldest unmatched item of that unit type.
		/// </summary>
		readonly List<Started> starts = new();
		/// <summary>
		/// Each counted unit mapped to the tick its birth was first seen.
		/// </summary>
		readonly Dictionary<Actor, int> births = new();
		/// <summary>
		/// IDs of every actor, of any owner, that existed once setup finished, so seeded units
		/// never count as births.
		/// </summary>
		readonly HashSet<uint> initial = new();
		readonly Dictionary<string, bool> checks = new();
		/// <summary>
		/// Highest number of living actors seen at once for each unit type that has a bot limit.
		/// </summary>
		readonly Dictionary<string, int> peaks = new();
		readonly List<object> samples = new();
		World world;
		WorldRenderer renderer;
		Player player;
		UnitBuilderBotModule module;
		CovenantBirthTelemetry telemetry;
		CovenantEconomyTelemetry deliveries;
		PlayerResources resources;
		ProductionQueue[] queues;
		HashSet<string> siege;
		HashSet<string> initiallyBuildable;
		string mode;
		string faction;
		string stage;
		string prefix;
		string camp;
		string granary;
		string barracks;
		string ranged;
		string cart;
		int tick;
		/// <summary>
		/// Keeps counting across Seed calls so later batches continue the placement grid and don't
		/// overlap earlier ones.
		/// </summary>
		int seedIndex;
		int initialBuildings;
		int lostAt;
		int earnedAtLoss;
		int cartsRemoved;
		uint? lostActor;
		bool active;
		bool finished;
		/// <summary>
		/// Both start true and are only ever combined with &amp;=, so a single bad birth or queue
		/// item keeps them false for the rest of the run.
		/// </summary>
		bool birthsPaid = true;
		bool expectedQueueItems = true;
		bool Advanced => stage is "mid" or "late";
		static bool Alive(Actor a) => a.IsInWorld && !a.IsDead;

		Actor Spawn(string type, CPos cell)
		{
			return world.CreateActor(type, new TypeDictionary { new OwnerInit(player), new LocationInit(cell) });
		}

		void Seed(string type, int count)
		{
			// Places units in rows of 16 starting at cell (8,54), two rows apart: index 0 goes to
			// (8,54), 15 to (23,54) and 16 to (8,56).
			for (var i = 0; i < count; i++, seedIndex++)
				Spawn(type, new CPos(8 + seedIndex % 16, 54 + seedIndex / 16 * 2));
		}

		bool CanBuild(string type)
		{
			// True if any of the player's Infantry or Vehicle queues can build the type right now.
			return queues.Any(q => q.CanBuild(world.Map.Rules.Actors[type]));
		}

		int Buildings()
		{
			return world.ActorsHavingTrait<Building>().Count(a => a.Owner == player);
		}

		void IWorldLoaded.WorldLoaded(World w, WorldRenderer wr)
		{
			// The variable must split on '-' into exactly four parts, for example
			// "commander-production-egypt-mid", which gives faction egypt and stage mid; any other
			// value, or a different map or world type, leaves active false so Tick does nothing.
			mode = Environment.GetEnvironmentVariable("COVENANT_PLAYTEST") ?? "";
			var parts = mode.Split('-');
			if (w.Type != WorldType.Regular || w.Map.Title != "Commander Correctness Lab" ||
				parts.Length != 4 || parts[0] != "commander" || parts[1] != "production" ||
				parts[2] is not ("judah" or "egypt" or "babylon") || parts[3] is not ("opening" or "mid" or "late" or "recovery"))
				return;

			world = w;
			renderer = wr;
			faction = parts[2];
			stage = parts[3];
			active = true;
			var name = faction == "judah" ? "Judah" : faction == "egypt" ? "Egypt" : "Babylon";
			player = w.Players.Single(p => p.InternalName == name);
			prefix = faction == "judah" ? "ju" : faction == "egypt" ? "eg" : "ba";
			camp = faction == "judah" ? "ju_royal_camp" : faction == "egypt" ? "eg_palace" : "ba_citadel";
			granary = prefix + (faction == "babylon" ? "_storehouse" : "_granary");
			barracks = faction == "judah" ? "ju_muster" : faction == "egypt" ? "eg_levy_yard" : "ba_barracks";
			ranged = faction == "judah" ? "ju_slinger" : faction == "egypt" ? "eg_archer" : "ba_bowman";
			cart = faction == "judah" ? "ju_grain_cart" : faction == "egypt" ? "eg_servant_cart" : "ba_tribute_cart";
			siege = (faction == "judah" ? new[] { "ju_sling_engine" } : faction == "egypt" ? new[] { "eg_stone_thrower" } : new[] { "ba_ram", "ba_siege_tower" }).ToHashSet();
			resources = player.PlayerActor.Trait<PlayerResources>();
			telemetry = player.PlayerActor.Trait<CovenantBirthTelemetry>();
			// Only Infantry and Vehicle queues are tracked, so building and defense queues are
			// examined separately at Finish.
			queues = player.PlayerActor.TraitsImplementing<ProductionQueue>().Where(q => q.Info.Type is "Infantry" or "Vehicle").ToArray();
			Game.RunAfterTick(() => renderer.Viewport.Center(world.Map.CenterOfCell(new CPos(26, 26))));
			Console.WriteLine("COVENANT_PLAYTEST_STARTED " + mode);
		}

		/// <summary>
		/// Called on every tick but fires only on the tick equal to when, because tick rises by one
		/// each time; the action runs at frame end, and an exception in it ends the run with that
		/// error.
		/// </summary>
		void At(int when, Action action)
		{
			if (tick == when)
				world.AddFrameEndTask(_ =>
				{
					try { action(); }
					catch (Exception e) { Finish(e.ToString()); }
				});
		}

		void ITick.Tick(Actor self)
		{
			// Finish sets finished, so nothing runs after the report is written.
			if (!active || finished) return;
			tick++;
			try { Tick(); }
			catch (Exception e) { Finish(e.ToString()); }
		}

		void Tick()
		{
			// Tick 25 builds the base: the main building, six wells, the granary that reports
			// deliveries, and the barracks.
			At(25, () =>
			{
				Spawn(camp, new CPos(8, 8));
				for (var i = 0; i < 6; i++) Spawn(prefix + "_well", new CPos(14 + i * 2, 8));
				deliveries = Spawn(granary, new CPos(8, 18)).Trait<CovenantEconomyTelemetry>();
				Spawn(barracks, new CPos(24, 18));
				var resourceLayer = world.WorldActor.Trait<IResourceLayer>();
				// Covers the 48 cells with x 8–19 and y 25–28; ore is added only where the layer
				// reports room for it.
				for (var y = 25; y < 29; y++)
					for (var x = 8; x < 20; x++)
					{
						var c = new CPos(x, y);
						if (resourceLayer.CanAddResource("Ore", c, 12)) resourceLayer.AddResource("Ore", c, 11);
					}

				// Mid and late also get the higher-tier buildings, and late adds two more, so each
				// stage exposes a different set of buildable units.
				if (Advanced)
				{
					Spawn(prefix + "_armory", new CPos(40, 8));
					Spawn(faction == "judah" ? "ju_scribe_house" : faction == "egypt" ? "eg_survey_house" : "ba_observatory", new CPos(40, 18));
					Spawn(faction == "judah" ? "ju_stable" : faction == "egypt" ? "eg_chariot_yard" : "ba_cavalry_yard", new CPos(24, 30));
					Spawn(faction == "judah" ? "ju_siege_yard" : faction == "egypt" ? "eg_monument_works" : "ba_siege_works", new CPos(40, 30));
					Spawn(faction == "judah" ? "ju_repair_tent" : prefix + "_workshop", new CPos(8, 30));
				}
				if (stage == "late")
				{
					Spawn(faction == "judah" ? "ju_temple_court" : faction == "egypt" ? "eg_house_magicians" : "ba_temple_nebo", new CPos(8, 42));
					Spawn(faction == "judah" ? "ju_tabernacle" : faction == "egypt" ? "eg_temple_ra" : "ba_ziggurat", new CPos(24, 42));
				}
			});
			At(60, () =>
			{
				Seed(prefix + "_spearman", 8);
				Seed(ranged, 8);
				var carts = world.Actors.Count(a => a.Owner == player && a.Info.Name == cart);
				// Adds carts until there are three, or one in recovery; if one already exists,
				// carts go to (12,23) and (14,23).
				for (var i = carts; i < (stage == "recovery" ? 1 : 3); i++) Spawn(cart, new CPos(10 + i * 2, 23));
				if (Advanced)
				{
					Seed(faction == "egypt" ? "eg_light_chariot" : prefix + "_scout_rider", 4);
					if (faction != "judah") Seed(faction == "egypt" ? "eg_war_chariot" : "ba_lancer", 8);
					if (faction == "egypt" && CanBuild("eg_royal_chariot_archer")) Seed("eg_royal_chariot_archer", 6);
				}
				// Taken after all seeding, so only units that appear from now on are counted as
				// births.
				initial.UnionWith(world.Actors.Select(a => a.ActorID));
				initialBuildings = Buildings();
				// The bot is switched on before its enabled unit builder is looked up; Single
				// throws if there isn't exactly one, and that ends the run through At.
				player.PlayerActor.Trait<CovenantBotTestPilot>().ActivateProductionOnly();
				module = player.PlayerActor.TraitsImplementing<UnitBuilderBotModule>().Single(m => !m.IsTraitDisabled);
				// Snapshot of what the queues offered when the bot started, used to flag items
				// that were locked at that moment.
				initiallyBuildable = queues.SelectMany(q => q.BuildableItems()).Select(a => a.Name).ToHashSet();
				checks["resolved-percentage-total-100"] = module.Info.UnitsToBuild.Values.Sum() == 100;
				checks["only-faction-native-unit-builder-enabled"] = module.Info.UnitsToBuild.Keys.All(k => k.StartsWith(prefix + "_", StringComparison.Ordinal));
				checks["native-rally-builder-without-new-construction"] = player.PlayerActor.TraitsImplementing<BaseBuilderBotModule>().Count(m => !m.IsTraitDisabled) == 1;
				checks["only-native-faction-harvester-enabled"] = player.PlayerActor.TraitsImplementing<HarvesterBotModule>().Count(m => !m.IsTraitDisabled) == 1;
				checks["ordinary-5000-cash-no-initial-spending"] = resources.GetCashAndResources() == 5000 && resources.Spent == 0;
				checks["native-water-is-adequate"] = player.PlayerActor.Trait<PowerManager>().ExcessPower >= 0;
				var guard = faction == "judah" ? "ju_mighty_man" : faction == "egypt" ? "eg_pharaoh_guard" : "ba_royal_guard";
				// The elite guard must be buildable only in late, and a siege unit only in mid and
				// late.
				checks["native-technology-gates-match-stage"] = CanBuild(guard) == (stage == "late") && siege.Any(CanBuild) == Advanced;
			});
			// module is set by the tick-60 frame-end task, so tracking starts on the tick after
			// it.
			if (module == null) return;
			foreach (var q in queues)
				foreach (var item in q.AllQueued().ToArray())
					if (!starts.Any(s => s.Item == item))
					{
						// A new item is judged once: it must be one of the bot's unit choices,
						// have been buildable at start, and carry the queue's normal cost.
						expectedQueueItems &= module.Info.UnitsToBuild.ContainsKey(item.Item) && initiallyBuildable.Contains(item.Item) && item.TotalCost == q.GetProductionCost(world.Map.Rules.Actors[item.Item]);
						starts.Add(new Started { Item = item, Tick = tick });
					}
			foreach (var birth in telemetry.Births.Where(b => !initial.Contains(b.Unit.ActorID) && !births.ContainsKey(b.Unit)))
			{
				births.Add(birth.Unit, tick);
				// A birth with no unmatched item of the same type makes birthsPaid false, as does
				// a matched item that is not fully paid and done.
				var start = starts.FirstOrDefault(s => !s.Produced.HasValue && s.Item.Item == birth.Unit.Info.Name);
				birthsPaid &= start != null && start.Item.RemainingCost == 0 && start.Item.Done;
				if (start != null) start.Produced = birth.Unit.ActorID;
			}
			foreach (var limit in module.Info.UnitLimits)
			{
				// Only living actors owned by the player count toward each peak.
				var current = world.Actors.Count(a => a.Owner == player && a.Info.Name == limit.Key && Alive(a));
				peaks[limit.Key] = Math.Max(peaks.GetValueOrDefault(limit.Key), current);
			}

			if (Advanced)
				At(1100, () =>
				{
					// Takes the first living siege unit among counted births; if there isn't one,
					// lostActor stays null and the later recruit check fails.
					var s = births.Keys.FirstOrDefault(a => siege.Contains(a.Info.Name) && Alive(a));
					if (s != null) { lostAt = tick; lostActor = s.ActorID; s.Dispose(); }
				});

			if (stage == "recovery")
				At(1100, () =>
				{
					// Earnings are saved before the carts go, so income after the loss can be told
					// apart from income before it.
					earnedAtLoss = resources.Earned;
					lostAt = tick;
					foreach (var c in world.Actors.Where(a => a.Owner == player && a.Info.Name == cart && Alive(a)).ToArray())
					{ cartsRemoved++; c.Dispose(); }
				});
			// Tick 1101 runs after the tick-1100 frame-end removal, so no living carts may remain.
			if (stage == "recovery" && tick == 1101)
				checks["all-native-harvesters-lost"] = cartsRemoved > 0 && !world.Actors.Any(a => a.Owner == player && a.Info.Name == cart && Alive(a));
			if (tick is 250 or 1050 or 2150) Game.RunAfterTick(Game.TakeScreenshot);
			if (tick % 100 == 0)
				samples.Add(new
				{
					tick,
					cash = resources.GetCashAndResources(),
					spent = resources.Spent,
					births = births.Keys.GroupBy(a => a.Info.Name).ToDictionary(g => g.Key, g => g.Count()),
					queues = queues.SelectMany(q => q.AllQueued()).Select(i => new { i.Item, i.RemainingCost }).ToArray()
				});
			// Opening ends at 2200 and every other stage at 3000.
			if (tick == (stage == "opening" ? 2200 : 3000)) Finish();
		}

		void Finish(string error = null)
		{
			// Guards against a second call, such as an At task failing after the run has already
			// ended.
			if (finished) return;
			finished = true;
			if (module != null)
			{
				// Needs at least four births, and every birth must match exactly one produced
				// item.
				checks["real-paid-native-births"] = birthsPaid && births.Count >= 4 && starts.Count(s => s.Produced.HasValue) == births.Count;
				checks["no-foreign-or-locked-queue-items"] = expectedQueueItems;
				checks["native-infantry-actually-recruited"] = births.Keys.Count(a => world.Map.Rules.Actors[a.Info.Name].TraitInfo<BuildableInfo>().Queue.Contains("Infantry")) >= 2;
				checks["native-unit-caps-retained"] = peaks.All(kv => kv.Value <= module.Info.UnitLimits[kv.Key]);
				// Spending must equal the paid part of every tracked item, and cash must equal
				// 5000 plus earnings minus spending.
				checks["paid-costs-match-native-budget"] = resources.Spent == starts.Sum(s => s.Item.TotalCost - s.Item.RemainingCost) && resources.GetCashAndResources() == 5000 + resources.Earned - resources.Spent;
				checks["native-harvesting-funds-production"] = resources.Earned > 0 && deliveries.Delivered.Count > 0;
				checks["no-building-queue-spending"] = Buildings() == initialBuildings && player.PlayerActor.TraitsImplementing<ProductionQueue>().Where(q => q.Info.Type is "Building" or "Defense").All(q => !q.AllQueued().Any());
				// Without the higher tiers no siege unit may be born; mid and late need one born
				// before the tick-1100 removal.
				checks["native-siege-matches-technology"] = !Advanced ? !births.Keys.Any(a => siege.Contains(a.Info.Name)) : births.Any(b => siege.Contains(b.Key.Info.Name) && b.Value < 1100);
				// After the removal, a siege item must have been queued and then produced.
				checks["native-recruits-after-controlled-siege-loss"] = !Advanced || (lostActor.HasValue && starts.Any(s => s.Tick > lostAt && siege.Contains(s.Item.Item) && s.Produced.HasValue));
				checks["normal-native-timestep"] = world.Timestep == 40;
				if (stage == "recovery")
				{
					checks["paid-native-cart-replacement-after-total-loss"] = starts.Any(s => s.Tick > lostAt && s.Item.Item == cart && s.Produced.HasValue);
					checks["real-income-resumes-after-total-cart-loss"] = resources.Earned > earnedAtLoss && deliveries.Delivered.Any(d => d.Tick > lostAt);
				}
			}
			// Seven checks come from setup and ten from above, 17 in all; recovery adds the
			// tick-1101 check and two more, 20 in all. A run that stopped early records fewer
			// checks and fails.
			var pass = error == null && checks.Count == (stage == "recovery" ? 20 : 17) && checks.Values.All(v => v);
			var output = Environment.GetEnvironmentVariable("COVENANT_TEST_OUTPUT")!;
			try
			{
				// A failure to write, such as an unset output path, is caught below and turns the
				// result into a fail.
				Directory.CreateDirectory(Path.GetDirectoryName(output)!);
				File.WriteAllText(output, System.Text.Json.JsonSerializer.Serialize(new
				{
					mode, faction, stage, passed = pass, error, tick = tick, map = world.Map.Title, timestep = world.Timestep, checks,
					cash = resources.GetCashAndResources(), resourceSpent = resources.Spent, resourcesEarned = resources.Earned,
					earnedAtLoss, cartsRemoved,
					deliveries = deliveries?.Delivered, lostAt, lostSiegeActor = lostActor,
					peaks,
					produced = births.Select(b => new { b.Key.ActorID, unit = b.Key.Info.Name, birthTick = b.Value }).ToArray(),
					items = starts.Select(s => new { tick = s.Tick, item = s.Item.Item, totalCost = s.Item.TotalCost, remainingCost = s.Item.RemainingCost, produced = s.Produced }).ToArray(),
					samples,
					limitations = "Native UnitBuilder, HarvesterBot and rally points with normal faction profiles, paid queues and 5000 starting cash. A declared base/standing army and physical wheat patch isolate tech levels and overfilled cavalry/underfilled siege; middle/late remove one produced siege at tick 1100, recovery removes every cart instead. All additional income must be natively gathered/delivered. No fixture production/tactical orders, cash grants, forced production choices, timer/cost/stat overrides or scripted combat. Not natural build-order progression, ratio convergence, zero-cash insolvency or devastated-base recovery, combat casualties or full games."
				}, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
			}
			catch (Exception e)
			{
				pass = false;
				Console.WriteLine(e.ToString());
			}
			Console.WriteLine("COVENANT_PLAYTEST_" + (pass ? "PASSED " : "FAILED ") + mode);
			// The game exits after a delay rather than at once.
			Game.RunAfterDelay(2000, Game.Exit);
		}
	}
}
