/*
 * Runs a scripted test of two support powers, a warning reveal and a rally, against live game
 * rules, driven by Tick once per game tick. At fixed tick numbers it clears the map, places
 * buildings and units, issues power orders as the player would, and records each named outcome as
 * pass or fail in checks. Actor creation and removal are queued as frame-end tasks. Once setup has
 * run, each tick divisible by 250 adds a snapshot to samples and rewrites a progress file. Passed
 * and Report summarise the run at the end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using ZenlaTec.Mods.Common;
using ZenlaTec.Mods.Common.Traits;
using ZenlaTec.Primitives;
using ZenlaTec.Traits;

namespace ZenlaTec.Mods.Covenant.Traits;

/// <summary>
/// Runtime verifier used during deterministic tests.
/// It performs the real native orders and samples native states periodically.
/// </summary>
internal sealed class CovenantPowerProbe
{
	/// <summary>
	/// These strings serve as both the order names passed to Use and the keys into Manager.Powers.
	/// </summary>
	const string Warning = "JudahProphetsWarning";
	const string Rally = "JudahCovenantRally";
	readonly World world;
	readonly Player player;
	readonly Player enemy;
	SupportPowerManager Manager => player.PlayerActor.Trait<SupportPowerManager>();
	/// <summary>
	/// These stay null until Prepare runs, and Tick does nothing while temple is null.
	/// </summary>
	Actor temple, secondTemple, scribe, muster, spear, slinger;
	/// <summary>
	/// Keyed by check name, so a repeated check overwrites its earlier result instead of adding a
	/// new entry.
	/// </summary>
	readonly Dictionary<string, bool> checks = new();
	readonly List<object> samples = new();
	readonly List<Actor> controls = new();
	readonly List<Actor> expandedInfantry = new();
	/// <summary>
	/// revealCell is the warning target whose visibility is tested, and rallyCell is the centre
	/// around which infantry are placed.
	/// </summary>
	readonly CPos revealCell = new(54, 12), rallyCell = new(20, 36);
	/// <summary>
	/// These hold the remaining charge read at tick 300, kept only for the report.
	/// </summary>
	int startingCash, firstWarningCharge, firstRallyCharge;
	bool warningWasHidden;
	public CovenantPowerProbe(World world, Player player)
	{
		this.world = world;
		this.player = player;
		// Single throws unless exactly one player has this internal name.
		enemy = world.Players.Single(p => p.InternalName == "Egypt");
	}

	/// <summary>
	/// Units that can auto-target start on hold fire so they never fight. Mobile actors are moved
	/// to the nearest cell they can enter, because the requested cell may be taken.
	/// </summary>
	Actor Spawn(string type, CPos cell, Player owner = null)
	{
		var actorInfo = world.Map.Rules.Actors[type];
		var init = new TypeDictionary();
		init.Add(new OwnerInit(owner ?? player));
		init.Add(new LocationInit(cell));
		if (actorInfo.HasTraitInfo<AutoTargetInfo>())
			init.Add(new StanceInit(actorInfo.TraitInfo<AutoTargetInfo>(), UnitStance.HoldFire));
		var actor = world.CreateActor(type, init);
		var mobile = actor.TraitOrDefault<Mobile>();
		if (mobile != null)
			actor.Trait<IPositionable>().SetPosition(actor, mobile.NearestMoveableCell(cell));
		return actor;
	}

	/// <summary>
	/// Takes the first cell within radius 8 of near where the building fits; First throws if no
	/// cell fits.
	/// </summary>
	Actor Building(string type, CPos near)
	{
		var info = world.Map.Rules.Actors[type];
		var cell = world.Map.FindTilesInCircle(near, 8).First(c => Common.Traits.BuildingUtils.CanPlaceBuilding(world, c, info, info.TraitInfo<BuildingInfo>()));
		return Spawn(type, cell);
	}

	/// <summary>
	/// The order goes through the world like player input, and the power manager decides whether it
	/// has any effect.
	/// </summary>
	void Use(string power, CPos cell)
	{
		world.IssueOrder(new Order(power, player.PlayerActor, Target.FromCell(world, cell), false));
	}

	/// <summary>
	/// Counts live reveal actors owned by the player, which is the evidence that a warning was
	/// cast.
	/// </summary>
	int Reveals => world.Actors.Count(a => a.Info.Name == "ju_warning_reveal" && a.Owner == player && a.IsInWorld);
	/// <summary>
	/// Folds every damage modifier into a base of 100 for a 1000-damage hit from the enemy. A
	/// single modifier of 80 gives 80, which the checks read as the rally bonus.
	/// </summary>
	int Modifier(Actor actor) => Common.Util.ApplyPercentageModifiers(100,
		actor.TraitsImplementing<IDamageModifier>().Select(m => m.GetDamageModifier(enemy.PlayerActor, new Damage(1000))));
	void Check(string name, bool passed) => checks[name] = passed;

	/// <summary>
	/// Removes every actor with health, every wheat field and all resources, so only the actors
	/// placed here affect the results.
	/// </summary>
	void Prepare()
	{
		foreach (var actor in world.Actors.Where(a => a.Info.HasTraitInfo<HealthInfo>() || a.Info.Name == "wheat_field").ToArray())
			actor.Dispose();
		var resources = world.WorldActor.Trait<IResourceLayer>();
		foreach (var cell in world.Map.AllCells)
			resources.ClearResources(cell);

		temple = Building("ju_tabernacle", new CPos(6, 46));
		spear = Spawn("ju_spearman", rallyCell);
		slinger = Spawn("ju_slinger", rallyCell + new CVec(1, 0));
		// The controls are an enemy spearman, non-fighting units and a spearman eight cells away,
		// and each is expected to stay at 100.
		controls.Add(Spawn("ju_spearman", rallyCell + new CVec(0, 1), enemy));
		controls.Add(Spawn("ju_grain_cart", rallyCell + new CVec(-1, 0)));
		controls.Add(Spawn("ju_envoy", rallyCell + new CVec(0, -1)));
		controls.Add(Spawn("ju_healer", rallyCell + new CVec(1, 1)));
		controls.Add(Spawn("ju_spearman", rallyCell + new CVec(8, 0)));
		// The loop indexes offsets by type, so more than five extra infantry types would throw.
		var offsets = new[] { new CVec(-1, -1), new CVec(-1, 1), new CVec(-2, 0), new CVec(0, -2), new CVec(0, 2) };
		var expandedTypes = CovenantRoster.FightingInfantry.Where(t => t != "ju_spearman" && t != "ju_slinger").ToArray();
		for (var i = 0; i < expandedTypes.Length; i++)
			expandedInfantry.Add(Spawn(expandedTypes[i], rallyCell + offsets[i]));
		// This is the baseline for the powers-cost-no-cash check.
		startingCash = player.PlayerActor.Trait<PlayerResources>().Cash;
	}

	public void Tick(int tick)
	{
		// Setup is deferred to the end of the frame because it disposes and creates actors.
		if (tick == 25)
			world.AddFrameEndTask(_ => Prepare());
		if (temple == null)
			return;
		if (tick == 100)
		{
			Check("native-fog", player.Shroud.FogEnabled && !player.Shroud.ExploreMapEnabled);
			// At this point only the tabernacle exists, so all three powers must be listed but
			// disabled, and the orders issued next must be ignored.
			Check("prerequisite-gates", Manager.Powers.Count == 3 && Manager.Powers.Values.All(p => p.Disabled && !p.Ready));
			Use(Warning, revealCell);
			Use(Rally, rallyCell);
		}

		if (tick == 125)
			Check("unavailable-orders-rejected", Reveals == 0 && Modifier(spear) == 100);

		if (tick == 250)
			world.AddFrameEndTask(_ =>
			{
				// These buildings satisfy the prerequisites. The armory is kept in scribe so it
				// can be removed at tick 5300.
				scribe = Building("ju_armory", new CPos(3, 40));
				Building("ju_temple_court", new CPos(13, 45));
				muster = Building("ju_muster", new CPos(13, 28));
			});
		if (tick == 300)
		{
			firstWarningCharge = Manager.Powers[Warning].RemainingTicks;
			firstRallyCharge = Manager.Powers[Rally].RemainingTicks;
			// With the prerequisites met around tick 250, the expected remaining charge is just
			// under 3000 ticks for the warning and just under 4500 for the rally.
			Check("initial-charge", !Manager.Powers[Warning].Ready && !Manager.Powers[Rally].Ready &&
				firstWarningCharge is > 2900 and < 3000 && firstRallyCharge is > 4400 and < 4500);
			Use(Warning, revealCell);
			Use(Rally, rallyCell);
		}

		if (tick == 350)
			Check("charging-orders-rejected", Reveals == 0 && Modifier(spear) == 100);

		if (tick == 500)
			world.AddFrameEndTask(_ => secondTemple = Building("ju_tabernacle", new CPos(3, 50)));
		if (tick == 550)
			Check("duplicate-providers-no-extra-powers", Manager.Powers.Count == 3 && Manager.Powers.Values.All(p => p.Instances.Count == 2));

		if (tick == 3300)
		{
			// The cell must be hidden before the cast, so that its later visibility proves the
			// reveal happened.
			warningWasHidden = !player.Shroud.IsVisible(revealCell);
			Check("warning-charged", Manager.Powers[Warning].Ready && warningWasHidden);
			Use(Warning, revealCell);
		}

		if (tick == 3310)
		{
			// The cell must be visible to the player but not to the enemy, and the charge must
			// restart just under 3000.
			Check("warning-native-reveal", Reveals == 1 && player.Shroud.IsVisible(revealCell) && !enemy.Shroud.IsVisible(revealCell));
			Check("warning-recharge-reset", Manager.Powers[Warning].RemainingTicks is > 2980 and < 3000 && !Manager.Powers[Warning].Ready);
			// An immediate recast while charging must not create a second reveal, which tick 3330
			// checks.
			Use(Warning, revealCell);
		}

		if (tick == 3330)
			Check("warning-no-double-use", Reveals == 1);

		// Once the reveal ends, the cell is no longer visible but stays explored.
		if (tick == 3725)
			Check("warning-expires-with-memory", Reveals == 0 && !player.Shroud.IsVisible(revealCell) && player.Shroud.IsExplored(revealCell));

		if (tick == 4800)
		{
			Check("rally-charged", Manager.Powers[Rally].Ready);
			Use(Rally, rallyCell);
		}

		if (tick == 4810)
		{
			// Only the player's nearby fighting infantry get 80. The enemy, non-fighting units and
			// the distant spearman stay at 100.
			Check("rally-allied-infantry-only", Modifier(spear) == 80 && Modifier(slinger) == 80 &&
				controls.All(a => Modifier(a) == 100));
			Check("rally-expanded-fighting-infantry", expandedInfantry.Count == 5 && expandedInfantry.All(a => Modifier(a) == 80));
			var hp = spear.Trait<Health>().HP;
			// With the modifier at 80, a 1000-damage hit removes 800 HP. After expiry at tick 5225
			// the same hit removes 1000.
			spear.InflictDamage(enemy.PlayerActor, new Damage(1000));
			Check("rally-native-damage-reduction", hp - spear.Trait<Health>().HP == 800);
			Check("rally-recharge-reset", Manager.Powers[Rally].RemainingTicks is > 4480 and < 4500 && !Manager.Powers[Rally].Ready);
			// This recast must not stack the bonus, so tick 4830 still expects 80 rather than a
			// lower value.
			Use(Rally, rallyCell);
		}

		if (tick == 4830)
			Check("rally-no-double-bonus", Modifier(spear) == 80);

		if (tick == 5225)
		{
			Check("rally-expires", Modifier(spear) == 100 && Modifier(slinger) == 100);
			Check("rally-expanded-infantry-expires", expandedInfantry.All(a => Modifier(a) == 100));
			var hp = spear.Trait<Health>().HP;
			spear.InflictDamage(enemy.PlayerActor, new Damage(1000));
			Check("normal-damage-restored", hp - spear.Trait<Health>().HP == 1000);
		}

		if (tick == 8450)
			Check("warning-full-recharge", Manager.Powers[Warning].Ready);

		if (tick == 5300)
			world.AddFrameEndTask(_ => scribe.Dispose());
		if (tick == 5350)
			Check("prerequisite-loss-resets-all-powers", Manager.Powers.Values.All(p => p.Disabled && p.RemainingTicks == p.TotalTicks));
		if (tick == 5400)
			world.AddFrameEndTask(_ => scribe = Building("ju_armory", new CPos(3, 40)));
		if (tick == 5450)
			Check("prerequisite-rebuild-not-free-charge", !Manager.Powers[Warning].Ready &&
				Manager.Powers[Warning].RemainingTicks > 2900);

		if (tick == 9950)
		{
			Check("rally-full-recharge", Manager.Powers[Rally].Ready);
			Use(Rally, rallyCell);
		}

		if (tick == 9960)
			Check("rally-second-use", Modifier(spear) == 80 && Modifier(slinger) == 80 && expandedInfantry.All(a => Modifier(a) == 80));

		if (tick == 10000)
			world.AddFrameEndTask(_ =>
			{
				temple.Dispose();
				secondTemple.Dispose();
			});
		if (tick == 10050)
		{
			// Each power must either be absent or have no instances and be disabled, inactive and
			// not ready.
			Check("provider-loss-disables-powers", new[] { Warning, Rally, "JudahFallOfJericho" }.All(key =>
				!Manager.Powers.TryGetValue(key, out var power) || (power.Instances.Count == 0 && power.Disabled && !power.Active && !power.Ready)));
			Use(Warning, revealCell);
		}
		if (tick == 10100)
		{
			Check("destroyed-provider-cannot-cast", Reveals == 0);
			Check("powers-cost-no-cash", player.PlayerActor.Trait<PlayerResources>().Cash == startingCash);
		}

		if (tick % 250 == 0)
		{
			var sample = new
			{
				tick, reveals = Reveals, revealVisible = player.Shroud.IsVisible(revealCell),
				powers = Manager.Powers.Select(p => new { name = p.Key, instances = p.Value.Instances.Count, p.Value.Active, p.Value.Ready, p.Value.Disabled, p.Value.RemainingTicks }).ToArray(),
				fighting = Modifier(spear), slinger = Modifier(slinger),
				expandedInfantry = expandedInfantry.Select(a => new { type = a.Info.Name, mult = Modifier(a), loc = a.Location.ToString() }).ToArray(),
				nativeControls = controls.Select(a => new { type = a.Info.Name, mult = Modifier(a), loc = a.Location.ToString() }).ToArray()
			};
			samples.Add(sample);
			// Only the directory of this path is used, and progress.json there is overwritten with
			// the latest sample and every check recorded so far.
			var output = Environment.GetEnvironmentVariable("COVENANT_TEST_OUTPUT");
			Directory.CreateDirectory(Path.GetDirectoryName(output)!);
			File.WriteAllText(Path.Combine(Path.GetDirectoryName(output)!, "progress.json"), JsonSerializer.Serialize(new { sample, checks }, new JsonSerializerOptions { WriteIndented = true }));
		}

		if (tick is 3310 or 4810 or 5225 or 9360)
			Game.RunAfterTick(Game.TakeScreenshot);
	}

	/// <summary>
	/// There are 28 distinct check names in Tick, so a check that was never reached also makes the
	/// run fail.
	/// </summary>
	public bool Passed => checks.Count == 28 && checks.Values.All(p => p);
	public object Report => new
	{
		method = "Native support orders and full native charge periods; two explicit Health diagnostic hits measure damage modifiers.",
		checks,
		firstWarningCharge,
		firstRallyCharge,
		warningWasHidden,
		samples
	};
}
