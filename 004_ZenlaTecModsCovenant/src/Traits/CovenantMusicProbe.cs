/*
 * Runs a scripted music playback check against the real sound system. The constructor requires a
 * playlist of exactly five Judah tracks. Tick must be called with every world tick; it defers its
 * work to after the tick and, at fixed tick offsets, plays tracks, pauses, resumes, skips and
 * stops. At each checkpoint Record checks the expected track and the global sound state, logs one
 * JSON line and adds the result. Passed is true only when all eleven scheduled checks ran and none
 * failed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using ZenlaTec.Mods.Common.Traits;

namespace ZenlaTec.Mods.Covenant.Traits;

// Test-only: starts tracks through the normal playlist and verifies real native stream/control state.
internal sealed class CovenantMusicProbe
{
	readonly World world;
	readonly MusicPlaylist playlist;
	readonly GameRules.MusicInfo[] tracks;
	readonly List<object> results = [];
	int checks;
	bool allPassed = true;
	float pausedAt;
	GameRules.MusicInfo next;

	public CovenantMusicProbe(World world)
	{
		this.world = world;
		playlist = world.WorldActor.Trait<MusicPlaylist>();
		tracks = playlist.AvailablePlaylist();
		// Throws if there are not exactly five tracks or if any filename lacks the cc-judah-
		// prefix.
		if (tracks.Length != 5 || tracks.Any(t => !t.Filename.StartsWith("cc-judah-", StringComparison.Ordinal)))
			throw new InvalidOperationException("Music fixture requires exactly five Judah tracks.");
	}

	void Record(int tick, string action, GameRules.MusicInfo expected, bool condition)
	{
		// Reads private fields of the sound objects by reflection for diagnostics only. If a field
		// is missing, the value becomes null and the related observation entries are null, without
		// affecting pass or fail.
		var music = typeof(Sound).GetField("music", BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(Game.Sound) as ISound;
		var task = music?.GetType().GetField("playTask", BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(music) as System.Threading.Tasks.Task;
		// A check passes only if its own condition holds, sound is not globally disabled, music
		// volume is above zero and the current music is the expected entry. For the stop check,
		// "expected" is null, so current music must also be null.
		var ok = condition && !Game.Sound.DisableAllSounds && Game.Settings.Sound.MusicVolume > 0 &&
			Game.Sound.CurrentMusic == expected;
		// A single failure keeps allPassed false for the rest of the run.
		allPassed &= ok;
		checks++;
		var observation = new { tick, action, expected = expected?.Filename, actual = Game.Sound.CurrentMusic?.Filename,
			playing = Game.Sound.MusicPlaying, seek = Game.Sound.MusicSeekPosition, complete = (bool?)music?.Complete,
			playTask = task?.Status.ToString(), playError = task?.Exception?.ToString(), passed = ok };
		results.Add(observation);
		Console.WriteLine("COVENANT_MUSIC_CHECK " + JsonSerializer.Serialize(observation));
	}

	public void Tick(int tick)
	{
		// Operate at the same tick boundary the native Music trait uses, avoiding one-tick probe races.
		Game.RunAfterTick(() =>
		{
		// Logs startup progress at ticks 25, 75, 125, 175 and 225, before the first recorded check
		// at 250.
		if (tick <= 225 && tick % 50 == 25)
			Console.WriteLine("COVENANT_MUSIC_STARTUP " + JsonSerializer.Serialize(new { tick, seek = Game.Sound.MusicSeekPosition, playing = Game.Sound.MusicPlaying }));
		if (tick == 250)
			Record(tick, "automatic-start", world.Map.Rules.Music["cc-judah-march"], Game.Sound.MusicPlaying && Game.Sound.MusicSeekPosition > 0);
		// Pause/resume scenario: all five real streams, three seconds each, covering
		// intro receiver/header, tag lengths, header/frame decode, stream seeking and repeated starts.
		var phase = tick - 200;
		for (var i = 0; i < tracks.Length; i++)
		{
			if (phase == 75 + i * 200)
				playlist.Play(tracks[i]);
			if (phase == 200 + i * 200)
				Record(tick, "stream-track", tracks[i], Game.Sound.MusicPlaying && Game.Sound.MusicSeekPosition >= 3);
		}
		if (phase == 1100) { Game.Sound.PauseMusic(); pausedAt = Game.Sound.MusicSeekPosition; }
		// The last streamed track is still the current one. The seek position must stay within 0.1
		// of where the pause happened.
		if (phase == 1125) Record(tick, "pause", tracks[^1], !Game.Sound.MusicPlaying && Math.Abs(Game.Sound.MusicSeekPosition - pausedAt) < .1);
		if (phase == 1150) Game.Sound.PlayMusic();
		if (phase == 1225) Record(tick, "resume", tracks[^1], Game.Sound.MusicPlaying && Game.Sound.MusicSeekPosition > pausedAt + 1);
		if (phase == 1250) { next = playlist.GetNextSong(); playlist.Play(next); }
		// The next song must exist and differ from the last track that was playing.
		if (phase == 1300) Record(tick, "next", next, next != null && next != tracks[^1] && Game.Sound.MusicPlaying && Game.Sound.MusicSeekPosition > 0);
		// Previous from the "next" song is expected to return to the last streamed track, which
		// the check at phase 1375 then verifies.
		if (phase == 1325) playlist.Play(playlist.GetPrevSong());
		if (phase == 1375) Record(tick, "previous", tracks[^1], Game.Sound.MusicPlaying && Game.Sound.MusicSeekPosition > 0);
		if (phase == 1400) playlist.Stop();
		if (phase == 1425) Record(tick, "stop", null, !Game.Sound.MusicPlaying);
		});
	}

	/// <summary>
	/// The final check runs at tick 1625. If the caller stops earlier or skips a checkpoint tick,
	/// fewer than 11 checks exist and the probe fails even when every recorded check passed.
	/// </summary>
	public bool Passed => allPassed && checks == 11;
	public object Report => new { Passed, checks, scheduled = 11, tracks = tracks.Select(t => new { t.Filename, t.Title, t.Length, t.Exists }), results,
		note = "Automatic startup; five short real native streams; pause/resume and next/previous/stop controls. Full decoding is separate; no listening or end-of-track autoplay acceptance claimed." };
}
