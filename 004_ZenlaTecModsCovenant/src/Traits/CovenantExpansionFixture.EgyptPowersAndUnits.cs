/*
 * Runs scripted, tick-by-tick checks of Egyptian support powers and units inside the fixture's
 * per-tick callback. EgyptPowers sets up buildings, units and three extra players at tick 50.
 * Later branches compare the tick counter with fixed ticks or with recorded start ticks (laborAt,
 * signsAt, eyeAt, replacementAt, replacementActiveAt), each of which stays 0 until its event first
 * happens. Every result is recorded by name through Check. EgyptUnits walks through stages that
 * each reset the field with Clear and Arena, and both routines end through Finish. Fields written
 * during setup must be assigned before any later-tick branch reads them.
 */
using System;
using System.Linq;
using ZenlaTec.Mods.Common.Traits;
using ZenlaTec.Primitives;
using ZenlaTec.Traits;

namespace ZenlaTec.Mods.Covenant.Traits
{
	public sealed partial class CovenantExpansionFixture : IWorldLoaded, ITick
	{
		void EgyptPowers()
		{
			// The setup passed to At for tick 50 assigns every field that the later branches read:
			// the player's temple, the carts, the spell cell, the three named players and their
			// temples, and the probe and remote cells.
			At(50, () =>
			{
				Building("eg_well", new CPos(7, 30)); Building("eg_well", new CPos(10, 30)); Building("eg_levy_yard", new CPos(15, 30));
				Building("eg_granary", new CPos(18, 31)); Building("eg_armory", new CPos(8, 39)); Building("eg_survey_house", new CPos(15, 39));
				Building("eg_house_magicians", new CPos(8, 46)); egyptTemple = Building("eg_temple_ra", new CPos(16, 46));
				egyptMagician = Spawn("eg_magician_priest", new CPos(24, 39)); laborCart = Spawn("eg_servant_cart", new CPos(25, 40));
				// Both carts are stopped so they stay near their spawn cells until the Labor power
				// is cast on laborCart's location.
				hostileLaborCart = Spawn("ju_grain_cart", new CPos(26, 41), enemy); world.IssueOrder(new Order("Stop", laborCart, false));
				world.IssueOrder(new Order("Stop", hostileLaborCart, false));
				// Arena returns an origin cell. The spell cell sits 5 cells right and 5 down from
				// it, with an observer one cell below and an enemy guard 3 cells right, whose
				// starting HP is kept for later comparison.
				var arena = Arena(14, 12, new CPos(40, 43)); egyptSpellCell = arena + new CVec(5, 5);
				spellObserver = Spawn("eg_spearman", egyptSpellCell + new CVec(0, 1));
				serpentPatient = Spawn("ju_shield_guard", egyptSpellCell + new CVec(3, 0), enemy);
				serpentPatientStart = Hp(serpentPatient);
				eyeAlly = world.Players.Single(p => p.InternalName == "EgyptAlly");
				eyeRival = world.Players.Single(p => p.InternalName == "EgyptRival");
				eyeThird = world.Players.Single(p => p.InternalName == "EgyptThird");
				rivalTemple = Building("eg_temple_ra", new CPos(30, 20), eyeRival);
				thirdTemple = Building("eg_temple_ra", new CPos(40, 8), eyeThird);
				eyeProbe = new CPos(10, 8);
				eyeRemote = Arena(8, 8, new CPos(55, 8)) + new CVec(2, 2);
				// Ore is seeded on the remote cell where the cloaked ambusher is placed, and the
				// tick-7400 control later confirms that cell's terrain type reads "Ore".
				world.WorldActor.Trait<ZenlaTec.Mods.Common.Traits.IResourceLayer>().AddResource("Ore", eyeRemote, 8);
				eyeHidden = Spawn("ju_ambusher", eyeRemote, enemy);
				eyeMoving = Spawn("ju_spearman", eyeRemote + new CVec(4, 4), enemy); eyeMoveStart = eyeMoving.Location;
				Focus(egyptTemple.Location);
			});
			if (tick == 200)
			{
				// Every actor with HarvesterInfo is stopped, whatever its owner.
				foreach (var a in world.Actors.Where(a => a.Info.HasTraitInfo<HarvesterInfo>()))
					world.IssueOrder(new Order("Stop", a, false));
				// Set equality means the check fails if any power is missing or an extra power is
				// present.
				Check("eye-replaces-serpents-before-charging",
					Powers.Powers.Keys.ToHashSet().SetEquals(new[] { EgyptLabor, EgyptSigns, EgyptEye }));
				// At tick 200 a full charge is expected to have started recently. For example, a
				// 7500-tick charge started at tick 50 would leave 7350, inside the accepted range
				// of 7301 to 7500.
				Check("eye-no-free-or-fast-charge", !player.PlayerActor.Trait<DeveloperMode>().FastCharge && !Eye(player).Ready
					&& Eye(player).RemainingTicks > 7300 && Eye(player).RemainingTicks <= 7500);
				Check("eye-starts-with-real-shroud",
					!player.Shroud.IsExplored(eyeProbe) && !eyeAlly.Shroud.IsVisible(eyeProbe)
					&& !eyeRival.Shroud.IsVisible(eyeProbe) && !eyeThird.Shroud.IsVisible(eyeProbe));
				Check("eye-test-has-native-camouflage", eyeHidden.Trait<Cloak>().Cloaked && !eyeHidden.CanBeViewedByPlayer(player));
				Check("great-temple-unlocks-elites",
					InfantryQueue.CanBuild(Info("eg_pharaoh_guard")) && InfantryQueue.CanBuild(Info("eg_royal_sorcerer")));
				Check("great-temple-build-limit",
					!player.PlayerActor.TraitsImplementing<ProductionQueue>()
						.Single(q => q.Info.Type == "Building").CanBuild(Info("eg_temple_ra")));
				// The Eye is ordered here while still charging. The tick-250 check expects no
				// activation and no vision at the probe.
				EgyptPower(EgyptEye, eyeProbe);
			}
			if (tick == 250) Check("uncharged-eye-order-rejected", !EyeActive(egyptTemple) && !player.Shroud.IsVisible(eyeProbe));
			// The timed phantom spawned at 250 must still be alive at 500 but gone by 650, so its
			// lifetime falls between 250 and 400 ticks.
			At(250, () => timedPhantom = Spawn("eg_phantom", egyptSpellCell));
			if (tick == 500) Check("phantom-lifetime-not-premature", Alive(timedPhantom));
			if (tick == 650) Check("phantom-expires-natively", !Alive(timedPhantom));
			// laborAt == 0 marks the power as not yet used, so it fires once, on the first tick
			// after 250 when it is ready.
			if (laborAt == 0 && tick > 250 && Powers.Powers[EgyptLabor].Ready) { laborAt = tick; EgyptPower(EgyptLabor, laborCart.Location); }
			// Twenty-five ticks after the cast, only the allied cart should show a 125 speed
			// modifier. The enemy cart and the magician must remain at 100.
			if (laborAt > 0 && tick == laborAt + 25)
				Check("labor-allied-carts-only", SpeedModifier(laborCart) == 125 && SpeedModifier(hostileLaborCart) == 100
				&& SpeedModifier(egyptMagician) == 100);
			// Four hundred ticks later the boost must be gone and the power must be recharging
			// with more than 2500 ticks left.
			if (laborAt > 0 && tick == laborAt + 425)
				Check("labor-duration-and-native-recharge", SpeedModifier(laborCart) == 100 && Powers.Powers[EgyptLabor].RemainingTicks > 2500);
			if (signsAt == 0 && tick > 250 && Powers.Powers[EgyptSigns].Ready)
			{
				// The explored-cell count is taken before casting so the check at +25 can prove
				// the phantoms revealed nothing.
				signsAt = tick; phantomExplored = ExploredCells(); EgyptPower(EgyptSigns, egyptSpellCell);
			}
			if (signsAt != 0 && tick == signsAt + 25)
			{
				firstPhantoms = Summons("eg_phantom"); Check("five-native-phantoms", firstPhantoms.Length == 5);
				// Phantoms must have no armament, mobility, shroud reveal or selection, must
				// occupy no cells, and must leave the guard's HP untouched.
				Check("phantoms-cannot-fight-scout-or-block", firstPhantoms.All(a =>
					!a.Info.HasTraitInfo<ArmamentInfo>() && !a.Info.HasTraitInfo<MobileInfo>()
					&& !a.Info.HasTraitInfo<RevealsShroudInfo>() && !a.Info.HasTraitInfo<SelectableInfo>()
					&& a.OccupiesSpace.OccupiedCells().Length == 0) && ExploredCells() == phantomExplored
					&& Hp(serpentPatient) == serpentPatientStart);
				// The enemy scout is added through a frame-end task rather than during this tick,
				// one cell right of the spell cell.
				world.AddFrameEndTask(_ => Spawn("ju_scout_rider", egyptSpellCell + new CVec(1, 0), enemy));
			}
			if (signsAt != 0 && tick == signsAt + 100)
				Check("native-scout-exposes-phantoms", firstPhantoms.Length == 5 && firstPhantoms.All(a => !Alive(a)));
			if (signsAt != 0 && tick == signsAt + 125)
			{
				// The query is materialised with ToArray before disposing, so the disposals do not
				// alter the sequence being enumerated.
				foreach (var a in world.Actors.Where(a => a.Owner == enemy && a.Info.Name == "ju_scout_rider").ToArray())
					a.Dispose();
				egyptMagician.Dispose();
			}
			// Either Disabled or not Active counts as the power being switched off after the
			// magician is removed.
			if (signsAt != 0 && tick == signsAt + 175)
				Check("magician-loss-disables-false-signs", Powers.Powers[EgyptSigns].Disabled || !Powers.Powers[EgyptSigns].Active);

			// Tick 7400 lies just before the 7500-tick window in which the Eye is expected to
			// become active.
			if (tick == 7400)
			{
				Check("eye-cannot-activate-early", !EyeActive(egyptTemple) && !player.Shroud.IsVisible(eyeProbe));
				Check("eye-camouflage-control-still-valid", eyeHidden.Trait<Cloak>().Cloaked && world.Map.GetTerrainInfo(eyeHidden.Location).Type == "Ore");
			}
			// eyeAt records the first tick on which all three temples report the Eye active at
			// once. The tick > 200 guard skips the setup period.
			if (eyeAt == 0 && tick > 200 && EyeActive(egyptTemple) && EyeActive(rivalTemple) && EyeActive(thirdTemple))
			{
				eyeAt = tick;
				// The check treats 7500 ticks as the full five-minute charge and allows activation
				// up to tick 7799.
				Check("eye-full-five-minute-native-charge", tick >= 7500 && tick < 7800 && Eye(player).RemainingTicks == 0);
			}
			if (eyeAt != 0 && tick == eyeAt + 2)
			{
				// Diagnostic event: visible cell counts for each player, the total number of
				// playable cells, and the cloaked unit's location, cloak state, viewability and
				// terrain.
				events.Add(new { tick, vision = new[] { player, eyeAlly, eyeRival, eyeThird, enemy }
						.Select(p => new { name = p.InternalName, visible = world.Map.AllCells.Count(c => world.Map.Contains(c) && p.Shroud.IsVisible(c)) }).ToArray(),
					total = world.Map.AllCells.Count(world.Map.Contains), eyeHidden = eyeHidden.Location.ToString(), cloaked = eyeHidden.Trait<Cloak>().Cloaked,
					viewable = eyeHidden.CanBeViewedByPlayer(player), terrain = world.Map.GetTerrainInfo(eyeHidden.Location).Type });
				// Owner and allied players see every playable cell.
				Check("eye-full-map-owner-and-ally-vision",
					world.Map.AllCells.Where(world.Map.Contains).All(c => player.Shroud.IsVisible(c) && eyeAlly.Shroud.IsVisible(c)));
				// The probe cell must stay hidden from the enemy player while the Eye is active.
				Check("eye-no-enemy-vision-leak", !enemy.Shroud.IsVisible(eyeProbe));
				// Sight is not detection: the cell is visible, but the
				// camouflaged unit itself stays hidden.
				Check("eye-does-not-detect-camouflage", player.Shroud.IsVisible(eyeHidden.Location)
					&& eyeHidden.Trait<Cloak>().Cloaked
					&& !eyeHidden.CanBeViewedByPlayer(player));
				// An uncloaked enemy unit is expected to be viewable once its area is visible.
				Check("eye-sees-ordinary-enemy-units", eyeMoving.CanBeViewedByPlayer(player));
				// Spiritual power must remain active under an energy deficit.
				Check("eye-water-shortage-does-not-disable-spiritual-power",
					eyeRival.PlayerActor.Trait<PowerManager>().ExcessPower < 0 && EyeActive(rivalTemple));
				Game.RunAfterTick(Game.TakeScreenshot);
				// The moving spearman is sent 3 cells up (y - 3). At +175 it must have left its
				// start cell and still be viewable.
				Move(eyeMoving, eyeMoveStart + new CVec(0, -3));
			}
			// Selling the third player's temple at +100 lets the +175 check confirm fog returns
			// while the probe cell stays explored.
			if (eyeAt != 0 && tick == eyeAt + 100) world.IssueOrder(new Order("Sell", thirdTemple, false));
			if (eyeAt != 0 && tick == eyeAt + 175)
			{
				Check("eye-tracks-live-enemy-movement", eyeMoving.Location != eyeMoveStart && eyeMoving.CanBeViewedByPlayer(player));
				Check("eye-sale-restores-fog", !EyeActive(thirdTemple) && !eyeThird.Shroud.IsVisible(eyeProbe)
					&& eyeThird.Shroud.IsExplored(eyeProbe));
			}
			if (eyeAt != 0 && tick == eyeAt + 200)
			{
				// The rival temple passes to the player and the player's own temple is killed on
				// the same tick. replacementAt anchors the capture and charge timing that follows.
				rivalTemple.ChangeOwner(player);
				egyptTemple.Kill(enemy.PlayerActor, default(BitSet<DamageType>));
				replacementAt = tick;
			}
			if (replacementAt != 0 && tick == replacementAt + 25)
			{
				Check("eye-capture-does-not-transfer-vision", rivalTemple.Owner == player && !EyeActive(rivalTemple)
					&& !eyeRival.Shroud.IsVisible(eyeProbe) && !player.Shroud.IsVisible(eyeProbe) && !eyeAlly.Shroud.IsVisible(eyeProbe));
				Check("eye-destruction-clears-owner-and-allies", !Alive(egyptTemple)
					&& !player.Shroud.IsVisible(eyeProbe) && !eyeAlly.Shroud.IsVisible(eyeProbe));
				// Eye(player) must show a fresh charge of 7401 to 7500 ticks rather than the
				// captured temple's completed one.
				Check("eye-captured-duplicate-does-not-inherit-charge", Eye(player).RemainingTicks > 7400
					&& Eye(player).RemainingTicks <= 7500);
				Check("eye-terrain-memory-remains-after-loss", player.Shroud.IsExplored(eyeProbe) && !player.Shroud.IsVisible(eyeProbe));
				Game.RunAfterTick(Game.TakeScreenshot);
			}
			// At 7400 ticks after capture the replacement must still be charging, 100 ticks short
			// of a full charge.
			if (replacementAt != 0 && tick == replacementAt + 7400)
				Check("eye-replacement-still-charging-before-five-minutes", !EyeActive(rivalTemple) && !player.Shroud.IsVisible(eyeProbe));
			// replacementActiveAt == 0 limits this to the first tick on which the captured temple,
			// still owned by the player, reports the Eye active.
			if (replacementAt != 0 && replacementActiveAt == 0 && rivalTemple.Owner == player && EyeActive(rivalTemple))
			{
				replacementActiveAt = tick;
				// The replacement must activate between 7500 and 7549 ticks after capture.
				Check("eye-replacement-full-charge", tick - replacementAt >= 7500 && tick - replacementAt < 7550);
			}
			if (replacementActiveAt != 0 && tick == replacementActiveAt + 2)
			{
				Check("eye-replacement-restores-native-team-vision",
					player.Shroud.IsVisible(eyeProbe) && eyeAlly.Shroud.IsVisible(eyeProbe));
				Check("eye-replacement-still-does-not-detect-hidden-units",
					eyeHidden.Trait<Cloak>().Cloaked && !eyeHidden.CanBeViewedByPlayer(player));
				Game.RunAfterTick(Game.TakeScreenshot);
			}
			if (replacementActiveAt != 0 && tick == replacementActiveAt + 50)
				rivalTemple.Kill(enemy.PlayerActor, default(BitSet<DamageType>));
			if (replacementActiveAt != 0 && tick == replacementActiveAt + 75)
			{
				Check("eye-replacement-death-restores-fog", !Alive(rivalTemple)
					&& !player.Shroud.IsVisible(eyeProbe) && !eyeAlly.Shroud.IsVisible(eyeProbe));
				// The rebuild uses the original temple's cell and runs as a frame-end task.
				world.AddFrameEndTask(_ => rebuiltTemple = Building("eg_temple_ra", new CPos(16, 46)));
			}
			// The rebuilt temple must start a new full charge (7401 to 7500 ticks remaining) and
			// give no vision at the probe.
			if (replacementActiveAt != 0 && tick == replacementActiveAt + 125)
				Check("eye-rebuild-starts-a-fresh-full-charge", Alive(rebuiltTemple) && !EyeActive(rebuiltTemple)
					&& Eye(player).RemainingTicks > 7400 && Eye(player).RemainingTicks <= 7500
					&& !player.Shroud.IsVisible(eyeProbe));
			if (replacementActiveAt != 0 && tick == replacementActiveAt + 300)
			{
				// About 225 ticks after the rebuild, the remaining charge should be near 7275,
				// inside the accepted range of 7201 to 7399.
				Check("eye-rebuild-charges-without-free-vision", !EyeActive(rebuiltTemple)
					&& Eye(player).RemainingTicks > 7200 && Eye(player).RemainingTicks < 7400
					&& !player.Shroud.IsVisible(eyeProbe));
				events.Add(new { eyeAt, replacementAt, replacementActiveAt, phantomExplored = ExploredCells(),
					rebuiltTemple = rebuiltTemple.ActorID });
				// Finish ends the Egypt power scenario once all Eye phases have passed.
				Finish();
			}
			// With the expected timeline (eyeAt near 7500, capture near 7700, reactivation near
			// 15200, finish near 15500), tick 17000 acts as a timeout that records a failure and
			// ends the run.
			if (tick == 17000) { Check("egypt-power-fixture-completes", false); Finish(); }
		}

