/*
 * Scripted test scenarios for the Babylonian units and Egyptian support powers. Each method
 * compares the shared tick counter with fixed ticks, or with ticks it recorded earlier, to spawn
 * actors in arenas, issue orders and later assert results through Check. Fields such as fights,
 * supportOrigin, laborAt, signsAt, eyeAt and replacementAt carry state from a setup step to the
 * checks that follow. Phases are separated by Clear and fresh arenas. Each method ends its run
 * with Finish.
 */
using System.Linq;
using ZenlaTec.Mods.Common; using ZenlaTec.Mods.Common.Traits;
using ZenlaTec.Traits;

namespace ZenlaTec.Mods.Covenant.Traits
{
	public sealed partial class CovenantExpansionFixture : IWorldLoaded, ITick
	{
		/// <summary>
		/// Runs seven phases in order: combat against dummies, idol-priest aura, physician healing,
		/// capture, supply-wagon transport, paid repair and caravan deployment. Each phase's checks
		/// read actors that the phase's own setup stored in fields.
		/// </summary>
		void BabylonUnits()
		{
			At(50, () => {
				var origin = Arena(40, 28, new CPos(8, 35));

				// The diviner is left out of the combat grid, so the remaining roster entries are
				// the ones that get an attacker and dummy pair.
				var combat = CovenantBabylonRoster.Combat.Where(id => id != "ba_diviner").ToArray();
				for (var i = 0; i < combat.Length; i++)
				{
					var unit = combat[i];
					// Units are laid out in three columns 12 cells apart and rows 9 cells apart.
					// For example, i = 4 gives column 1 and row 1, which places the unit at origin
					// + (15, 12).
					var cell = origin + new CVec(3 + (i % 3) * 12, 3 + (i / 3) * 9);
					var attacker = Spawn(unit, cell, null, 100);
					// Melee units and the ram get a dummy 1 cell east, the siege tower 5 cells and
					// everything else 3 cells. The ram is the only unit whose target is a wall
					// rather than a grain cart.
					var dummyOffset = unit == "ba_spearman" || unit == "ba_swordsman" || unit == "ba_royal_guard" ||
						unit == "ba_scout_rider" || unit == "ba_lancer" || unit == "ba_ram" ? 1 :
						unit == "ba_siege_tower" ? 5 : 3;
					var dummyType = unit == "ba_ram" ? "ju_wall" : "ju_grain_cart";
					var dummy = Spawn(dummyType, cell + new CVec(dummyOffset, 0), enemy, 100);
					// Stopping the dummy keeps it at the placed distance until the attack order
					// lands.
					world.IssueOrder(new Order("Stop", dummy, false));
					// The starting HP is stored so the tick-700 check can show that damage was
					// dealt.
					fights[unit] = (attacker, dummy, Hp(dummy));
					Order("Attack", attacker, dummy);
				}

				// The indexer throws if ba_lancer is not in the combat roster.
				Focus(fights["ba_lancer"].Attacker.Location);
			});
			if (tick == 700)
			{
				foreach (var item in fights)
				{
					// A unit passes native-damage only if the target lost HP and at least one shot
					// was logged. The range-facing check needs every logged shot to be in range
					// with a facing error of 128 or less.
					var shots = item.Value.Attacker.Trait<CovenantAttackTelemetry>().Shots;
					Check(item.Key + "-native-damage", Hp(item.Value.Target) < item.Value.StartingHp && shots.Count > 0);
					Check(item.Key + "-range-facing", shots.All(s => s.InRange && s.FacingError <= 128));
				}
			}
			At(750, () => {
				Clear();
				supportOrigin = Arena(18, 12, new CPos(22, 43));
				disrupted = Spawn("ba_spearman", supportOrigin + new CVec(5, 4), null, 70);
				disruptionAlly = Spawn("ju_shield_guard", supportOrigin + new CVec(5, 5), enemy);
				sorcererOne = Spawn("ba_idol_priest", supportOrigin + new CVec(3, 4));
				sorcererTwo = Spawn("ba_idol_priest", supportOrigin + new CVec(3, 5));
				repairStartHp = Hp(disrupted);
				Focus(disrupted.Location);
			});
			if (tick == 900)
			{
				// The spearman stands inside two priests' reach but must read 110, not a larger
				// stacked value. The enemy shield guard next to it must stay at 100.
				Check("idol-priest-nonstacking-allied-firepower", Firepower(disrupted) == 110 && Firepower(disruptionAlly) == 100);
				// The HP at tick 900 must equal the value stored at 750, and the priest type must
				// have no armament.
				Check("idol-priests-do-not-heal-or-fight",
					Hp(disrupted) == repairStartHp && !Info("ba_idol_priest").HasTraitInfo<ArmamentInfo>());
				// The goal is 13 cells east of the origin, about 10 cells past the priests. The
				// tick-1200 checks expect the unit to arrive there and its firepower to be back at
				// 100.
				transportGoal = supportOrigin + new CVec(13, 4);
				Move(disrupted, transportGoal);
			}
			if (tick == 1200)
			{
				Check("exhortation-respects-directed-movement", disrupted.Location == transportGoal);
				Check("exhortation-ends-outside-radius", Firepower(disrupted) == 100);
			}
			At(1250, () => {
				Clear();
				supportOrigin = Arena(12, 12, new CPos(28, 43));
				// The fourth Spawn argument reads as a percentage of max HP, which the citadel
				// check later relies on. Both patients therefore start damaged.
				patientOne = Spawn("ba_spearman", supportOrigin + new CVec(3, 3), null, 35);
				patientTwo = Spawn("ba_bowman", supportOrigin + new CVec(3, 5), null, 40);
				hostilePatient = Spawn("ju_spearman", supportOrigin + new CVec(5, 3), enemy, 50);
				medicalCart = Spawn("ba_tribute_cart", supportOrigin + new CVec(2, 5), null, 50);
				world.IssueOrder(new Order("Stop", medicalCart, false));
				hostileHp = Hp(hostilePatient);
				cartHp = Hp(medicalCart);
				// The physician gets no order. The tick-2250 check expects both allied patients to
				// reach full HP through its own behaviour.
				Spawn("ba_physician", supportOrigin + new CVec(3, 4), null, 100, false);
				Focus(patientOne.Location);
			});
			if (tick == 2250)
			{
				Check("physician-autonomous-allied-care",
					Hp(patientOne) == patientOne.Trait<Health>().MaxHP && Hp(patientTwo) == patientTwo.Trait<Health>().MaxHP);
				// The enemy spearman and the tribute cart must keep exactly their HP from tick
				// 1250.
				Check("physician-excludes-enemies-and-carts", Hp(hostilePatient) == hostileHp && Hp(medicalCart) == cartHp);
			}
			At(2300, () => {
				Clear();
				// The house belongs to the enemy. The tick-2350 step checks targetability before
				// the capture order is sent.
				capturedHouse = Building("ju_scribe_house", new CPos(28, 43), enemy);
				capturingEngineer = Spawn("ba_official", capturedHouse.Location + new CVec(1, 5));
				Focus(capturedHouse.Location);
			});
			At(2350, () => {
				Check("engineer-target-completed-and-capturable",
					capturingEngineer.Trait<CaptureManager>().CanTarget(capturedHouse.Trait<CaptureManager>()));
				Order("CaptureActor", capturingEngineer, capturedHouse);
			});
			if (tick == 2850)
			{
				// Success requires both the ownership change and the engineer being consumed.
				Check("engineer-native-single-use-capture", capturedHouse.Owner == player && !Alive(capturingEngineer));
			}
			At(2900, () => {
				Clear();
				supportOrigin = Arena(12, 12, new CPos(28, 43));
				transport = Spawn("ba_supply_wagon", supportOrigin + new CVec(5, 4));
				// Five passengers alternate by index, with even indices as spearmen and odd as
				// bowmen. They stand on row 7 at x offsets 2 to 6.
				passengers = Enumerable.Range(0, 5).Select(i => Spawn(
					i % 2 == 0 ? "ba_spearman" : "ba_bowman", supportOrigin + new CVec(2 + i, 7))).ToArray();
				foreach (var passenger in passengers)
					Order("EnterTransport", passenger, transport);
				Focus(transport.Location);
			});
			if (tick == 3300)
			{
				// Four must be aboard and exactly one left outside, since passengers still in the
				// world are not loaded.
				Check("supply-wagon-capacity-four",
					transport.Trait<Cargo>().PassengerCount == 4 &&
					passengers.Count(a => a.IsInWorld) == 1);
				transportGoal = supportOrigin + new CVec(8, 4);
				Move(transport, transportGoal);
			}
			if (tick == 3550)
			{
				Check("loaded-supply-wagon-native-movement", transport.Location == transportGoal);
				world.IssueOrder(new Order("Unload", transport, false));
			}
			if (tick == 3900)
			{
				// Unloading must empty the cargo and lose no passenger.
				Check("supply-wagon-native-unload",
					transport.Trait<Cargo>().PassengerCount == 0 && passengers.All(Alive));
				for (var i = 0; i < passengers.Length; i++)
					Move(passengers[i], supportOrigin + new CVec(2 + i, 9));
			}
			if (tick == 4150)
			{
				// LengthSquared of 1 or less allows the exact goal cell or an orthogonal
				// neighbour. A diagonal offset such as (1,1) gives 2 and fails.
				Check("unloaded-babylonians-accept-new-orders",
					passengers.Select((a, i) => Alive(a) &&
						(a.Location - (supportOrigin + new CVec(2 + i, 9))).LengthSquared <= 1).All(x => x));
			}
			At(4200, () => {
				Clear();
				Building("ba_well", new CPos(22, 43));
				workshop = Building("ba_workshop", new CPos(28, 43));
				repairedChariot = Spawn("ba_lancer", workshop.Location + new CVec(1, 5), null, 60);
				repairStartHp = Hp(repairedChariot);
				// The spend total is recorded before the order so the tick-5200 check can prove
				// the repair cost resources.
				repairStartSpend = player.PlayerActor.Trait<PlayerResources>().Spent;
				Order("Repair", repairedChariot, workshop);
				Focus(workshop.Location);
			});
			if (tick == 5200)
			{
				Check("lancer-native-paid-repair", Hp(repairedChariot) == repairedChariot.Trait<Health>().MaxHP &&
					Hp(repairedChariot) > repairStartHp &&
					player.PlayerActor.Trait<PlayerResources>().Spent > repairStartSpend);
			}
			At(5250, () => {
				Clear();
				supportOrigin = Arena(12, 12, new CPos(28, 43));
				campCell = supportOrigin + new CVec(5, 5);
				campVehicle = Spawn("ba_imperial_caravan", campCell, null, 60);
				world.Selection.Add(campVehicle);
				// The wall at (-1, -2) from the caravan sits in the citadel footprint, so the
				// first deploy order is expected to fail. At tick 5450 the wall is disposed and
				// the order is reissued.
				campBlocker = Spawn("ba_wall", campCell + new CVec(-1, -2));
				world.IssueOrder(new Order("DeployTransform", campVehicle, false));
				Focus(campCell);
			});
			if (tick == 5450)
			{
				Check("caravan-rejects-blocked-citadel-footprint",
					Alive(campVehicle) && !world.Actors.Any(a => a.Info.Name == "ba_citadel"));
				campBlocker.Dispose();
				world.IssueOrder(new Order("DeployTransform", campVehicle, false));
			}
			if (tick == 5750)
			{
				var c = world.Actors.FirstOrDefault(a => a.Info.Name == "ba_citadel" && a.Owner == player);
				Check("caravan-native-citadel-deployment", !Alive(campVehicle) && Alive(c));
				Check("citadel-preserves-selection-and-health",
					Alive(c) && world.Selection.Contains(c) && Hp(c) == c.Trait<Health>().MaxHP * 60 / 100);
				Check("citadel-unlocks-native-construction",
					Alive(c) && player.PlayerActor.TraitsImplementing<ProductionQueue>().Single(q => q.Info.Type == "Building").CanBuild(Info("ba_storehouse")));
				Finish();
			}
		}

