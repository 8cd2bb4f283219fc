/*
 * Drives scripted, tick-timed scenarios that place actors, issue orders and record pass/fail
 * checks for the expansion's units, wall line-building and construction sounds. Units,
 * WallCornersTest and PeriodFoley each lay out a timeline: a setup closure passed to At at one
 * tick stores actors in shared fields, and later `tick ==` branches read those fields to check and
 * order them. Each stage starts with Clear() and reuses fields such as supportOrigin, transport
 * and passengers, so a stage's setup tick must come before its checks. Units and WallCornersTest
 * each end by calling Finish().
 */
using System.Linq;
using ZenlaTec.Graphics;
using ZenlaTec.Mods.Common.Traits;
using ZenlaTec.Primitives;
using ZenlaTec.Traits;

namespace ZenlaTec.Mods.Covenant.Traits
{
	public sealed partial class CovenantExpansionFixture : IWorldLoaded, ITick
	{
		/// <summary>
		/// Timeline for unit behaviour: infantry combat, priest aura, healer, camouflage, agent
		/// infiltration, wagon cargo and camp deployment, ending in Finish() at tick 8250.
		/// </summary>
		void Units()
		{
			At(50, () =>
			{
				for (var i = 0; i < CovenantRoster.FightingInfantry.Length; i++)
				{
					var type = CovenantRoster.FightingInfantry[i];
					// Arenas sit in a grid three columns wide, 16 cells apart in X and 9 in Y; for
					// example i = 4 gives (10 + 1*16, 30 + 1*9) = (26, 39).
					var origin = Arena(8, 8, new(10 + i % 3 * 16, 30 + i / 3 * 9));
					var pair = Spawn(type, origin + new CVec(2, 3));
					// The three listed types get a target one cell away; every other type fights
					// from three cells.
					var fallbackRange = type is "ju_spearman" or "ju_shield_guard" or "ju_mighty_man" ? 1 : 3;
					var target = Spawn("ju_grain_cart", pair.Location + new CVec(fallbackRange, 0), enemy);
					// The grain cart is stopped so it stays where it was placed while it is
					// attacked.
					world.IssueOrder(new Order("Stop", target, false));
					// The target's starting HP is kept so the check at tick 700 can show that
					// damage was done.
					fights[type] = (pair, target, Hp(target));
					Order("Attack", pair, target);
				}
				Focus(fights["ju_archer"].Attacker.Location);
			});

			if (tick == 700)
				foreach (var pair in fights)
				{
					var shots = pair.Value.Attacker.Trait<CovenantAttackTelemetry>().Shots;
					// A type passes only if it fired at least once and its target lost HP.
					Check(pair.Key + "-native-combat", Hp(pair.Value.Target) < pair.Value.StartHp && shots.Count > 0);
					// Every recorded shot must be in range, with a facing error of at most 128.
					Check(pair.Key + "-attack-range-facing", shots.All(s => s.InRange && s.FacingError <= 128));
				}

			At(750, () =>
			{
				Clear();
				// The first priest and `encouraged` are adjacent allies, `outsider` is offset (10,
				// 8), and `hostilePatient` is adjacent but owned by the enemy, so only
				// `encouraged` should receive the modifier.
				supportOrigin = Arena(12, 10, new(28, 43));
				priestOne = Spawn("ju_priest", supportOrigin + new CVec(2, 3));
				encouraged = Spawn("ju_spearman", supportOrigin + new CVec(3, 3));
				outsider = Spawn("ju_spearman", supportOrigin + new CVec(10, 8));
				hostilePatient = Spawn("ju_spearman", supportOrigin + new CVec(3, 4), enemy);
				Focus(encouraged.Location);
			});
			if (tick == 850)
			{
				Check("priest-allied-infantry-only", Modifier(encouraged) == 90 && Modifier(outsider) == 100 && Modifier(hostilePatient) == 100);
				// Damage is dealt after the aura check, and the HP recorded next is the baseline
				// that the tick-1100 check uses to show the priest did not heal.
				encouraged.InflictDamage(enemy.PlayerActor, new(1000));
				encouragedHp = Hp(encouraged);
			}

			// A second priest next to the first; the check at tick 1000 expects the modifier to
			// stay at 90 rather than change again.
			At(900, () => priestTwo = Spawn("ju_priest", supportOrigin + new CVec(2, 4)));
			if (tick == 1000)
				Check("priests-do-not-stack", Modifier(encouraged) == 90);
			if (tick == 1100)
				Check("priest-does-not-heal", Hp(encouraged) == encouragedHp &&
					!Info("ju_priest").HasTraitInfo<ArmamentInfo>());
			At(1125, () =>
			{
				// Both priests are removed, and the check at tick 1175 expects the modifier to
				// return to 100.
				priestOne.Dispose();
				priestTwo.Dispose();
			});
			if (tick == 1175)
				Check("priest-aura-removed-with-provider", Modifier(encouraged) == 100);

			At(1200, () =>
			{
				Clear();
				supportOrigin = Arena(10, 10, new(28, 43));
				patientOne = Spawn("ju_spearman", supportOrigin + new CVec(3, 3), health: 35);
				patientTwo = Spawn("ju_archer", supportOrigin + new CVec(3, 5), health: 40);
				hostilePatient = Spawn("ju_spearman", supportOrigin + new CVec(5, 3), enemy, 50);
				medicalCart = Spawn("ju_grain_cart", supportOrigin + new CVec(2, 5), health: 50);
				world.IssueOrder(new Order("Stop", medicalCart, false));
				medicalBuilding = Building("ju_scribe_house", supportOrigin + new CVec(7, 6));
				// The building is damaged so that it has HP the healer could restore, which makes
				// the unchanged-HP check meaningful.
				medicalBuilding.InflictDamage(enemy.PlayerActor, new(15000));
				hostileHp = Hp(hostilePatient);
				cartHp = Hp(medicalCart);
				buildingHp = Hp(medicalBuilding);
				// The healer is spawned after every baseline HP is read, so those values cannot
				// already include healing.
				Spawn("ju_healer", supportOrigin + new CVec(3, 4), null, 100, false);
				Focus(patientOne.Location);
			});
			if (tick == 2300)
			{
				Check("healer-autonomous-care", Hp(patientOne) == patientOne.Trait<Health>().MaxHP &&
					Hp(patientTwo) == patientTwo.Trait<Health>().MaxHP);
				Check("healer-excludes-enemy-equipment-structures", Hp(hostilePatient) == hostileHp &&
					Hp(medicalCart) == cartHp && Hp(medicalBuilding) == buildingHp);
			}

			At(2400, () =>
			{
				Clear();
				supportOrigin = Arena(12, 12, new(28, 43));
				var cavern = supportOrigin + new CVec(3, 3);
				// Resource is placed on the ambusher's cell; the ambusher must be cloaked there
				// and unseen by the enemy at tick 2550.
				world.WorldActor.Trait<IResourceLayer>().AddResource("Ore", cavern, 8);
				hidden = Spawn("ju_ambusher", cavern);
				detectingScout = Spawn("ju_scout_rider", cavern + new CVec(6, 0), enemy);
				Focus(cavern);
			});
			if (tick == 2550)
			{
				Check("ambusher-terrain-camouflage", hidden.Trait<Cloak>().Cloaked &&
					!hidden.CanBeViewedByPlayer(enemy));
				// The scout is moved to three cells from the ambusher, and at tick 2800 the
				// ambusher must still be cloaked yet visible to the enemy.
				Move(detectingScout, hidden.Location + new CVec(3, 0));
			}
			if (tick == 2800)
			{
				Check("scout-detects-camouflage", hidden.Trait<Cloak>().Cloaked &&
					hidden.CanBeViewedByPlayer(enemy));
				// The ambusher moves three cells off the resource cell and must be uncloaked by
				// tick 3050.
				Move(hidden, hidden.Location + new CVec(0, 3));
			}
			if (tick == 3050)
				Check("ambusher-revealed-off-cover", !hidden.Trait<Cloak>().Cloaked);

			At(3200, () =>
			{
				Clear();
				intelligenceTarget = Building("ju_scribe_house", new(35, 44), enemy);
				infiltrator = Spawn("ju_agent", intelligenceTarget.Location + new CVec(1, 5));
				// Only the enemy's shroud is explored; the player's shroud at intelligenceCell
				// must still be unexplored at tick 3300.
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
				// Success means the agent is gone, the building still belongs to the enemy, and
				// the player's shroud at intelligenceCell is now explored.
				Check("agent-native-infiltration", !Alive(infiltrator) &&
					intelligenceTarget.Owner == enemy && player.Shroud.IsExplored(intelligenceCell));
				Check("agent-not-a-capture-unit", !Info("ju_agent").HasTraitInfo<CapturesInfo>() &&
					!Info("ju_agent").HasTraitInfo<ArmamentInfo>());
			}

			At(3950, () =>
			{
				Clear();
				supportOrigin = Arena(12, 12, new(28, 43));
				transport = Spawn("ju_covered_wagon", supportOrigin + new CVec(4, 4));
				// Five infantry alternate by index: 0, 2 and 4 are spearmen, 1 and 3 archers; all
				// five try to board.
				passengers = Enumerable.Range(0, 5)
					.Select(i => Spawn(i % 2 == 0 ? "ju_spearman" : "ju_archer", supportOrigin + new CVec(2 + i, 7)))
					.ToArray();
				foreach (var passenger in passengers)
					Order("EnterTransport", passenger, transport);
				Focus(transport.Location);
			});
			if (tick == 4400)
			{
				// With five boarding, four must be in cargo and exactly one left in the world.
				Check("wagon-four-passenger-capacity", transport.Trait<Cargo>().Passengers.Count() == 4 &&
					passengers.Count(a => a.IsInWorld) == 1);
				Check("loaded-infantry-not-in-world", passengers.Count(a => !a.IsInWorld && !a.IsDead) == 4);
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
				Check("native-unload-and-occupancy", !transport.Trait<Cargo>().Passengers.Any() &&
					passengers.All(Alive));
				for (var i = 0; i < passengers.Length; i++)
					Move(passengers[i], supportOrigin + new CVec(2 + i, 9));
			}
			// Each unit must be alive and on its goal or one orthogonal cell from it:
			// LengthSquared of (1, 0) is 1, but of (1, 1) it is 2 and fails.
			if (tick == 5500)
				Check("unloaded-units-accept-new-orders", passengers.Select((a, i) =>
					Alive(a) && (a.Location - (supportOrigin + new CVec(2 + i, 9))).LengthSquared <= 1).All(p => p));

			At(5650, () =>
			{
				Clear();
				supportOrigin = Arena(12, 12, new(28, 43));
				campCell = supportOrigin + new CVec(5, 5);
				campVehicle = Spawn("ju_camp_wagon", campCell, health: 60);
				world.Selection.Add(campVehicle);
				// The wall at offset (-1, -2) is expected to block the deploy footprint, so the
				// first DeployTransform must leave the wagon in place.
				campBlocker = Spawn("ju_wall", campCell + new CVec(-1, -2));
				world.IssueOrder(new Order("DeployTransform", campVehicle, false));
				Focus(campCell);
			});
			if (tick == 5850)
			{
				Check("camp-deploy-rejects-blocked-footprint", Alive(campVehicle) &&
					!world.Actors.Any(a => a.Info.Name == "ju_royal_camp"));
				// With the blocker removed, the same deploy order is issued again and must now
				// produce the camp.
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
					// The wagon was spawned with health 60, so the camp must have MaxHP * 60 / 100
					// in integer arithmetic; for example MaxHP 1500 gives 900.
					Check("camp-health-proportion-preserved", Hp(camp) == camp.Trait<Health>().MaxHP * 60 / 100);
					// Single throws unless exactly one queue has type "Building".
					Check("camp-enables-construction", player.PlayerActor
						.TraitsImplementing<ProductionQueue>()
						.Single(q => q.Info.Type == "Building")
						.CanBuild(Info("ju_granary")));
					// Deploying the camp again is expected to pack it back into a wagon.
					world.IssueOrder(new Order("DeployTransform", camp, false));
				}
			}
			if (tick == 6450)
			{
				// The wagon is looked up again after packing and reassigned to campVehicle,
				// because the checks that follow expect a wagon to be back in the world.
				campVehicle = world.Actors.FirstOrDefault(a => a.Info.Name == "ju_camp_wagon" && a.Owner == player);
				Check("camp-native-pack", Alive(campVehicle) &&
					!world.Actors.Any(a => a.Info.Name == "ju_royal_camp"));
				Check("camp-selection-survives-packing", Alive(campVehicle) && world.Selection.Contains(campVehicle));
				if (Alive(campVehicle))
					Move(campVehicle, campCell + new CVec(3, 0));
			}
			if (tick == 6750)
				Check("packed-camp-accepts-move", Alive(campVehicle) && campVehicle.Location == campCell + new CVec(3, 0));

			At(6800, () =>
			{
				Clear();
				supportOrigin = Arena(10, 10, new(28, 43));
				transport = Spawn("ju_covered_wagon", supportOrigin + new CVec(5, 5));
				passengers = new[]
				{
					Spawn("ju_spearman", transport.Location + new CVec(0, 1)),
					Spawn("ju_archer", transport.Location + new CVec(1, 1))
				};
				foreach (var passenger in passengers)
					Order("EnterTransport", passenger, transport);
				Focus(transport.Location);
			});
			At(7150, () =>
			{
				Check("wagon-reloads-native-passengers", transport.Trait<Cargo>().Passengers.Count() == 2);
				// A wall is placed on each cell offset by CVec.Directions around the wagon, and
				// the unload at tick 7400 must keep both passengers inside, alive and out of the
				// world.
				unloadBlockers = CVec.Directions.Select(d =>
					Spawn("ju_wall", transport.Location + d)).ToArray();
				world.IssueOrder(new Order("Unload", transport, false));
			});
			if (tick == 7400)
				Check("blocked-unload-preserves-passengers",
					transport.Trait<Cargo>().Passengers.Count() == 2 &&
					passengers.All(p => !p.IsDead && !p.IsInWorld));
			At(7450, () =>
			{
				foreach (var blocker in unloadBlockers)
					blocker.Dispose();
				world.IssueOrder(new Order("Unload", transport, false));
			});
			if (tick == 7800)
			{
				Check("unload-recovers-when-blockage-clears",
					!transport.Trait<Cargo>().Passengers.Any() && passengers.All(Alive));
				foreach (var passenger in passengers)
					Order("EnterTransport", passenger, transport);
			}
			if (tick == 8100)
			{
				Check("wagon-loaded-before-destruction", transport.Trait<Cargo>().Passengers.Count() == 2);
				// The damage is twice the wagon's current HP, so the wagon must die; the
				// passengers must still be alive at tick 8250.
				transport.InflictDamage(enemy.PlayerActor, new(Hp(transport) * 2));
			}
			if (tick == 8250)
			{
				Check("destroyed-wagon-ejects-surviving-infantry", !Alive(transport) && passengers.All(Alive));
				Finish();
			}
		}
		/// <summary>
		/// Builds a square of walls by paid line-building from corner to corner, then checks the
		/// corner sprite frames, that units cannot slip past corners diagonally, and that
		/// destroying one wall opens a path.
		/// </summary>
		void WallCornersTest()
		{
			At(11250, () =>
			{
				Clear();
				player.Shroud.ExploreAll();
				// wallSpan is one less than the LineBuild range; spans outside 6 to 8 throw rather
				// than run with this layout.
				wallSpan = Info(WallType).TraitInfo<LineBuildInfo>().Range - 1;
				if (wallSpan < 6 || wallSpan > 8)
					throw new System.InvalidOperationException("Unsupported wall fixture range");
				// Corners go clockwise from the origin: (0,0), (span,0), (span,span), (0,span).
				wallCorners = new[] { new CVec(0, 0), new CVec(wallSpan, 0), new CVec(wallSpan, wallSpan), new CVec(0, wallSpan) };
				// The arena is wallSpan + 6 cells square, and the +3 offset leaves a three-cell
				// margin around the enclosure.
				wallOrigin = Arena(wallSpan + 6, wallSpan + 6, new(30, 43), fortifications: true) + new CVec(3, 3);
				Spawn(ActorType("ju_royal_camp", "eg_palace"), wallOrigin + new CVec(3, 3));
				Focus(wallOrigin + new CVec(4, 4));
			});
			// From tick 11281 to 11999 this runs each tick, placing one corner at a time in order
			// until wallCorner reaches 4.
			if (tick > 11280 && tick < 12000 && wallCorner < 4)
			{
				var target = wallOrigin + wallCorners[wallCorner];
				// Once a wall stands on the target corner, the next corner is taken and production
				// may start again.
				if (world.ActorMap.GetActorsAt(target).Any(a => a.Info.Name == WallType))
				{
					wallCorner++;
					wallPending = false;
				}
				else
				{
					// Single throws unless exactly one production queue can build the wall type.
					var queue = player.PlayerActor.TraitsImplementing<ProductionQueue>()
						.Single(q => q.CanBuild(Info(WallType)));
					// wallPending ensures production starts only once for each corner.
					if (!wallPending)
					{
						world.IssueOrder(ZenlaTec.Order.StartProduction(player.PlayerActor, WallType, 1));
						wallPending = true;
					}
					// The LineBuild order is sent only when a finished wall item is queued, and at
					// most once every 10 ticks.
					if (tick >= nextWallPlacement && queue.AllQueued().Any(i => i.Item == WallType && i.Done))
					{
						nextWallPlacement = tick + 10;
						world.IssueOrder(new Order("LineBuild", player.PlayerActor,
							Target.FromCell(world, target), false)
						{
							TargetString = WallType,
							ExtraData = player.PlayerActor.ActorID
						});
					}
				}
			}
			At(12000, () =>
			{
				var walls = world.Actors.Where(a => a.IsInWorld && a.Info.Name == WallType).ToArray();
				// Line-building between consecutive corners fills each edge, so a closed square
				// holds 4 * wallSpan walls; for example span 7 gives 28.
				Check("paid-line-build-closed-enclosure", wallCorner == 4 && walls.Length == 4 * wallSpan);
				events.Add(new { wallSpan, wallCorner,
					walls = walls.Select(a => new { id = a.ActorID, location = a.Location.ToString() }).ToArray() });
				int[] expected = { 6, 12, 9, 3 };
				// Each corner wall's current sprite frame must equal the entry at the same index
				// in `expected`.
				Check("all-four-native-wall-corner-masks", wallCorners.Select((c, i) =>
				{
					var wall = walls.SingleOrDefault(a => a.Location == wallOrigin + c);
					return wall != null &&
						wall.TraitsImplementing<ZenlaTec.Mods.Common.Traits.Render.WithSpriteBody>().Single().DefaultAnimation.CurrentFrame == expected[i];
				}).All(ok => ok));

				for (var corner = 0; corner < 4; corner++)
				{
					var outside = wallCorners[corner];
					// The step points inward from the corner; corner (0,0) gives (1,1), and corner
					// (span,span) gives (-1,-1).
					var step = new CVec(outside.X == 0 ? 1 : -1, outside.Y == 0 ? 1 : -1);
					for (var unit = 0; unit < 2; unit++)
					{
						// Per corner, infantry starts one diagonal step inside the corner and the
						// wagon two steps inside; the goal is one diagonal step outside. For span
						// 7 at corner (7,7), that is infantry at (6,6), wagon at (5,5) and goal
						// (8,8).
						var walker = Spawn(unit == 0
							? ActorType("ju_spearman", "eg_spearman")
							: ActorType("ju_covered_wagon", "eg_supply_wagon"),
							wallOrigin + outside + step * (unit + 1), enemy);
						var goal = wallOrigin + outside - step;
						cornerWalkers.Add(walker);
						// The pathfinder must find no path across the corner, counting stationary
						// actors as blocking.
						Check($"corner-{corner}-{unit}-no-native-path", walker.Trait<Mobile>().PathFinder
							.FindPathToTargetCell(walker, new[] { walker.Location }, goal,
								BlockedByActor.Stationary)
							.Count == 0);
						Move(walker, goal);
					}
				}
				// The wall at (4, 0) on the top edge is the one destroyed at tick 12400.
				wallBreach = walls.SingleOrDefault(a => a.Location == wallOrigin + new CVec(4, 0));
				Game.RunAfterTick(Game.TakeScreenshot);
			});
			At(12400, () =>
			{
				// All eight walkers must still be strictly inside the enclosure after trying to
				// move.
				Check("infantry-and-wagons-cannot-sneak-through-corners", cornerWalkers.Count == 8 &&
					cornerWalkers.All(a => Alive(a) && a.Location.X > wallOrigin.X && a.Location.X < wallOrigin.X + wallSpan &&
						a.Location.Y > wallOrigin.Y && a.Location.Y < wallOrigin.Y + wallSpan));
				wallBreach?.InflictDamage(player.PlayerActor, new(wallBreach.Trait<Health>().MaxHP * 2));
			});
			At(12420, () =>
			{
				// After the breach, every walker must have a path to (4, -1), the cell just
				// outside the destroyed wall.
				Check("destroyed-wall-opens-native-path", !Alive(wallBreach) && cornerWalkers.Count == 8 &&
					cornerWalkers.All(a => a.Trait<Mobile>().PathFinder
						.FindPathToTargetCell(a, new[] { a.Location }, wallOrigin + new CVec(4, -1),
							BlockedByActor.Stationary)
						.Count > 0));
				foreach (var walker in cornerWalkers)
					Move(walker, wallOrigin + new CVec(4, -1));
			});
			if (tick == 12650)
			{
				// At least one walker must have left through the breach, above the top wall row.
				Check("units-use-real-breach-after-wall-destruction",
					cornerWalkers.Count == 8 && cornerWalkers.Any(a => a.Location.Y < wallOrigin.Y));
				Game.RunAfterTick(Game.TakeScreenshot);
				Finish();
			}
		}

