/*
 * Runs tick-driven test scenarios: each stage builds a small arena, gives units native orders, and
 * records named pass or fail checks at fixed later ticks. EgyptUnits runs these stages in order:
 * combat against pinned targets, sorcerer disruption, physician healing, engineer capture,
 * supply-wagon cargo, paid repair and caravan deployment. Each stage clears the previous one
 * before spawning its own actors. Ark tests the Jericho power through charging, packing and
 * unpacking the sanctuary, a full strike and a cancelled one. Setup ticks fill shared fields that
 * later check ticks read, and both scenarios end through Finish.
 */
using System;
using System.Linq;
using ZenlaTec.Mods.Common.Traits;
using ZenlaTec.Traits;
namespace ZenlaTec.Mods.Covenant.Traits;
public sealed partial class CovenantExpansionFixture : IWorldLoaded, ITick{
 /// <summary>
 /// Combat stage: sorcerer-free roster entries are laid out in a grid of three columns 12 cells
 /// apart and rows 9 apart, so index 3 lands at offset (3,12). Each entry faces a stopped enemy
 /// cart placed 1 cell away for spearman, axeman and pharaoh guard, 5 for the stone thrower and 3
 /// for the rest. The cart's starting HP is stored in fights.
 /// </summary>
 void EgyptUnits(){At(50,()=>{CPos o=Arena(40,28,new(8,35),false);var roster=CovenantEgyptRoster.Combat.Where(id=>id!="eg_royal_sorcerer").ToArray();for(int x=0;x<roster.Length;x++){var id=roster[x];CPos pos=o+new CVec(3+(x%3)*12,3+(x/3)*9);var a=Spawn(id,pos,null,100,true);int ox=id is "eg_spearman" or "eg_axeman" or "eg_pharaoh_guard" ? 1 : id=="eg_stone_thrower" ? 5 : 3;var pin=Spawn("ju_grain_cart",pos+new CVec(ox,0),enemy,100,true);world.IssueOrder(new Order("Stop",pin,false));fights[id]=(a,pin,Hp(pin));Order("Attack",a,pin);}Focus(fights["eg_war_chariot"].Item1.Location);});
  // Each attacker must have lowered its cart's HP and fired at least one shot. Every recorded shot
  // must also have been in range with a facing error of at most 128.
  if(tick==700){foreach(var kv in fights){var s=kv.Value.Item1.Trait<CovenantAttackTelemetry>().Shots;Check($"{kv.Key}-native-damage",Hp(kv.Value.Item2)<kv.Value.Item3&&s.Count>0);Check($"{kv.Key}-range-facing",s.All(v=>v.InRange&&v.FacingError<=128));}}
  // Two sorcerers target one shield guard while an allied spearman stands beside it, so stacking
  // and ally effects can both be measured.
  At(750,()=>{Clear();supportOrigin=Arena(12,12,new(28,43),false);disrupted=Spawn("ju_shield_guard",supportOrigin+new CVec(5,4),enemy,100,true);disruptionAlly=Spawn("eg_spearman",supportOrigin+new CVec(5,5),null,100,true);sorcererOne=Spawn("eg_royal_sorcerer",supportOrigin+new CVec(2,4),null,100,true);sorcererTwo=Spawn("eg_royal_sorcerer",supportOrigin+new CVec(2,5),null,100,true);Order("Attack",sorcererOne,disrupted);Order("Attack",sorcererTwo,disrupted);Focus(disrupted.Location);});
  // Runs once, at the first tick in 751–1049 where the guard's reload reads 140, and disruptedAt
  // blocks any rerun. A single 140 under two sorcerers means no stacking, and the ally's 100 means
  // no spillover. The guard is then ordered three cells along x.
  if(tick>750&&tick<1050&&disruptedAt==0&&ReloadModifier(disrupted)==140){disruptedAt=tick;Check("sorcerers-do-not-stack-or-affect-allies",ReloadModifier(disrupted)==140&&ReloadModifier(disruptionAlly)==100);world.IssueOrder(new Order("Stop",sorcererOne,false));world.IssueOrder(new Order("Stop",sorcererTwo,false));transportGoal=disrupted.Location+new CVec(3,0);Move(disrupted,transportGoal);}
  // The guard must have arrived, its reload must be back to 100 and it must be at full HP.
  if(tick==1200){Check("sorcery-respects-directed-movement",disruptedAt>0&&disrupted.Location==transportGoal);Check("sorcery-expires-without-damage",ReloadModifier(disrupted)==100&&Hp(disrupted)==disrupted.Trait<Health>().MaxHP);}
  // The palace check reads the fourth Spawn argument as a health percentage, so these actors start
  // damaged. The physician gets no order, so any healing must be autonomous. The enemy's and the
  // stopped cart's HP are stored for comparison.
  At(1250,()=>{Clear();supportOrigin=Arena(12,12,new(28,43),false);patientOne=Spawn("eg_spearman",supportOrigin+new CVec(3,3),null,35,true);patientTwo=Spawn("eg_archer",supportOrigin+new CVec(3,5),null,40,true);hostilePatient=Spawn("ju_spearman",supportOrigin+new CVec(5,3),enemy,50,true);medicalCart=Spawn("eg_servant_cart",supportOrigin+new CVec(2,5),null,50,true);world.IssueOrder(new Order("Stop",medicalCart,false));hostileHp=Hp(hostilePatient);cartHp=Hp(medicalCart);Spawn("eg_physician",supportOrigin+new CVec(3,4),null,100,false);Focus(patientOne.Location);});
  if(tick==2250){Check("physician-autonomous-allied-care",Hp(patientOne)==patientOne.Trait<Health>().MaxHP&&Hp(patientTwo)==patientTwo.Trait<Health>().MaxHP);Check("physician-excludes-enemies-and-carts",Hp(hostilePatient)==hostileHp&&Hp(medicalCart)==cartHp);}
  // Before ordering the capture, the engineer's CaptureManager must accept the house as a target.
  // By 2850 the house must be the player's and the engineer gone.
  At(2300,()=>{Clear();capturedHouse=Building("ju_scribe_house",new(28,43),enemy);capturingEngineer=Spawn("eg_engineer",capturedHouse.Location+new CVec(1,5),null,100,true);Focus(capturedHouse.Location);});At(2350,()=>{Check("engineer-target-completed-and-capturable",capturingEngineer.Trait<CaptureManager>().CanTarget(capturedHouse.Trait<CaptureManager>()));Order("CaptureActor",capturingEngineer,capturedHouse);});if(tick==2850)Check("engineer-native-single-use-capture",capturedHouse.Owner==player&&!Alive(capturingEngineer));
  // Indices 0, 2 and 4 are spearmen and 1 and 3 archers, so five infantry try to board one wagon.
  At(2900,()=>{Clear();supportOrigin=Arena(12,12,new(28,43),false);transport=Spawn("eg_supply_wagon",supportOrigin+new CVec(5,4),null,100,true);passengers=Enumerable.Range(0,5).Select(i=>Spawn(i%2==0?"eg_spearman":"eg_archer",supportOrigin+new CVec(2+i,7),null,100,true)).ToArray();foreach(var p in passengers)Order("EnterTransport",p,transport);Focus(transport.Location);});
  // With five boarders, four aboard and one left in the world proves a capacity of four.
  if(tick==3300){Check("supply-wagon-capacity-four",transport.Trait<Cargo>().PassengerCount==4&&passengers.Count(a=>a.IsInWorld)==1);transportGoal=supportOrigin+new CVec(8,4);Move(transport,transportGoal);}
  if(tick==3550){Check("loaded-supply-wagon-native-movement",transport.Location==transportGoal);world.IssueOrder(new Order("Unload",transport,false));}
  // Passenger k is sent to offset (2+k,9), so each has its own cell.
  if(tick==3900){Check("supply-wagon-native-unload",transport.Trait<Cargo>().PassengerCount==0&&passengers.All(Alive));for(int k=0;k<passengers.Length;k++)Move(passengers[k],supportOrigin+new CVec(2+k,9));}
  // LengthSquared at most 1 accepts the exact cell or an orthogonal neighbour; a diagonal
  // neighbour gives 2 and fails.
  if(tick==4150)Check("unloaded-egyptians-accept-new-orders",passengers.Select((a,k)=>Alive(a)&&(a.Location-(supportOrigin+new CVec(2+k,9))).LengthSquared<=1).All(x=>x));
  // The chariot's HP and the player's Spent total are stored so the check can see both the healing
  // and its cost.
  At(4200,()=>{Clear();Building("eg_well",new CPos(22,43),null);workshop=Building("eg_workshop",new CPos(28,43),null);repairedChariot=Spawn("eg_war_chariot",workshop.Location+new CVec(1,5),null,60,true);repairStartHp=Hp(repairedChariot);repairStartSpend=player.PlayerActor.Trait<PlayerResources>().Spent;Order("Repair",repairedChariot,workshop);Focus(workshop.Location);});
  if(tick==5200)Check("chariot-native-paid-repair",Hp(repairedChariot)==repairedChariot.Trait<Health>().MaxHP&&Hp(repairedChariot)>repairStartHp&&player.PlayerActor.Trait<PlayerResources>().Spent>repairStartSpend);
  // A wall one cell back in x and two in y blocks the palace footprint before the first deploy.
  At(5250,()=>{Clear();supportOrigin=Arena(12,12,new(28,43),false);campCell=supportOrigin+new CVec(5,5);campVehicle=Spawn("eg_royal_caravan",campCell,null,60,true);world.Selection.Add(campVehicle);campBlocker=Spawn("eg_wall",campCell+new CVec(-1,-2),null,100,true);world.IssueOrder(new Order("DeployTransform",campVehicle,false));Focus(campCell);});
  // The first deploy must fail. The wall is then removed and the deploy reissued.
  if(tick==5450){Check("caravan-rejects-blocked-palace-footprint",Alive(campVehicle)&&!world.Actors.Any(a=>a.Info.Name=="eg_palace"));campBlocker.Dispose();world.IssueOrder(new Order("DeployTransform",campVehicle,false));}
  // The palace must stay selected, inherit the caravan's 60 percent health (MaxHP 1000 gives 600)
  // and unlock the granary.
  if(tick==5750){var pal=world.Actors.FirstOrDefault(a=>a.Info.Name=="eg_palace"&&a.Owner==player);Check("caravan-native-palace-deployment",!Alive(campVehicle)&&Alive(pal));Check("palace-preserves-selection-and-health",Alive(pal)&&world.Selection.Contains(pal)&&Hp(pal)==pal.Trait<Health>().MaxHP*60/100);Check("palace-unlocks-native-construction",Alive(pal)&&player.PlayerActor.TraitsImplementing<ProductionQueue>().Single(q=>q.Info.Type=="Building").CanBuild(Info("eg_granary")));Finish();}
}
 SupportPowerManager Powers=>player.PlayerActor.Trait<SupportPowerManager>();
 /// <summary>
 /// Ark checks read this count as the number of pending Jericho strikes.
 /// </summary>
 int WarningCount=>world.Actors.Count(a=>a.Owner==player&&a.Info.Name=="ju_jericho_warning"&&a.IsInWorld);
 /// <summary>
 /// Starts at 100 and applies each speed modifier's percentage, so a troop slowed to 40 percent
 /// reads 40.
 /// </summary>
 int SpeedModifier(Actor a)=>ZenlaTec.Mods.Common.Util.ApplyPercentageModifiers(100,a.TraitsImplementing<ISpeedModifier>().Select(m=>m.GetSpeedModifier()));
 void UseArk(CPos cell)=>world.IssueOrder(new Order(Jericho,player.PlayerActor,Target.FromCell(world,cell),false));
 /// <summary>
 /// Single throws unless exactly one Infantry queue exists.
 /// </summary>
 ProductionQueue InfantryQueue=>player.PlayerActor.TraitsImplementing<ProductionQueue>().Single(q=>q.Info.Type=="Infantry");
 /// <summary>
 /// Places a sanctuary and a pre-built elite, plus an enemy watchtower and troop. Allied and
 /// neutral spearmen and walls of all three owners sit near strikeCell to test owner filtering.
 /// </summary>
 void Ark(){At(50,()=>{Building("ju_well",new CPos(7,30),null);Building("ju_temple_court",new CPos(8,39),null);Building("ju_armory",new CPos(15,39),null);Building("ju_muster",new CPos(15,30),null);sanctuary=Building("ju_tabernacle",new CPos(8,48),null);sanctuaryCell=sanctuary.Location;retainedElite=Spawn("ju_mighty_man",new CPos(25,44),null);CPos o=Arena(12,10,new(35,43),false);arkTarget=Building("ju_watchtower",o+new CVec(4,3),enemy);strikeCell=world.Map.CellContaining(arkTarget.CenterPosition);arkTroop=Spawn("ju_shield_guard",strikeCell+new CVec(2,0),enemy);friendlyControl=Spawn("ju_spearman",strikeCell+new CVec(0,2));neutralControl=Spawn("ju_spearman",strikeCell+new CVec(1,2),world.Players.Single(p=>p.InternalName=="Neutral"));hostileWall=Spawn("ju_wall",strikeCell+new CVec(-2,1),enemy);friendlyWall=Spawn("ju_wall",strikeCell+new CVec(2,1));neutralWall=Spawn("ju_wall",strikeCell+new CVec(3,1),world.Players.Single(p=>p.InternalName=="Neutral"));Focus(strikeCell);});
  // Closes with an early UseArk, which tick 250 expects to be refused.
  if(tick==200){Check("ark-three-native-support-powers",Powers.Powers.Count==3);Check("ark-not-free-or-fast-charged",!Powers.Powers[Jericho].Ready&&Powers.Powers[Jericho].RemainingTicks is>7300 and<7500&&!player.PlayerActor.Trait<DeveloperMode>().FastCharge);Check("deployed-tabernacle-unlocks-elites",InfantryQueue.CanBuild(Info("ju_mighty_man"))&&InfantryQueue.CanBuild(Info("ju_benjaminite_bowman")));UseArk(strikeCell);}
  if(tick==250)Check("uncharged-ark-order-rejected",WarningCount==0);
  if(tick==800){chargeBeforePack=Powers.Powers[Jericho].RemainingTicks;world.IssueOrder(new Order("DeployTransform",sanctuary,false));}
  // Packing may cost under 150 ticks of charge. While packed, the elite is moved, the ark is fired
  // again and the procession is shifted one cell.
  if(tick==1100){procession=world.Actors.FirstOrDefault(a=>a.Owner==player&&a.Info.Name=="ju_ark_procession");Check("ark-native-packing",Alive(procession)&&!Alive(sanctuary));parkedCharge=Powers.Powers[Jericho].RemainingTicks;Check("packing-preserves-earned-charge",parkedCharge<=chargeBeforePack&&parkedCharge>chargeBeforePack-150);Check("packed-ark-locks-new-elites",!InfantryQueue.CanBuild(Info("ju_mighty_man"))&&!InfantryQueue.CanBuild(Info("ju_benjaminite_bowman")));Check("packed-ark-blocks-second-sanctuary",player.PlayerActor.TraitsImplementing<ProductionQueue>().Single(q=>q.Info.Type=="Building").CanBuild(Info("ju_tabernacle"))is false);Move(retainedElite,retainedElite.Location+new CVec(2,0));UseArk(strikeCell);processionOrigin=procession.Location;Move(procession,processionOrigin+new CVec(1,0));}
  // The procession is returned to its origin so unpacking lands on sanctuaryCell.
  if(tick==1250)Check("levite-bearers-accept-native-relocation",Alive(procession)&&procession.Location==processionOrigin+new CVec(1,0));if(tick==1300)Move(procession,processionOrigin);
  // While packed, the timer must equal parkedCharge exactly and the packed firing must have raised
  // no warning.
  if(tick==1450){Check("packed-ark-pauses-native-timer",Powers.Powers[Jericho].RemainingTicks==parkedCharge&&!Powers.Powers[Jericho].Active&&WarningCount==0);Check("existing-elite-remains-active",Alive(retainedElite)&&retainedElite.IsIdle);Check("levite-bearers-return-with-ark",Alive(procession)&&procession.Location==processionOrigin);world.IssueOrder(new Order("DeployTransform",procession,false));}
  // After 300 ticks unpacked, charge must have resumed by less than 350 ticks. If any check has
  // already failed, the run ends here instead of waiting out the full charge.
  if(tick==1750){sanctuary=world.Actors.FirstOrDefault(a=>a.Owner==player&&a.Info.Name=="ju_tabernacle");Check("ark-native-unpacking",Alive(sanctuary)&&!Alive(procession)&&sanctuary.Location==sanctuaryCell);Check("unpacking-restores-elite-tech",InfantryQueue.CanBuild(Info("ju_mighty_man"))&&InfantryQueue.CanBuild(Info("ju_benjaminite_bowman")));Check("unpacking-preserves-earned-charge",Powers.Powers[Jericho].RemainingTicks<parkedCharge&&Powers.Powers[Jericho].RemainingTicks>parkedCharge-350);if(checks.Values.Any(p=>!p)){Finish();return;}}
  // Runs once, on the first ready tick after 1750; readiness before tick 8000 fails. Validate must
  // reject cell (65,8) and accept strikeCell. Pre-strike HP is then stored for the target and the
  // controls.
  if(tick>1750&&strikeAt==0&&Powers.Powers[Jericho].Ready){Check("full-native-five-minute-charge",tick>=8000);var sp=sanctuary.TraitsImplementing<SpawnActorPower>().Single(p=>p.Info.OrderName==Jericho);Check("ark-rejects-unseen-target",!sp.Validate(world,(SpawnActorPowerInfo)sp.Info,new(65,8)));Check("ark-accepts-visible-target",sp.Validate(world,(SpawnActorPowerInfo)sp.Info,strikeCell));strikeAt=tick;targetBeforeStrike=Hp(arkTarget);troopBeforeStrike=Hp(arkTroop);friendlyBeforeStrike=Hp(friendlyControl);neutralBeforeStrike=Hp(neutralControl);UseArk(strikeCell);}
  // The timer must have restarted above 7470.
  if(strikeAt>0&&tick==strikeAt+10)Check("visible-native-warning-and-recharge",WarningCount==1&&Powers.Powers[Jericho].RemainingTicks>7470);
  // At 120 ticks the warning still stands and nothing is damaged.
  if(strikeAt>0&&tick==strikeAt+120)Check("five-second-warning-before-damage",Hp(arkTarget)==targetBeforeStrike&&Hp(arkTroop)==troopBeforeStrike&&WarningCount==1);
  // At 140 ticks the tower must have lost over 20000 HP and the troop be slowed to 40. Allied and
  // neutral units stay untouched, the hostile wall is gone and the other walls keep 30000.
  if(strikeAt>0&&tick==strikeAt+140){Check("ark-heavy-enemy-fortification-damage",Hp(arkTarget)<targetBeforeStrike-20000&&WarningCount==0);Check("ark-disrupts-enemy-troops",Alive(arkTroop)&&Hp(arkTroop)<troopBeforeStrike&&SpeedModifier(arkTroop)==40);Check("ark-spares-allied-and-neutral-units",Hp(friendlyControl)==friendlyBeforeStrike&&Hp(neutralControl)==neutralBeforeStrike&&SpeedModifier(friendlyControl)==100);Check("ark-collapses-hostile-stone-wall",!Alive(hostileWall));Check("ark-spares-allied-and-neutral-fortifications",Hp(friendlyWall)==30000&&Hp(neutralWall)==30000);}
  // The replacement tower is built in a frame-end task, so the swap happens after the current
  // tick's updates.
  if(strikeAt>0&&tick==strikeAt+300){Check("ark-troop-disruption-expires",Alive(arkTroop)&&SpeedModifier(arkTroop)==100);world.AddFrameEndTask(_=>{if(Alive(arkTarget))arkTarget.Dispose();arkTarget=Building("ju_watchtower",strikeCell,enemy);});}
  if(strikeAt>0&&tick>strikeAt+500&&canceledAt==0&&Powers.Powers[Jericho].Ready){canceledAt=tick;targetBeforeStrike=Hp(arkTarget);UseArk(strikeCell);}
  // Twenty ticks after firing, the sanctuary takes twice its current HP while the warning is
  // pending.
  if(canceledAt>0&&tick==canceledAt+20){Check("ark-recharged-without-cheats",canceledAt-strikeAt>=7500&&WarningCount==1);sanctuary.InflictDamage(enemy.PlayerActor,new(Hp(sanctuary)*2));}
  // The strike must be cancelled, and the power either removed or disabled and reset to 7500.
  if(canceledAt>0&&tick==canceledAt+175){Check("destroyed-sanctuary-cancels-incoming-strike",!Alive(sanctuary)&&WarningCount==0&&Hp(arkTarget)==targetBeforeStrike);Check("destroyed-ark-disables-and-resets",!Powers.Powers.TryGetValue(Jericho,out var i)||(i.Disabled&&!i.Ready&&!i.Active&&i.RemainingTicks==7500));events.Add((strikeAt,canceledAt,chargeBeforePack,parkedCharge));Finish();}
  // If no branch has finished by tick 18000, a failing check is recorded and the fixture ends.
  if(tick==18000){Check("ark-fixture-completes",false);Finish();}}
}