		/// <summary>
		/// Returns the living actors of the given type owned by the player. It is used to collect
		/// the phantoms created by the signs power.
		/// </summary>
		Actor[] Summons(string type)
		{
			return world.Actors.Where(a => a.Owner == player && a.Info.Name == type && Alive(a)).ToArray();
		}

		/// <summary>
		/// Issues a support-power order from the player actor, targeting a cell.
		/// </summary>
		void EgyptPower(string name, CPos cell)
		{
			world.IssueOrder(new Order(name, player.PlayerActor, Target.FromCell(world, cell), false));
		}

		/// <summary>
		/// Counts the cells the player has explored. The count taken before the signs power is
		/// compared afterwards to show the phantoms reveal nothing.
		/// </summary>
		int ExploredCells()
		{
			return world.Map.AllCells.Count(c => player.Shroud.IsExplored(c));
		}

		/// <summary>
		/// Alive is checked first so a dead or disposed temple reports false without its trait
		/// being read.
		/// </summary>
		bool EyeActive(Actor temple)
		{
			return Alive(temple) && temple.Trait<CovenantEyeOfRaPower>().EyeActive;
		}

		/// <summary>
		/// Looks up the player's power instance under the EgyptEye key. The dictionary indexer
		/// throws if that power is absent.
		/// </summary>
		SupportPowerInstance Eye(Player owner)
		{
			return owner.PlayerActor.Trait<SupportPowerManager>().Powers[EgyptEye];
		}

