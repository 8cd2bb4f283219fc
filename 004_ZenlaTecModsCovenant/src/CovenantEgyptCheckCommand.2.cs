/*
 * Registers two command-line utility commands: the Egypt check supplies only its name and argument
 * rule here, while the expansion check is complete. The expansion check loads the mod's default
 * rules and asserts a fixed set of roster, weapon, trait, production and power values. It then
 * reads an audio manifest from the mod file system and matches its voice routing against the
 * rules. For each clip it checks a SHA-256 hash and requires some engine sound loader to decode
 * it. Checks run in order, the first failure throws InvalidDataException, and only a full pass
 * prints a JSON summary.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using ZenlaTec.Mods.Common.Traits;

namespace ZenlaTec.Mods.Covenant
{
	public partial class CovenantEgyptCheckCommand : IUtilityCommand
	{
		string IUtilityCommand.Name { get { return "--covenant-check-egypt"; } }
		/// <summary>
		/// Accepts only an argument array of exactly one element.
		/// </summary>
		bool IUtilityCommand.ValidateArguments(string[] args) { return args.Length == 1; }
	}

	/// <summary>
	/// Shares the one-argument rule with the Egypt check; Run never reads the argument itself.
	/// </summary>
	public class CovenantExpansionCheckCommand : IUtilityCommand
	{
		string IUtilityCommand.Name { get { return "--covenant-check-expansion"; } }
		bool IUtilityCommand.ValidateArguments(string[] args) { return args.Length == 1; }

		[Desc("Validate the approved expanded Judah roster using resolved native engine traits and decoded audio.")]
		void IUtilityCommand.Run(Utility utility, string[] args)
		{
			// Every check goes through this helper, so the first false condition ends Run before
			// any later check or the JSON output.
			static void Require(bool condition, string message) { if (!condition) throw new InvalidDataException(message); }
			// Sets the global Game.ModData to the utility's ModData before any rules are read.
			var modData = Game.ModData = utility.ModData;
			var rules = modData.DefaultRules;
			var actor = (string id) => rules.Actors[id];
			// One voice set per roster unit, in roster order; reused for the distinctness test and
			// the final checkedVoices count.
			var voices = Traits.CovenantRoster.Units.Select(id => actor(id).TraitInfo<VoicedInfo>().VoiceSet).ToArray();
			// Both parts must hold: 16 units whose voice sets are all different. Sixteen units
			// sharing only fifteen distinct sets fails.
			Require(Traits.CovenantRoster.Units.Length == 16 && voices.Distinct().Count() == 16, "Sixteen distinct unit-role voice sets are required.");
			// Ordinal and case-sensitive, so only ids containing lowercase "chariot" are rejected.
			Require(!Traits.CovenantRoster.Units.Any(id => id.Contains("chariot", StringComparison.Ordinal)), "Judah must not have chariots.");

			foreach (var id in new[] { "covenantspear", "covenantsword", "covenantmightysword", "covenantjudahmightysword" })
			{
				int range = rules.Weapons[id].Range.Length;
				// ZenlaTec measures range in WDist, at 1024 per cell. A diagonal neighbour sits
				// about 1024 × √2 ≈ 1448 away, and 1536 is one and a half cells, so this band
				// reaches corner cells but not a second ring.
				Require(range >= 1448 && range <= 1536, "Melee reach must include diagonal neighbor cells without extending beyond adjacent cells: " + id);
			}
			// The armament's weapon name is lowercased before it is used as the key into the
			// weapons table.
			var mighty = rules.Weapons[actor("ju_mighty_man").TraitInfo<ArmamentInfo>().Weapon.ToLowerInvariant()];
			// Single throws if the weapon has no SpreadDamageWarhead or has more than one.
			var mightyWarhead = mighty.Warheads.OfType<ZenlaTec.Mods.Common.Warheads.SpreadDamageWarhead>().Single();
			Require(actor("ju_mighty_man").TraitInfo<HealthInfo>().HP == 20000
				&& actor("ju_mighty_man").TraitInfo<MobileInfo>().Speed == 60
				&& mighty.ReloadDelay == 24 && mightyWarhead.Damage == 3600 && mightyWarhead.Versus["Wood"] == 25 && mightyWarhead.Versus["Concrete"] == 10,
				"Judah elite balance changed; rerun the native combat balance fixture.");
			// Each tuple is (weapon id, damage, reload delay). Both weapons must also keep the
			// same Versus percentages, which differ from the Judah elite's Wood 25 and Concrete
			// 10.
			foreach (var expected in new[] { ("covenantegyptroyalaxe", 3000, 22), ("covenantbabylonroyalsword", 4300, 26) })
			{
				var weapon = rules.Weapons[expected.Item1];
				var warhead = weapon.Warheads.OfType<ZenlaTec.Mods.Common.Warheads.SpreadDamageWarhead>().Single();
				Require(warhead.Damage == expected.Item2
					&& weapon.ReloadDelay == expected.Item3
					&& warhead.Versus["Wood"] == 45
					&& warhead.Versus["Light"] == 80
					&& warhead.Versus["Heavy"] == 35
					&& warhead.Versus["Concrete"] == 20,
					"Judah-only elite adjustment leaked into another faction: " + expected.Item1);
			}
			Require(!actor("ju_priest").HasTraitInfo<ArmamentInfo>() && actor("ju_priest").HasTraitInfo<ProximityExternalConditionInfo>(), "Priest must encourage, not heal or attack.");
			Require(actor("ju_healer").TraitInfo<ArmamentInfo>().Weapon == "CovenantCare", "Healer must use native allied medical care.");
			Require(actor("ju_covered_wagon").TraitInfo<CargoInfo>().MaxWeight == 4 && !actor("ju_covered_wagon").HasTraitInfo<ArmamentInfo>(), "Covered Wagon must carry four infantry and remain unarmed.");
			// Passes only when the cargo info is the CovenantWagonCargoInfo subtype and
			// EjectOnDeath is set.
			Require(actor("ju_covered_wagon").TraitInfo<CargoInfo>() is Traits.CovenantWagonCargoInfo && actor("ju_covered_wagon").TraitInfo<CargoInfo>().EjectOnDeath, "Wagon ejection must use free native infantry subcells.");
			foreach (var id in new[] { "ju_covered_wagon", "ju_camp_wagon", "ju_ark_procession" })
				Require(actor(id).TraitInfo<MobileInfo>().Locomotor == "wagon", "Non-crushing locomotor missing: " + id);
			// Looks up the shared "wagon" locomotor on the world actor; Single throws if none or
			// several carry that name.
			var wagon = rules.Actors["world"].TraitInfos<LocomotorInfo>().Single(l => l.Name == "wagon");
			Require(!wagon.Crushes.Contains("infantry"), "Military wagons must not inherit tank infantry crushing.");
			Require(actor("ju_camp_wagon").TraitInfo<TransformsInfo>().IntoActor == "ju_royal_camp", "Camp Wagon must deploy into Royal Camp.");
			Require(actor("ju_royal_camp").TraitInfos<ProductionInfo>().Any(p => p.Produces.Contains("Building") && p.Produces.Contains("Defense")), "Royal Camp construction missing.");
			// All is true for an empty sequence, so a granary with no ProductionInfo at all also
			// passes.
			Require(actor("ju_granary").TraitInfos<ProductionInfo>().All(p => !p.Produces.Contains("Building") && !p.Produces.Contains("Defense")), "Granary still constructs the base.");
			Require(actor("ju_ambusher").HasTraitInfo<CloakInfo>() && actor("ju_ambusher").HasTraitInfo<GrantConditionOnTerrainInfo>(), "Ambusher camouflage must require terrain.");
			Require(actor("ju_scout_rider").TraitInfos<DetectCloakedInfo>().Any(d => d.DetectionTypes.Contains("Camouflage")), "Scouts must detect terrain camouflage.");
			foreach (var id in Traits.CovenantRoster.FightingInfantry)
			{
				var conditions = actor(id).TraitInfos<ExternalConditionInfo>().ToArray();
				// Each fighting infantry id needs both external conditions, and each must have a
				// TotalCap of 1.
				Require(conditions.Any(c => c.Condition == "priest-encouragement" && c.TotalCap == 1) && conditions.Any(c => c.Condition == "covenant-rally" && c.TotalCap == 1), "Infantry support or stack cap missing: " + id);
			}
			foreach (var id in new[] { "ju_benjaminite_bowman", "ju_mighty_man" })
				Require(actor(id).TraitInfo<BuildableInfo>().Prerequisites.Contains("ju_tabernacle"), "Elite unit does not require a deployed Tabernacle: " + id);
			var tabernacle = actor("ju_tabernacle");
			// With BuildLimit 1, the negated ark procession prerequisite covers the packed form,
			// as the message states.
			Require(tabernacle.TraitInfo<BuildableInfo>().BuildLimit == 1 && tabernacle.TraitInfo<BuildableInfo>().Prerequisites.Contains("~!ju_ark_procession"), "Ark uniqueness must include its packed state.");
			// Both directions are checked, so the ark can turn into the procession and back.
			Require(tabernacle.TraitInfo<TransformsInfo>().IntoActor == "ju_ark_procession" && actor("ju_ark_procession").TraitInfo<TransformsInfo>().IntoActor == "ju_tabernacle", "Ark relocation chain is broken.");
			// Single throws unless exactly one spawn power carries this order name.
			var ark = tabernacle.TraitInfos<SpawnActorPowerInfo>().Single(p => p.OrderName == "JudahFallOfJericho");
			Require(ark.ChargeInterval == 7500 && !ark.StartFullyCharged && !ark.AllowUnderShroud && ark.Actor == "ju_jericho_warning", "Ark cooldown, vision or warning actor contract changed.");
			Require(actor("ju_jericho_warning").TraitInfo<FireWarheadsOnDeathInfo>().Weapon == "CovenantJericho", "Ark does not use the native delayed warhead.");
			foreach (var id in new[] { "ju_gate", "ju_gate_ns" })
				Require(actor(id).HasTraitInfo<GateInfo>(), "Native gate logic missing: " + id);

			// Opened with a package prefix; the using declarations keep the stream and parsed
			// document alive until Run returns.
			using var stream = modData.DefaultFileSystem.Open("covenant|audio-expansion/manifest.json");
			using var manifest = JsonDocument.Parse(stream);
			var roles = manifest.RootElement.GetProperty("roles").EnumerateArray().ToArray();
			Require(roles.Length == 11, "Expansion cast must cover ten new/revised roles plus the nonmedical Priest.");
			foreach (var role in roles)
			{
				string cue = role.GetProperty("voiceSet").GetString()!;
				// Voice tables are keyed by the lowercased voice set name.
				var noun = rules.Voices[cue.ToLowerInvariant()];
				var clipIds = role.GetProperty("clips").EnumerateArray().Select(c => c.GetString()!).ToArray();
				foreach (var actorName in role.GetProperty("actors").EnumerateArray())
					Require(actor(actorName.GetString()!).TraitInfo<VoicedInfo>().VoiceSet == cue, "Wrong expansion voice routing: " + actorName.GetString());
				// Each role lists three clip ids, used in order for Select, Move and Action. Each
				// of those voice entries must hold exactly that one clip.
				Require(clipIds.Length == 3
					&& noun.Voices["Select"].SequenceEqual(new[] { clipIds[0] })
					&& noun.Voices["Move"].SequenceEqual(new[] { clipIds[1] })
					&& noun.Voices["Action"].SequenceEqual(new[] { clipIds[2] }), "Missing role acknowledgment: " + cue);
			}
			var clips = manifest.RootElement.GetProperty("clips").EnumerateArray().ToArray();
			// Eleven roles with three clips each give the 33 speech clips. The remaining two of
			// the 35 are of another kind.
			Require(clips.Length == 35 && clips.Count(c => c.GetProperty("kind").GetString() == "speech") == 33, "Expansion audio pack must contain thirty-three acknowledgments and two Ark effects.");
			foreach (var clip in clips)
			{
				// The clip id plus ".wav" names a file opened from the default file system.
				string filename = clip.GetProperty("id").GetString()! + ".wav";
				using var clipStream = modData.DefaultFileSystem.Open(filename);
				// Hashing reads the stream to the end. The comparison ignores case because
				// Convert.ToHexString gives uppercase hex.
				using (var hash = SHA256.Create()) Require(Convert.ToHexString(hash.ComputeHash(clipStream)).Equals(clip.GetProperty("sha256").GetString(), StringComparison.OrdinalIgnoreCase), "Expansion audio hash mismatch: " + filename);
				bool decoded = false;
				foreach (var loader in modData.SoundLoaders)
				{
					// Rewinds the stream after the hash and after any loader that rejected it, so
					// each loader starts reading from byte 0.
					clipStream.Position = 0;
					if (!loader.TryParseSound(clipStream, out var parsed))
						continue;
					// The first loader that parses the clip decides the result. A wrong format
					// there throws, even if a later loader might accept it.
					using (parsed)
					{
						// The clip must be 22050 Hz, mono, 16-bit.
						Require(parsed.SampleRate == 22050 && parsed.Channels == 1 && parsed.SampleBits == 16, "Invalid native expansion WAV: " + filename);
						using var pcm = parsed.GetPCMInputStream();
						// Draining the whole PCM stream forces a full decode, so errors partway
						// through the data show up here.
						pcm.CopyTo(Stream.Null);
						decoded = true;
						break;
					}
				}
				// Fails when no loader could parse the clip.
				Require(decoded, "Native engine cannot decode expansion audio: " + filename);
			}
			// Printed only after every check has passed; desktopProof is a fixed string.
			Console.WriteLine(JsonSerializer.Serialize(new { valid = true, units = Traits.CovenantRoster.Units, checkedVoices = voices.Length, buildings = Traits.CovenantRoster.Buildings, checkedClips = clips.Length, desktopProof = "Separate native fixtures required" }));
		}
	}
}
