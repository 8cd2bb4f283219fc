/*
 * Checks a loaded ruleset and its audio pack against fixed expectations for the Judah faction.
 * Each check goes through a local Require that throws InvalidDataException, so the run stops at
 * the first failed rule. The actor, weapon and voice rules are checked first. Then a JSON manifest
 * in the mod file system drives the voice routing checks and a per-clip hash and decode pass. A
 * one-line JSON summary is printed only when every check has passed.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using ZenlaTec.GameRules;
using ZenlaTec.Mods.Common.Traits;
using ZenlaTec.Mods.Common.Warheads;
using ZenlaTec.Traits;

namespace ZenlaTec.Mods.Covenant
{
	public class CovenantExpansionCheckCommand : IUtilityCommand
	{
		string IUtilityCommand.Name { get { return "--covenant-check-expansion"; } }
		/// <summary>
		/// Only the length of the argument array is checked; Run never reads its contents.
		/// </summary>
		bool IUtilityCommand.ValidateArguments(string[] args) { return args.Length == 1; }

		[Desc("Validate the approved expanded Judah roster using resolved native engine traits and decoded audio.")]
		void IUtilityCommand.Run(Utility utility, string[] args)
		{
			static void Require(bool condition, string message)
			{
				if (!condition)
					throw new InvalidDataException(message);
			}

			// The game-wide ModData is set before any rules are read.
			ModData mod = Game.ModData = utility.ModData;
			var rules = mod.DefaultRules;
			var voices = ZenlaTec.Mods.Covenant.Traits.CovenantRoster.Units.Select(id => rules.Actors[id].TraitInfo<VoicedInfo>().VoiceSet).ToArray();
			// Both conditions are needed: sixteen roster entries alone would pass even if two of
			// them shared a voice set, and Distinct catches that.
			Require(ZenlaTec.Mods.Covenant.Traits.CovenantRoster.Units.Length == 16 && voices.Distinct().Count() == 16,
				"Sixteen distinct unit-role voice sets are required.");
			// This is an ordinal substring test on actor ids, so any id containing "chariot"
			// fails, wherever it appears in the id.
			Require(!ZenlaTec.Mods.Covenant.Traits.CovenantRoster.Units.Any(id => id.Contains("chariot", StringComparison.Ordinal)), "Judah must not have chariots.");

			foreach (var weapon in new[] { "covenantspear", "covenantsword", "covenantmightysword", "covenantjudahmightysword" })
			{
				var range = rules.Weapons[weapon].Range.Length;
				// The bounds are inclusive: a range of 1448 or 1536 passes, while 1447 or 1537
				// fails.
				Require(range >= 1448 && range <= 1536,
					"Melee reach must include diagonal neighbor cells without extending beyond adjacent cells: " + weapon);
			}

			foreach (var weapon in new[]
			{
				"covenantspear", "covenantsword", "covenantmightysword", "covenantjudahmightysword",
				"covenantegyptaxe", "covenantegyptroyalaxe", "covenantbabylonroyalsword", "covenantbabylonscoutspear",
				"covenantbabylonlance"
			})
			{
				// Only warheads that do positive damage are checked. A weapon with none of them
				// fails because of the Length > 0 test.
				var damage = rules.Weapons[weapon].Warheads.OfType<DamageWarhead>().Where(w => w.Damage > 0).ToArray();
				// This is an exact flag comparison. Enemy alone fails, and so does
				// Enemy|Neutral|Ally.
				Require(damage.Length > 0 && damage.All(w => w.ValidRelationships == (PlayerRelationship.Enemy | PlayerRelationship.Neutral)),
					"Melee splash must exclude allies in every resolved faction weapon: " + weapon);
			}

			// The negative Damage marks the single warhead as healing. It must target only allies,
			// which sets it apart from the melee rule above.
			var healWarheads = rules.Weapons["covenantcare"].Warheads.OfType<DamageWarhead>().ToArray();
			Require(healWarheads.Length == 1 && healWarheads[0].Damage < 0 &&
				healWarheads[0].ValidRelationships == PlayerRelationship.Ally,
				"Allied healing must retain its separate relationship policy.");

			// The weapon is found through the actor's armament, lowercased to match the weapon
			// keys used elsewhere here.
			var mightyWeapon = rules.Weapons[rules.Actors["ju_mighty_man"].TraitInfo<ArmamentInfo>().Weapon.ToLowerInvariant()];
			// Single throws if the weapon has no spread warhead or more than one.
			var mightyWarhead = mightyWeapon.Warheads.OfType<SpreadDamageWarhead>().Single();
			Require(rules.Actors["ju_mighty_man"].TraitInfo<HealthInfo>().HP == 20000 &&
				rules.Actors["ju_mighty_man"].TraitInfo<MobileInfo>().Speed == 60 &&
				mightyWeapon.ReloadDelay == 24 && mightyWarhead.Damage == 3600 &&
				mightyWarhead.Versus["Wood"] == 25 && mightyWarhead.Versus["Concrete"] == 10,
				"Judah elite balance changed; rerun the native combat balance fixture.");
			// Each tuple gives a weapon id with its expected damage and reload delay. The armour
			// percentages that follow are the same for both weapons.
			foreach (var (id, damage, reload) in new (string Id, int Damage, int Reload)[]
			{
				("covenantegyptroyalaxe", 3000, 22), ("covenantbabylonroyalsword", 4300, 26)
			})
			{
				var weapon = rules.Weapons[id];
				var warhead = weapon.Warheads.OfType<SpreadDamageWarhead>().Single();
				Require(warhead.Damage == damage && weapon.ReloadDelay == reload && warhead.Versus["Wood"] == 45 &&
					warhead.Versus["Light"] == 80 && warhead.Versus["Heavy"] == 35 && warhead.Versus["Concrete"] == 20,
					"Judah-only elite adjustment leaked into another faction: " + id);
			}

			Require(!rules.Actors["ju_priest"].HasTraitInfo<ArmamentInfo>() &&
				rules.Actors["ju_priest"].HasTraitInfo<ProximityExternalConditionInfo>(),
				"Priest must encourage, not heal or attack.");
			Require(rules.Actors["ju_healer"].TraitInfo<ArmamentInfo>().Weapon == "CovenantCare",
				"Healer must use native allied medical care.");
			Require(rules.Actors["ju_covered_wagon"].TraitInfo<CargoInfo>().MaxWeight == 4 &&
				!rules.Actors["ju_covered_wagon"].HasTraitInfo<ArmamentInfo>(),
				"Covered Wagon must carry four infantry and remain unarmed.");
			// The cargo trait must be the faction's own subclass, not only the base CargoInfo, and
			// it must eject passengers on death.
			Require(rules.Actors["ju_covered_wagon"].TraitInfo<CargoInfo>() is ZenlaTec.Mods.Covenant.Traits.CovenantWagonCargoInfo &&
				rules.Actors["ju_covered_wagon"].TraitInfo<CargoInfo>().EjectOnDeath,
				"Wagon ejection must use free native infantry subcells.");
			foreach (var id in new[] { "ju_covered_wagon", "ju_camp_wagon", "ju_ark_procession" })
				Require(rules.Actors[id].TraitInfo<MobileInfo>().Locomotor == "wagon", "Non-crushing locomotor missing: " + id);
			// The locomotor is looked up by name on the world actor, and Single requires exactly
			// one named "wagon".
			var wagonLocomotor = rules.Actors["world"].TraitInfos<LocomotorInfo>().Single(l => l.Name == "wagon");
			Require(!wagonLocomotor.Crushes.Contains("infantry"), "Military wagons must not inherit tank infantry crushing.");
			Require(rules.Actors["ju_camp_wagon"].TraitInfo<TransformsInfo>().IntoActor == "ju_royal_camp",
				"Camp Wagon must deploy into Royal Camp.");
			Require(rules.Actors["ju_royal_camp"].TraitInfos<ProductionInfo>().Any(p =>
				p.Produces.Contains("Building") && p.Produces.Contains("Defense")), "Royal Camp construction missing.");
			// All is true when the granary has no production traits at all, so that case passes.
			Require(rules.Actors["ju_granary"].TraitInfos<ProductionInfo>().All(p =>
				!p.Produces.Contains("Building") && !p.Produces.Contains("Defense")), "Granary still constructs the base.");
			Require(rules.Actors["ju_ambusher"].HasTraitInfo<CloakInfo>() &&
				rules.Actors["ju_ambusher"].HasTraitInfo<GrantConditionOnTerrainInfo>(), "Ambusher camouflage must require terrain.");
			Require(rules.Actors["ju_scout_rider"].TraitInfos<DetectCloakedInfo>().Any(d => d.DetectionTypes.Contains("Camouflage")),
				"Scouts must detect terrain camouflage.");
			foreach (var id in ZenlaTec.Mods.Covenant.Traits.CovenantRoster.FightingInfantry)
			{
				var conditions = rules.Actors[id].TraitInfos<ExternalConditionInfo>().ToArray();
				// Each fighting infantry needs both support conditions, each capped at a total of
				// one, so repeated sources do not stack.
				Require(conditions.Any(c => c.Condition == "priest-encouragement" && c.TotalCap == 1) &&
					conditions.Any(c => c.Condition == "covenant-rally" && c.TotalCap == 1),
					"Infantry support or stack cap missing: " + id);
			}

			foreach (var elite in new[] { "ju_benjaminite_bowman", "ju_mighty_man" })
				Require(rules.Actors[elite].TraitInfo<BuildableInfo>().Prerequisites.Contains("ju_tabernacle"),
					"Elite unit does not require a deployed Tabernacle: " + elite);
			var tabernacle = rules.Actors["ju_tabernacle"];
			Require(tabernacle.TraitInfo<BuildableInfo>().BuildLimit == 1 &&
				tabernacle.TraitInfo<BuildableInfo>().Prerequisites.Contains("~!ju_ark_procession"), "Ark uniqueness must include its packed state.");
			Require(tabernacle.TraitInfo<TransformsInfo>().IntoActor == "ju_ark_procession" &&
				rules.Actors["ju_ark_procession"].TraitInfo<TransformsInfo>().IntoActor == "ju_tabernacle",
				"Ark relocation chain is broken.");
			// Single with this order name fails if the tabernacle has no such power or has two of
			// them.
			var power = tabernacle.TraitInfos<SpawnActorPowerInfo>().Single(p => p.OrderName == "JudahFallOfJericho");
			Require(power.ChargeInterval == 7500 && !power.StartFullyCharged && !power.AllowUnderShroud &&
				power.Actor == "ju_jericho_warning", "Ark cooldown, vision or warning actor contract changed.");
			Require(rules.Actors["ju_jericho_warning"].TraitInfo<FireWarheadsOnDeathInfo>().Weapon == "CovenantJericho",
				"Ark does not use the native delayed warhead.");
			foreach (var id in new[] { "ju_gate", "ju_gate_ns" })
				Require(rules.Actors[id].HasTraitInfo<GateInfo>(), "Native gate logic missing: " + id);

			using var stream = mod.DefaultFileSystem.Open("covenant|audio-expansion/manifest.json");
			using var document = JsonDocument.Parse(stream);
			// Every role entry in the manifest lists a voiceSet, the actors using it and three
			// clip names.
			var roles = document.RootElement.GetProperty("roles").EnumerateArray().ToArray();
			Require(roles.Length == 11, "Expansion cast must cover ten new/revised roles plus the nonmedical Priest.");
			foreach (var role in roles)
			{
				var voiceSet = role.GetProperty("voiceSet").GetString();
				// Voice sets are keyed in lowercase. The actor comparison below uses the manifest
				// string as written.
				var voice = rules.Voices[voiceSet.ToLowerInvariant()];
				var clips = role.GetProperty("clips").EnumerateArray().Select(c => c.GetString()).ToArray();
				foreach (var actor in role.GetProperty("actors").EnumerateArray())
					Require(rules.Actors[actor.GetString()].TraitInfo<VoicedInfo>().VoiceSet == voiceSet, "Wrong expansion voice routing: " + actor.GetString());
				// The three clips must map, in order, to Select, Move and Action, each as the only
				// entry for that voice.
				Require(clips.Length == 3 && voice.Voices["Select"].SequenceEqual(new[] { clips[0] }) &&
					voice.Voices["Move"].SequenceEqual(new[] { clips[1] }) && voice.Voices["Action"].SequenceEqual(new[] { clips[2] }),
					"Missing role acknowledgment: " + voiceSet);
			}

			var clipsData = document.RootElement.GetProperty("clips").EnumerateArray().ToArray();
			// The two clips that are not speech are the Ark effects named in the message.
			Require(clipsData.Length == 35 && clipsData.Count(c => c.GetProperty("kind").GetString() == "speech") == 33,
				"Expansion audio pack must contain thirty-three acknowledgments and two Ark effects.");
			foreach (var clip in clipsData)
			{
				var id = clip.GetProperty("id").GetString();
				using var item = mod.DefaultFileSystem.Open(id + ".wav");
				using var sha = SHA256.Create();
				// ComputeHash reads the stream to its end. Convert gives upper-case hex, so the
				// comparison ignores case.
				var actual = Convert.ToHexString(sha.ComputeHash(item));
				Require(actual.Equals(clip.GetProperty("sha256").GetString(), StringComparison.OrdinalIgnoreCase), "Expansion audio hash mismatch: " + id);
				var decoded = false;
				foreach (var loader in mod.SoundLoaders)
				{
					// The position is rewound because hashing, or an earlier loader's attempt, has
					// moved it.
					item.Position = 0;
					// Loaders that cannot parse the clip are skipped, and the first one that
					// succeeds decides the format checks.
					if (!loader.TryParseSound(item, out var sound))
						continue;
					using (sound)
					{
						// Clips must be 22050 Hz, mono, 16-bit. A clip that parses in another
						// format fails the run rather than falling through to the next loader.
						Require(sound.SampleRate == 22050 && sound.Channels == 1 && sound.SampleBits == 16,
							"Invalid native expansion WAV: " + id);
						using var pcm = sound.GetPCMInputStream();
						// All the PCM is read and thrown away so that a decode error in the body,
						// not only in the header, ends the check.
						pcm.CopyTo(Stream.Null);
						decoded = true;
						break;
					}
				}

				// This is still false when no loader could parse the clip.
				Require(decoded, "Native engine cannot decode expansion audio: " + id);
			}

			// This is reached only after every Require has passed, so passed is always true. units
			// is the sixteen roster voice sets, and gatesAndAudio is the manifest clip count.
			Console.WriteLine(JsonSerializer.Serialize(new
			{
				passed = true,
				judah = ZenlaTec.Mods.Covenant.Traits.CovenantRoster.Units,
				units = voices.Length,
				buildings = ZenlaTec.Mods.Covenant.Traits.CovenantRoster.Buildings,
				gatesAndAudio = clipsData.Length,
				ptyMissingBinaryOracle = "Separate native fixtures required"
			}));
		}
	}
}