		/// <summary>
		/// Runs the Egyptian phases: base setup, eye pre-charge checks, phantom lifetime, labor and
		/// signs powers, eye activation, sale, capture and destruction, and a rebuild. Tick 17000
		/// is a failing fallback.
		/// </summary>
		void EgyptPowers()
		{
			At(50, () => {
				Building("eg_well", new CPos(7, 30));
				Building("eg_well", new CPos(10, 30));
				Building("eg_levy_yard", new CPos(15, 30));
				Building("eg_granary", new CPos(18, 31));
				Building("eg_armory", new CPos(8, 39));
				Building("eg_survey_house", new CPos(15, 39));
				Building("eg_house_magicians", new CPos(8, 46));
				egyptTemple = Building("eg_temple_ra", new CPos(16, 46));
				egyptMagician = Spawn("eg_magician_priest", new CPos(24, 39));
				laborCart = Spawn("eg_servant_cart", new CPos(25, 40));
				hostileLaborCart = Spawn("ju_grain_cart", new CPos(26, 41), enemy);
				world.IssueOrder(new Order("Stop", laborCart, false));
				world.IssueOrder(new Order("Stop", hostileLaborCart, false));

				var arena = Arena(14, 12, new CPos(40, 43));
				egyptSpellCell = arena + new CVec(5, 5);
				spellObserver = Spawn("eg_spearman", egyptSpellCell + new CVec(0, 1));
				serpentPatient = Spawn("ju_shield_guard", egyptSpellCell + new CVec(3, 0), enemy);
				serpentPatientStart = Hp(serpentPatient);

				// Single throws unless exactly one player has each internal name.
				eyeAlly = world.Players.Single(p => p.InternalName == "EgyptAlly");
				eyeRival = world.Players.Single(p => p.InternalName == "EgyptRival");
				eyeThird = world.Players.Single(p => p.InternalName == "EgyptThird");
				rivalTemple = Building("eg_temple_ra", new CPos(30, 20), eyeRival);
				thirdTemple = Building("eg_temple_ra", new CPos(40, 8), eyeThird);
				eyeProbe = new CPos(10, 8);
				// The remote arena holds a cloaked ambusher on a cell given ore and a moving enemy
				// spearman. The tick-7400 check expects that cell's terrain type to read Ore.
				eyeRemote = Arena(8, 8, new CPos(55, 8)) + new CVec(2, 2);
				world.WorldActor.Trait<IResourceLayer>().AddResource("Ore", eyeRemote, 8);
				eyeHidden = Spawn("ju_ambusher", eyeRemote, enemy);
				eyeMoving = Spawn("ju_spearman", eyeRemote + new CVec(4, 4), enemy);
				eyeMoveStart = eyeMoving.Location;
				Focus(egyptTemple.Location);
			});
			if (tick == 200)
			{
				// Every harvester in the world is stopped, whichever player owns it.
				foreach (var harvester in world.Actors.Where(a => a.Info.HasTraitInfo<HarvesterInfo>()))
					world.IssueOrder(new Order("Stop", harvester, false));
				Check("eye-replaces-serpents-before-charging", Powers.Powers.Keys.ToHashSet().SetEquals(
					new[] { EgyptLabor, EgyptSigns, EgyptEye }));
				// At tick 200 the eye must still have between 7300 and 7500 ticks left. The
				// activation check later expects it to fire between ticks 7500 and 7800.
				Check("eye-no-free-or-fast-charge", !player.PlayerActor.Trait<DeveloperMode>().FastCharge &&
					!Eye(player).Ready && Eye(player).RemainingTicks > 7300 && Eye(player).RemainingTicks <= 7500);
				Check("eye-starts-with-real-shroud", !player.Shroud.IsExplored(eyeProbe) &&
					!eyeAlly.Shroud.IsVisible(eyeProbe) && !eyeRival.Shroud.IsVisible(eyeProbe) &&
					!eyeThird.Shroud.IsVisible(eyeProbe));
				Check("eye-test-has-native-camouflage", eyeHidden.Trait<Cloak>().Cloaked &&
					!eyeHidden.CanBeViewedByPlayer(player));
				Check("great-temple-unlocks-elites",
					InfantryQueue.CanBuild(Info("eg_pharaoh_guard")) &&
					InfantryQueue.CanBuild(Info("eg_royal_sorcerer")));
				Check("great-temple-build-limit",
					!player.PlayerActor.TraitsImplementing<ProductionQueue>()
						.Single(q => q.Info.Type == "Building").CanBuild(Info("eg_temple_ra")));
				// The order is sent while the eye is uncharged. The tick-250 check expects no
				// activation and no vision at the probe cell.
				EgyptPower(EgyptEye, eyeProbe);
			}
			if (tick == 250)
				Check("uncharged-eye-order-rejected", !EyeActive(egyptTemple) && !player.Shroud.IsVisible(eyeProbe));
			At(250, () => {
				// Spawned at tick 250, the phantom must be alive at 500 and gone by 650. Its
				// lifetime must therefore end more than 250 and at most 400 ticks after spawning.
				timedPhantom = Spawn("eg_phantom", egyptSpellCell);
			});
			if (tick == 500)
				Check("phantom-lifetime-not-premature", Alive(timedPhantom));
			if (tick == 650)
				Check("phantom-expires-natively", !Alive(timedPhantom));
			// laborAt == 0 makes this fire once, on the first tick after 250 when the power is
			// ready. The later checks are timed from that recorded tick.
			if (laborAt == 0 && tick > 250 && Powers.Powers[EgyptLabor].Ready)
			{
				laborAt = tick;
				EgyptPower(EgyptLabor, laborCart.Location);
			}
			// Only the player's own cart gets 125. The hostile cart and the magician must stay at
			// 100.
			if (laborAt > 0 && tick == laborAt + 25)
				Check("labor-allied-carts-only", SpeedModifier(laborCart) == 125 &&
					SpeedModifier(hostileLaborCart) == 100 && SpeedModifier(egyptMagician) == 100);
			// After 425 ticks the boost must have ended and the power must have more than 2500
			// ticks left to recharge.
			if (laborAt > 0 && tick == laborAt + 425)
				Check("labor-duration-and-native-recharge", SpeedModifier(laborCart) == 100 &&
					Powers.Powers[EgyptLabor].RemainingTicks > 2500);
			// Uses the same once-only pattern as labor. The explored-cell count is taken before
			// the cast as a baseline.
			if (signsAt == 0 && tick > 250 && Powers.Powers[EgyptSigns].Ready)
			{
				signsAt = tick;
				phantomExplored = ExploredCells();
				EgyptPower(EgyptSigns, egyptSpellCell);
			}
			if (signsAt > 0 && tick == signsAt + 25)
			{
				firstPhantoms = Summons("eg_phantom");
				Check("five-native-phantoms", firstPhantoms.Length == 5);
				// Phantoms must lack armament, movement, shroud reveal and selection, and occupy
				// no cells. The explored count and the nearby enemy's HP must also be unchanged.
				Check("phantoms-cannot-fight-scout-or-block", firstPhantoms.All(a =>
					!a.Info.HasTraitInfo<ArmamentInfo>() && !a.Info.HasTraitInfo<MobileInfo>() &&
					!a.Info.HasTraitInfo<RevealsShroudInfo>() && !a.Info.HasTraitInfo<SelectableInfo>() &&
					a.OccupiesSpace.OccupiedCells().Length == 0) &&
					ExploredCells() == phantomExplored && Hp(serpentPatient) == serpentPatientStart);
				// The enemy scout is spawned at frame end next to the spell cell. Seventy-five
				// ticks later all five phantoms are expected to be gone.
				world.AddFrameEndTask(_ => Spawn("ju_scout_rider", egyptSpellCell + new CVec(1, 0), enemy));
			}
			if (signsAt > 0 && tick == signsAt + 100)
				Check("native-scout-exposes-phantoms", firstPhantoms.Length == 5 && firstPhantoms.All(a => !Alive(a)));
			if (signsAt > 0 && tick == signsAt + 125)
			{
				// Removing the scouts and the magician sets up the tick +175 check that the signs
				// power is disabled or inactive.
				foreach (var scout in world.Actors.Where(a => a.Owner == enemy && a.Info.Name == "ju_scout_rider").ToArray())
					scout.Dispose();
				egyptMagician.Dispose();
			}
			if (signsAt > 0 && tick == signsAt + 175)
				Check("magician-loss-disables-false-signs", Powers.Powers[EgyptSigns].Disabled ||
					!Powers.Powers[EgyptSigns].Active);

			if (tick == 7400)
			{
				Check("eye-cannot-activate-early", !EyeActive(egyptTemple) && !player.Shroud.IsVisible(eyeProbe));
				Check("eye-camouflage-control-still-valid", eyeHidden.Trait<Cloak>().Cloaked &&
					world.Map.GetTerrainInfo(eyeHidden.Location).Type == "Ore");
			}
			// eyeAt records the first tick at which all three temples are active. The power must
			// have fully charged within the 7500 to 7800 window.
			if (eyeAt == 0 && tick > 200 && EyeActive(egyptTemple) && EyeActive(rivalTemple) && EyeActive(thirdTemple))
			{
				eyeAt = tick;
				Check("eye-full-five-minute-native-charge",
					tick >= 7500 && tick < 7800 && Eye(player).RemainingTicks == 0);
			}
			if (eyeAt > 0 && tick == eyeAt + 2)
			{
				// Logs per-player visible-cell counts, the map cell count and the ambusher's
				// cloak, visibility and terrain as a diagnostic snapshot.
				events.Add(new { tick, seen = new[] { player, eyeAlly, eyeRival, eyeThird, enemy }.Select(p =>
					new { p.InternalName, cells = world.Map.AllCells.Count(c => world.Map.Contains(c) && p.Shroud.IsVisible(c)) }).ToArray(),
					mapCells = world.Map.AllCells.Count(world.Map.Contains),
					hidden = eyeHidden.Location.ToString(), eyeHidden.Trait<Cloak>().Cloaked,
					ownerViews = eyeHidden.CanBeViewedByPlayer(player),
					terrain = world.Map.GetTerrainInfo(eyeHidden.Location).Type
				});
				// The owner and ally must see every map cell while the enemy does not see the
				// probe. The ambusher's cell is visible but the unit itself must stay hidden.
				Check("eye-full-map-owner-and-ally-vision", world.Map.AllCells.Where(world.Map.Contains).All(c =>
					player.Shroud.IsVisible(c) && eyeAlly.Shroud.IsVisible(c)));
				Check("eye-no-enemy-vision-leak", !enemy.Shroud.IsVisible(eyeProbe));
				Check("eye-does-not-detect-camouflage", player.Shroud.IsVisible(eyeHidden.Location) &&
					eyeHidden.Trait<Cloak>().Cloaked && !eyeHidden.CanBeViewedByPlayer(player));
				Check("eye-sees-ordinary-enemy-units", eyeMoving.CanBeViewedByPlayer(player));
				// The rival's power balance is negative, yet its eye must remain active.
				Check("eye-water-shortage-does-not-disable-spiritual-power",
					eyeRival.PlayerActor.Trait<PowerManager>().ExcessPower < 0 && EyeActive(rivalTemple));
				Game.RunAfterTick(Game.TakeScreenshot);
				Move(eyeMoving, eyeMoveStart + new CVec(0, -3));
			}
			// Selling the third player's temple at +100 sets up the +175 check: live vision is
			// lost but explored terrain remains.
			if (eyeAt > 0 && tick == eyeAt + 100)
				world.IssueOrder(new Order("Sell", thirdTemple, false));
			if (eyeAt > 0 && tick == eyeAt + 175)
			{
				Check("eye-tracks-live-enemy-movement", eyeMoving.Location != eyeMoveStart &&
					eyeMoving.CanBeViewedByPlayer(player));
				Check("eye-sale-restores-fog", !EyeActive(thirdTemple) && !eyeThird.Shroud.IsVisible(eyeProbe) &&
					eyeThird.Shroud.IsExplored(eyeProbe));
			}
			if (eyeAt > 0 && tick == eyeAt + 200)
			{
				// Capture and destruction happen on the same tick, and replacementAt anchors every
				// check after them.
				rivalTemple.ChangeOwner(player);
				egyptTemple.Kill(enemy.PlayerActor);
				replacementAt = tick;
			}
			if (replacementAt > 0 && tick == replacementAt + 25)
			{
				Check("eye-capture-does-not-transfer-vision", rivalTemple.Owner == player && !EyeActive(rivalTemple) &&
					!eyeRival.Shroud.IsVisible(eyeProbe) && !player.Shroud.IsVisible(eyeProbe) &&
					!eyeAlly.Shroud.IsVisible(eyeProbe));
				Check("eye-destruction-clears-owner-and-allies", !Alive(egyptTemple) &&
					!player.Shroud.IsVisible(eyeProbe) && !eyeAlly.Shroud.IsVisible(eyeProbe));
				// The player's eye instance now comes from the captured temple and must restart
				// near a full 7500-tick charge.
				Check("eye-captured-duplicate-does-not-inherit-charge",
					Eye(player).RemainingTicks > 7400 && Eye(player).RemainingTicks <= 7500);
				Check("eye-terrain-memory-remains-after-loss",
					player.Shroud.IsExplored(eyeProbe) && !player.Shroud.IsVisible(eyeProbe));
				Game.RunAfterTick(Game.TakeScreenshot);
			}
			if (replacementAt > 0 && tick == replacementAt + 7400)
				Check("eye-replacement-still-charging-before-five-minutes",
					!EyeActive(rivalTemple) && !player.Shroud.IsVisible(eyeProbe));
			// Fires once, when the captured temple first becomes active. This must be 7500 to 7549
			// ticks after the capture.
			if (replacementAt > 0 && replacementActiveAt == 0 && rivalTemple.Owner == player && EyeActive(rivalTemple))
			{
				replacementActiveAt = tick;
				Check("eye-replacement-full-charge", tick - replacementAt >= 7500 && tick - replacementAt < 7550);
			}
			if (replacementActiveAt > 0 && tick == replacementActiveAt + 2)
			{
				Check("eye-replacement-restores-native-team-vision",
					player.Shroud.IsVisible(eyeProbe) && eyeAlly.Shroud.IsVisible(eyeProbe));
				Check("eye-replacement-still-does-not-detect-hidden-units",
					eyeHidden.Trait<Cloak>().Cloaked && !eyeHidden.CanBeViewedByPlayer(player));
				Game.RunAfterTick(Game.TakeScreenshot);
			}
			if (replacementActiveAt > 0 && tick == replacementActiveAt + 50)
				rivalTemple.Kill(enemy.PlayerActor);
			if (replacementActiveAt > 0 && tick == replacementActiveAt + 75)
			{
				Check("eye-replacement-death-restores-fog", !Alive(rivalTemple) && !player.Shroud.IsVisible(eyeProbe) &&
					!eyeAlly.Shroud.IsVisible(eyeProbe));
				// The temple is rebuilt on the original cell at frame end, and rebuiltTemple is
				// read by the +125 and +300 checks.
				world.AddFrameEndTask(_ => rebuiltTemple = Building("eg_temple_ra", new CPos(16, 46)));
			}
			if (replacementActiveAt > 0 && tick == replacementActiveAt + 125)
				Check("eye-rebuild-starts-a-fresh-full-charge", Alive(rebuiltTemple) && !EyeActive(rebuiltTemple) &&
					Eye(player).RemainingTicks > 7400 && Eye(player).RemainingTicks <= 7500 &&
					!player.Shroud.IsVisible(eyeProbe));
			if (replacementActiveAt > 0 && tick == replacementActiveAt + 300)
			{
				// At +300 the remaining charge must have dropped below 7400 yet stay above 7200,
				// with still no vision.
				Check("eye-rebuild-charges-without-free-vision", !EyeActive(rebuiltTemple) &&
					Eye(player).RemainingTicks > 7200 && Eye(player).RemainingTicks < 7400 &&
					!player.Shroud.IsVisible(eyeProbe));
				events.Add(new { eyeAt, replacementAt, replacementActiveAt, explored = ExploredCells(),
					rebuiltTemple = rebuiltTemple.ActorID });
				Finish();
			}
			// A run that never reaches the rebuild checks fails here and is ended.
			if (tick == 17000)
			{
				Check("egypt-power-fixture-completes", false);
				Finish();
			}
		}

		/// <summary>
		/// Applies every reload modifier on the actor to a base of 100. With no modifiers the
		/// result is 100.
		/// </summary>
		int ReloadModifier(Actor a)
		{
			return Util.ApplyPercentageModifiers(100, a.TraitsImplementing<IReloadModifier>().Select(m => m.GetReloadModifier()));
		}
	}
}
