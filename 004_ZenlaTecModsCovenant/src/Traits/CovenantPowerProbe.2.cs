/*
 * Runs a scripted, tick-driven check of two covenant support powers, Warning and Rally, against
 * one player, using a single enemy player as the damage source and viewer. At tick 25 the probe
 * clears the map and spawns a tabernacle plus test units; every later step is keyed to an exact
 * tick and records one named pass/fail entry in the checks dictionary. The scripted order is:
 * before prerequisites exist, while charging, after a duplicate provider, at full charge, after
 * expiry, after losing a prerequisite, and after losing all providers. Every 250 ticks a snapshot
 * is stored for Report and also written to disk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ZenlaTec;
using ZenlaTec.Mods.Common;
using ZenlaTec.Mods.Common.Traits;
using ZenlaTec.Primitives;
using ZenlaTec.Traits;

namespace ZenlaTec.Mods.Covenant.Traits
{
	internal sealed class CovenantPowerProbe
	{
		const string Warning = "JudahProphetsWarning";
		const string Rally = "JudahCovenantRally";

		readonly World world;
		readonly Player player, enemy;
		/// <summary>
		/// Keyed by check name, so re-recording a name overwrites it instead of adding an entry;
		/// Passed relies on this count.
		/// </summary>
		readonly Dictionary<string, bool> checks = new Dictionary<string, bool>();
		readonly List<object> samples = new List<object>();
		/// <summary>
		/// controls must keep a 100% modifier under Rally: an enemy spearman, three non-fighting
		/// units, and a spearman eight cells from the rally cell. expandedInfantry holds the other
		/// fighting infantry types, which must receive the bonus.
		/// </summary>
		readonly List<Actor> controls = new List<Actor>(), expandedInfantry = new List<Actor>();
		Actor temple, secondTemple, scribe, muster, spear, slinger;
		SupportPowerManager Manager { get { return player.PlayerActor.Trait<SupportPowerManager>(); } }
		int startingCash, firstWarningCharge, firstRallyCharge;
		bool warningWasHidden;
		readonly CPos revealCell = new CPos(54, 12), rallyCell = new CPos(20, 36);

		public CovenantPowerProbe(World world, Player player)
		{
			this.world = world;
			this.player = player;
			// Single throws unless exactly one player has this internal name.
			enemy = world.Players.Single(p => p.InternalName == "Egypt");
		}

		Actor Spawn(string type, CPos cell, Player owner = null)
		{
			var rules = world.Map.Rules.Actors[type];
			var init = new TypeDictionary { new OwnerInit(owner ?? player), new LocationInit(cell) };
			// Hold-fire stance keeps spawned units from attacking each other, which would change
			// the HP and modifier readings.
			if (rules.HasTraitInfo<AutoTargetInfo>())
				init.Add(new StanceInit(rules.TraitInfo<AutoTargetInfo>(), UnitStance.HoldFire));
			var actor = world.CreateActor(type, init);
			var mobile = actor.TraitOrDefault<Mobile>();
			// The requested cell may already be taken by an earlier spawn, so mobile actors are
			// moved to the nearest free cell.
			if (mobile != null)
				actor.Trait<IPositionable>().SetPosition(actor, mobile.NearestMoveableCell(cell), SubCell.Any);
			return actor;
		}

		Actor Building(string type, CPos near)
		{
			var info = world.Map.Rules.Actors[type];
			// Takes the first placeable cell within radius 8; First throws if none exists.
			var cell = world.Map.FindTilesInCircle(near, 8)
				.First(c => BuildingUtils.CanPlaceBuilding(world, c, info, info.TraitInfo<BuildingInfo>(), null));
			return Spawn(type, cell);
		}

		void Use(string power, CPos cell) { world.IssueOrder(new Order(power, player.PlayerActor, Target.FromCell(world, cell), false)); }

		int Reveals
		{
			get { return world.Actors.Count(a => a.Info.Name == "ju_warning_reveal" && a.Owner == player && a.IsInWorld); }
		}

		int Modifier(Actor actor)
		{
			// Starts from 100 and applies every damage modifier for a 1000-point hit from the
			// enemy, so a single 80% Rally modifier yields 80 and no modifiers yield 100.
			return Util.ApplyPercentageModifiers(100, actor.TraitsImplementing<IDamageModifier>()
				.Select(m => m.GetDamageModifier(enemy.PlayerActor, new Damage(1000))));
		}

		void Check(string name, bool passed) { checks[name] = passed; }

		void Prepare()
		{
			// Removes every actor with health, plus wheat fields and all resources, so only the
			// units spawned below are counted.
			foreach (var actor in world.Actors.Where(a => a.Info.HasTraitInfo<HealthInfo>() || a.Info.Name == "wheat_field").ToArray())
				actor.Dispose();
			var resources = world.WorldActor.Trait<IResourceLayer>();
			foreach (var cell in world.Map.AllCells) resources.ClearResources(cell);
			temple = Building("ju_tabernacle", new CPos(6, 46));
			spear = Spawn("ju_spearman", rallyCell);
			slinger = Spawn("ju_slinger", rallyCell + new CVec(1, 0));
			controls.Add(Spawn("ju_spearman", rallyCell + new CVec(0, 1), enemy));
			controls.Add(Spawn("ju_grain_cart", rallyCell + new CVec(-1, 0)));
			controls.Add(Spawn("ju_envoy", rallyCell + new CVec(0, -1)));
			controls.Add(Spawn("ju_healer", rallyCell + new CVec(1, 1)));
			controls.Add(Spawn("ju_spearman", rallyCell + new CVec(8, 0)));
			CVec[] offsets = { new CVec(-1, -1), new CVec(-1, 1), new CVec(-2, 0), new CVec(0, -2), new CVec(0, 2) };
			var extra = CovenantRoster.FightingInfantry.Where(t => t != "ju_spearman" && t != "ju_slinger").ToArray();
			// offsets has five cells, so this needs at most five extra infantry types; the later
			// check expects exactly five.
			for (var i = 0; i < extra.Length; i++)
				expandedInfantry.Add(Spawn(extra[i], rallyCell + offsets[i]));
			startingCash = player.PlayerActor.Trait<PlayerResources>().Cash;
		}

		public void Tick(int tick)
		{
			if (tick == 25)
				world.AddFrameEndTask(_ => Prepare());
			// temple is set only once the deferred Prepare has run, so no check starts before the
			// scenario exists.
			if (temple == null)
				return;
			if (tick == 100)
			{
				Check("native-fog", player.Shroud.FogEnabled && !player.Shroud.ExploreMapEnabled);
				// The three powers are expected to exist but stay disabled until the prerequisite
				// buildings are added at tick 250.
				Check("prerequisite-gates", Manager.Powers.Count == 3 && Manager.Powers.Values.All(
					p => p.Disabled && !p.Ready));
				Use(Warning, revealCell);
				Use(Rally, rallyCell);
			}
			if (tick == 125)
				Check("unavailable-orders-rejected", Reveals == 0 && Modifier(spear) == 100);
			if (tick == 250)
				world.AddFrameEndTask(_ =>
				{
					scribe = Building("ju_armory", new CPos(3, 40));
					Building("ju_temple_court", new CPos(13, 45));
					muster = Building("ju_muster", new CPos(13, 28));
				});
			if (tick == 300)
			{
				firstWarningCharge = Manager.Powers[Warning].RemainingTicks;
				firstRallyCharge = Manager.Powers[Rally].RemainingTicks;
				// Charging starts once the tick-250 buildings are placed, so about 50 ticks later
				// Warning should have a little under 3000 ticks left and Rally a little under
				// 4500.
				Check("initial-charge", !Manager.Powers[Warning].Ready && !Manager.Powers[Rally].Ready &&
					firstWarningCharge > 2900 && firstWarningCharge < 3000 &&
					firstRallyCharge > 4400 && firstRallyCharge < 4500);
				Use(Warning, revealCell);
				Use(Rally, rallyCell);
			}
			if (tick == 350)
				Check("charging-orders-rejected", Reveals == 0 && Modifier(spear) == 100);
			if (tick == 500) world.AddFrameEndTask(_ => secondTemple = Building("ju_tabernacle", new CPos(3, 50)));
			if (tick == 550)
				Check("duplicate-providers-no-extra-powers", Manager.Powers.Count == 3 &&
					Manager.Powers.Values.All(p => p.Instances.Count == 2));
			if (tick == 3300)
			{
				// Visibility is taken before the cast, to show the reveal is what makes the cell
				// visible.
				warningWasHidden = !player.Shroud.IsVisible(revealCell);
				Check("warning-charged", Manager.Powers[Warning].Ready && warningWasHidden);
				Use(Warning, revealCell);
			}
			if (tick == 3310)
			{
				Check("warning-native-reveal", Reveals == 1 && player.Shroud.IsVisible(revealCell) &&
					!enemy.Shroud.IsVisible(revealCell));
				Check("warning-recharge-reset", Manager.Powers[Warning].RemainingTicks > 2980 &&
					Manager.Powers[Warning].RemainingTicks < 3000 && !Manager.Powers[Warning].Ready);
				// Issued immediately after a successful cast; tick 3330 confirms no second reveal
				// actor appeared.
				Use(Warning, revealCell);
			}
			if (tick == 3330) Check("warning-no-double-use", Reveals == 1);
			if (tick == 3725)
				Check("warning-expires-with-memory", Reveals == 0 && !player.Shroud.IsVisible(revealCell) &&
					player.Shroud.IsExplored(revealCell));
			if (tick == 4800)
			{
				Check("rally-charged", Manager.Powers[Rally].Ready);
				Use(Rally, rallyCell);
			}
			if (tick == 4810)
			{
				Check("rally-allied-infantry-only", Modifier(spear) == 80 && Modifier(slinger) == 80 &&
					controls.All(a => Modifier(a) == 100));
				Check("rally-expanded-fighting-infantry", expandedInfantry.Count == 5 &&
					expandedInfantry.All(a => Modifier(a) == 80));
				var before = spear.Trait<Health>().HP;
				// With Rally active, a 1000-point hit should take 800 HP, matching the 80
				// modifier.
				spear.InflictDamage(enemy.PlayerActor, new Damage(1000));
				Check("rally-native-damage-reduction", before - spear.Trait<Health>().HP == 800);
				Check("rally-recharge-reset", Manager.Powers[Rally].RemainingTicks > 4480 &&
					Manager.Powers[Rally].RemainingTicks < 4500 && !Manager.Powers[Rally].Ready);
				Use(Rally, rallyCell);
			}
			if (tick == 4830) Check("rally-no-double-bonus", Modifier(spear) == 80);
			if (tick == 5225)
			{
				Check("rally-expires", Modifier(spear) == 100 && Modifier(slinger) == 100);
				Check("rally-expanded-infantry-expires", expandedInfantry.All(a => Modifier(a) == 100));
				var before = spear.Trait<Health>().HP;
				spear.InflictDamage(enemy.PlayerActor, new Damage(1000));
				Check("normal-damage-restored", before - spear.Trait<Health>().HP == 1000);
			}
			if (tick == 8450) Check("warning-full-recharge", Manager.Powers[Warning].Ready);
			// Removing the armory, a prerequisite, should disable all powers and reset
			// RemainingTicks to TotalTicks; rebuilding it at 5400 must not bring back the earlier
			// charge.
			if (tick == 5300) world.AddFrameEndTask(_ => scribe.Dispose());
			if (tick == 5350)
				Check("prerequisite-loss-resets-all-powers", Manager.Powers.Values.All(
					p => p.Disabled && p.RemainingTicks == p.TotalTicks));
			if (tick == 5400) world.AddFrameEndTask(_ => scribe = Building("ju_armory", new CPos(3, 40)));
			if (tick == 5450) Check("prerequisite-rebuild-not-free-charge", !Manager.Powers[Warning].Ready &&
				Manager.Powers[Warning].RemainingTicks > 2900);
			if (tick == 9950)
			{
				// Charging restarted near tick 5400, so Rally's roughly 4500-tick period ends
				// shortly before this tick.
				Check("rally-full-recharge", Manager.Powers[Rally].Ready);
				Use(Rally, rallyCell);
			}
			if (tick == 9960)
				Check("rally-second-use", Modifier(spear) == 80 && Modifier(slinger) == 80 &&
					expandedInfantry.All(a => Modifier(a) == 80));
			if (tick == 10000) world.AddFrameEndTask(_ => { temple.Dispose(); secondTemple.Dispose(); });
			if (tick == 10050)
			{
				Check("provider-loss-disables-powers", new[] { Warning, Rally, "JudahFallOfJericho" }.All(key =>
				{
					SupportPowerInstance p;
					// && binds tighter than ||, so a power passes if it is absent, or if it has no
					// instances and is disabled, inactive and not ready.
					return !Manager.Powers.TryGetValue(key, out p) || p.Instances.Count == 0 &&
						p.Disabled && !p.Active && !p.Ready;
				}));
				Use(Warning, revealCell);
			}
			if (tick == 10100)
			{
				Check("destroyed-provider-cannot-cast", Reveals == 0);
				// Cash read at Prepare must be unchanged, so no cast may have cost money.
				Check("powers-cost-no-cash", player.PlayerActor.Trait<PlayerResources>().Cash == startingCash);
			}
			if (tick % 250 == 0)
			{
				var snapshot = new
				{
					tick,
					Reveals,
					Visible = player.Shroud.IsVisible(revealCell),
					Powers = Manager.Powers.Select(p => new
					{
						p.Key,
						p.Value.Instances.Count,
						p.Value.Active,
						p.Value.Ready,
						p.Value.Disabled,
						p.Value.RemainingTicks
					}).ToArray(),
					SpearModifier = Modifier(spear),
					SlingerModifier = Modifier(slinger),
					ExpandedInfantry = expandedInfantry.Select(a => new { a.Info.Name, Modifier = Modifier(a), Cell = a.Location.ToString() }).ToArray(),
					Controls = controls.Select(a => new { a.Info.Name, Modifier = Modifier(a), Cell = a.Location.ToString() }).ToArray()
				};
				samples.Add(snapshot);
				// progress.json goes into the directory of the path in this variable and is
				// rewritten each time with only the latest snapshot and all checks recorded so
				// far.
				var output = Environment.GetEnvironmentVariable("COVENANT_TEST_OUTPUT");
				Directory.CreateDirectory(Path.GetDirectoryName(output));
				File.WriteAllText(Path.Combine(Path.GetDirectoryName(output), "progress.json"),
					System.Text.Json.JsonSerializer.Serialize(new { snapshot, checks },
						new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
			}
			if (tick is 3310 or 4810 or 5225 or 9360)
				Game.RunAfterTick(Game.TakeScreenshot);
		}

		/// <summary>
		/// All 28 names recorded by the script must be present, so a run that stops before tick
		/// 10100 does not pass.
		/// </summary>
		public bool Passed { get { return checks.Count == 28 && checks.Values.All(p => p); } }

		public object Report
		{
			get
			{
				return new
				{
					Method = "Native support orders and full native charge periods; two explicit Health diagnostic hits measure damage modifiers.",
					Checks = checks,
					FirstWarningCharge = firstWarningCharge,
					FirstRallyCharge = firstRallyCharge,
					WarningWasHidden = warningWasHidden,
					Samples = samples
				};
			}
		}
	}
}
