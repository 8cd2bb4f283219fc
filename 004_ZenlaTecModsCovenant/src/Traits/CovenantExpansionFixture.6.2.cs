#if DEBUG
#pragma warning disable CA1001, CA1031, CA1850, CS0169, CS8618, CS9164
namespace ZenlaTec.Mods.Covenant.Traits
{
	using System;
	using System.Linq;
	using ZenlaTec.Activities;
	using ZenlaTec.Mods.Common;
	using ZenlaTec.Mods.Common.Activities;
	using ZenlaTec.Mods.Common.Effects;
	using ZenlaTec.Mods.Common.Pathfinder;
	using ZenlaTec.Mods.Common.Traits;
	using ZenlaTec.Mods.Common.Traits.Render;
	using ZenlaTec.Network;
	using ZenlaTec.Traits;

	public sealed partial class CovenantExpansionFixture : IWorldLoaded, ITick
	{
		int Modifier(Actor actor)
		{
			return Util.ApplyPercentageModifiers(
				100,
				actor.TraitsImplementing<IDamageModifier>()
					.Select(m => m.GetDamageModifier(enemy.PlayerActor, new Damage(1000))));
		}

		// The abilities are tested through the supplied native traits after every
		// prerequisite and occupancy rule can be observed deterministically.
		void Units()
		{
			At(50, () =>
			{
				for (var i = 0; i < CovenantRoster.FightingInfantry.Length; i++)
				{
					var name = CovenantRoster.FightingInfantry[i];
					var origin = Arena(8, 8, new CPos(10 + (i % 3) * 16, 30 + (i / 3) * 9));
					var actor = Spawn(name, origin + new CVec(2, 3));
					var collision = name == "ju_spearman" || name == "ju_shield_guard" || name == "ju_mighty_man"
						? 1 : 3;
					var target = Spawn("ju_grain_cart", actor.Location + new CVec(collision, 0), enemy);
					world.IssueOrder(new Order("Stop", target, false));
					fights[name] = (actor, target, Hp(target));
					Order("Attack", actor, target);
				}

				Focus(fights["ju_archer"].Attacker.Location);
			});

			if (tick == 700)
			{
				foreach (var fight in fights)
				{
					var shots = fight.Value.Attacker.Trait<CovenantAttackTelemetry>().Shots;
					Check(fight.Key + "-native-combat",
						Hp(fight.Value.Target) < fight.Value.Health && shots.Count > 0);
					Check(fight.Key + "-attack-range-facing",
						shots.All(s => s.InRange && s.FacingError <= 128));
				}
			}

			At(750, () =>
			{
				Clear();
				supportOrigin = Arena(12, 10, new CPos(28, 43));
				priestOne = Spawn("ju_priest", supportOrigin + new CVec(2, 3));
				encouraged = Spawn("ju_spearman", supportOrigin + new CVec(3, 3));
				outsider = Spawn("ju_spearman", supportOrigin + new CVec(10, 8));
				hostilePatient = Spawn("ju_spearman", supportOrigin + new CVec(3, 4), enemy);
				Focus(encouraged.Location);
			});
			if (tick == 850)
			{
				Check("priest-allied-infantry-only", Modifier(encouraged) == 90 &&
					Modifier(outsider) == 100 && Modifier(hostilePatient) == 100);
				encouraged.InflictDamage(enemy.PlayerActor, new Damage(1000));
				encouragedHp = Hp(encouraged);
			}
			At(900, () => { priestTwo = Spawn("ju_priest", supportOrigin + new CVec(2, 4)); });
			if (tick == 1000) Check("priests-do-not-stack", Modifier(encouraged) == 90);
			if (tick == 1100)
				Check("priest-does-not-heal", Hp(encouraged) == encouragedHp &&
					!Info("ju_priest").HasTraitInfo<ArmamentInfo>());
			At(1125, () => { priestOne.Dispose(); priestTwo.Dispose(); });
			if (tick == 1175) Check("priest-aura-removed-with-provider", Modifier(encouraged) == 100);

			At(1200, () =>
			{
				Clear();
				supportOrigin = Arena(10, 10, new CPos(28, 43));
				patientOne = Spawn("ju_spearman", supportOrigin + new CVec(3, 3), null, 35);
				patientTwo = Spawn("ju_archer", supportOrigin + new CVec(3, 5), null, 40);
				hostilePatient = Spawn("ju_spearman", supportOrigin + new CVec(5, 3), enemy, 50);
				medicalCart = Spawn("ju_grain_cart", supportOrigin + new CVec(2, 5), null, 50);
				world.IssueOrder(new Order("Stop", medicalCart, false));
				medicalBuilding = Building("ju_scribe_house", supportOrigin + new CVec(7, 6));
				medicalBuilding.InflictDamage(enemy.PlayerActor, new Damage(15000));
				hostileHp = Hp(hostilePatient); cartHp = Hp(medicalCart); buildingHp = Hp(medicalBuilding);
				Spawn("ju_healer", supportOrigin + new CVec(3, 4), null, 100, false);
				Focus(patientOne.Location);
			});
			if (tick == 2300)
			{
				Check("healer-autonomous-care", Hp(patientOne) == patientOne.Trait<Health>().MaxHP &&
					Hp(patientTwo) == patientTwo.Trait<Health>().MaxHP);
				Check("healer-excludes-enemy-equipment-structures",
					Hp(hostilePatient) == hostileHp && Hp(medicalCart) == cartHp &&
					Hp(medicalBuilding) == buildingHp);
			}

			At(2400, () =>
			{
				Clear();
				supportOrigin = Arena(12, 12, new CPos(28, 43));
				var ore = supportOrigin + new CVec(3, 3);
				world.WorldActor.Trait<IResourceLayer>().AddResource("Ore", ore, 8);
				hidden = Spawn("ju_ambusher", ore);
				detectingScout = Spawn("ju_scout_rider", ore + new CVec(6, 0), enemy);
				Focus(ore);
			});
			if (tick == 2550)
			{
				Check("ambusher-terrain-camouflage",
					hidden.Trait<Cloak>().Cloaked && !hidden.CanBeViewedByPlayer(enemy));
				Move(detectingScout, hidden.Location + new CVec(3, 0));
			}
			if (tick == 2800)
			{
				Check("scout-detects-camouflage",
					hidden.Trait<Cloak>().Cloaked && hidden.CanBeViewedByPlayer(enemy));
				Move(hidden, hidden.Location + new CVec(0, 3));
			}
			if (tick == 3050)
				Check("ambusher-revealed-off-cover", !hidden.Trait<Cloak>().Cloaked);

			At(3200, () =>
			{
				Clear();
				intelligenceTarget = Building("ju_scribe_house", new CPos(35, 44), enemy);
				infiltrator = Spawn("ju_agent", intelligenceTarget.Location + new CVec(1, 5));
				enemy.Shroud.ExploreAll();
				Focus(intelligenceTarget.Location);
			});
			if (tick == 3300)
			{
				Check("agent-test-starts-with-hidden-map", !player.Shroud.IsExplored(intelligenceCell));
				Order("Infiltrate", infiltrator, intelligenceTarget);
			}
			if (tick == 3800)
			{
				Check("agent-native-infiltration",
					!Alive(infiltrator) && intelligenceTarget.Owner == enemy &&
					player.Shroud.IsExplored(intelligenceCell));
				Check("agent-not-a-capture-unit",
					!Info("ju_agent").HasTraitInfo<CapturesInfo>() &&
					!Info("ju_agent").HasTraitInfo<ArmamentInfo>());
			}

			At(3950, () =>
			{
				Clear();
				supportOrigin = Arena(12, 12, new CPos(28, 43));
				transport = Spawn("ju_covered_wagon", supportOrigin + new CVec(4, 4));
				passengers = Enumerable.Range(0, 5).Select(i =>
					Spawn(i % 2 == 0 ? "ju_spearman" : "ju_archer",
						supportOrigin + new CVec(2 + i, 7))).ToArray();
				foreach (var passenger in passengers) Order("EnterTransport", passenger, transport);
				Focus(transport.Location);
			});
			if (tick == 4400)
			{
				Check("wagon-four-passenger-capacity",
					transport.Trait<Cargo>().Passengers.Count() == 4 &&
					passengers.Count(a => a.IsInWorld) == 1);
				Check("loaded-infantry-not-in-world",
					passengers.Count(a => !a.IsInWorld && !a.IsDead) == 4);
				transportGoal = supportOrigin + new CVec(8, 4);
				Move(transport, transportGoal);
			}
			if (tick == 4700)
			{
				Check("loaded-wagon-moves", transport.Location == transportGoal);
				world.IssueOrder(new Order("Unload", transport, false));
			}
			if (tick == 5100)
			{
				Check("native-unload-and-occupancy",
					!transport.Trait<Cargo>().Passengers.Any() && passengers.All(Alive));
				for (var i = 0; i < passengers.Length; i++)
					Move(passengers[i], supportOrigin + new CVec(2 + i, 9));
			}
			if (tick == 5500)
				Check("unloaded-units-accept-new-orders",
					passengers.Select((a, i) => Alive(a) &&
						(a.Location - (supportOrigin + new CVec(2 + i, 9))).LengthSquared <= 1)
						.All(p => p));

			At(5650, () =>
			{
				Clear();
				supportOrigin = Arena(12, 12, new CPos(28, 43));
				campCell = supportOrigin + new CVec(5, 5);
				campVehicle = Spawn("ju_camp_wagon", campCell, null, 60);
				world.Selection.Add(campVehicle);
				campBlocker = Spawn("ju_wall", campCell + new CVec(-1, -2));
				world.IssueOrder(new Order("DeployTransform", campVehicle, false));
				Focus(campCell);
			});
			if (tick == 5850)
			{
				Check("camp-deploy-rejects-blocked-footprint",
					Alive(campVehicle) && !world.Actors.Any(a => a.Info.Name == "ju_royal_camp"));
				campBlocker.Dispose();
				world.IssueOrder(new Order("DeployTransform", campVehicle, false));
			}
			if (tick == 6150)
			{
				var camp = world.Actors.FirstOrDefault(a => a.Info.Name == "ju_royal_camp" && a.Owner == player);
				Check("camp-native-deploy", !Alive(campVehicle) && Alive(camp));
				if (Alive(camp))
				{
					Check("camp-selection-survives-deployment", world.Selection.Contains(camp));
					Check("camp-health-proportion-preserved",
						Hp(camp) == camp.Trait<Health>().MaxHP * 60 / 100);
					Check("camp-enables-construction",
						player.PlayerActor.TraitsImplementing<ProductionQueue>()
							.Where(q => q.Info.Type == "Building").Single().CanBuild(Info("ju_granary")));
					world.IssueOrder(new Order("DeployTransform", camp, false));
				}
			}
			if (tick == 6450)
			{
				campVehicle = world.Actors.FirstOrDefault(a => a.Info.Name == "ju_camp_wagon" && a.Owner == player);
				Check("camp-native-pack", Alive(campVehicle) &&
					!world.Actors.Any(a => a.Info.Name == "ju_royal_camp"));
				Check("camp-selection-survives-packing",
					Alive(campVehicle) && world.Selection.Contains(campVehicle));
				if (Alive(campVehicle)) Move(campVehicle, campCell + new CVec(3, 0));
			}
			if (tick == 6750)
				Check("packed-camp-accepts-move",
					Alive(campVehicle) && campVehicle.Location == campCell + new CVec(3, 0));

			At(6800, () =>
			{
				Clear();
				supportOrigin = Arena(10, 10, new CPos(28, 43));
				transport = Spawn("ju_covered_wagon", supportOrigin + new CVec(5, 5));
				passengers = new[] {
					Spawn("ju_spearman", transport.Location + new CVec(0, 1)),
					Spawn("ju_archer", transport.Location + new CVec(1, 1))
				};
				foreach (var passenger in passengers) Order("EnterTransport", passenger, transport);
				Focus(transport.Location);
			});
			At(7150, () =>
			{
				Check("wagon-reloads-native-passengers",
					transport.Trait<Cargo>().Passengers.Count() == 2);
				unloadBlockers = CVec.Directions
					.Select(d => Spawn("ju_wall", transport.Location + d)).ToArray();
				world.IssueOrder(new Order("Unload", transport, false));
			});
			if (tick == 7400)
				Check("blocked-unload-preserves-passengers",
					transport.Trait<Cargo>().Passengers.Count() == 2 &&
					passengers.All(a => !a.IsDead && !a.IsInWorld));
			At(7450, () =>
			{
				foreach (var blocker in unloadBlockers) blocker.Dispose();
				world.IssueOrder(new Order("Unload", transport, false));
			});
			if (tick == 7800)
			{
				Check("unload-recovers-when-blockage-clears",
					!transport.Trait<Cargo>().Passengers.Any() && passengers.All(Alive));
				foreach (var passenger in passengers) Order("EnterTransport", passenger, transport);
			}
			if (tick == 8100)
			{
				Check("wagon-loaded-before-destruction", transport.Trait<Cargo>().Passengers.Count() == 2);
				// Cargo.Killed must eject cargo because the vehicle itself is destroyed.
				transport.InflictDamage(enemy.PlayerActor, new Damage(Hp(transport) * 2));
			}
			if (tick == 8250)
			{
				Check("destroyed-wagon-ejects-surviving-infantry",
					!Alive(transport) && passengers.All(Alive));
				Finish();
			}
		}