		/// <summary>
		/// Checks the construction sounds of buildings with CovenantConstructionSounds, then sound
		/// notifications and audio files from the foley manifest, each at its own scheduled tick.
		/// </summary>
		void PeriodFoley()
		{
			At(50, () =>
			{
				// The building, notification and file lists are built once here; the count check
				// at tick 50 expects 36, 18 and 14.
				foleyBuildings = CovenantRoster.StateBuildings.Concat(CovenantEgyptRoster.Buildings)
					.Concat(CovenantBabylonRoster.Buildings)
					.Where(id => Info(id).HasTraitInfo<CovenantConstructionSoundsInfo>()).ToArray();
				foleyNotifications = world.Map.Rules.Notifications["sounds"].Notifications
					.Keys.OrderBy(k => k).ToArray();
				using var stream = Game.ModData.DefaultFileSystem.Open("covenant|audio-foley/manifest.json");
				using var manifest = System.Text.Json.JsonDocument.Parse(stream);
				foleyFiles = manifest.RootElement
					.GetProperty("clips").EnumerateArray()
					.Select(c => c.GetProperty("file").GetString()).ToArray();
				Check("real-audio-engine-enabled", !Game.Sound.DummyEngine &&
					!Game.Sound.DisableAllSounds && !Game.Sound.DisableWorldSounds &&
					Game.Sound.SoundVolume > 0);
				Check("resolved-playable-sounds-have-no-donor-files",
					CovenantSoundAudit.Collect(world.Map.Rules).All(CovenantSoundAudit.Original));
				Check("complete-fixture-scope", foleyBuildings.Length == 36 &&
					foleyNotifications.Length == 18 && foleyFiles.Length == 14);
				events.Add(new { tick, foleyBuildings, foleyNotifications, foleyFiles });
				Focus(new CPos(28, 35));
			});
			// Until the setup at tick 50 fills the lists, nothing else is scheduled.
			if (foleyBuildings == null)
				return;

			// Each building gets an 80-tick window starting at 100; with 36 buildings, finish is
			// 2980.
			var finish = 100 + foleyBuildings.Length * 80;
			for (var i = 0; i < foleyBuildings.Length; i++)
			{
				var type = foleyBuildings[i];
				// Window start for this building; for example index 2 starts at 260.
				var tick = 100 + i * 80;
				At(tick, () =>
				{
					// Buildings whose id starts with "ju_" go to the enemy and all others to the
					// player. Playback counts as accepted only when the owner is the local player.
					foleyBuilding = Building(type, new(27, 34),
						type.StartsWith("ju_", System.StringComparison.Ordinal) ? enemy : player);
					foleySounds = foleyBuilding.Trait<CovenantConstructionSounds>();
				});
				At(tick + 2, () => Check(type + "-construction-starts-once",
					foleySounds.Starts == 1 && foleySounds.Completions == 0 &&
					foleySounds.StartPlaybackAccepted == (foleyBuilding.Owner == world.LocalPlayer)));
				At(tick + 42, () =>
				{
					var sounds = foleySounds;
					Check(type + "-completion-follows-native-make", sounds.Starts == 1 &&
						sounds.Completions == 1 && sounds.IsTraitDisabled &&
						sounds.CompletionPlaybackAccepted == (foleyBuilding.Owner == world.LocalPlayer));
					// The building loses 60% of its MaxHP before the sale at +50, and the check at
					// +75 expects no second completion.
					foleyBuilding.InflictDamage(enemy.PlayerActor, new(
						foleyBuilding.Trait<Health>().MaxHP * 60 / 100));
				});
				At(tick + 50, () => world.IssueOrder(new Order("Sell", foleyBuilding, false)));
				At(tick + 75, () =>
				{
					var sounds = foleySounds;
					Check(type + "-sale-does-not-replay-completion", !Alive(foleyBuilding) &&
						sounds.Starts == 1 && sounds.Completions == 1);
					// If the building is still in the world after the check, it is disposed of so
					// the next building can use the same cell.
					if (foleyBuilding.IsInWorld)
						foleyBuilding.Dispose();
				});
			}

			At(finish + 30, () =>
			{
				// Made with SkipMakeAnimsInit, this building must report no start and no
				// completion.
				skippedFoley = world.CreateActor("eg_levy_yard", new TypeDictionary
				{
					new OwnerInit(player),
					new LocationInit(new CPos(26, 34)),
					new SkipMakeAnimsInit()
				});
				skippedSounds = skippedFoley.Trait<CovenantConstructionSounds>();
				cancelledFoley = Building("ju_muster", new(33, 34), enemy);
				cancelledSounds = cancelledFoley.Trait<CovenantConstructionSounds>();
			});
			// The muster is destroyed two ticks after placement, before the 42-tick mark at which
			// the per-building checks expect completion, so it must show one start and no
			// completion.
			At(finish + 32, () => cancelledFoley.InflictDamage(player.PlayerActor,
				new(cancelledFoley.Trait<Health>().MaxHP * 2)));
			At(finish + 105, () =>
			{
				Check("starting-or-restored-building-does-not-announce-completion",
					skippedSounds.Starts == 0 && skippedSounds.Completions == 0);
				Check("destroyed-during-make-does-not-announce-completion",
					cancelledSounds.Starts == 1 && cancelledSounds.Completions == 0 &&
					!Alive(cancelledFoley));
				skippedFoley.Dispose();
			});

			for (var i = 0; i < foleyNotifications.Length; i++)
			{
				var name = foleyNotifications[i];
				// Notifications are spaced 30 ticks apart, and PlayNotification must return true
				// except for CashTickUp and CashTickDown, which must return false. With 18 names,
				// the last runs at finish + 690, before the file checks begin at finish + 780.
				At(finish + 180 + i * 30, () => Check("notification-" + name,
					Game.Sound.PlayNotification(world.Map.Rules, null, "Sounds", name, null) !=
					(name is "CashTickUp" or "CashTickDown")));
			}
			for (var i = 0; i < foleyFiles.Length; i++)
			{
				var file = foleyFiles[i];
				// Files are spaced 100 ticks apart; with 14 files, the last is at finish + 2080,
				// before Finish at finish + 2230.
				At(finish + 780 + i * 100, () => Check(
					"native-playback-" + file, Game.Sound.Play(SoundType.UI, file) != null));
			}
			At(finish + 2230, () => Finish());
		}
	}
}
