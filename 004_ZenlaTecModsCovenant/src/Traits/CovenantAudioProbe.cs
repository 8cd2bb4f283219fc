/*
 * Plays a fixed set of audio cues one at a time during a scripted run and checks that every clip
 * in the loaded manifests was played. The constructor builds a clip-duration map from the
 * manifests chosen by the egypt and babylon flags. At tick 25, Tick defers Prepare to the end of
 * the frame. Prepare clears actors that have health, builds the cue list and sets endTick. Later
 * calls to Tick play one cue each time the tick reaches nextTick, spacing cues by clip length.
 * Passed and Report read the results collected from those plays.
 */
using System.Collections.Generic;
using System.Linq;
using ZenlaTec;
using ZenlaTec.Mods.Common.Traits;
using ZenlaTec.Primitives;
using ZenlaTec.Traits;

namespace ZenlaTec.Mods.Covenant.Traits
{
	internal sealed class CovenantAudioProbe
	{
		readonly World world;
		readonly Player player;
		readonly bool egypt;
		readonly bool babylon;
		readonly List<Cue> cues = [];
		readonly List<object> results = [];
		readonly HashSet<string> covered = [];
		/// <summary>
		/// Maps clip id to length in seconds. It sets cue spacing and is the full set that Passed
		/// compares against the covered clips.
		/// </summary>
		readonly Dictionary<string, double> durations;
		/// <summary>
		/// Starts past the tick-25 preparation, so the first cue can play from tick 75.
		/// </summary>
		int nextTick = 75;
		int endTick = int.MaxValue;
		int index;
		bool prepared, allPlayed = true, legacySilent;

		sealed record Cue(string Route, string Name, string Clip, System.Func<bool> Play);

		public int EndTick => endTick;

		public CovenantAudioProbe(World world, Player player, bool egypt = false, bool babylon = false)
		{
			this.world = world;
			this.player = player;
			this.egypt = egypt;
			this.babylon = babylon;
			// In base mode every clip is kept. With egypt or babylon set, speech clips are dropped
			// unless their id starts with "cc-announce-". An id repeated in any later manifest
			// makes Add throw.
			using (var stream = Game.ModData.DefaultFileSystem.Open("covenant|audio/manifest.json"))
			using (var manifest = System.Text.Json.JsonDocument.Parse(stream))
				durations = manifest.RootElement.GetProperty("clips").EnumerateArray()
					.Where(c => (!egypt && !babylon) || c.GetProperty("kind").GetString() != "speech"
						|| c.GetProperty("id").GetString().StartsWith("cc-announce-", System.StringComparison.Ordinal))
					.ToDictionary(c => c.GetProperty("id").GetString(), c => c.GetProperty("duration").GetDouble());
			using (var stream = Game.ModData.DefaultFileSystem.Open("covenant|audio-egypt/announcer-manifest.json"))
			using (var manifest = System.Text.Json.JsonDocument.Parse(stream))
				foreach (var c in manifest.RootElement.GetProperty("clips").EnumerateArray())
					durations.Add(c.GetProperty("id").GetString(), c.GetProperty("duration").GetDouble());
			using (var stream = Game.ModData.DefaultFileSystem.Open("covenant|audio-water/manifest.json"))
			using (var manifest = System.Text.Json.JsonDocument.Parse(stream))
				foreach (var c in manifest.RootElement.GetProperty("clips").EnumerateArray())
					durations.Add(c.GetProperty("id").GetString(), c.GetProperty("duration").GetDouble());
			using (var stream = Game.ModData.DefaultFileSystem.Open("covenant|audio-foley/manifest.json"))
			using (var manifest = System.Text.Json.JsonDocument.Parse(stream))
				foreach (var c in manifest.RootElement.GetProperty("clips").EnumerateArray())
					durations.Add(c.GetProperty("id").GetString(), c.GetProperty("duration").GetDouble());
			if (egypt || babylon)
			{
				// Babylon reads only the egypt effects manifest, while egypt also reads the egypt
				// main manifest. The return then skips the expansion manifest.
				foreach (var file in babylon ? new[] { "effects-manifest" } : new[] { "manifest", "effects-manifest" })
				using (var stream = Game.ModData.DefaultFileSystem.Open("covenant|audio-egypt/" + file + ".json"))
				using (var manifest = System.Text.Json.JsonDocument.Parse(stream))
					foreach (var c in manifest.RootElement.GetProperty("clips").EnumerateArray())
						durations.Add(c.GetProperty("id").GetString(), c.GetProperty("duration").GetDouble());
				if (babylon)
					using (var stream = Game.ModData.DefaultFileSystem.Open("covenant|audio-babylon/manifest.json"))
					using (var manifest = System.Text.Json.JsonDocument.Parse(stream))
						foreach (var c in manifest.RootElement.GetProperty("clips").EnumerateArray())
							durations.Add(c.GetProperty("id").GetString(), c.GetProperty("duration").GetDouble());
				return;
			}
			// Reached only when neither egypt nor babylon is set.
			using (var stream = Game.ModData.DefaultFileSystem.Open("covenant|audio-expansion/manifest.json"))
			using (var manifest = System.Text.Json.JsonDocument.Parse(stream))
				foreach (var c in manifest.RootElement.GetProperty("clips").EnumerateArray())
					durations.Add(c.GetProperty("id").GetString(), c.GetProperty("duration").GetDouble());
		}

