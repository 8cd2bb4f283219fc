/*
 * Drives a scripted, tick-by-tick scenario that checks the three Babylon support powers: a
 * production decree, an idol decree aimed at enemy units, and a power that spawns temporary
 * "_echo" copies of units. BabylonPowers is called on each tick. At tick 50 it builds a base and
 * spawns units, and each later stage starts from a tick recorded by an earlier one. Stamp fields
 * such as decreeAt, idolAt, legionsAt and cancelLegionsAt hold zero until their stage fires, so
 * every stage runs once. The run ends by calling Finish after the ziggurat is sold, or with a
 * failed check at tick 16500.
 */
using System;
using System.Linq;
using ZenlaTec.Graphics;
using ZenlaTec.Mods.Common.Traits;
using ZenlaTec.Traits;

namespace ZenlaTec.Mods.Covenant.Traits
{
	public sealed partial class CovenantExpansionFixture : IWorldLoaded, ITick
	{
		Actor[] artBuildings; CPos artOrigin;
		const string RoyalDecree = "BabylonRoyalDecree";
		const string IdolDecree = "BabylonIdolDecree";
		const string Legions = "BabylonLegionsOfDestiny";
		Actor babylonZiggurat, decreeProducer, otherProducer, idolVictim, idolWorker, idolCavalry, idolAlly;
		Actor echoPatient, echoHunter, echoTransport;
		CovenantBabylonPower legionPower;
		CPos legionCell, idolGoal, copyGoal;
		/// <summary>
		/// The *At fields hold the tick a stage began, and zero means not yet started. The
		/// *Baseline, *Spent and *Hp fields store values captured before an action, so a later
		/// check can compare against them.
		/// </summary>
		int decreeAt, idolAt, legionsAt, cancelLegionsAt, decreeBaseline, decreeSpent, decreeTrainAt, echoPatientHp;
		bool echoWasDamaged;
		const string EgyptLabor = "EgyptLaborLevy";
		const string EgyptSigns = "EgyptFalseSigns";
		const string EgyptEye = "EgyptEyeOfRa";
		Actor egyptTemple, egyptMagician, laborCart, hostileLaborCart, spellObserver, serpentPatient;
		Actor rivalTemple, thirdTemple, eyeHidden, eyeMoving, rebuiltTemple, timedPhantom;
		Player eyeAlly, eyeRival, eyeThird;
		CPos egyptSpellCell, eyeProbe, eyeRemote, eyeMoveStart;
		int laborAt, signsAt, serpentPatientStart, phantomExplored, eyeAt, replacementAt, replacementActiveAt;
		Actor sorcererOne, sorcererTwo, disrupted, disruptionAlly, workshop, repairedChariot, capturingEngineer, capturedHouse;
		int repairStartHp, repairStartSpend, disruptedAt;
		const string Jericho = "JudahFallOfJericho";
		Actor sanctuary, procession, retainedElite, arkTarget, arkTroop, friendlyControl, neutralControl;
		Actor hostileWall, friendlyWall, neutralWall;
		CPos processionOrigin, strikeCell, sanctuaryCell;
		int parkedCharge, chargeBeforePack, strikeAt, canceledAt;
		int targetBeforeStrike, troopBeforeStrike, friendlyBeforeStrike, neutralBeforeStrike;
		Actor balanceMighty, balanceWood;
		int balanceWoodHp, balanceWoodDamage;
		CPos wreckCell;
		World world; WorldRenderer renderer; Player player, enemy; string mode;
		int tick; bool finished;
		CovenantAudioProbe egyptAudio;
		CPos movementOrigin;
		CVec movementOffset = new();
		int legs, arrivedLegs;
		Actor gate, gateWalker;
		CPos gateOrigin, gateStart, gateGoal;
		bool gateWasOpen;
		int gateClosedSamples, gateDamagedSamples, gateOpenSamples, gateVisualSamples, gateVisualMismatchCount, gateStableTicks;
		string[] buildingPlan;
		int buildingCursor, nextPlace, spentBefore, expectedSpend;
		string pendingBuilding;
		uint[] pendingBuildingBaseline;
		CPos constructionCenter;
		bool productionReported;
		Actor priestOne, priestTwo, encouraged, outsider, hostilePatient, patientOne, patientTwo, medicalCart, medicalBuilding;
		Actor hidden, detectingScout, infiltrator, intelligenceTarget, transport, campVehicle, campBlocker;
		int encouragedHp, hostileHp, cartHp, buildingHp;
		CPos supportOrigin, transportGoal, campCell, wallOrigin;
		int wallCorner, nextWallPlacement;
		bool wallPending;
		Actor wallBreach;
		int wallSpan;
		CVec[] wallCorners;
		Actor foleyBuilding, skippedFoley, cancelledFoley;
		CovenantConstructionSounds foleySounds, skippedSounds, cancelledSounds;
		string[] foleyBuildings, foleyNotifications, foleyFiles;