		/// <summary>
		/// Folds every IReloadModifier on the actor into one percentage starting from 100, so 100
		/// means unmodified.
		/// </summary>
		int ReloadModifier(Actor a) => ZenlaTec.Mods.Common.Util.ApplyPercentageModifiers(100,
			a.TraitsImplementing<IReloadModifier>().Select(m => m.GetReloadModifier()));
		void EgyptUnits()
		{
			At(50, () =>
			{
				// Arena returns the origin of a 40×28 field for the combat matchups.
				var origin = Arena(40, 28, new CPos(8, 35));
				// The royal sorcerer is left out here and tested on its own in the tick-750 stage.
				var matchups = CovenantEgyptRoster.Combat.Where(id => id != "eg_royal_sorcerer").ToArray();
				for (var i = 0; i < matchups.Length; i++)
				{
					// Matchups are laid out in rows of three, 12 cells apart horizontally and 9
					// apart vertically. For example, i = 4 gives an offset of (15, 12).
					var id = matchups[i]; var cell = origin + new CVec(3 + i % 3 * 12, 3 + i / 3 * 9);
					var attacker = Spawn(id, cell);
					// Each target is placed 1 cell away for the three named melee units, 5 cells
					// away for the stone thrower, and 3 cells away for every other unit.
					var close = id is "eg_spearman" or "eg_axeman" or "eg_pharaoh_guard" ? 1
						: id == "eg_stone_thrower" ? 5 : 3;
					var target = Spawn("ju_grain_cart", cell + new CVec(close, 0), enemy);
					world.IssueOrder(new Order("Stop", target, false));
					// Each entry keeps the attacker, the stopped target and the target's starting
					// HP for the tick-700 comparison.
					fights[id] = (attacker, target, Hp(target));
					Order("Attack", attacker, target);
				}
				Focus(fights["eg_war_chariot"].Attacker.Location);
			});
			if (tick == 700)
				foreach (var (id, fight) in fights)
				{
					// The shots logged by CovenantAttackTelemetry must be non-empty and must have
					// lowered the target's HP.
					var shots = fight.Attacker.Trait<CovenantAttackTelemetry>().Shots;
					Check($"{id}-native-damage", Hp(fight.Target) < fight.StartHp && shots.Count > 0);
					// Every logged shot must be in range with a FacingError of at most 128.
					Check($"{id}-range-facing", shots.All(s => s.InRange && s.FacingError <= 128));
				}
			At(750, () => {
				Clear();
				supportOrigin = Arena(12, 12, new CPos(28, 43));
				disrupted = Spawn("ju_shield_guard", supportOrigin + new CVec(5, 4), enemy);
				disruptionAlly = Spawn("eg_spearman", supportOrigin + new CVec(5, 5));
				sorcererOne = Spawn("eg_royal_sorcerer", supportOrigin + new CVec(2, 4));
				sorcererTwo = Spawn("eg_royal_sorcerer", supportOrigin + new CVec(2, 5));
				Order("Attack", sorcererOne, disrupted); Order("Attack", sorcererTwo, disrupted);
				Focus(disrupted.Location);
			});
			// Between ticks 751 and 1049 this polls for the first tick on which the enemy guard's
			// reload modifier reads exactly 140, with two sorcerers attacking it.
			if (tick > 750 && tick < 1050 && disruptedAt == 0 && ReloadModifier(disrupted) == 140)
			{
				disruptedAt = tick;
				Check("sorcerers-do-not-stack-or-affect-allies",
					ReloadModifier(disrupted) == 140 && ReloadModifier(disruptionAlly) == 100);
				// The sorcerers are stopped, then the guard is moved 3 cells right. By tick 1200
				// it must have arrived, its modifier must be back at 100, and it must be at full
				// HP.
				world.IssueOrder(new Order("Stop", sorcererOne, false));
				world.IssueOrder(new Order("Stop", sorcererTwo, false));
				transportGoal = disrupted.Location + new CVec(3, 0);
				Move(disrupted, transportGoal);
			}
			if (tick == 1200)
			{
				Check("sorcery-respects-directed-movement", disruptedAt != 0 && disrupted.Location == transportGoal);
				Check("sorcery-expires-without-damage",
					ReloadModifier(disrupted) == 100 && Hp(disrupted) == disrupted.Trait<Health>().MaxHP);
			}
			At(1250, () =>
			{
				Clear(); supportOrigin = Arena(12, 12, new CPos(28, 43));
				// The allied patients, the enemy spearman and the cart are each spawned with a
				// fourth Spawn argument below 100, so the physician's healing can be measured.
				patientOne = Spawn("eg_spearman", supportOrigin + new CVec(3, 3), null, 35); patientTwo = Spawn("eg_archer", supportOrigin + new CVec(3, 5), null, 40);
				hostilePatient = Spawn("ju_spearman", supportOrigin + new CVec(5, 3), enemy, 50); medicalCart = Spawn("eg_servant_cart", supportOrigin + new CVec(2, 5), null, 50);
				world.IssueOrder(new Order("Stop", medicalCart, false));
				// The starting HP of the enemy and the cart are kept so the tick-2250 check can
				// confirm neither was healed.
				hostileHp = Hp(hostilePatient); cartHp = Hp(medicalCart);
				Spawn("eg_physician", supportOrigin + new CVec(3, 4), null, 100, false);
				Focus(patientOne.Location);
			});
			if (tick == 2250)
			{
				Check("physician-autonomous-allied-care", Hp(patientOne) == patientOne.Trait<Health>().MaxHP && Hp(patientTwo) == patientTwo.Trait<Health>().MaxHP);
				Check("physician-excludes-enemies-and-carts", Hp(hostilePatient) == hostileHp && Hp(medicalCart) == cartHp);
			}
			At(2300, () => {
				Clear();
				capturedHouse = Building("ju_scribe_house", new CPos(28, 43), enemy);
				capturingEngineer = Spawn("eg_engineer", capturedHouse.Location + new CVec(1, 5));
				Focus(capturedHouse.Location);
			});
			// Capture eligibility is checked through CaptureManager.CanTarget before the capture
			// order is issued.
			At(2350, () => { Check("engineer-target-completed-and-capturable", capturingEngineer.Trait<CaptureManager>().CanTarget(capturedHouse.Trait<CaptureManager>())); Order("CaptureActor", capturingEngineer, capturedHouse); });
			// Five hundred ticks later the house must belong to the player and the engineer must
			// be gone.
			if (tick == 2850) Check("engineer-native-single-use-capture", capturedHouse.Owner == player && !Alive(capturingEngineer));
			At(2900, () =>
			{
				Clear(); supportOrigin = Arena(12, 12, new CPos(28, 43)); transport = Spawn("eg_supply_wagon", supportOrigin + new CVec(5, 4));
				// Five passengers alternate spearman (even i) and archer (odd i) along a row 7
				// cells below the origin.
				passengers = Enumerable.Range(0, 5).Select(i => Spawn(i % 2 == 0 ? "eg_spearman" : "eg_archer", supportOrigin + new CVec(2 + i, 7))).ToArray();
				foreach (var p in passengers) Order("EnterTransport", p, transport); Focus(transport.Location);
			});
			if (tick == 3300)
			{
				// With a capacity of four, exactly one of the five passengers should still be in
				// the world.
				Check("supply-wagon-capacity-four", transport.Trait<Cargo>().PassengerCount == 4 && passengers.Count(a => a.IsInWorld) == 1);
				transportGoal = supportOrigin + new CVec(8, 4); Move(transport, transportGoal);
			}
			// The loaded wagon must reach its goal 3 cells right of its start by tick 3550, and is
			// then ordered to unload.
			if (tick == 3550) { Check("loaded-supply-wagon-native-movement", transport.Location == transportGoal); world.IssueOrder(new Order("Unload", transport, false)); }
			if (tick == 3900)
			{
				Check("supply-wagon-native-unload", transport.Trait<Cargo>().PassengerCount == 0 && passengers.All(Alive));
				// Each passenger i is sent to cell (2 + i, 9) relative to the origin.
				for (var i = 0; i < passengers.Length; i++) Move(passengers[i], supportOrigin + new CVec(2 + i, 9));
			}
			if (tick == 4150)
				Check("unloaded-egyptians-accept-new-orders", passengers.Select((a, i) => Alive(a) && (a.Location - (supportOrigin + new CVec(2 + i, 9))).LengthSquared <= 1).All(x => x));
			At(4200, () =>
			{
				Clear(); Building("eg_well", new CPos(22, 43));
				workshop = Building("eg_workshop", new CPos(28, 43));
				repairedChariot = Spawn("eg_war_chariot", workshop.Location + new CVec(1, 5), null, 60);
				repairStartHp = Hp(repairedChariot);
				// Spent is recorded so the tick-5200 check can require the repair to have cost
				// resources.
				repairStartSpend = player.PlayerActor.Trait<PlayerResources>().Spent;
				Order("Repair", repairedChariot, workshop);
				Focus(workshop.Location);
			});
			if (tick == 5200) Check("chariot-native-paid-repair", Hp(repairedChariot) == repairedChariot.Trait<Health>().MaxHP
				&& Hp(repairedChariot) > repairStartHp && player.PlayerActor.Trait<PlayerResources>().Spent > repairStartSpend);
			At(5250, () => {
				Clear();
				supportOrigin = Arena(12, 12, new CPos(28, 43));
				campCell = supportOrigin + new CVec(5, 5);
				campVehicle = Spawn("eg_royal_caravan", campCell, null, 60);
				// The caravan is added to the selection so the tick-5750 check can require the
				// palace to inherit it.
				world.Selection.Add(campVehicle);
				// This single authored one-cell blocker makes the native
				// deployment fail. The unit remains alive and selected; the
				// footprint must then clear for a genuine normal transform.
				campBlocker = Spawn("eg_wall", campCell + new CVec(-1, -2));
				world.IssueOrder(new Order("DeployTransform", campVehicle, false));
				Focus(campCell);
			});
			if (tick == 5450)
			{
				// While the wall blocks the footprint, the caravan must survive and no player
				// palace may exist. Then the wall is removed and deployment is ordered again.
				Check("caravan-rejects-blocked-palace-footprint",
					Alive(campVehicle) && !world.Actors.Any(a => a.Info.Name == "eg_palace"));
				campBlocker.Dispose();
				world.IssueOrder(new Order("DeployTransform", campVehicle, false));
			}
			if (tick == 5750)
			{
				var palace = world.Actors.FirstOrDefault(a => a.Info.Name == "eg_palace" && a.Owner == player);
				Check("caravan-native-palace-deployment",
					!Alive(campVehicle) && Alive(palace));
				// The palace's HP must equal MaxHP * 60 / 100 in integer arithmetic, matching the
				// 60 passed when spawning the caravan. For example, a MaxHP of 1500 gives 900.
				Check("palace-preserves-selection-and-health", Alive(palace) && world.Selection.Contains(palace)
					&& Hp(palace) == palace.Trait<Health>().MaxHP * 60 / 100);
				Check("palace-unlocks-native-construction", Alive(palace)
					&& player.PlayerActor.TraitsImplementing<ProductionQueue>().Single(q => q.Info.Type == "Building")
						.CanBuild(Info("eg_granary")));
				Finish();
			}
		}
		/// <summary>
		/// Issues the Jericho order from the player actor, aimed at the given cell.
		/// </summary>
		void UseArk(CPos cell) => world.IssueOrder(new Order(Jericho, player.PlayerActor, Target.FromCell(world, cell), false));
		SupportPowerManager Powers => player.PlayerActor.Trait<SupportPowerManager>();
		/// <summary>
		/// Assumes exactly one ProductionQueue of type "Infantry"; Single throws if there is none
		/// or more than one.
		/// </summary>
		ProductionQueue InfantryQueue => player.PlayerActor.TraitsImplementing<ProductionQueue>().Single(q => q.Info.Type == "Infantry");
		/// <summary>
		/// Counts only in-world "ju_jericho_warning" actors owned by the player.
		/// </summary>
		int WarningCount => world.Actors.Count(a => a.Owner == player && a.Info.Name == "ju_jericho_warning" && a.IsInWorld);
		/// <summary>
		/// Folds every ISpeedModifier on the actor into one percentage starting from 100. The Labor
		/// check reads 125 as boosted and 100 as normal.
		/// </summary>
		int SpeedModifier(Actor a) => ZenlaTec.Mods.Common.Util.ApplyPercentageModifiers(100, a.TraitsImplementing<ISpeedModifier>().Select(m => m.GetSpeedModifier()));
	}
}