		void Prepare()
		{
			// The matching actors are copied to an array first, so disposing them does not change
			// the sequence being enumerated.
			foreach (var actor in world.Actors.Where(a => a.Info.HasTraitInfo<HealthInfo>()).ToArray())
				actor.Dispose();
			var rules = world.Map.Rules;
			// Notifications with no clips are skipped. Single throws if one lists more than one
			// clip. Ordering by key keeps the cue order the same on every run.
			foreach (var n in rules.Notifications["speech"].Notifications.Where(n => n.Value.Length != 0).OrderBy(n => n.Key))
			{
				var name = n.Key;
				cues.Add(new Cue("notification", name, n.Value.Single(),
					() => Game.Sound.PlayNotification(rules, null, "Speech", name, player.Faction.InternalName)));
			}
			foreach (var n in rules.Notifications["sounds"].Notifications.Where(n => n.Value.Length != 0).OrderBy(n => n.Key))
			{
				var name = n.Key;
				cues.Add(new Cue("ui-notification", name, n.Value.Single(),
					() => Game.Sound.PlayNotification(rules, null, "Sounds", name, null)));
			}
			var voices = new HashSet<string>();
			var points = 0;
			foreach (var type in babylon ? CovenantBabylonRoster.Units : egypt ? CovenantEgyptRoster.Units : CovenantRoster.Units)
			{
				var info = rules.Actors[type];
				var mobile = info.TraitInfo<MobileInfo>();
				// Units are spaced along row 35 at x = 15, 18, 21 and so on. Each goes to the
				// first cell within radius 10 it can enter; First throws if there is none.
				var position = new CPos(15 + points++ * 3, 35);
				var cell = world.Map.FindTilesInCircle(position, 10)
					.First(c => mobile.CanEnterCell(world, null, c, SubCell.FullCell, null, BlockedByActor.All));
				var unit = world.CreateActor(type, new TypeDictionary { new OwnerInit(player), new LocationInit(cell) });
				world.IssueOrder(new Order("Stop", unit));
				var voice = unit.Trait<IVoiced>();
				foreach (var voiceLine in rules.Voices[voice.VoiceSet.ToLowerInvariant()].Voices.OrderBy(v => v.Key))
				{
					var clip = voiceLine.Value.Single();
					// A clip that an earlier voice line already queued is skipped, except for
					// Select, so every unit still gets a Select cue.
					if (!voices.Add(clip) && voiceLine.Key != "Select")
						continue;
					var key = voiceLine.Key;
					cues.Add(new Cue("unit-voice", type + ":" + key, clip,
						() => voice.PlayVoice(unit, key, player.Faction.InternalName)));
				}
			}

			// Any manifest clip that no cue has reached becomes an effect cue, played directly as
			// a .wav file. It counts as played when Play returns non-null.
			foreach (var clip in durations.Keys
				.Where(id => !cues.Any(c => c.Clip == id)).OrderBy(id => id))
				cues.Add(new Cue("effect", clip, clip,
					() => Game.Sound.Play(SoundType.UI, clip + ".wav") != null));
			// A cue lasts its clip length plus 0.35 s, rounded up to 0.04 s ticks. For example,
			// 1.2 s gives 38.75, which becomes 39 ticks. The total plus 100 must not exceed 7000.
			endTick = 100 + cues.Sum(c => (int)System.Math.Ceiling((durations[c.Clip] + .35) / .04));
			if (endTick > 7000)
				throw new System.InvalidOperationException("Audio fixture exceeds its bounded playback budget");
			// Holds only if AbombReady, CashTickUp and CashTickDown have no clips and playing each
			// of them reports nothing played.
			legacySilent = rules.Notifications["speech"].Notifications["AbombReady"].Length == 0
				&& !Game.Sound.PlayNotification(rules, null, "Speech", "AbombReady", null)
				&& new[] { "CashTickUp", "CashTickDown" }.All(name =>
					rules.Notifications["sounds"].Notifications[name].Length == 0
					&& !Game.Sound.PlayNotification(rules, null, "Sounds", name, null));
			prepared = true;
		}

		public void Tick(int ticks)
		{
			// Preparation runs at frame end, so prepared stays false, and no cue plays, until a
			// later tick.
			if (ticks == 25)
				world.AddFrameEndTask(_ => Prepare());
			if (!prepared || index >= cues.Count || ticks < nextTick)
				return;
			var cue = cues[index++];
			// nextTick advances as soon as the cue is taken. Playback and result recording happen
			// after the tick, using the tick value captured here.
			nextTick += (int)System.Math.Ceiling((durations[cue.Clip] + .35) / .04);
			Game.RunAfterTick(() =>
			{
				var played = cue.Play();
				allPlayed &= played;
				covered.Add(cue.Clip);
				results.Add(new { t = ticks, cue.Route, cue.Name, cue.Clip, played });
			});
		}

		/// <summary>
		/// Needs every cue taken and recorded, every play to have succeeded, the covered clips to
		/// equal the manifest keys exactly, and sound enabled with volume above zero.
		/// </summary>
		public bool Passed => prepared && index == cues.Count && results.Count == cues.Count
			&& allPlayed && legacySilent && covered.SetEquals(durations.Keys)
			&& !Game.Sound.DisableAllSounds && !Game.Sound.DisableWorldSounds && Game.Settings.Sound.SoundVolume > 0f;

		/// <summary>
		/// Reports coverage against the manifest size, the planned end tick and each recorded play.
		/// </summary>
		public object Report => new
		{
			ok = Passed, covered = covered.Count, manifest = durations.Count,
			legacySilent, simulationTicks = endTick, samples = results,
			boundary = "Not performed: playback routing and technical checks only."
		};

	}
}
