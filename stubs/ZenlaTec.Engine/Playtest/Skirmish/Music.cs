// Stand-in for the engine's music: tracks from the mod's `Music` rules, a playlist world trait and a
// music channel in Sound whose stream advances with the game's run time (no audio device here).
using ZenlaTec.GameRules;
using ZenlaTec.Traits;

namespace ZenlaTec.GameRules
{
	public partial class MusicInfo
	{
		public readonly string Filename;
		public readonly string Title;
		public readonly int Length;
		public readonly bool Exists;

		public MusicInfo(string key, MiniYaml yaml)
		{
			var nodes = yaml.Nodes.ToDictionary(n => n.Key, n => n.Value.Value);
			Title = nodes.GetValueOrDefault("Title") ?? yaml.Value ?? key;
			Filename = nodes.GetValueOrDefault("Filename") ?? key + ".wav";
			// A track whose Length is missing or not an integer gets 0 and counts as not existing.
			// PlayMusicThen then stops the music instead of playing it.
			Length = int.TryParse(nodes.GetValueOrDefault("Length"), out var length) ? length : 0;
			Exists = Length > 0;
		}
	}
}

namespace ZenlaTec
{
	public partial class Manifest
	{
		public string[] Music => Yaml.TryGetValue("Music", out var y) ? y.Nodes.Select(n => n.Key).ToArray() : Array.Empty<string>();
	}

	public partial class Ruleset
	{
		IReadOnlyDictionary<string, MusicInfo> music;

		/// <summary>The tracks of the files mod.yaml lists under Music: `key: Title` with Filename and Length (seconds).</summary>
		public IReadOnlyDictionary<string, MusicInfo> Music => music ??= Game.ModData.Manifest.Music
			.SelectMany(f =>
			{
				using var s = Game.ModData.DefaultFileSystem.Open(f);
				return MiniYaml.FromStream(s, f);
			}).ToDictionary(n => n.Key, n => new MusicInfo(n.Key, n.Value));
	}

	public partial class Sound
	{
		/// <summary>The music channel: its stream position moves with Game.RunTime while it plays.</summary>
		sealed class MusicStream : ISound
		{
			public readonly MusicInfo Track;
			long startedAt;
			float pausedAt;
			public bool Playing { get; private set; }
			public string Name => Track.Filename;
			public MusicStream(MusicInfo track) { Track = track; Resume(); }
			/// <summary>
			/// Position follows Game.RunTime, read as milliseconds, rather than any audio. For
			/// example, resumed at RunTime 2000 with pausedAt 3, it reads 5.5 at RunTime 4500,
			/// capped at Track.Length.
			/// </summary>
			public float Position => Math.Min(Playing ? pausedAt + (Game.RunTime - startedAt) / 1000f : pausedAt, Track.Length);
			public bool Complete => Position >= Track.Length;
			public void Pause() { pausedAt = Position; Playing = false; }
			public void Resume() { startedAt = Game.RunTime; Playing = true; }
		}

		MusicStream music;
		public MusicInfo CurrentMusic => music?.Track;
		public bool MusicPlaying => music != null && music.Playing && !music.Complete;
		public float MusicSeekPosition => music?.Position ?? 0;

		/// <summary>
		/// The then callback is ignored here, so a finished track never starts the next one.
		/// MusicPlaylist's GetNextSong chain does not run on its own.
		/// </summary>
		public void PlayMusicThen(MusicInfo track, Action then)
		{
			music = track == null || !track.Exists ? null : new MusicStream(track);
			Game.World?.Log($"MUSIC {(music == null ? "stopped" : "playing " + track.Filename)}");
		}

		public void PauseMusic() => music?.Pause();
		public void PlayMusic() { if (music != null && !music.Playing) music.Resume(); }
		public void StopMusic() => PlayMusicThen(null, null);
	}

	public partial class GameSettings
	{
		public partial class SoundSettings { public float MusicVolume = 0.5f; }
	}
}

namespace ZenlaTec.Mods.Common.Traits
{
	[TraitLocation(SystemActors.World)]
	public partial class MusicPlaylistInfo : TraitInfo
	{
		public readonly string StartingMusic = null;
		public override object Create(ActorInitializer init) => new MusicPlaylist(init.World, this);
	}

	/// <summary>Plays the starting track once the world is loaded, then the tracks of the rules in order.</summary>
	public partial class MusicPlaylist : IWorldLoaded
	{
		readonly MusicPlaylistInfo info;
		readonly MusicInfo[] playlist;
		MusicInfo current;

		public MusicPlaylist(World world, MusicPlaylistInfo info)
		{
			this.info = info;
			playlist = world.Map.Rules.Music.Values.Where(t => t.Exists).ToArray();
		}

		void IWorldLoaded.WorldLoaded(World w, ZenlaTec.Graphics.WorldRenderer wr)
		{
			if (info.StartingMusic != null && w.Map.Rules.Music.TryGetValue(info.StartingMusic, out var start))
				Play(start);
		}

		public MusicInfo[] AvailablePlaylist() => playlist;
		public void Play(MusicInfo music) { current = music; Game.Sound.PlayMusicThen(music, () => Play(GetNextSong())); }
		public void Stop() { current = null; Game.Sound.StopMusic(); }
		MusicInfo Step(int by) => playlist.Length == 0 ? null : playlist[(Array.IndexOf(playlist, current) + by + playlist.Length) % playlist.Length];
		public MusicInfo GetNextSong() => Step(1);
		public MusicInfo GetPrevSong() => Step(-1);
	}
}

namespace ZenlaTec.Traits
{
	public partial interface INotifyPlayerDisconnected { void PlayerDisconnected(Actor self, Player p); }
	public partial interface INotifyGameLoaded { void GameLoaded(World world); }
}
