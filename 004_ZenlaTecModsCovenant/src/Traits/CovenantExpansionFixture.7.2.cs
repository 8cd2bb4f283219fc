/*
 * Builds the scripted scenes of a Covenant expansion test fixture and keeps the per-actor state
 * they measure. Each scene method spawns buildings, units and players' assets at fixed cells,
 * stores the actors it will inspect later in fields, and moves the camera with Focus. PeriodFoley
 * schedules construction, damage, sale and audio playback checks at tick offsets derived from the
 * sizes of its rosters. The small predicate methods (Marker, NewBuilding, Ready, Done and others)
 * let the rest of the fixture filter actors, queues and production items against the fields these
 * scenes set.
 */
#pragma warning disable SA1200, SA1300, SA1600, SA1615, SA1649, SA1502, SA1623, CA2211
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using ZenlaTec.Graphics;
using ZenlaTec.Mods.Common.Orders;
using ZenlaTec.Mods.Common.Traits;
using ZenlaTec.Mods.Common.Traits.Render;
using ZenlaTec.Mods.Covenant;
using ZenlaTec.Primitives;
using ZenlaTec.Traits;
namespace ZenlaTec.Mods.Covenant.Traits
{
    public sealed partial class CovenantExpansionFixture : IWorldLoaded, ITick
    {
        Actor[] echoOriginals = Array.Empty<Actor>();
        Actor[] selectedOriginals = Array.Empty<Actor>();
        Actor[] legionCopies = Array.Empty<Actor>();
        Actor[] firstPhantoms = Array.Empty<Actor>();
        readonly List<object> balanceRounds = new();
        readonly List<BalanceFight> balanceFights = new();
        /// <summary>
        /// These three arrays each hold four entries, and entry i of the speed and reload arrays
        /// sits beside siege type i.
        /// </summary>
        static readonly string[] BalanceSiegeTypes = ["ju_sling_engine", "eg_stone_thrower", "ba_ram", "ba_siege_tower"];
        static readonly int[] BalanceMinimumSpeed = [65, 65, 55, 50];
        static readonly int[] BalanceMaximumReload = [75, 75, 55, 65];
        readonly List<BalanceSiege> balanceSiege = new();
        /// <summary>
        /// Results keyed by check name; a repeated name maps to one entry.
        /// </summary>
        readonly Dictionary<string, bool> checks = new();
        readonly List<object> events = new();
        readonly List<object> samples = new();
        readonly List<Actor> movers = new();
        /// <summary>
        /// The dictionaries from here to restFacings are keyed by mover and filled together in
        /// MoveSetup, so every mover has an entry in each before Locomotion reads them.
        /// </summary>
        readonly Dictionary<Actor, CPos> destinations = new();
        readonly Dictionary<Actor, HashSet<int>> directions = new();
        readonly Dictionary<Actor, WPos> previous = new();
        readonly Dictionary<Actor, int> facingErrors = new();
        readonly Dictionary<Actor, int> largestFacingErrors = new();
        readonly Dictionary<Actor, int> facingStreaks = new();
        readonly Dictionary<Actor, int> largestFacingStreaks = new();
        readonly Dictionary<Actor, HashSet<WPos>> restPositions = new();
        readonly Dictionary<Actor, HashSet<int>> restFacings = new();
        readonly HashSet<int> gateClosedFrames = new();
        readonly HashSet<int> gateDamagedFrames = new();
        readonly List<object> gateVisualErrors = new();
        /// <summary>
        /// Starts at -1 before any gate position has been stored.
        /// </summary>
        int previousGatePosition = -1;
        /// <summary>
        /// Eight unit cell offsets, starting at (0,-1) and going counter-clockwise on screen
        /// through the four diagonals, one for each native direction.
        /// </summary>
        static readonly CVec[] Compass =
        [
            new(0, -1), new(-1, -1), new(-1, 0), new(-1, 1),
            new(0, 1), new(1, 1), new(1, 0), new(1, -1)
        ];
        readonly Dictionary<string, PendingUnit> pendingUnits = new();
        readonly HashSet<string> unitsQueued = new();
        readonly Dictionary<string, CovenantBirthTelemetry.Birth> births = new();
        readonly Dictionary<string, bool> blockedExitResults = new();
        readonly List<Actor> constructed = new();
        readonly Dictionary<string, ProductionQueue> queues = new();
        /// <summary>
        /// Each fight keeps its attacker, its target and the target's hit points when it began, so
        /// that later damage can be measured against StartHp.
        /// </summary>
        readonly Dictionary<string, (Actor Attacker, Actor Target, int StartHp)> fights = new();
        Actor[] passengers = Array.Empty<Actor>();
        Actor[] unloadBlockers = Array.Empty<Actor>();
        /// <summary>
        /// Fixed cell, five cells east of the EyeScenes arena origin at (55, 8).
        /// </summary>
        readonly CPos intelligenceCell = new(65, 8);
        readonly List<Actor> cornerWalkers = new();