		void WallCornersTest()
		{
			At(2250, () =>
			{
				Clear();
				player.Shroud.ExploreAll();
				wallSpan = Info(WallType).TraitInfo<LineBuildInfo>().Range - 1;
				if (wallSpan < 6 || wallSpan > 8)
					throw new InvalidOperationException("Unsupported wall fixture range");
				wallCorners = new[] {
					new CVec(0, 0), new CVec(wallSpan, 0), new CVec(wallSpan, wallSpan), new CVec(0, wallSpan)
				};
				wallOrigin = Arena(15, 15, new CPos(30, 43), true) + new CVec(3, 3);
				Spawn(ActorType("ju_royal_camp", "eg_palace"), wallOrigin + new CVec(3, 3));
				Focus(wallOrigin + new CVec(4, 4));
			});
			if (tick > 2280 && tick < 2750 && wallCorner < wallCorners.Length)
			{
				var cell = wallOrigin + wallCorners[wallCorner];
				if (world.ActorMap.GetActorsAt(cell).Any(a => a.Info.Name == WallType))
				{
					wallCorner++;
					wallPending = false;
				}
				else
				{
					var queue = player.PlayerActor.TraitsImplementing<ProductionQueue>()
						.Single(q => q.CanBuild(Info(WallType)));
					if (!wallPending)
					{
						world.IssueOrder(Order.StartProduction(player.PlayerActor, WallType, 1));
						wallPending = true;
					}

					if (tick >= nextWallPlacement && queue.AllQueued().Any(i => i.Item == WallType && i.Done))
					{
						nextWallPlacement = tick + 10;
						world.IssueOrder(new Order("LineBuild", player.PlayerActor,
							Target.FromCell(world, cell), false)
						{
							TargetString = WallType,
							ExtraData = (uint)player.PlayerActor.ActorID
						});
					}
				}
			}

			At(2750, () =>
			{
				var walls = world.Actors.Where(a => a.IsInWorld && a.Info.Name == WallType).ToArray();
				// The four-corner L order must have been accepted by actual production,
				// not by directly editing the wrapper's destination.
				Check("paid-line-build-closed-enclosure", wallCorner == 4 && walls.Length == 4 * wallSpan);
				events.Add(new
				{
					Span = wallSpan,
					Corners = wallCorner,
					Walls = walls.Select(a => new { Id = a.ActorID, Location = a.Location.ToString() }).ToArray()
				});
				var masks = new[] { 6, 12, 9, 3 };
				Check("all-four-native-wall-corner-masks",
					wallCorners.Select((c, i) =>
					{
						var actor = walls.SingleOrDefault(a => a.Location == wallOrigin + c);
						return actor != null &&
							actor.TraitsImplementing<WithSpriteBody>().Single().DefaultAnimation.CurrentFrame == masks[i];
					}).All(ok => ok));
				for (var corner = 0; corner < 4; corner++)
				{
					var outer = wallCorners[corner];
					var sign = new CVec(outer.X == 0 ? 1 : -1, outer.Y == 0 ? 1 : -1);
					// Spawn one cell beyond each neighboring wall. Both units have one-cell
					// footprints and can potentially squeeze diagonally between the two
					// axis-aligned walls, so prove the wagon too cannot use the corner.
					for (var attempt = 0; attempt < 2; attempt++)
					{
						var walker = Spawn(attempt == 0 ? ActorType("ju_spearman", "eg_spearman") :
							ActorType("ju_covered_wagon", "eg_supply_wagon"),
							wallOrigin + outer + sign * (attempt + 1), enemy);
						var destination = wallOrigin + outer - sign;
						cornerWalkers.Add(walker);
						Check($"corner-{corner}-{attempt}-no-native-path",
							walker.Trait<Mobile>().PathFinder.FindPathToTargetCell(walker,
								new[] { walker.Location }, destination, BlockedByActor.Stationary, null).Count == 0);
						Move(walker, destination);
					}
				}

				wallBreach = walls.SingleOrDefault(a => a.Location == wallOrigin + new CVec(4, 0));
				Game.RunAfterTick(Game.TakeScreenshot);
			});

			At(3000, () =>
			{
				Check("infantry-and-wagons-cannot-sneak-through-corners",
					cornerWalkers.Count == 8 && cornerWalkers.All(a => Alive(a) &&
						a.Location.X > wallOrigin.X && a.Location.X < wallOrigin.X + wallSpan &&
						a.Location.Y > wallOrigin.Y && a.Location.Y < wallOrigin.Y + wallSpan));
				wallBreach?.InflictDamage(player.PlayerActor,
					new Damage(wallBreach.Trait<Health>().MaxHP * 2));
			});
			At(3020, () =>
			{
				Check("destroyed-wall-opens-native-path", !Alive(wallBreach) &&
					cornerWalkers.Count == 8 &&
					cornerWalkers.All(a => a.Trait<Mobile>().PathFinder.FindPathToTargetCell(a,
						new[] { a.Location }, wallOrigin + new CVec(4, -1), BlockedByActor.Stationary, null).Count > 0));
				foreach (var walker in cornerWalkers) Move(walker, wallOrigin + new CVec(4, -1));
			});
			if (tick == 3300)
			{
				Check("units-use-real-breach-after-wall-destruction",
					cornerWalkers.Count == 8 && cornerWalkers.Any(a => a.Location.Y < wallOrigin.Y));
				Game.RunAfterTick(Game.TakeScreenshot);
				Finish();
			}
		}
	}
}
#endif
