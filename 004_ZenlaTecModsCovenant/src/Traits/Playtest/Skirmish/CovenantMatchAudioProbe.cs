using System.Collections.Generic;
using System.Linq;

namespace ZenlaTec.Mods.Covenant.Traits;

// Test-only: samples the match's music channel as the skirmish runs, without starting or changing a track.
internal sealed class CovenantMatchAudioProbe
{
	readonly List<object> samples = [];
	readonly HashSet<string> heard = [];
	int playingSamples;

	/// <summary>The newest sample, taken every 250 ticks with the skirmish's own samples.</summary>
	public object Latest { get; private set; }

	public void Tick(int tick)
	{
		if (Game.Sound.CurrentMusic != null)
			heard.Add(Game.Sound.CurrentMusic.Filename);
		if (tick % 250 != 0)
			return;
		if (Game.Sound.MusicPlaying)
			playingSamples++;
		Latest = new { tick, track = Game.Sound.CurrentMusic?.Filename, playing = Game.Sound.MusicPlaying, seek = Game.Sound.MusicSeekPosition };
		samples.Add(Latest);
	}

	public object Report => new { sampled = samples.Count, playingSamples, tracks = heard.OrderBy(t => t).ToArray(), samples };
}
