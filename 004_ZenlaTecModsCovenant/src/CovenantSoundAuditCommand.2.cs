/*
 * Audits Covenant sound cues and the period Foley assets. Cues resolved from the default rules
 * that fail CovenantSoundAudit.Original count as donor audio. Each manifest clip must match its
 * SHA-256 hash, decode as 16-bit mono 22050 Hz audio close to its listed duration, and yield PCM
 * data. The JSON report is printed only after every clip passes, and --check then fails if any
 * donor cue remains.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;

namespace ZenlaTec.Mods.Covenant
{
	public class CovenantSoundAuditCommand : IUtilityCommand
	{
		string IUtilityCommand.Name { get { return "--covenant-audit-sounds"; } }

		/// <summary>
		/// args[0] is the command name, so only a bare call or one followed by --check is accepted.
		/// </summary>
		bool IUtilityCommand.ValidateArguments(string[] args) { return args.Length == 1 || (args.Length == 2 && args[1] == "--check"); }

		[Desc("[--check]", "Audit resolved Covenant actor/weapon, voice and UI-notification sound files; reject donor audio in check mode.")]
		void IUtilityCommand.Run(Utility utility, string[] args)
		{
			Game.ModData = utility.ModData;
			var cues = CovenantSoundAudit.Collect(utility.ModData.DefaultRules);
			var donor = cues.Where(c => !CovenantSoundAudit.Original(c)).ToArray();
			using (var stream = utility.ModData.DefaultFileSystem.Open("covenant|audio-foley/manifest.json"))
			{
				using (var doc = JsonDocument.Parse(stream)) {
					var clips = doc.RootElement.GetProperty("clips").EnumerateArray().ToArray();
					if (clips.Length != 14 || clips.Select(c => c.GetProperty("id").GetString()).Distinct().Count() != 14)
						throw new InvalidDataException("Expected fourteen unique period Foley clips.");
					foreach (var clip in clips)
					{
						var file = clip.GetProperty("file").GetString();
						using (var audio = utility.ModData.DefaultFileSystem.Open(file))
						{
							// Hashing reads the stream to its end, so the position has to be reset
							// before decoding.
							using (var sha = SHA256.Create()) { var hash = Convert.ToHexString(sha.ComputeHash(audio)).ToLowerInvariant(); if (hash != clip.GetProperty("sha256").GetString()) throw new InvalidDataException("Foley file hash mismatch: " + file); }
							audio.Position = 0;
							ISoundFormat sound = null;
							// The stream is rewound before each loader because a rejected parse
							// may leave it advanced; sound stays null if no loader accepts the
							// file.
							foreach (var loader in utility.ModData.SoundLoaders) { audio.Position = 0; if (loader.TryParseSound(audio, out sound)) break; }
							using (sound)
							{
								// The duration may differ by up to 0.02 s either way: a manifest
								// value of 1.50 passes for a decode of 1.515 but not for one of
								// 1.53.
								if (sound == null || sound.Channels != 1 || sound.SampleRate != 22050 || sound.SampleBits != 16 || Math.Abs(sound.LengthInSeconds - clip.GetProperty("duration").GetDouble()) > .02) throw new InvalidDataException("Invalid native Foley decode: " + file);
								using (var pcm = sound.GetPCMInputStream())
								{
									if (pcm.ReadByte() < 0) throw new InvalidDataException("Empty Foley decode: " + file);
									// Draining the rest of the stream forces a full decode, so a
									// clip that fails partway through also throws.
									pcm.CopyTo(Stream.Null);
								}
							}
						}
					}

					Console.WriteLine(JsonSerializer.Serialize(new { pass = donor.Length == 0, resolvedCueCount = cues.Count, distinctFiles = cues.Select(c => c.File).Distinct().Count(), foleyClipCount = clips.Length, inaccessibleFiles = donor, records = cues, scope = "Resolved Judah/Egypt/Babylon/support actors, their weapons/projectiles/warheads, active voices and global notifications; not inaccessible donor actors or arbitrary user-map scripts." }));
					// The report is written first, so check mode still prints it before failing.
					if (args.Length == 2 && donor.Length != 0) throw new InvalidDataException("Inherited donor audio remains on playable routes.");
				}
			}
		}
	}
}
