/*
 * Runs a scripted in-game acceptance fixture whose scenario is chosen by the COVENANT_PLAYTEST
 * environment variable. WorldLoaded accepts or rejects the mode and picks the fixture's player and
 * enemy. Each Tick then advances a tick counter and dispatches to that mode's scenario method.
 * Scenarios schedule one-off work at exact ticks through At, build scenes with Clear, Arena, Spawn
 * and Building, issue native orders, and record named results through Check. Finish writes the
 * final JSON report to the COVENANT_TEST_OUTPUT path, prints a pass or fail line and exits the
 * game.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using ZenlaTec.Activities;
using ZenlaTec.Graphics;
using ZenlaTec.Mods.Common.Activities;
using ZenlaTec.Mods.Common.Traits;
using ZenlaTec.Mods.Common.Traits.Render;
using ZenlaTec.Primitives;
using ZenlaTec.Traits;

namespace ZenlaTec.Mods.Covenant.Traits
{
	public sealed partial class CovenantExpansionFixture : IWorldLoaded, ITick
	{
		/// <summary>
		/// Stores the result under its name, so a repeated name overwrites the earlier result. It
		/// also logs an event stamped with the current tick and rewrites progress.json beside the
		/// final output file, so results so far are on disk before Finish runs.
		/// </summary>
		void Check(string name, bool passed)
		{
			checks[name] = passed;
			events.Add(new { tick, name, passed });
			var path = Path.GetDirectoryName(Environment.GetEnvironmentVariable("COVENANT_TEST_OUTPUT"))!;
			Directory.CreateDirectory(path);
			File.WriteAllText(Path.Combine(path, "progress.json"), JsonSerializer.Serialize(new { mode, tick, checks }, new JsonSerializerOptions { WriteIndented = true }));
			if (!passed)
				Console.WriteLine("COVENANT_EXPANSION_CHECK_FAILED " + name);
		}

		/// <summary>
		/// Does something only when tick equals when exactly, so it must be called again on every
		/// tick from the scenario. The action is deferred to frame end, and any exception it throws
		/// ends the fixture through Finish with the stack trace as the error.
		/// </summary>
		void At(int when, Action action)
		{
			if (tick == when)
				world.AddFrameEndTask(_ =>
				{
					try { action(); }
					catch (Exception e) { Finish(e.ToString()); }
				});
		}

		void Order(string name, Actor actor, Actor target)
			=> world.IssueOrder(new Order(name, actor, Target.FromActor(target), false));

		void Move(Actor actor, CPos cell)
			=> world.IssueOrder(new Order("Move", actor, Target.FromCell(world, cell), false));

		/// <summary>
		/// Centres the viewport after the current tick rather than immediately.
		/// </summary>
		void Focus(CPos cell) => Game.RunAfterTick(() => renderer.Viewport.Center(world.Map.CenterOfCell(cell)));

		ActorInfo Info(string type) => world.Map.Rules.Actors[type];

		/// <summary>
		/// Owner defaults to the fixture's player. When hold is true and the type can auto-target,
		/// the actor starts in HoldFire. Mobile actors are then moved to the nearest cell they can
		/// occupy, because the requested cell may be blocked.
		/// </summary>
		Actor Spawn(string type, CPos cell, Player owner = null, int health = 100, bool hold = true)
		{
			var init = new TypeDictionary
			{
				new OwnerInit(owner ?? player),
				new LocationInit(cell),
				new HealthInit(health),
			};
			if (hold && Info(type).HasTraitInfo<AutoTargetInfo>())
				init.Add(new StanceInit(Info(type).TraitInfo<AutoTargetInfo>(), UnitStance.HoldFire));
			var actor = world.CreateActor(type, init);
			var mobile = actor.TraitOrDefault<Mobile>();
			if (mobile is not null)
				actor.Trait<IPositionable>().SetPosition(actor, mobile.NearestMoveableCell(cell), SubCell.Any);
			return actor;
		}

		Actor Building(string type, CPos near, Player owner = null)
		{
			var info = Info(type);
			// Takes the first cell within radius 12 of near, in FindTilesInCircle order, where the
			// building can be placed; First throws when no cell fits.
			var cell = world.Map.FindTilesInCircle(near, 12).First(c => BuildingUtils.CanPlaceBuilding(world, c, info, info.TraitInfo<BuildingInfo>(), null));
			return Spawn(type, cell, owner, 100, hold: true);
		}

		void Clear()
		{
			// Removes every actor with health, plus wheat fields, from a snapshot taken with
			// ToArray, then clears resources from every map cell.
			foreach (var actor in world.Actors.Where(a => a.Info.HasTraitInfo<HealthInfo>() || a.Info.Name == "wheat_field").ToArray())
				actor.Dispose();
			var resources = world.WorldActor.Trait<IResourceLayer>();
			foreach (var cell in world.Map.AllCells)
				resources.ClearResources(cell);
		}

		/// <summary>
		/// Returns the first origin within radius 30 of near whose width by height rectangle lies
		/// on the map and can be entered using the wagon type's MobileInfo. With fortifications,
		/// each cell must also accept a wall building. For example, a 5 by 13 arena tests up to 65
		/// cells per origin and stops at the first failing one.
		/// </summary>
		CPos Arena(int width, int height, CPos near, bool fortifications = false)
		{
			var mobile = Info(ActorType("ju_covered_wagon", "eg_supply_wagon")).TraitInfo<MobileInfo>();
			foreach (var origin in world.Map.FindTilesInCircle(near, 30))
			{
				var clear = true;
				for (var y = 0; y < height && clear; y++)
					for (var x = 0; x < width && clear; x++)
					{
						var c = origin + new CVec(x, y);
						clear = world.Map.Contains(c)
							&& mobile.CanEnterCell(world, null, c)
							&& (!fortifications || BuildingUtils.CanPlaceBuilding(world, c, Info(WallType), Info(WallType).TraitInfo<BuildingInfo>(), null));
					}
				if (clear)
					return origin;
			}
			throw new InvalidOperationException($"No clear native fixture arena {width}x{height}");
		}

		/// <summary>
		/// The fixture activates only in Regular worlds whose mode starts with judah-expansion- or
		/// appears in one of the two fixed lists. Otherwise mode is reset to null, and Tick then
		/// does nothing.
		/// </summary>
		void IWorldLoaded.WorldLoaded(World w, WorldRenderer wr)
		{
			mode = Environment.GetEnvironmentVariable("COVENANT_PLAYTEST");
			if (w.Type != WorldType.Regular ||
				(mode?.StartsWith("judah-expansion-", StringComparison.Ordinal) != true &&
				!new[] { "babylon-production", "babylon-movement", "babylon-gates", "babylon-units", "babylon-cargo", "babylon-audio", "babylon-selection", "babylon-powers", "babylon-art" }.Contains(mode) &&
				!new[] { "egypt-chariot-balance", "egypt-production", "egypt-movement", "egypt-gates", "egypt-units", "egypt-audio", "egypt-cargo", "egypt-foley", "egypt-powers", "egypt-selection" }.Contains(mode)))
			{
				mode = null;
				return;
			}
			world = w;
			renderer = wr;
			// Single throws unless exactly one player has the internal name. Babylon and Egypt
			// modes play against Judah, and Judah modes play against Egypt.
			player = w.Players.Single(p => p.InternalName == (Babylon ? "Babylon" : Egypt ? "Egypt" : "Judah"));
			enemy = w.Players.Single(p => p.InternalName == (Babylon || Egypt ? "Judah" : "Egypt"));
			// Both audio modes use the egyptAudio field; only the two flags passed to the probe
			// differ.
			if (mode == "egypt-audio")
				egyptAudio = new CovenantAudioProbe(w, player, true, false);
			if (mode == "babylon-audio")
				egyptAudio = new CovenantAudioProbe(w, player, false, true);
			Console.WriteLine("COVENANT_PLAYTEST_STARTED " + mode);
		}

		void ITick.Tick(Actor self)
		{
			if (mode is null || finished)
				return;
			// tick is incremented before dispatch, so the first handled tick is 1, and Clear runs
			// at tick 25 in every mode.
			tick++;
			try
			{
				At(25, Clear);
				switch (mode)
				{
					case "egypt-chariot-balance":
						ChariotBalance();
						break;
					case "egypt-foley":
						PeriodFoley();
						break;
					case "egypt-audio":
					case "babylon-audio":
						egyptAudio.Tick(tick);
						if (tick >= egyptAudio.EndTick)
						{
							Check((Babylon ? "babylon" : "egypt") + "-native-audio-playback", egyptAudio.Passed);
							events.Add(egyptAudio.Report);
							Finish();
						}
						break;
					case "babylon-production":
						Production();
						break;
					case "babylon-art":
						BabylonArt();
						break;
					case "babylon-movement":
						Movement();
						break;
					case "babylon-gates":
						Gates();
						break;
					case "babylon-selection":
						Selection();
						break;
					case "babylon-cargo":
						CargoEjection();
						break;
					case "babylon-units":
						BabylonUnits();
						break;
					case "babylon-powers":
						BabylonPowers();
						break;
					case "egypt-production":
						Production();
						break;
					case "egypt-cargo":
						CargoEjection();
						break;
					case "egypt-selection":
						Selection();
						break;
					case "egypt-movement":
						Movement();
						break;
					case "egypt-gates":
						Gates();
						break;
					case "egypt-units":
						EgyptUnits();
						break;
					case "egypt-powers":
						EgyptPowers();
						break;
					case "judah-expansion-movement":
						Movement();
						break;
					case "judah-expansion-gates":
						Gates();
						break;
					case "judah-expansion-units":
						Units();
						break;
					case "judah-expansion-balance":
						CombatBalance();
						break;
					case "judah-expansion-production":
						Production();
						break;
					case "judah-expansion-ark":
						Ark();
						break;
					case "judah-expansion-selection":
						Selection();
						break;
					case "judah-expansion-cargo":
						CargoEjection();
						break;
					default:
						// The throw is caught below and ends the run through Finish with the
						// message.
						throw new InvalidOperationException("Unimplemented expansion fixture: " + mode);
				}
				// Power modes stop as soon as any recorded check has failed, instead of running to
				// their own end.
				if (mode is "egypt-powers" or "babylon-powers" && checks.Values.Any(p => !p))
				{
					Finish();
					return;
				}
				// Every 250 ticks, records each mobile actor's owner, cell, health and current
				// activity.
				if (tick % 250 == 0)
					samples.Add(new { tick, actors = world.Actors.Where(a => a.Info.HasTraitInfo<MobileInfo>()).Select(a => new { a.Info.Name, a.ActorID, owner = a.Owner.InternalName, cell = a.Location.ToString(), hp = Hp(a), activity = a.CurrentActivity?.GetType().Name }).ToArray() });
				// Takes screenshots at ticks 150, 500, 1200 and 2000, and at every later multiple
				// of 2000.
				if (tick is 150 or 500 or 1200 or 2000 || tick % 2000 == 0)
					Game.RunAfterTick(Game.TakeScreenshot);
			}
			catch (Exception e) { Finish(e.ToString()); }
		}

		/// <summary>
		/// Both variants are evaluated on every tick, and the tick comparisons choose which phase
		/// acts. The east-west variant starts at tick 50 and the north-south variant at 1150. Each
		/// run builds the scene, samples while closed, sends an allied walker, then an enemy
		/// walker, damages the gate to 51 percent of max HP and finally destroys it.
		/// </summary>
		void Gates()
		{
			for (var variant = 0; variant < 2; variant++)
			{
				var vertical = variant == 1;
				var start = 50 + variant * 1100;
				var name = vertical ? "north-south" : "east-west";
				At(start, () =>
				{
					Clear();
					gateWasOpen = false;
					gateClosedFrames.Clear();
					gateDamagedFrames.Clear();
					gateVisualErrors.Clear();
					gateClosedSamples = gateDamagedSamples = gateOpenSamples = gateVisualSamples = gateVisualMismatchCount = 0;
					previousGatePosition = -1;
					gateStableTicks = 0;
					// The wall ring fills only the rectangle's border. Both 5 by 13 and 13 by 5
					// give 2*5 + 2*11 = 32 wall cells.
					gateOrigin = Arena(vertical ? 13 : 5, vertical ? 5 : 13, new CPos(30, 43), true);
					var width = vertical ? 13 : 5;
					var height = vertical ? 5 : 13;
					for (var y = 0; y < height; y++)
						for (var x = 0; x < width; x++)
							if (x == 0 || y == 0 || x == width - 1 || y == height - 1)
								Spawn(WallType, gateOrigin + new CVec(x, y));
					gate = Spawn(vertical ? ActorType("ju_gate_ns", "eg_gate_ns") : ActorType("ju_gate", "eg_gate"), gateOrigin + (vertical ? new CVec(6, 1) : new CVec(1, 6)));
					gateStart = gateOrigin + (vertical ? new CVec(2, 2) : new CVec(2, 10));
					gateGoal = gateOrigin + (vertical ? new CVec(10, 2) : new CVec(2, 2));
					Focus(gate.Location);
				});
				if (Alive(gate) && tick > start + 30 && tick < start + 800)
				{
					var gateTrait = gate.Trait<Gate>();
						var gateBody = gate.TraitsImplementing<WithSpriteBody>()
							.Single(body => !body.IsTraitDisabled).DefaultAnimation;
					// Counts consecutive ticks with an unchanged position. Frames are compared
					// only after two stable ticks and in an idle sequence, so a gate in motion is
					// not sampled.
					gateStableTicks = previousGatePosition == gateTrait.Position ? gateStableTicks + 1 : 0;
					previousGatePosition = gateTrait.Position;
					if (gateStableTicks >= 2 && gateBody.CurrentSequence.Name is "idle" or "damaged-idle")
					{
						// Lerps between frame 0 and the last frame of the sequence by Position
						// over OpenPosition, giving the frame the gate is expected to display.
						var expectedFrame = int2.Lerp(0, gateBody.CurrentSequence.Length - 1, gateTrait.Position, gateTrait.OpenPosition);
						gateVisualSamples++;
						if (gateBody.CurrentFrame != expectedFrame)
						{
							gateVisualMismatchCount++;
							// Every mismatch is counted, but at most 24 are kept in detail for the
							// report.
							if (gateVisualErrors.Count < 24)
								gateVisualErrors.Add(new { tick, position = gateTrait.Position, frame = gateBody.CurrentFrame, expected = expectedFrame, sequence = gateBody.CurrentSequence.Name });
						}
						if (gateTrait.Position == gateTrait.OpenPosition)
							gateOpenSamples++;
						if (tick >= start + 50 && tick < start + 100 && gateTrait.Position == 0)
						{
							gateClosedSamples++;
							gateClosedFrames.Add(gateBody.CurrentFrame);
						}
						if (tick >= start + 620 && tick < start + 700 && gateTrait.Position == 0)
						{
							gateDamagedSamples++;
							gateDamagedFrames.Add(gateBody.CurrentFrame);
						}
					}
					if (tick >= start + 60 && tick < start + 66)
						Game.RunAfterTick(Game.TakeScreenshot);
				}
				if (tick == start + 100)
				{
					Check(name + "-closed-without-traffic", gate.Trait<Gate>().Position == 0);
					// Needs at least 25 closed samples from ticks start+50 to start+99, and all of
					// them must show frame 0.
					Check(name + "-constructed-closed-render-static", gateClosedSamples >= 25 && gateClosedFrames.SetEquals(new[] { 0 }));
					world.AddFrameEndTask(_ =>
					{
						gateWalker = Spawn(ActorType("ju_spearman", "eg_spearman"), gateStart);
						Move(gateWalker, gateGoal);
					});
				}
				if (tick > start + 100 && tick < start + 450)
					gateWasOpen |= gate.Trait<Gate>().Position == gate.Trait<Gate>().OpenPosition;
				if (tick == start + 450)
				{
					Check(name + "-allied-native-passage", gateWasOpen && Alive(gateWalker) && gateWalker.Location == gateGoal);
					world.AddFrameEndTask(_ =>
					{
						gateWalker.Dispose();
						// The replacement walker is always ju_spearman owned by the enemy,
						// whatever the player's faction.
						gateWalker = Spawn("ju_spearman", gateStart, enemy);
					});
				}
				if (tick == start + 550)
				{
					Check(name + "-closes-after-passage", gate.Trait<Gate>().Position == 0);
					Move(gateWalker, gateGoal);
				}
				if (tick == start + 600)
					gate.InflictDamage(player.PlayerActor, new Damage(gate.Trait<Health>().MaxHP * 51 / 100));
				if (tick == start + 800)
				{
					Check(name + "-enemy-cannot-open", gate.Trait<Gate>().Position == 0 && gateWalker.Location != gateGoal);
					Check(name + "-damaged-closed-render-static", gateDamagedSamples >= 50 && gateDamagedFrames.SetEquals(new[] { 0 }));
					Check(name + "-render-follows-native-gate", gateVisualSamples >= 200 && gateOpenSamples > 0 && gateVisualMismatchCount == 0);
					events.Add(new { variant = name, gateVisualSamples, gateClosedSamples, gateOpenSamples, gateDamagedSamples, gateClosedFrames = gateClosedFrames.OrderBy(frame => frame), gateDamagedFrames = gateDamagedFrames.OrderBy(frame => frame), gateVisualMismatchCount, gateVisualErrors = gateVisualErrors.ToArray(), hasMakeAnimation = gate.Info.HasTraitInfo<WithMakeAnimationInfo>() });
					// Damage of twice MaxHP, after which the enemy walker is ordered through
					// again; start+1050 expects the gate gone and the walker at the goal.
					gate.InflictDamage(player.PlayerActor, new Damage(gate.Trait<Health>().MaxHP * 2));
					Move(gateWalker, gateGoal);
				}
				if (tick == start + 1050)
					Check(name + "-destroyed-gate-releases-path", !Alive(gate) && gateWalker.Location == gateGoal);
			}
			// Called on every tick of gate modes, after both variants.
			WallCornersTest();
		}

		/// <summary>
		/// Runs at most once. The run passes only with no error, at least one check and every check
		/// true.
		/// </summary>
		void Finish(string error = null)
		{
			if (finished)
				return;
			finished = true;
			var passed = error is null && checks.Count > 0 && checks.Values.All(c => c);
			var output = Environment.GetEnvironmentVariable("COVENANT_TEST_OUTPUT")!;
			try
			{
				Directory.CreateDirectory(Path.GetDirectoryName(output)!);
				// Round trial data is included only in the judah-expansion-balance mode, and
				// chariot trial data only in the egypt-chariot-balance mode.
				File.WriteAllText(output, JsonSerializer.Serialize(new { game = "ZenlaTec release-20250330", mode, map = world.Map.Title, world.Timestep, passed, tick, checks, error, events, samples, roundTrial = mode == "judah-expansion-balance" ? balanceRounds : null, chariotTrial = mode == "egypt-chariot-balance" ? chariotRounds : null, fixtureAuthority = "Controlled native-order acceptance fixture, not a full match or human mouse-input test. Setup spawns and diagnostic damage are explicitly scripted; the balance mode never injects damage." }, new JsonSerializerOptions { WriteIndented = true }));
			}
			catch (Exception e) { passed = false; Console.WriteLine(e.ToString()); }
			Console.WriteLine("COVENANT_PLAYTEST_" + (passed ? "PASSED " : "FAILED ") + mode);
			// Exit is queued after the current tick; a failure while writing the report marks the
			// run as failed.
			Game.RunAfterTick(Game.Exit);
		}

		/// <summary>
		/// Single throws unless the type's BuildableInfo names exactly one queue.
		/// </summary>
		ProductionQueue Queue(string type) => queues[Info(type).TraitInfo<BuildableInfo>().Queue.Single()];
	}
}