        /// <summary>
        /// Every later offset depends on the roster lengths, so with the scope Check expects (36
        /// buildings, 18 notifications, 14 clips) the building windows end at 2975, notifications
        /// run from 3160 to 3670, clips from 3760 to 5060, and Finish comes at 5210.
        /// </summary>
        void PeriodFoley()
        {
            At(50, () =>
            {
                // Only buildings carrying construction sounds take part, drawn from the state,
                // Egypt and Babylon rosters in that order.
                foleyBuildings = CovenantRoster.StateBuildings.Concat(CovenantEgyptRoster.Buildings).Concat(CovenantBabylonRoster.Buildings).Where(id => Info(id).HasTraitInfo<CovenantConstructionSoundsInfo>()).ToArray();
                // Sorted so that index i, and so its tick offset, names the same notification on
                // every run.
                foleyNotifications = world.Map.Rules.Notifications["sounds"].Notifications.Keys.OrderBy(k => k).ToArray();
                using var manifestStream = Game.ModData.DefaultFileSystem.Open("covenant|audio-foley/manifest.json");
                using var manifest = JsonDocument.Parse(manifestStream);
                foleyFiles = manifest.RootElement.GetProperty("clips").EnumerateArray().Select(c => c.GetProperty("file").GetString()).ToArray();
                Check("real-audio-engine-enabled", !Game.Sound.DummyEngine && !Game.Sound.DisableAllSounds && !Game.Sound.DisableWorldSounds && Game.Sound.SoundVolume > 0);
                Check("resolved-playable-sounds-have-no-donor-files", CovenantSoundAudit.Collect(world.Map.Rules).All(CovenantSoundAudit.Original));
                Check("complete-fixture-scope", foleyBuildings.Length == 36 && foleyNotifications.Length == 18 && foleyFiles.Length == 14);
                events.Add(new { tick, foleyBuildings, foleyNotifications, foleyFiles });
                Focus(new CPos(28, 35));
            });
            // Nothing more is scheduled until foleyBuildings has been filled, because nativeTicks
            // and each window start come from its length.
            if (foleyBuildings is null) return;
            // One 80-tick window per building after a 100-tick lead-in; with 36 buildings this
            // gives 2980, just past the last window, which ends at 2900 + 75.
            var nativeTicks = 100 + foleyBuildings.Length * 80;
            for (var i = 0; i < foleyBuildings.Length; i++)
            {
                var type = foleyBuildings[i];
                // Copied into a local so each closure keeps its own index instead of the loop
                // variable.
                var index = i;
                var start = 100 + index * 80;
                At(start, () =>
                {
                    // Buildings whose id starts with "ju_" go to the enemy and all others to the
                    // player, so both the local and the remote owner cases are covered.
                    foleyBuilding = Building(type, new CPos(27, 34), type.StartsWith("ju_", StringComparison.Ordinal) ? enemy : player);
                    foleySounds = foleyBuilding.Trait<CovenantConstructionSounds>();
                });
                // Playback should be accepted only when the building's owner is the local player,
                // so enemy-owned buildings count their start without playing it.
                At(start + 2, () => Check(type + "-construction-starts-once", foleySounds.Starts == 1 && foleySounds.Completions == 0 && foleySounds.StartPlaybackAccepted == (foleyBuilding.Owner == world.LocalPlayer)));
                At(start + 42, () =>
                {
                    var sounds = foleySounds;
                    Check(type + "-completion-follows-native-make", sounds.Starts == 1 && sounds.Completions == 1 && sounds.IsTraitDisabled && sounds.CompletionPlaybackAccepted == (foleyBuilding.Owner == world.LocalPlayer));
                    // Integer damage of 60 percent of MaxHP, e.g. 1000 HP takes 600, leaving the
                    // building alive for the sale order that follows.
                    foleyBuilding.InflictDamage(enemy.PlayerActor, new Damage(foleyBuilding.Trait<Health>().MaxHP * 60 / 100));
                });
                At(start + 50, () => world.IssueOrder(new Order("Sell", foleyBuilding, false)));
                At(start + 75, () =>
                {
                    var sounds = foleySounds;
                    // The sale must leave Completions at 1, and a building still in the world at
                    // this point is disposed so it does not block the next building at the same
                    // cell.
                    Check(type + "-sale-does-not-replay-completion", !Alive(foleyBuilding) && sounds.Starts == 1 && sounds.Completions == 1);
                    if (foleyBuilding.IsInWorld) foleyBuilding.Dispose();
                });
            }
            At(nativeTicks + 30, () =>
            {
                // SkipMakeAnimsInit stands for a starting or restored building, which must record
                // neither a start nor a completion.
                skippedFoley = world.CreateActor("eg_levy_yard", new TypeDictionary { new OwnerInit(player), new LocationInit(new CPos(26, 34)), new SkipMakeAnimsInit() });
                skippedSounds = skippedFoley.Trait<CovenantConstructionSounds>();
                cancelledFoley = Building("ju_muster", new CPos(33, 34), enemy);
                cancelledSounds = cancelledFoley.Trait<CovenantConstructionSounds>();
            });
            // Twice MaxHP, issued two ticks after placement while the make animation is still
            // running, so the building dies before completing.
            At(nativeTicks + 32, () => cancelledFoley.InflictDamage(player.PlayerActor, new Damage(cancelledFoley.Trait<Health>().MaxHP * 2)));
            At(nativeTicks + 105, () =>
            {
                Check("starting-or-restored-building-does-not-announce-completion", skippedSounds.Starts == 0 && skippedSounds.Completions == 0);
                Check("destroyed-during-make-does-not-announce-completion", cancelledSounds.Starts == 1 && cancelledSounds.Completions == 0 && !Alive(cancelledFoley));
                skippedFoley.Dispose();
            });
            for (var i = 0; i < foleyNotifications.Length; i++)
            {
                var name = foleyNotifications[i];
                At(nativeTicks + 180 + i * 30, () =>
                {
                    // The two cash-tick cues are expected to return false from PlayNotification
                    // and every other cue true, which the inequality checks.
                    var silentCue = name is "CashTickUp" or "CashTickDown";
                    Check("notification-" + name, Game.Sound.PlayNotification(world.Map.Rules, null, "Sounds", name, null) != silentCue);
                });
            }
            for (var i = 0; i < foleyFiles.Length; i++)
            {
                var file = foleyFiles[i];
                // Clips are spaced 100 ticks apart; the check only requires a non-null result from
                // Play.
                At(nativeTicks + 780 + i * 100, () => Check("native-playback-" + file, Game.Sound.Play(SoundType.UI, file) is not null));
            }
            At(nativeTicks + 2230, () => Finish());
        }