		int Firepower(Actor a)
		{
			// Starts from 100 and applies every firepower modifier on the actor, so the result is
			// a percentage of its unmodified firepower.
			return ZenlaTec.Mods.Common.Util.ApplyPercentageModifiers(100, a.TraitsImplementing<IFirepowerModifier>().Select(m => m.GetFirepowerModifier()));
		}
		int VisionModifier(Actor a)
		{
			// Same percentage scheme for vision. The idol checks expect 75 on an affected enemy
			// and 100 on every other unit.
			return ZenlaTec.Mods.Common.Util.ApplyPercentageModifiers(100, a.TraitsImplementing<IRevealsShroudModifier>().Select(m => m.GetRevealsShroudModifier()));
		}
		/// <summary>
		/// Counts live actors whose type name ends in "_echo", compared ordinally. The legions
		/// checks use this to see copies appear and disappear.
		/// </summary>
		Actor[] Echoes() { return world.Actors.Where(a => Alive(a) && a.Info.Name.EndsWith("_echo", StringComparison.Ordinal)).ToArray(); }
		void BabylonOrder(string name, CPos cell)
		{
			// Power orders are issued by the player actor. The order name is the same key used in
			// Powers.Powers, and the target is a cell.
			world.IssueOrder(new Order(name, player.PlayerActor, Target.FromCell(world, cell), false));
		}
		/// <summary>
		/// Reads the bowman's build time through the infantry queue. It is read again after each
		/// decree stage, so the effect shows as a change in this value.
		/// </summary>
		int BowmanBuildTime => InfantryQueue.GetBuildTime(Info("ba_bowman"), Info("ba_bowman").TraitInfo<BuildableInfo>());
		void BabylonPowers()
		{
			At(50, () => {
				Building("ba_citadel", new CPos(8, 30));
				Building("ba_storehouse", new CPos(14, 30));
				Building("ba_well", new CPos(8, 36));
				Building("ba_well", new CPos(11, 36));
				decreeProducer = Building("ba_barracks", new CPos(17, 30));
				otherProducer = Building("ba_barracks", new CPos(23, 30));
				Building("ba_armory", new CPos(8, 42));
				Building("ba_cavalry_yard", new CPos(14, 42));
				Building("ba_siege_works", new CPos(20, 42));
				Building("ba_observatory", new CPos(8, 48));
				Building("ba_temple_nebo", new CPos(14, 48));
				babylonZiggurat = Building("ba_ziggurat", new CPos(20, 48));
				legionPower = babylonZiggurat.TraitsImplementing<CovenantBabylonPower>().Single();
				// The returned cell is offset by (6,6) to pick the spot the legions power targets
				// and the units gather around.
				var pocket = Arena(20, 20, new CPos(35, 42), false);
				legionCell = pocket + new CVec(6, 6);
				string[] types = { "ba_spearman", "ba_bowman", "ba_swordsman", "ba_skirmisher" };
				// Eight originals form a 4x2 block around legionCell. i%4*2-3 gives x offsets -3,
				// -1, 1, 3, and i/4*2-1 gives y offsets -1 and 1. For example, i=5 spawns a bowman
				// at (-1, 1).
				echoOriginals = Enumerable.Range(0, 8).Select(i => Spawn(types[i % 4], legionCell + new CVec(i % 4 * 2 - 3, i / 4 * 2 - 1))).ToArray();
				string[] kinds = { "ba_royal_guard", "ba_official", "ba_physician", "ba_idol_priest", "ba_diviner", "ba_tribute_cart", "ba_lancer", "ba_ram" };
				// Places one unit of each kind in a column five cells east, with y offsets from -4
				// to 3. IndexOf works here because the kinds are all distinct.
				foreach (var k in kinds)
					Spawn(k, legionCell + new CVec(5, Array.IndexOf(kinds, k) - 4));
				idolVictim = Spawn("ju_shield_guard", new CPos(48, 20), enemy);
				idolWorker = Spawn("ju_grain_cart", new CPos(49, 20), enemy);
				// A Stop order cancels whatever activity the enemy cart would otherwise start.
				world.IssueOrder(new Order("Stop", idolWorker, false));
				idolCavalry = Spawn("ju_scout_rider", new CPos(49, 21), enemy);
				idolAlly = Spawn("ba_bowman", new CPos(46, 20));
				Focus(legionCell);
			});
			if (tick == 200)
			{
				Check("babylon-three-independent-native-timers", Powers.Powers.Count == 3 &&
					Powers.Powers.Keys.ToHashSet().SetEquals(new[] { RoyalDecree, IdolDecree, Legions }));
				// At tick 200 the legions power must still be charging, with between 7300 and 7500
				// ticks left, and fast charge must be off.
				Check("tablet-no-free-or-fast-charge", !player.PlayerActor.Trait<DeveloperMode>().FastCharge &&
					!Powers.Powers[Legions].Ready && Powers.Powers[Legions].RemainingTicks is > 7300 and < 7500);
				Check("ziggurat-native-elite-unlocks-and-limit",
					InfantryQueue.CanBuild(Info("ba_royal_guard")) &&
					!player.PlayerActor.TraitsImplementing<ProductionQueue>()
						.Single(q => q.Info.Type == "Building")
						.CanBuild(Info("ba_ziggurat")));
				// This order is issued while the power is uncharged. The tick 250 check expects no
				// echoes and no pending launch.
				BabylonOrder(Legions, legionCell);
			}
			if (tick == 250)
				Check("uncharged-tablet-order-rejected", Echoes().Length == 0 && legionPower.PendingTicks < 0);
			if (decreeAt == 0 && tick > 250 && Powers.Powers[RoyalDecree].Ready)
			{
				decreeAt = tick;
				decreeBaseline = BowmanBuildTime;
				BabylonOrder(RoyalDecree, decreeProducer.Location);
			}
			// Twenty-five ticks after the decree, the shared build time must still match the
			// baseline while the second barracks exists. That barracks is then disposed at frame
			// end, so the world is not changed mid-tick.
			if (decreeAt > 0 && tick == decreeAt + 25)
			{
				Check("decree-does-not-speed-another-producer", BowmanBuildTime == decreeBaseline);
				world.AddFrameEndTask(_ => otherProducer.Dispose());
			}
			if (decreeAt > 0 && tick == decreeAt + 50)
			{
				// With only the decreed barracks left, the build time must drop to 96, which is 80
				// percent of the 120 expected once the decree expires.
				Check("decree-only-marked-native-producer", BowmanBuildTime == 96 &&
					!world.Actors.Where(a => a.Info.Name == "ba_cavalry_yard").Any(a =>
						a.TraitsImplementing<CovenantDecreeProducer>().Any(p => p.AuthorizedFor(player))));
				// Spending is recorded before production is queued, so the check 120 ticks later
				// can require the difference to equal exactly one bowman's cost.
				decreeSpent = player.PlayerActor.Trait<PlayerResources>().Spent;
				decreeTrainAt = tick;
				world.IssueOrder(ZenlaTec.Order.StartProduction(player.PlayerActor, "ba_bowman", 1));
			}
			if (decreeTrainAt > 0 && tick == decreeTrainAt + 120)
			{
				// SingleOrDefault returns null when no bowman birth is recorded, which fails the
				// check, and throws if more than one is recorded.
				var birth = player.PlayerActor.Trait<CovenantBirthTelemetry>().Births
					.SingleOrDefault(b => b.Unit.Info.Name == "ba_bowman");
				Check("decree-native-paid-training-and-exit", birth != null && birth.Producer == decreeProducer &&
					player.PlayerActor.Trait<PlayerResources>().Spent - decreeSpent == Info("ba_bowman").TraitInfo<ValuedInfo>().Cost);
				Check("decree-preserves-water-penalty", InfantryQueue.Info.LowPowerModifier == 200);
			}
			if (decreeAt > 0 && tick == decreeAt + 425)
				Check("decree-expires-and-recharges", BowmanBuildTime == 120 && Powers.Powers[RoyalDecree].RemainingTicks > 2500);
			if (idolAt == 0 && tick > 250 && Powers.Powers[IdolDecree].Ready)
			{
				idolAt = tick;
				BabylonOrder(IdolDecree, idolVictim.Location);
			}
			// Twenty-five ticks in, the warning summon exists but the victim's vision is not yet
			// reduced.
			if (idolAt > 0 && tick == idolAt + 25)
				Check("idol-full-two-second-visible-warning", VisionModifier(idolVictim) == 100 && Summons("ba_idol_warning").Length == 1);
			if (idolAt > 0 && tick == idolAt + 75)
			{
				Check("idol-enemy-fighting-infantry-only", VisionModifier(idolVictim) == 75 &&
					VisionModifier(idolAlly) == 100 && VisionModifier(idolWorker) == 100 &&
					VisionModifier(idolCavalry) == 100 && Summons("ba_idol_warning").Length == 0);
				// After the effect is confirmed, the victim is ordered four cells north. At +475
				// it must stand there with its vision back to 100.
				idolGoal = idolVictim.Location + new CVec(0, -4);
				Move(idolVictim, idolGoal);
			}
			if (idolAt > 0 && tick == idolAt + 475)
				Check("idol-duration-and-directed-orders", VisionModifier(idolVictim) == 100 && idolVictim.Location == idolGoal);
			if (legionsAt == 0 && tick > 250 && Powers.Powers[Legions].Ready)
			{
				// The first ready tick must come at or after 7500.
				Check("tablet-full-five-minute-charge", tick >= 7500);
				Check("tablet-rejects-unseen-or-empty-area",
					!legionPower.CanTarget(new CPos(65, 8)) && legionPower.CanTarget(legionCell));
				// Fires first at a cell CanTarget rejects. legionsAt is set 25 ticks ahead, so the
				// retry and every later legions stage are timed from the second order.
				BabylonOrder(Legions, new CPos(65, 8));
				legionsAt = tick + 25;
			}
			if (legionsAt > 0 && tick == legionsAt)
			{
				Check("invalid-tablet-order-preserves-charge", Powers.Powers[Legions].Ready && legionPower.PendingTicks < 0);
				BabylonOrder(Legions, legionCell);
			}
			// Until legionsAt is set, -1 is passed instead of a tick derived from zero.
			At(legionsAt > 0 ? legionsAt + 25 : -1, RecordSelectedOriginals);
			if (legionsAt > 0 && tick == legionsAt + 120)
				Check("tablet-full-five-second-warning", Echoes().Length == 0 && Summons("ba_legions_warning").Length == 1);
			At(legionsAt > 0 ? legionsAt + 145 : -1, () => {
				legionCopies = Echoes();
				// Exactly three copies must exist. Each original after the first three must have
				// exactly one copy at squared distance 1, that is, one cell away orthogonally.
				Check("dead-captured-and-blocked-originals-skipped", legionCopies.Length == 3 &&
					selectedOriginals.Skip(3).All(a => legionCopies.Count(c => (c.Location - a.Location).LengthSquared == 1) == 1));
				Check("copies-no-overlap-or-wall-jump",
					legionCopies.Select(a => a.Location).Distinct().Count() == 3 &&
					legionCopies.All(a => a.Trait<Mobile>().CanStayInCell(a.Location) &&
						world.ActorMap.GetActorsAt(a.Location).Count(b => b.OccupiesSpace.OccupiedCells().Length > 0) == 1));
				// A copy's MaxHP doubled must equal the original type's HP, found by stripping
				// "_echo" from the copy's name.
				Check("copies-half-max-health-real-damage-no-special-roles",
					legionCopies.All(a => a.Trait<Health>().MaxHP * 2 == Info(a.Info.Name.Replace("_echo", "")).TraitInfo<HealthInfo>().HP &&
						!a.Info.HasTraitInfo<PassengerInfo>() && !a.Info.HasTraitInfo<CapturesInfo>() &&
						!a.Info.HasTraitInfo<HarvesterInfo>() && !a.Info.HasTraitInfo<BuildableInfo>()));
				selectedOriginals[1].Dispose();
				// The steps below index copies 0 to 2, so they are skipped when fewer than three
				// copies exist.
				if (legionCopies.Length < 3)
					return;
				// Copy 0 attacks a stopped enemy cart whose HP is recorded first. An enemy archer
				// attacks copy 1. Copy 2 walks 12 cells north to a cell beside a supply wagon.
				echoPatient = Spawn("ju_grain_cart", legionCopies[0].Location + new CVec(3, 3), enemy);
				world.IssueOrder(new Order("Stop", echoPatient, false));
				echoPatientHp = Hp(echoPatient);
				Order("Attack", legionCopies[0], echoPatient);
				echoHunter = Spawn("ju_archer", legionCopies[1].Location + new CVec(3, 0), enemy);
				Order("Attack", echoHunter, legionCopies[1]);
				copyGoal = legionCopies[2].Location + new CVec(0, -12);
				Move(legionCopies[2], copyGoal);
				echoTransport = Spawn("ba_supply_wagon", copyGoal + new CVec(1, 0));
			});
			if (legionsAt > 0 && tick > legionsAt + 145 && tick < legionsAt + 650)
				echoWasDamaged |= legionCopies.Any(a => !Alive(a) || Hp(a) < a.Trait<Health>().MaxHP);
			if (legionsAt > 0 && tick == legionsAt + 625 && legionCopies.Length == 3)
			{
				Check("copies-use-real-native-combat", Hp(echoPatient) < echoPatientHp &&
					legionCopies[0].Trait<CovenantAttackTelemetry>().Shots.Count > 0);
				Check("copies-are-counterattackable", echoWasDamaged &&
					echoHunter.Trait<CovenantAttackTelemetry>().Shots.Count > 0);
				Check("copies-normal-directed-movement-no-recursion",
					Alive(legionCopies[2]) && legionCopies[2].Location == copyGoal && !legionPower.CanTarget(copyGoal));
				// The boarding order is checked 200 ticks later: copy 2 must still be alive and
				// the wagon must carry no passengers.
				Order("EnterTransport", legionCopies[2], echoTransport);
			}
			if (legionsAt > 0 && tick == legionsAt + 825 && legionCopies.Length == 3)
				Check("copies-cannot-board-and-last-nearly-thirty-seconds",
					Alive(legionCopies[2]) && echoTransport.Trait<Cargo>().PassengerCount == 0);
			if (legionsAt > 0 && tick == legionsAt + 925)
				Check("copies-expire-without-permanent-army",
					legionCopies.Length == 3 && legionCopies.All(a => !Alive(a)) && Echoes().Length == 0);
			// The power is fired again only after +1000 and once it is recharged. cancelLegionsAt
			// keeps this to one firing.
			if (legionsAt > 0 && tick > legionsAt + 1000 && cancelLegionsAt == 0 && Powers.Powers[Legions].Ready)
			{
				cancelLegionsAt = tick;
				BabylonOrder(Legions, legionCell);
			}
			if (cancelLegionsAt > 0 && tick == cancelLegionsAt + 25)
			{
				Check("tablet-native-recharge-no-cheats", cancelLegionsAt - legionsAt >= 7500 &&
					Summons("ba_legions_warning").Length == 1);
				// The ziggurat is sold during the launch warning, so the +200 check can confirm
				// the pending copies were canceled.
				world.IssueOrder(new Order("Sell", babylonZiggurat, false));
			}
			if (cancelLegionsAt > 0 && tick == cancelLegionsAt + 200)
			{
				Check("source-loss-cancels-pending-legions", !Alive(babylonZiggurat) &&
					Summons("ba_legions_warning").Length == 0 && Echoes().Length == 0);
				Check("ziggurat-loss-locks-new-elites", !InfantryQueue.CanBuild(Info("ba_royal_guard")));
				// Records the stage ticks, the chosen originals' IDs and the copy type names
				// before ending the run.
				events.Add(new
				{
					decreeAt,
					idolAt,
					legionsAt,
					cancelLegionsAt,
					originals = selectedOriginals.Select(a => a.ActorID),
					copies = legionCopies.Select(a => a.Info.Name)
				});
				Finish();
			}
			// A run that has not finished by tick 16500 records a failed check and stops.
			if (tick == 16500)
			{
				Check("babylon-powers-complete-within-budget", false);
				Finish();
			}
		}
	}
}
