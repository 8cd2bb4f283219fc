/*
 * Audits the mod's sound setup from the command line. It gathers the sound cues that
 * CovenantSoundAudit.Collect resolves from the default rules and splits off those that
 * CovenantSoundAudit.Original rejects as donor cues. It then checks every clip in the Foley
 * manifest by hash and by decoding it through the mod's sound loaders. Any Foley problem throws
 * before the JSON report is written.
 */
namespace ZenlaTec.Mods.Covenant;

using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using ZenlaTec.Graphics;
using ZenlaTec.Mods.Common.Projectiles;
using ZenlaTec.Mods.Common.Warheads;
using ZenlaTec.Traits;

/// <summary>
/// Enumerates the deterministic sound cues reachable from the playable Judah, Kemet and
/// Babylon rules while rejecting Covenant's inherited donor voice and sound families.
/// </summary>
public class CovenantSoundAuditCommand : IUtilityCommand
{
	string IUtilityCommand.Name => "--covenant-audit-sounds";

	/// <summary>
	/// Accepts one argument, or two when the second is --check; the two-argument form enables the
	/// donor failure at the end of Run.
	/// </summary>
	bool IUtilityCommand.ValidateArguments(string[] args)
		=> args.Length == 1 || (args.Length == 2 && args[1] == "--check");

	[Desc("[--check]", "Audit resolved Covenant actor/weapon, voice and UI-notification sound files; reject donor audio in check mode.")]
	void IUtilityCommand.Run(Utility utility, string[] args)
	{
		// Set first because every lookup below, including the manifest and the sound loaders, goes
		// through Game.ModData.
		Game.ModData = utility.ModData;
		var cues = CovenantSoundAudit.Collect(Game.ModData.DefaultRules);
		var donors = cues.Where(c => !CovenantSoundAudit.Original(c)).ToArray();

		using (var stream = Game.ModData.DefaultFileSystem.Open("covenant|audio-foley/manifest.json"))
		{
			using var document = JsonDocument.Parse(stream);
			var clips = document.RootElement.GetProperty("clips").EnumerateArray().ToArray();
			// The manifest must list fourteen clips with fourteen distinct ids, so a duplicate id
			// or a missing or extra entry fails the whole audit.
			if (clips.Length != 14 || clips.Select(c => c.GetProperty("id").GetString()).Distinct().Count() != 14)
				throw new InvalidDataException("Expected fourteen unique period Foley clips.");
			foreach (var clip in clips)
			{
				var path = clip.GetProperty("file").GetString();
				using var clipStream = Game.ModData.DefaultFileSystem.Open(path);
				using var sha = System.Security.Cryptography.SHA256.Create();
				// Lowercased hex makes the digest an exact string match for the manifest's sha256
				// value.
				var hash = Convert.ToHexString(sha.ComputeHash(clipStream)).ToLowerInvariant();
				if (hash != clip.GetProperty("sha256").GetString())
					throw new InvalidDataException($"Foley file hash mismatch: {path}");
				clipStream.Position = 0;
				ISoundFormat format = null;
				// Hashing consumed the stream, so each loader gets it rewound to the start; the
				// first loader that parses it ends the loop.
				foreach (var loader in Game.ModData.SoundLoaders)
				{
					clipStream.Position = 0;
					if (loader.TryParseSound(clipStream, out format))
						break;
				}

				using (format)
				{
					// For example, a manifest duration of 1.50 accepts a decoded length of 1.49
					// but rejects 1.53.
					if (format == null || format.Channels != 1 || format.SampleRate != 22050 || format.SampleBits != 16
						|| Math.Abs(format.LengthInSeconds - clip.GetProperty("duration").GetDouble()) > 0.02d)
					{
						throw new InvalidDataException($"Invalid native Foley decode: {path}");
					}

					using var pcm = format.GetPCMInputStream();
					// Reading one byte shows the decoder yields audio, and draining the rest
					// forces a decode error anywhere in the clip to be raised during the audit.
					if (pcm.ReadByte() < 0)
						throw new InvalidDataException($"Empty Foley decode: {path}");
					pcm.CopyTo(Stream.Null);
				}
			}

			Console.WriteLine(JsonSerializer.Serialize(new
			{
				period_safe = donors.Length == 0,
				cue_count = cues.Count,
				sound_file_count = cues.Select(c => c.File).Distinct().Count(),
				foley_cue_count = clips.Length,
				inherited_donor_cues = donors,
				all_cues = cues,
				coverage = "Resolved Judah/Egypt/Babylon/support actors, their weapons/projectiles/warheads, active voices and global notifications; not inaccessible donor actors or arbitrary user-map scripts.",
			}));
			// The report is printed before this check, so the list of donor cues is still output
			// when check mode fails.
			if (args.Length == 2 && donors.Length != 0)
				throw new InvalidDataException("Inherited donor audio remains on playable routes.");
		}
	}
}
