/*
 * Two tick-driven test scripts for Babylonian units and chariot balance. BabylonUnits runs one
 * scenario after another in a single arena, and ChariotBalance repeats one setup in rounds. Each
 * scenario spawns actors, issues ordinary game orders, and later compares health, ownership,
 * cargo, firepower or recorded shots through Check. Fields such as fights, supportOrigin,
 * transport and chariotVolleys carry actors from the tick that creates them to the tick that
 * checks them. Every check therefore depends on the setup at its earlier tick having run. Each new
 * scenario starts with Clear(), and the last check calls Finish().
 */
using System;
using System.Linq;
using ZenlaTec.GameRules;
using ZenlaTec.Mods.Common.Activities;
using ZenlaTec.Mods.Common.Traits;
using ZenlaTec.Mods.Common.Warheads;
using ZenlaTec.Primitives;
using ZenlaTec.Traits;

namespace ZenlaTec.Mods.Covenant.Traits
{
	// Covenant-only diagnostic for Judah land combat, Egyptian Chariots of Ra,
	// Babylonian siege-tower cargo, paid repair, and capture behaviour.
	public sealed partial class CovenantExpansionFixture : IWorldLoaded, ITick
	{
		/// <summary>
		/// Each step is keyed to a fixed tick, so checks assume the actors from the previous setup
		/// still exist. Moving one tick value without its partner breaks the pairing.
		/// </summary>
		void BabylonUnits()
		{
			At(50, () =>
			{
				// The diviner is left out, so every remaining combat type gets one duel against a
				// Judah target.
				var origin = Arena(40, 28, new CPos(8, 35));
				var mundane = CovenantBabylonRoster.Combat.Where(id => id != "ba_diviner").ToArray();
				for (var i = 0; i < mundane.Length; i++)
				{
					var type = mundane[i];
					// Units are laid out three per row, 12 cells apart horizontally and 9
					// vertically. For example, i = 4 lands at origin + (15, 12).
					var cell = origin + new CVec(3 + i % 3 * 12, 3 + i / 3 * 9);
					var attacker = Spawn(type, cell);
					// Melee types start one cell from their target, the siege tower five, and
					// everything else three. The ram alone is paired with a wall instead of a
					// grain cart.
					var offset = type == "ba_spearman" || type == "ba_swordsman" || type == "ba_royal_guard" || type == "ba_scout_rider" ||
						type == "ba_lancer" || type == "ba_ram" ? 1 : type == "ba_siege_tower" ? 5 : 3;
					var target = Spawn(type == "ba_ram" ? "ju_wall" : "ju_grain_cart", cell + new CVec(offset, 0), enemy);
					// Stopping the target keeps it in place, so the attacker's distance stays as
					// set.
					world.IssueOrder(new Order("Stop", target, false));
					// The starting HP is stored so the check at tick 700 can prove that real
					// damage was dealt.
					fights[type] = (attacker, target, Hp(target));
					Order("Attack", attacker, target);
				}
				Focus(fights["ba_lancer"].Attacker.Location);
			});

			if (tick == 700)
				foreach (var fight in fights)
				{
					var shots = fight.Value.Attacker.Trait<CovenantAttackTelemetry>().Shots;
					Check(fight.Key + "-native-damage", Hp(fight.Value.Target) < fight.Value.StartHp && shots.Count > 0);
					// Every recorded shot must have been in range with a facing error of at most
					// 128. A single stray shot fails the type.
					Check(fight.Key + "-range-facing", shots.All(s => s.InRange && s.FacingError <= 128));
				}

			At(750, () =>
			{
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
				// Two priests stand beside the spearman, yet the expected value is 110 rather than
				// 120, so the bonus must not stack. The enemy shield guard must stay at 100.
				Check("idol-priest-nonstacking-allied-firepower", Firepower(disrupted) == 110 && Firepower(disruptionAlly) == 100);
				// The spearman's HP must be unchanged after 150 ticks near the priests, and the
				// priest type must carry no armament.
				Check("idol-priests-do-not-heal-or-fight", Hp(disrupted) == repairStartHp && !Info("ba_idol_priest").HasTraitInfo<ArmamentInfo>());
				transportGoal = supportOrigin + new CVec(13, 4);
				Move(disrupted, transportGoal);
			}

			if (tick == 1200)
			{
				// The goal is 13 cells right of the origin, 10 cells past the priests, so by tick
				// 1200 the bonus is expected to be gone.
				Check("exhortation-respects-directed-movement", disrupted.Location == transportGoal);
				Check("exhortation-ends-outside-radius", Firepower(disrupted) == 100);
			}

			At(1250, () =>
			{
				Clear();
				supportOrigin = Arena(12, 12, new CPos(28, 43));
				patientOne = Spawn("ba_spearman", supportOrigin + new CVec(3, 3), null, 35);
				patientTwo = Spawn("ba_bowman", supportOrigin + new CVec(3, 5), null, 40);
				hostilePatient = Spawn("ju_spearman", supportOrigin + new CVec(5, 3), enemy, 50);
				medicalCart = Spawn("ba_tribute_cart", supportOrigin + new CVec(2, 5), null, 50);
				// The cart is stopped so it stays inside the physician's reach; its unchanged HP
				// is then meaningful.
				world.IssueOrder(new Order("Stop", medicalCart, false));
				hostileHp = Hp(hostilePatient);
				cartHp = Hp(medicalCart);
				Spawn("ba_physician", supportOrigin + new CVec(3, 4), null, 100, false);
				Focus(patientOne.Location);
			});

			if (tick == 2250)
			{
				Check("physician-autonomous-allied-care", Hp(patientOne) == patientOne.Trait<Health>().MaxHP && Hp(patientTwo) == patientTwo.Trait<Health>().MaxHP);
				// The enemy spearman and the cart keep their recorded HP, so the healing must
				// reach allied infantry only.
				Check("physician-excludes-enemies-and-carts", Hp(hostilePatient) == hostileHp && Hp(medicalCart) == cartHp);
			}

			At(2300, () =>
			{
				Clear();
				capturedHouse = Building("ju_scribe_house", new CPos(28, 43), enemy);
				capturingEngineer = Spawn("ba_official", capturedHouse.Location + new CVec(1, 5));
				Focus(capturedHouse.Location);
			});

			At(2350, () =>
			{
				// Targetability is checked before the order is issued, so a failed capture can be
				// told apart from an invalid target.
				Check("engineer-target-completed-and-capturable", capturingEngineer.Trait<CaptureManager>().CanTarget(capturedHouse.Trait<CaptureManager>()));
				Order("CaptureActor", capturingEngineer, capturedHouse);
			});

			// The capture has succeeded when the house changes to the player and the official is
			// no longer alive.
			if (tick == 2850)
				Check("engineer-native-single-use-capture", capturedHouse.Owner == player && !Alive(capturingEngineer));

			At(2900, () =>
			{
				Clear();
				supportOrigin = Arena(12, 12, new CPos(28, 43));
				transport = Spawn("ba_supply_wagon", supportOrigin + new CVec(5, 4));
				// Five passengers alternate spearman and bowman at even and odd indices; one more
				// than the capacity the check expects.
				passengers = Enumerable.Range(0, 5)
					.Select(i => Spawn(i % 2 == 0 ? "ba_spearman" : "ba_bowman", supportOrigin + new CVec(2 + i, 7))).ToArray();
				foreach (var passenger in passengers)
					Order("EnterTransport", passenger, transport);
				Focus(transport.Location);
			});

			if (tick == 3300)
			{
				// Exactly four should be inside and one left in the world.
				Check("supply-wagon-capacity-four", transport.Trait<Cargo>().PassengerCount == 4 && passengers.Count(a => a.IsInWorld) == 1);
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
				Check("supply-wagon-native-unload", transport.Trait<Cargo>().PassengerCount == 0 && passengers.All(Alive));
				for (var i = 0; i < passengers.Length; i++)
					Move(passengers[i], supportOrigin + new CVec(2 + i, 9));
			}

			if (tick == 4150)
				Check("unloaded-babylonians-accept-new-orders",
					passengers.Select((a, i) => Alive(a) && (a.Location - (supportOrigin + new CVec(2 + i, 9))).LengthSquared <= 1).All(x => x));

			At(4200, () =>
			{
				Clear();
				Building("ba_well", new CPos(22, 43));
				workshop = Building("ba_workshop", new CPos(28, 43));
				repairedChariot = Spawn("ba_lancer", workshop.Location + new CVec(1, 5), null, 60);
				repairStartHp = Hp(repairedChariot);
				// The player's spend total is read before the repair order; a higher total later
				// shows the repair was paid for.
				repairStartSpend = player.PlayerActor.Trait<PlayerResources>().Spent;
				Order("Repair", repairedChariot, workshop);
				Focus(workshop.Location);
			});

			if (tick == 5200)
				Check("lancer-native-paid-repair", Hp(repairedChariot) == repairedChariot.Trait<Health>().MaxHP &&
					Hp(repairedChariot) > repairStartHp && player.PlayerActor.Trait<PlayerResources>().Spent > repairStartSpend);

			At(5250, () =>
			{
				Clear();
				supportOrigin = Arena(12, 12, new CPos(28, 43));
				campCell = supportOrigin + new CVec(5, 5);
				campVehicle = Spawn("ba_imperial_caravan", campCell, null, 60);
				world.Selection.Add(campVehicle);
				// This wall sits inside the citadel's footprint, so the first deploy must be
				// refused.
				campBlocker = Spawn("ba_wall", campCell + new CVec(-1, -2));
				world.IssueOrder(new Order("DeployTransform", campVehicle, false));
				Focus(campCell);
			});

			if (tick == 5450)
			{
				Check("caravan-rejects-blocked-citadel-footprint", Alive(campVehicle) && !world.Actors.Any(a => a.Info.Name == "ba_citadel"));
				// The blocker is removed and the same deploy order is reissued, so the second
				// attempt differs only by the free footprint.
				campBlocker.Dispose();
				world.IssueOrder(new Order("DeployTransform", campVehicle, false));
			}

			if (tick == 5750)
			{
				var citadel = world.Actors.FirstOrDefault(a => a.Info.Name == "ba_citadel" && a.Owner == player);
				Check("caravan-native-citadel-deployment", !Alive(campVehicle) && Alive(citadel));
				// Integer math gives the expected HP. A MaxHP of 1000 expects exactly 600,
				// matching the caravan's 60 argument.
				Check("citadel-preserves-selection-and-health", Alive(citadel) && world.Selection.Contains(citadel) && Hp(citadel) == citadel.Trait<Health>().MaxHP * 60 / 100);
				// Single throws unless exactly one queue of type Building exists.
				Check("citadel-unlocks-native-construction", Alive(citadel) && player.PlayerActor.TraitsImplementing<ProductionQueue>()
					.Single(q => q.Info.Type == "Building").CanBuild(Info("ba_storehouse")));
				Finish();
			}
		}

		/// <summary>
		/// Rounds start every 500 ticks from tick 50. For example, tick 1030 gives round 1, phase
		/// 480 and label "round-2-".
		/// </summary>
		void ChariotBalance()
		{
			if (tick < 50)
				return;
			var round = (tick - 50) / 500;
			var phase = tick - (50 + round * 500);
			var label = "round-" + (round + 1) + "-";

			At(50 + round * 500, () => PrepareChariotBalance(round));
			At(70 + round * 500, () =>
			{
				foreach (var volley in chariotVolleys)
					foreach (var attacker in volley.Units)
						Order("Attack", attacker, volley.Target);
				Move(chariotCrusher, chariotCrushGoal);
			});

			// Once an attacker has fired three shots it gets one Stop. Add's result gates this, so
			// a unit is not re-ordered on later ticks; Traces[u] must match Units[u].
			foreach (var volley in chariotVolleys)
				for (var u = 0; u < volley.Units.Length; u++)
					if (volley.Traces[u].Shots.Count >= 3 && volley.Stopped.Add(volley.Units[u]))
						Order("Stop", volley.Units[u], volley.Units[u]);

			if (phase == 180 || phase == 350)
			{
				// Screenshots are taken at phase 180 and phase 350, each of a different map
				// position.
				Focus(phase == 180 ? new CPos(33, 20) : new CPos(33, 54));
				Game.RunAfterTick(Game.TakeScreenshot);
			}

			// All checks and the round record happen only at phase 450, 400 ticks after the attack
			// orders.
			if (phase != 450)
				return;

			foreach (var volley in chariotVolleys)
			{
				var attacker = volley.Units[0];
				var weapon = world.Map.Rules.Weapons[attacker.Info.TraitInfo<ArmamentInfo>().Weapon.ToLowerInvariant()];
				// Only damage warheads that can hit this target count. Exactly one must exist, and
				// its Damage must equal the volley's expected base.
				var damageWarheads = weapon.Warheads.OfType<DamageWarhead>().Where(w => w.IsValidAgainst(volley.Target, attacker)).ToArray();
				Check(label + volley.Name + "-damage-rule", damageWarheads.Length == 1 && damageWarheads[0].Damage == volley.ExpectedBase);
				Check(label + volley.Name + "-native-volley", volley.Traces.All(t => t.Shots.Count == 3 &&
					t.Shots.All(s => s.InRange && s.Target == volley.Target.ActorID)));
				Check(label + volley.Name + "-real-uncapped-damage", Alive(volley.Target) && Hp(volley.Target) < volley.StartingHp);
			}
			// The crusher must reach its goal with the dummy dead and zero shots fired, so the
			// kill can only have come from driving over it.
			Check(label + "native-crush", Alive(chariotCrusher) && !Alive(chariotCrushTarget) &&
				chariotCrusher.Location == chariotCrushGoal && chariotCrusher.Trait<CovenantAttackTelemetry>().Shots.Count == 0);

			// The record captures observed damage, every shot, and the attacker's HP, speed, cost,
			// reload and range for later comparison.
			chariotRounds.Add(new
			{
				Round = round + 1,
				ChariotType = ChariotTypes[round],
				IdealCrush = !Alive(chariotCrushTarget),
				Volleys = chariotVolleys.Select(v => {
					var attacker = v.Units[0];
					var weapon = world.Map.Rules.Weapons[attacker.Info.TraitInfo<ArmamentInfo>().Weapon.ToLowerInvariant()];
					return new
					{
						v.Name,
						LiveInitiator = attacker.Info.Name,
						LiveTarget = v.Target.Info.Name,
						Structure = v.Structure,
						Units = v.Units.Length,
						StartingHp = v.StartingHp,
						ObservedFinalHp = Hp(v.Target),
						ObservedDamage = v.StartingHp - Hp(v.Target),
						Shots = v.Traces.SelectMany(t => t.Shots).ToArray(),
						NativeWeapon = new { attacker.Trait<Health>().MaxHP, attacker.Info.TraitInfo<MobileInfo>().Speed, attacker.Info.TraitInfo<ValuedInfo>().Cost,
							ReloadDelay = weapon.ReloadDelay, Range = weapon.Range.Length }
					};
				}).ToArray()
			});
			// Round index 2, the third round, ends the run at tick 1500.
			if (round == 2)
				Finish();
		}

		/// <summary>
		/// The round index picks the defending structures: Judah in round 0, Egypt in round 1 and
		/// Babylon in round 2. Three common units follow them.
		/// </summary>
		void PrepareChariotBalance(int round)
		{
			Clear();
			chariotVolleys.Clear();
			var royal = new[] { "ju_royal_camp", "ju_wall", "ju_gate" };
			var fire = new[] { "eg_palace", "eg_wall", "eg_gate" };
			var babylon = new[] { "ba_citadel", "ba_wall", "ba_gate" };
			var armour = new[] { royal, fire, babylon }[round];
			var targets = armour.Concat(new[] { "ju_spearman", "ju_scout_rider", "ba_ram" }).ToArray();

			for (var c = 0; c < ChariotTypes.Length; c++)
				for (var i = 0; i < targets.Length; i++)
					AddChariotVolley($"{ChariotTypes[c]}-{targets[i]}", ChariotTypes[c], targets[i], i < 3, i < 3 ? ChariotDamage[c] / 5 : ChariotDamage[c]);
			AddChariotVolley("five-royal-chariots", ChariotTypes[2], armour[0], true, ChariotDamage[2] / 5, 5);
			// These two non-chariot attackers have fixed expected damage against the same
			// structure.
			AddChariotVolley("unchanged-judah-scout", "ju_scout_rider", armour[0], true, 600);
			AddChariotVolley("unchanged-egypt-siege", "eg_stone_thrower", armour[0], true, 5200);

			var origin = new CPos(38, 56);
			chariotCrusher = Spawn(ChariotTypes[round], origin);
			// The dummy sits three cells east and the goal six cells east, so moving to the goal
			// drives straight over it.
			chariotCrushTarget = Spawn("cc_chariot_crush_target", origin + new CVec(3, 0), enemy);
			chariotCrushGoal = origin + new CVec(6, 0);
			events.Add(new
			{
				Tick = tick,
				Rule = "Full-health native actors, three actual shots per attacker, native Stop and Move/crush orders; no injected damage or attacker modifiers. Only the map-local crush dummy disables infantry evasion."
			});
		}

		/// <summary>
		/// Each volley gets its own cell block, in rows of six that are 11 cells wide and 16 tall.
		/// For example, index 7 starts at (13, 21), with the target 5 cells right and 1 down.
		/// </summary>
		void AddChariotVolley(string name, string type, string targetType, bool structure, int expected, int count = 1)
		{
			var index = chariotVolleys.Count;
			var origin = new CPos(2 + (index % 6) * 11, 5 + (index / 6) * 16);
			var target = Info(targetType).HasTraitInfo<BuildingInfo>() ? Building(targetType, origin + new CVec(5, 1), enemy) : Spawn(targetType, origin + new CVec(5, 1), enemy);
			// Attackers fill two columns. With count 5 they sit at offsets (1,0), (2,0), (1,1),
			// (2,1) and (1,2).
			var units = Enumerable.Range(0, count).Select(n => Spawn(type, origin + new CVec(1 + n % 2, n / 2))).ToArray();
			chariotVolleys.Add(new ChariotVolley { Name = name, Units = units, Target = target, StartingHp = Hp(target), ExpectedBase = expected,
				Structure = structure, Traces = units.Select(u => u.Trait<CovenantAttackTelemetry>()).ToArray() });
		}

		Actor[] Summons(string type) { return world.Actors.Where(a => a.Owner == player && a.Info.Name == type && Alive(a)).ToArray(); }
		/// <summary>
		/// The order is issued by the player actor toward a cell target rather than by any unit.
		/// </summary>
		void EgyptPower(string name, CPos cell) { world.IssueOrder(new Order(name, player.PlayerActor, Target.FromCell(world, cell), false)); }
		/// <summary>
		/// Counts every map cell the player's shroud marks as explored.
		/// </summary>
		int ExploredCells() { return world.Map.AllCells.Count(c => player.Shroud.IsExplored(c)); }
		bool EyeActive(Actor temple) { return Alive(temple) && temple.Trait<CovenantEyeOfRaPower>().EyeActive; }
		SupportPowerInstance Eye(Player owner) { return owner.PlayerActor.Trait<SupportPowerManager>().Powers[EgyptEye]; }
	}
}
