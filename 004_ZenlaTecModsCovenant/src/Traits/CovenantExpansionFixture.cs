/*
 * Drives a scripted, tick-by-tick test of three Babylon support powers (a production decree, an
 * idol decree and a legion-copying tablet) and records each result through named checks.
 * BabylonPowers runs on each tick it is called. It builds a base and a test arena at tick 50, then
 * issues power orders when each power reports Ready. It checks outcomes at fixed offsets from the
 * tick each order was issued. The start-tick fields stay zero until their power fires, and every
 * later step is gated on them. The small helpers turn modifier traits and living "_echo" actors
 * into numbers the checks compare.
 */
using System;
using System.Linq;
using ZenlaTec;
using ZenlaTec.Activities;
using ZenlaTec.FileSystem;
using ZenlaTec.Graphics;
using ZenlaTec.Mods.Common;
using ZenlaTec.Mods.Common.Activities;
using ZenlaTec.Mods.Common.Effects;
using ZenlaTec.Mods.Common.Traits;
using ZenlaTec.Primitives;
using ZenlaTec.Server;
using ZenlaTec.Support;
using ZenlaTec.Traits;

namespace ZenlaTec.Mods.Covenant.Traits
{
	public sealed partial class CovenantExpansionFixture : IWorldLoaded, ITick
	{
		Actor[] artBuildings;
		CPos artOrigin;
		/// <summary>
		/// Each constant is both the key into Powers.Powers and the order name that BabylonOrder
		/// sends.
		/// </summary>
		const string RoyalDecree = "BabylonRoyalDecree";
		const string IdolDecree = "BabylonIdolDecree";
		const string Legions = "BabylonLegionsOfDestiny";
		Actor babylonZiggurat;
		Actor decreeProducer;
		Actor otherProducer;
		Actor idolVictim;
		Actor idolWorker;
		Actor idolCavalry;
		Actor idolAlly;
		Actor echoPatient;
		Actor echoHunter;
		Actor echoTransport;
		CovenantBabylonPower legionPower;
		CPos legionCell;
		CPos idolGoal;
		CPos copyGoal;
		/// <summary>
		/// Tick at which each power was ordered; zero means not yet, and every follow-up step of
		/// that power tests for a value above zero.
		/// </summary>
		int decreeAt;
		int idolAt;
		int legionsAt;
		int cancelLegionsAt;
		/// <summary>
		/// Bowman build time measured just before the decree order, so the check at +25 can show
		/// that the decree leaves the second barracks unchanged.
		/// </summary>
		int decreeBaseline;
		/// <summary>
		/// Spent resources captured before training, so the paid cost can be checked as a
		/// difference.
		/// </summary>
		int decreeSpent;
		int decreeTrainAt;
		int echoPatientHp;
		/// <summary>
		/// Sticky flag: once any copy is seen dead or hurt, it stays true until the check at +625.
		/// </summary>
		bool echoWasDamaged;
		Actor chariotCrusher;
		Actor chariotCrushTarget;
		CPos chariotCrushGoal;
		const string EgyptLabor = "EgyptLaborLevy";
		const string EgyptSigns = "EgyptFalseSigns";
		const string EgyptEye = "EgyptEyeOfRa";
		Actor egyptTemple;
		Actor egyptMagician;
		Actor laborCart;
		Actor hostileLaborCart;
		Actor spellObserver;
		Actor serpentPatient;
		Actor rivalTemple;
		Actor thirdTemple;
		Actor eyeHidden;
		Actor eyeMoving;
		Actor rebuiltTemple;
		Actor timedPhantom;
		Player eyeAlly;
		Player eyeRival;
		Player eyeThird;
		CPos egyptSpellCell;
		CPos eyeProbe;
		CPos eyeRemote;
		CPos eyeMoveStart;
		int laborAt;
		int signsAt;
		int serpentPatientStart;
		int phantomExplored;
		int eyeAt;
		int replacementAt;
		int replacementActiveAt;
		Actor sorcererOne;
		Actor sorcererTwo;
		Actor disrupted;
		Actor disruptionAlly;
		Actor workshop;
		Actor repairedChariot;
		Actor capturingEngineer;
		Actor capturedHouse;
		int repairStartHp;
		int repairStartSpend;
		int disruptedAt;
		const string Jericho = "JudahFallOfJericho";
		Actor sanctuary;
		Actor procession;
		Actor retainedElite;
		Actor arkTarget;
		Actor arkTroop;
		Actor friendlyControl;
		Actor neutralControl;
		Actor hostileWall;
		Actor friendlyWall;
		Actor neutralWall;
		CPos processionOrigin;
		CPos strikeCell;
		CPos sanctuaryCell;
		int parkedCharge;
		int chargeBeforePack;
		int strikeAt;
		int canceledAt;
		int targetBeforeStrike;
		int troopBeforeStrike;
		int friendlyBeforeStrike;
		int neutralBeforeStrike;
		Actor balanceMighty;
		Actor balanceWood;
		int balanceWoodHp;
		int balanceWoodDamage;
		CPos wreckCell;
		World world;
		WorldRenderer renderer;
		Player player;
		Player enemy;
		string mode;
		int tick;
		bool finished;
		CovenantAudioProbe egyptAudio;
		CPos movementOrigin;
		CVec movementOffset;
		int legs;
		int arrivedLegs;
		Actor gate;
		Actor gateWalker;
		CPos gateOrigin;
		CPos gateStart;
		CPos gateGoal;
		bool gateWasOpen;
		int gateClosedSamples;
		int gateDamagedSamples;
		int gateOpenSamples;
		int gateVisualSamples;
		int gateVisualMismatchCount;
		int gateStableTicks;
		string[] buildingPlan;
		int buildingCursor;
		int nextPlace;
		int spentBefore;
		int expectedSpend;
		string pendingBuilding;
		uint[] pendingBuildingBaseline;
		CPos constructionCenter;
		bool productionReported;
		Actor priestOne;
		Actor priestTwo;
		Actor encouraged;
		Actor outsider;
		Actor hostilePatient;
		Actor patientOne;
		Actor patientTwo;
		Actor medicalCart;
		Actor medicalBuilding;
		Actor hidden;
		Actor detectingScout;
		Actor infiltrator;
		Actor intelligenceTarget;
		Actor transport;
		Actor campVehicle;
		Actor campBlocker;
		int encouragedHp;
		int hostileHp;
		int cartHp;
		int buildingHp;
		CPos supportOrigin;
		CPos transportGoal;
		CPos campCell;
		CPos wallOrigin;
		int wallCorner;
		int nextWallPlacement;
		bool wallPending;
		Actor wallBreach;
		int wallSpan;
		CVec[] wallCorners;
		Actor foleyBuilding;
		Actor skippedFoley;
		Actor cancelledFoley;
		CovenantConstructionSounds foleySounds;
		CovenantConstructionSounds skippedSounds;
		CovenantConstructionSounds cancelledSounds;
		string[] foleyBuildings;
		string[] foleyNotifications;
		string[] foleyFiles;
		/// <summary>
		/// Folds every shroud-reveal modifier percentage into a base of 100; with a single 75
		/// percent modifier the result is 75, the value the idol check expects on its victim.
		/// </summary>
		int VisionModifier(Actor a) { return ZenlaTec.Mods.Common.Util.ApplyPercentageModifiers(100, a.TraitsImplementing<IRevealsShroudModifier>().Select(m => m.GetRevealsShroudModifier())); }
		/// <summary>
		/// Copies are found only by the "_echo" suffix on living actors, so the count is always the
		/// copies alive right now, not every copy ever made.
		/// </summary>
		Actor[] Echoes() { return world.Actors.Where(a => Alive(a) && a.Info.Name.EndsWith("_echo", StringComparison.Ordinal)).ToArray(); }
		/// <summary>
		/// Issues a support-power order from the player actor at a cell target, which is how every
		/// power activation in this scenario is sent.
		/// </summary>
		void BabylonOrder(string name, CPos cell)
		{
			var target = Target.FromCell(world, cell);
			world.IssueOrder(new Order(name, player.PlayerActor, ref target, false));
		}
		/// <summary>
		/// Reads the infantry queue's build time for a bowman; the decree checks use it as their
		/// only speed probe.
		/// </summary>
		int BowmanBuildTime { get { var bow = Info("ba_bowman"); return InfantryQueue.GetBuildTime(bow, bow.TraitInfo<BuildableInfo>()); } }
		void BabylonPowers()
		{
			// One-time setup: the base supplies the prerequisites and the producers, and the
			// ziggurat is the source the tablet power is read from.
			At(50, () =>
			{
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
				var arena = Arena(20, 20, new CPos(35, 42));
				legionCell = arena + new CVec(6, 6);
				var types = new[] { "ba_spearman", "ba_bowman", "ba_swordsman", "ba_skirmisher" };
				// Eight originals in a 4x2 grid around legionCell: x offset is i%4*2-3 (-3, -1, 1,
				// 3) and y is i/4*2-1 (-1, 1), so i=5 sits at (-1, 1).
				echoOriginals = Enumerable.Range(0, 8).Select(i => Spawn(types[i % 4], legionCell + new CVec(i % 4 * 2 - 3, i / 4 * 2 - 1))).ToArray();
				// Places one of each special-role unit in a column five cells east, with y offsets
				// from -4 to 3 taken from its position in the list.
				foreach (var name in new[] { "ba_royal_guard", "ba_official", "ba_physician", "ba_idol_priest", "ba_diviner", "ba_tribute_cart", "ba_lancer", "ba_ram" })
					Spawn(name, legionCell + new CVec(5, Array.IndexOf(new[] { "ba_royal_guard", "ba_official", "ba_physician", "ba_idol_priest", "ba_diviner", "ba_tribute_cart", "ba_lancer", "ba_ram" }, name) - 4));
				idolVictim = Spawn("ju_shield_guard", new CPos(48, 20), enemy);
				// The worker is stopped so it stays in place as a non-combat unit next to the idol
				// victim.
				idolWorker = Spawn("ju_grain_cart", new CPos(49, 20), enemy); world.IssueOrder(new Order("Stop", idolWorker, false));
				idolCavalry = Spawn("ju_scout_rider", new CPos(49, 21), enemy);
				idolAlly = Spawn("ba_bowman", new CPos(46, 20));
				Focus(legionCell);
			});
			// At tick 200 the tablet must still show about 7300 to 7500 ticks left, which rules
			// out free or fast charging; the order sent here should then be rejected.
			if (tick == 200)
			{
				Check("babylon-three-independent-native-timers", Powers.Powers.Count == 3 && Powers.Powers.Keys.ToHashSet().SetEquals(new[] { RoyalDecree, IdolDecree, Legions }));
				Check("tablet-no-free-or-fast-charge", !player.PlayerActor.Trait<DeveloperMode>().FastCharge && !Powers.Powers[Legions].Ready && Powers.Powers[Legions].RemainingTicks > 7300 && Powers.Powers[Legions].RemainingTicks < 7500);
				Check("ziggurat-native-elite-unlocks-and-limit", InfantryQueue.CanBuild(Info("ba_royal_guard")) && !player.PlayerActor.TraitsImplementing<ProductionQueue>().Single(q => q.Info.Type == "Building").CanBuild(Info("ba_ziggurat")));
				BabylonOrder(Legions, legionCell);
			}
			// An uncharged order must leave no copies and nothing pending, where a negative
			// PendingTicks means nothing is scheduled.
			if (tick == 250) Check("uncharged-tablet-order-rejected", Echoes().Length == 0 && legionPower.PendingTicks < 0);
			// The baseline is read before the order, so it reflects both barracks without the
			// decree.
			if (decreeAt == 0 && tick > 250 && Powers.Powers[RoyalDecree].Ready)
			{
				decreeAt = tick;
				decreeBaseline = BowmanBuildTime;
				BabylonOrder(RoyalDecree, decreeProducer.Location);
			}
			if (decreeAt > 0 && tick == decreeAt + 25)
			{
				Check("decree-does-not-speed-another-producer", BowmanBuildTime == decreeBaseline);
				// Removal is deferred to frame end; after that only the decreed barracks can train
				// bowmen.
				world.AddFrameEndTask(_ => otherProducer.Dispose());
			}
			if (decreeAt > 0 && tick == decreeAt + 50)
			{
				// 96 is 80 percent of the 120-tick time checked after expiry at +425, and no
				// cavalry yard may carry a decree authorization.
				Check("decree-only-marked-native-producer", BowmanBuildTime == 96 && !world.Actors.Where(a => a.Info.Name == "ba_cavalry_yard").Any(a => a.TraitsImplementing<CovenantDecreeProducer>().Any(p => p.AuthorizedFor(player))));
				decreeSpent = player.PlayerActor.Trait<PlayerResources>().Spent;
				decreeTrainAt = tick;
				world.IssueOrder(ZenlaTec.Order.StartProduction(player.PlayerActor, "ba_bowman", 1));
			}
			// 120 ticks after queuing, telemetry must record exactly one bowman born at the
			// decreed producer, and the spend must have risen by exactly the bowman's cost.
			if (decreeTrainAt > 0 && tick == decreeTrainAt + 120)
			{
				var birth = player.PlayerActor.Trait<CovenantBirthTelemetry>().Births.SingleOrDefault(b => b.Unit.Info.Name == "ba_bowman");
				Check("decree-native-paid-training-and-exit", birth != null && birth.Producer == decreeProducer && player.PlayerActor.Trait<PlayerResources>().Spent - decreeSpent == Info("ba_bowman").TraitInfo<ValuedInfo>().Cost);
				Check("decree-preserves-water-penalty", InfantryQueue.Info.LowPowerModifier == 200);
			}
			if (decreeAt > 0 && tick == decreeAt + 425) Check("decree-expires-and-recharges", BowmanBuildTime == 120 && Powers.Powers[RoyalDecree].RemainingTicks > 2500);
			if (idolAt == 0 && tick > 250 && Powers.Powers[IdolDecree].Ready) { idolAt = tick; BabylonOrder(IdolDecree, idolVictim.Location); }
			// At +25 the warning summon exists and the victim's vision is still at 100 percent.
			if (idolAt > 0 && tick == idolAt + 25) Check("idol-full-two-second-visible-warning", VisionModifier(idolVictim) == 100 && Summons("ba_idol_warning").Length == 1);
			// By +75 the warning is gone and only the enemy infantry victim drops to 75, while the
			// ally, worker and cavalry stay at 100.
			if (idolAt > 0 && tick == idolAt + 75)
			{
				Check("idol-enemy-fighting-infantry-only", VisionModifier(idolVictim) == 75
					&& VisionModifier(idolAlly) == 100 && VisionModifier(idolWorker) == 100 && VisionModifier(idolCavalry) == 100 && Summons("ba_idol_warning").Length == 0);
				// The victim is ordered four cells north so the check at +475 can show it still
				// obeys orders after the effect.
				idolGoal = idolVictim.Location + new CVec(0, -4); Move(idolVictim, idolGoal);
			}
			if (idolAt > 0 && tick == idolAt + 475) Check("idol-duration-and-directed-orders", VisionModifier(idolVictim) == 100 && idolVictim.Location == idolGoal);
			// A first Ready tablet is checked against the 7500-tick charge and then aimed at an
			// unseen cell that must be rejected.
			if (legionsAt == 0 && tick > 250 && Powers.Powers[Legions].Ready)
			{
				Check("tablet-full-five-minute-charge", tick >= 7500);
				Check("tablet-rejects-unseen-or-empty-area", !legionPower.CanTarget(new CPos(65, 8)) && legionPower.CanTarget(legionCell));
				// legionsAt marks the later valid order, 25 ticks after this invalid one.
				BabylonOrder(Legions, new CPos(65, 8)); legionsAt = tick + 25;
			}
			if (legionsAt > 0 && tick == legionsAt) { Check("invalid-tablet-order-preserves-charge", Powers.Powers[Legions].Ready && legionPower.PendingTicks < 0); BabylonOrder(Legions, legionCell); }
			// The step is keyed to legionsAt + 25 only once legionsAt is set; before that it gets
			// -1 instead of the offset 25 that a zero legionsAt would give.
			At(legionsAt > 0 ? legionsAt + 25 : -1, SelectLegionOriginals);
			if (legionsAt > 0 && tick == legionsAt + 120) Check("tablet-full-five-second-warning", Echoes().Length == 0 && Summons("ba_legions_warning").Length == 1);
			// At +145, 125 ticks after the valid order and after the warning seen at +120, the
			// copies are taken as a fixed array that later steps index.
			At(legionsAt > 0 ? legionsAt + 145 : -1, () =>
			{
				legionCopies = Echoes();
				// Exactly three copies are expected, and each original from the fourth onward must
				// have one copy at squared distance 1, which is one orthogonal neighbor.
				Check("dead-captured-and-blocked-originals-skipped", legionCopies.Length == 3
					&& selectedOriginals.Skip(3).All(a => legionCopies.Count(c => (c.Location - a.Location).LengthSquared == 1) == 1));
				Check("copies-no-overlap-or-wall-jump", legionCopies.Select(a => a.Location).Distinct().Count() == 3
					&& legionCopies.All(a => a.Trait<Mobile>().CanStayInCell(a.Location) && world.ActorMap.GetActorsAt(a.Location).Count(b => b.OccupiesSpace.OccupiedCells().Length > 0) == 1));
				// A copy's max HP doubled must equal its source type's HP, looked up by removing
				// "_echo" from its name.
				Check("copies-half-max-health-real-damage-no-special-roles", legionCopies.All(a => a.Trait<Health>().MaxHP * 2 == Info(a.Info.Name.Replace("_echo", "")).TraitInfo<HealthInfo>().HP
					&& !a.Info.HasTraitInfo<PassengerInfo>() && !a.Info.HasTraitInfo<CapturesInfo>() && !a.Info.HasTraitInfo<HarvesterInfo>() && !a.Info.HasTraitInfo<BuildableInfo>()));
				selectedOriginals[1].Dispose();
				// The steps below index copies 0 to 2, so they run only when all three exist;
				// later checks repeat the Length == 3 guard.
				if (legionCopies.Length < 3) return;
				// Real combat and counterattack: no damage field, cheat weapon, or artificial aggression fixture.
				echoPatient = Spawn("ju_grain_cart", legionCopies[0].Location + new CVec(3, 3), enemy); world.IssueOrder(new Order("Stop", echoPatient, false));
				// Copy 0 attacks a stopped enemy cart, copy 1 is attacked by an archer three cells
				// east, and copy 2 walks twelve cells north next to a friendly wagon.
				echoPatientHp = Hp(echoPatient); Order("Attack", legionCopies[0], echoPatient);
				echoHunter = Spawn("ju_archer", legionCopies[1].Location + new CVec(3, 0), enemy); Order("Attack", echoHunter, legionCopies[1]);
				copyGoal = legionCopies[2].Location + new CVec(0, -12); Move(legionCopies[2], copyGoal);
				echoTransport = Spawn("ba_supply_wagon", copyGoal + new CVec(1, 0));
			});
			// Sampled every tick from +146 to +649, so a copy that is hurt or killed at any point
			// in that window is counted.
			if (legionsAt > 0 && tick > legionsAt + 145 && tick < legionsAt + 650) echoWasDamaged |= legionCopies.Any(a => !Alive(a) || Hp(a) < a.Trait<Health>().MaxHP);
			if (legionsAt > 0 && tick == legionsAt + 625 && legionCopies.Length == 3)
			{
				Check("copies-use-real-native-combat", Hp(echoPatient) < echoPatientHp && legionCopies[0].Trait<CovenantAttackTelemetry>().Shots.Count > 0);
				Check("copies-are-counterattackable", echoWasDamaged && echoHunter.Trait<CovenantAttackTelemetry>().Shots.Count > 0);
				// The copy must have reached its goal, and that cell must not be a valid tablet
				// target, so copies cannot be copied again.
				Check("copies-normal-directed-movement-no-recursion", Alive(legionCopies[2]) && legionCopies[2].Location == copyGoal && !legionPower.CanTarget(copyGoal));
				Order("EnterTransport", legionCopies[2], echoTransport);
			}
			// 200 ticks after the boarding order the wagon must still be empty, with the copy
			// alive 680 ticks after it appeared.
			if (legionsAt > 0 && tick == legionsAt + 825 && legionCopies.Length == 3) Check("copies-cannot-board-and-last-nearly-thirty-seconds", Alive(legionCopies[2]) && echoTransport.Trait<Cargo>().PassengerCount == 0);
			// By +925 every copy must be dead and no "_echo" actor may remain.
			if (legionsAt > 0 && tick == legionsAt + 925) Check("copies-expire-without-permanent-army", legionCopies.Length == 3 && legionCopies.All(a => !Alive(a)) && Echoes().Length == 0);
			// The second use must wait for a full recharge; its warning is checked and then the
			// ziggurat is sold during that warning.
			if (legionsAt > 0 && tick > legionsAt + 1000 && cancelLegionsAt == 0 && Powers.Powers[Legions].Ready) { cancelLegionsAt = tick; BabylonOrder(Legions, legionCell); }
			if (cancelLegionsAt > 0 && tick == cancelLegionsAt + 25)
			{
				Check("tablet-native-recharge-no-cheats", cancelLegionsAt - legionsAt >= 7500 && Summons("ba_legions_warning").Length == 1);
				world.IssueOrder(new Order("Sell", babylonZiggurat, false));
			}
			// Losing the source must remove the pending warning, produce no copies and lock the
			// elite unit again.
			if (cancelLegionsAt > 0 && tick == cancelLegionsAt + 200)
			{
				Check("source-loss-cancels-pending-legions", !Alive(babylonZiggurat) && Summons("ba_legions_warning").Length == 0 && Echoes().Length == 0);
				Check("ziggurat-loss-locks-new-elites", !InfantryQueue.CanBuild(Info("ba_royal_guard")));
				events.Add(new { decreeAt, idolAt, legionsAt, cancelLegionsAt, originals = selectedOriginals.Select(a => a.ActorID), copies = legionCopies.Select(a => a.Info.Name) });
				Finish();
			}
			// Hard time limit: if the scenario has not finished by tick 16500, a failing check is
			// recorded and the run ends.
			if (tick == 16500) { Check("babylon-powers-complete-within-budget", false); Finish(); }
		}
		/// <summary>
		/// Folds every firepower modifier percentage into a base of 100, as VisionModifier does for
		/// shroud reveal.
		/// </summary>
		int Firepower(Actor a) { return ZenlaTec.Mods.Common.Util.ApplyPercentageModifiers(100, a.TraitsImplementing<IFirepowerModifier>().Select(m => m.GetFirepowerModifier())); }
	}
}