        void Deploy()
        {
            // Buildings go into a grid four columns wide with 6-cell spacing, e.g. index 5 lands
            // at (7 + 6, 28 + 6) = (13, 34).
            artBuildings = TestBuildings.Select((id, i) => Building(id, new CPos(7 + i % 4 * 6, 28 + i / 4 * 6))).ToArray();
            artOrigin = Arena(25, 25, new CPos(34, 28)) + new CVec(4, 4);
            for (var i = 0; i < TestUnits.Length; i++)
            {
                // Units fill a 4-column grid with 5-cell spacing, starting four cells inside the
                // arena corner.
                var actor = Spawn(TestUnits[i], artOrigin + new CVec(i % 4 * 5, i / 4 * 5));
                movers.Add(actor);
                world.Selection.Add(actor);
                directions[actor] = new HashSet<int>();
                // The starting position is stored so that later movement can be compared against
                // it.
                previous[actor] = actor.CenterPosition;
            }
            Focus(new CPos(36, 39));
        }
        object Prepared(Actor actor)
        {
            // Converts the actor's world centre into viewport pixels through the renderer's screen
            // projection.
            var point = renderer.Viewport.WorldToViewPx(renderer.Screen3DPosition(actor.CenterPosition));
            return new { actor.Info.Name, point.X, point.Y };
        }
        void Inspect()
        {
            // Passes only if every mover is alive and has been seen in all eight Compass
            // directions.
            Check("original-units-all-eight-native-directions", movers.All(Alive) && directions.Values.All(d => d.Count == 8));
            // Only buildings with a death animation are damaged, to 60 percent of MaxHP, so they
            // stay alive but damaged.
            foreach (var actor in artBuildings.Where(a => a.Info.HasTraitInfo<WithDeathAnimationInfo>()))
                actor.InflictDamage(player.PlayerActor, new Damage(actor.Trait<Health>().MaxHP * 60 / 100));
        }
        void Damage()
        {
            // Twice MaxHP, so the first three art buildings are destroyed.
            foreach (var actor in artBuildings.Take(3))
                actor.InflictDamage(player.PlayerActor, new Damage(actor.Trait<Health>().MaxHP * 2));
        }
        void Destroy()
        {
            // Kills the first four movers with twice their MaxHP.
            foreach (var movingActor in movers.Take(4))
                movingActor.InflictDamage(player.PlayerActor, new Damage(movingActor.Trait<Health>().MaxHP * 2));
        }
        void CastLegions()
        {
            selectedOriginals = legionPower.PendingOriginalIds.Select(world.GetActorById).ToArray();
            // Six originals are expected, each drawn from echoOriginals.
            Check("tablet-six-of-eight-ordinary-originals-only", selectedOriginals.Length == 6 && selectedOriginals.All(a => echoOriginals.Contains(a)));
            // At this point only the single warning summon should exist and no echo copy yet.
            Check("tablet-warning-not-instant-duplicates", Echoes().Length == 0 && Summons("ba_legions_warning").Length == 1);
            // The next three steps disturb three of the chosen originals in different ways: the
            // first is killed, the second changes owner, and the third is walled in on all four
            // orthogonal sides.
            selectedOriginals[0].InflictDamage(player.PlayerActor, new Damage(selectedOriginals[0].Trait<Health>().MaxHP * 2));
            selectedOriginals[1].ChangeOwner(enemy);
            foreach (var offset in new[] { new CVec(0, -1), new CVec(-1, 0), new CVec(0, 1), new CVec(1, 0) })
                Spawn("ba_wall", selectedOriginals[2].Location + offset);
        }
        bool Revoked(Actor actor) => echoOriginals.Contains(actor);
        void EyeScenes()
        {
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

            var spell = Arena(14, 12, new CPos(40, 43));
            egyptSpellCell = spell + new CVec(5, 5);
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
            // Eight-cell arena whose inner cell two steps from the corner holds ore, a hidden
            // enemy and, four cells further along each axis, a moving enemy.
            eyeRemote = Arena(8, 8, new CPos(55, 8)) + new CVec(2, 2);
            world.WorldActor.Trait<IResourceLayer>().AddResource("Ore", eyeRemote, 8);
            eyeHidden = Spawn("ju_ambusher", eyeRemote, enemy);
            eyeMoving = Spawn("ju_spearman", eyeRemote + new CVec(4, 4), enemy);
            // Starting cell kept so later checks can tell whether the spearman has moved.
            eyeMoveStart = eyeMoving.Location;
            Focus(egyptTemple.Location);
        }
        void StartTimedPhantom() => timedPhantom = Spawn("eg_phantom", egyptSpellCell);
        void StartScout(World world)
        {
            Spawn("ju_scout_rider", egyptSpellCell + new CVec(1, 0), enemy);
        }
        bool EnemyScout(Actor a) => a.Owner == enemy && a.Info.Name == "ju_scout_rider";
        /// <summary>
        /// Counts only cells inside the map that this player currently sees.
        /// </summary>
        object ShroudState(Player p) => new { p.InternalName, Visible = world.Map.AllCells.Count(c => world.Map.Contains(c) && p.Shroud.IsVisible(c)) };
        /// <summary>
        /// True only when both the player and the Egypt ally see the cell.
        /// </summary>
        bool Shared(CPos c) => player.Shroud.IsVisible(c) && eyeAlly.Shroud.IsVisible(c);
        void RebuildTemple(World world)
        {
            rebuiltTemple = Building("eg_temple_ra", new CPos(16, 46));
        }
        void ArkScene()
        {
            Building("ju_well", new CPos(7, 30));
            Building("ju_temple_court", new CPos(8, 39));
            Building("ju_armory", new CPos(15, 39));
            Building("ju_muster", new CPos(15, 30));
            sanctuary = Building("ju_tabernacle", new CPos(8, 48));
            sanctuaryCell = sanctuary.Location;
            retainedElite = Spawn("ju_mighty_man", new CPos(25, 44));

            var arkZone = Arena(12, 10, new CPos(35, 43));
            arkTarget = Building("ju_watchtower", arkZone + new CVec(4, 3), enemy);
            // The strike cell is the cell under the watchtower's centre, which can differ from its
            // top-left Location.
            strikeCell = world.Map.CellContaining(arkTarget.CenterPosition);
            arkTroop = Spawn("ju_shield_guard", strikeCell + new CVec(2, 0), enemy);
            friendlyControl = Spawn("ju_spearman", strikeCell + new CVec(0, 2));
            // Controls and walls around the strike cell cover friendly, neutral and hostile
            // owners, so the strike's effect can be compared across them.
            neutralControl = Spawn("ju_spearman", strikeCell + new CVec(1, 2), world.Players.Single(p => p.InternalName == "Neutral"));
            hostileWall = Spawn("ju_wall", strikeCell + new CVec(-2, 1), enemy);
            friendlyWall = Spawn("ju_wall", strikeCell + new CVec(2, 1));
            neutralWall = Spawn("ju_wall", strikeCell + new CVec(3, 1), world.Players.Single(p => p.InternalName == "Neutral"));
            Focus(strikeCell);
        }
        bool Marker(Actor actor) => actor.Owner == player && actor.Info.Name == "ju_ark_procession";
        bool Structure(Actor actor) => actor.Owner == player && actor.Info.Name == "ju_tabernacle";
        void StartPair(World world)
        {
            // Any live target is disposed first, so each pair starts from a fresh watchtower at
            // the strike cell.
            if (Alive(arkTarget))
                arkTarget.Dispose();
            arkTarget = Building("ju_watchtower", strikeCell, enemy);
        }
        void MoveSetup()
        {
            movementOrigin = Arena(24, 24, new CPos(25, 34)) + new CVec(7, 5);
            for (var i = 0; i < TestUnits.Length; i++)
            {
                var actor = Spawn(TestUnits[i], movementOrigin + new CVec(i % 4 * 5, i / 4 * 5));
                movers.Add(actor);
                previous[actor] = actor.CenterPosition;
                directions[actor] = new HashSet<int>();
                facingErrors[actor] = 0;
                // Chained assignment resets the largest error, largest streak and current streak
                // to zero together.
                largestFacingErrors[actor] = largestFacingStreaks[actor] = facingStreaks[actor] = 0;
                restPositions[actor] = new HashSet<WPos>();
                restFacings[actor] = new HashSet<int>();
                // Stopped at once so movement starts only from the orders the scene issues later.
                world.IssueOrder(new Order("Stop", actor, false));
            }
            Focus(movementOrigin);
        }
        /// <summary>
        /// Reads each dictionary by indexer, so it needs the entries MoveSetup creates for the
        /// actor.
        /// </summary>
        object Locomotion(Actor actor) => new { actor.Info.Name, Directions = directions[actor].OrderBy(d => d), FacingErrors = facingErrors[actor], RestPositions = restPositions[actor].Count, LargestError = largestFacingErrors[actor], LargestStreak = largestFacingStreaks[actor], RestFacings = restFacings[actor].Count };
        void SetupConstruction()
        {
            var palace = Building(ActorType("ju_royal_camp", "eg_palace"), new CPos(8, 32));
            constructionCenter = palace.Location + new CVec(2, 2);
            // Queues are indexed by type; a later queue with the same type replaces an earlier
            // one.
            foreach (var queue in player.PlayerActor.TraitsImplementing<ProductionQueue>())
                queues[queue.Info.Type] = queue;
            var resources = player.PlayerActor.Trait<PlayerResources>();
            resources.GiveCash(50000);
            // Spending is measured from this baseline, taken after the cash grant.
            spentBefore = resources.Spent;
            // Fifteen items per faction with the well listed twice, ending with wall and both gate
            // orientations.
            buildingPlan = Babylon ? ["ba_well", "ba_well", "ba_storehouse", "ba_barracks", "ba_cavalry_yard", "ba_observatory", "ba_armory", "ba_temple_nebo", "ba_siege_works", "ba_workshop", "ba_ziggurat", "ba_gate_tower", "ba_wall", "ba_gate", "ba_gate_ns"]
                : Egypt ? ["eg_well", "eg_well", "eg_granary", "eg_levy_yard", "eg_chariot_yard", "eg_survey_house", "eg_armory", "eg_house_magicians", "eg_monument_works", "eg_workshop", "eg_temple_ra", "eg_guard_tower", "eg_wall", "eg_gate", "eg_gate_ns"]
                : ["ju_well", "ju_well", "ju_granary", "ju_muster", "ju_stable", "ju_scribe_house", "ju_armory", "ju_temple_court", "ju_siege_yard", "ju_repair_tent", "ju_tabernacle", "ju_watchtower", "ju_wall", "ju_gate", "ju_gate_ns"];
            // Sum of the Valued costs of every planned building plus every test unit, counting the
            // duplicate well twice.
            expectedSpend = buildingPlan.Concat(TestUnits).Sum(id => Info(id).TraitInfo<ZenlaTec.Mods.Common.Traits.ValuedInfo>().Cost);
            Focus(constructionCenter);
        }
        /// <summary>
        /// A building counts as busy while its queue refuses to start it.
        /// </summary>
        bool Busy(string id) => !Queue(id).CanBuild(Info(id));
        /// <summary>
        /// Counts only the pending type owned by the player whose id was not in the baseline taken
        /// before the order.
        /// </summary>
        bool NewBuilding(Actor actor) => actor.Owner == player && actor.Info.Name == pendingBuilding && !pendingBuildingBaseline.Contains(actor.ActorID);
        bool DoneItem(ProductionItem item) => item.Item == pendingBuilding && item.Done;
        Actor BuildWall(CPos cell) => Spawn(WallType, cell);
        /// <summary>
        /// Needs a blockedExitResults entry under the same key as the birth, or the indexer throws.
        /// </summary>
        object Birth(KeyValuePair<string, CovenantBirthTelemetry.Birth> p) => new { p.Value.Unit.ActorID, Product = p.Value.Producer.Info.Name, Cell = p.Value.Cell.ToString(), Blocked = blockedExitResults[p.Key] };
        void SetupWalls()
        {
            Clear();
            player.Shroud.ExploreAll();
            // Range minus one gives the distance between corner posts, and only spans of 6 to 8
            // are accepted.
            wallSpan = Info(WallType).TraitInfo<LineBuildInfo>().Range - 1;
            if (wallSpan < 6 || wallSpan > 8)
                throw new InvalidOperationException("Unsupported wall fixture range");
            // Four corners of a square of side wallSpan, listed clockwise on screen from the
            // origin.
            wallCorners = [new CVec(0, 0), new CVec(wallSpan, 0), new CVec(wallSpan, wallSpan), new CVec(0, wallSpan)];
            // With a span of at most 8 and a 3-cell inset, the far corner sits at 11, inside the
            // 15-cell arena.
            wallOrigin = Arena(15, 15, new CPos(30, 43), true) + new CVec(3, 3);
            Spawn(ActorType("ju_royal_camp", "eg_palace"), wallOrigin + new CVec(3, 3));
            Focus(wallOrigin + new CVec(4, 4));
        }
        bool Wall(Actor a) => a.Info.Name == WallType;
        /// <summary>
        /// A queue is ready when it can currently build the wall type.
        /// </summary>
        bool Ready(ProductionQueue q) => q.CanBuild(Info(WallType));
        bool Done(ProductionItem i) => i.Item == WallType && i.Done;
    }
}
