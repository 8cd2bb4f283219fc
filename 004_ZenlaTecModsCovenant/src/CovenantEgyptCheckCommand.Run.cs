/*
 * Checks the resolved Egypt roster in stages, using the mod's default rules: that its actors
 * exist, how they are built and voiced, palette isolation, combat damage, and then a decode of
 * every voice clip. Each check goes through Assert with a message naming the actor or clip at
 * fault. A JSON summary of the roster, voice sets and clip count is printed at the end.
 */
using System.IO;
using System.Linq;
using System.Text.Json;
using ZenlaTec.Mods.Common.Traits;
using ZenlaTec.Mods.Common.Traits.Render;
using ZenlaTec.Mods.Common.Warheads;
using ZenlaTec.Mods.Covenant.Traits;
using ZenlaTec.Traits;

namespace ZenlaTec.Mods.Covenant
{
	public partial class CovenantEgyptCheckCommand
	{
		/// <summary>
		/// Validates the resolved Egypt roster: every unit a paid, voiced Egypt buildable; the Egypt palette
		/// used by exactly the roster's units and buildings; combat units armed with damage that spares allies;
		/// every Egypt voice clip present and decoded by a native sound loader as 22050 Hz mono 16-bit.
		/// </summary>
		[Desc("Validate the resolved Egypt roster, palette isolation, weapons and decoded voice audio.")]
		void IUtilityCommand.Run(Utility utility, string[] args)
		{
			var mod = Game.ModData = utility.ModData;
			var rules = mod.DefaultRules;
			// Comparing the distinct count with sixteen also catches a roster that repeats an id.
			Assert(CovenantEgyptRoster.Units.Length == 16 && CovenantEgyptRoster.Units.Distinct().Count() == 16, "Egypt needs sixteen distinct units.");
			foreach (var id in CovenantEgyptRoster.Units.Concat(CovenantEgyptRoster.Buildings))
				Assert(rules.Actors.ContainsKey(id), "Egypt actor missing: " + id);
			foreach (var id in CovenantEgyptRoster.Units)
			{
				var actor = rules.Actors[id];
				var buildable = actor.TraitInfoOrDefault<BuildableInfo>();
				// A unit counts as paid only with a positive Valued cost. A unit with no Valued
				// trait gives 0 and fails.
				Assert(buildable != null && buildable.Prerequisites.Contains("~faction.egypt") && !buildable.Prerequisites.Contains("~disabled") &&
					(actor.TraitInfoOrDefault<ValuedInfo>()?.Cost ?? 0) > 0, "Egypt unit is not a paid Egypt buildable: " + id);
				// Voice set names are lower-cased before the lookup, as the later clip collection
				// also does.
				Assert(actor.TraitInfoOrDefault<VoicedInfo>() is { } voiced && rules.Voices.ContainsKey(voiced.VoiceSet.ToLowerInvariant()),
					"Egypt unit has no resolved voice set: " + id);
			}

			// The palette-isolated check: the Egypt player palette belongs to the roster's units and buildings only.
			var roster = CovenantEgyptRoster.Units.Concat(CovenantEgyptRoster.Buildings).ToHashSet();
			var palette = rules.Actors.Values.Where(a => a.TraitInfoOrDefault<RenderSpritesInfo>()?.PlayerPalette == "egypt").Select(a => a.Name).ToHashSet();
			// The message lists both sides of the mismatch, sorted: palette users outside the
			// roster, then roster actors without the palette.
			Assert(palette.SetEquals(roster), "Egypt palette is not isolated to the Egypt roster: " +
				string.Join(", ", palette.Except(roster).Concat(roster.Except(palette)).OrderBy(n => n)));

			foreach (var id in CovenantEgyptRoster.Combat)
			{
				var armaments = rules.Actors[id].TraitInfos<ArmamentInfo>().ToArray();
				// Only warheads with positive damage count, so healing or zero-damage warheads
				// neither pass nor break the ally rule below.
				var damage = armaments.SelectMany(a => rules.Weapons[a.Weapon.ToLowerInvariant()].Warheads.OfType<DamageWarhead>()).Where(w => w.Damage > 0).ToArray();
				Assert(damage.Length > 0 && damage.All(w => !w.ValidRelationships.HasFlag(PlayerRelationship.Ally)),
					"Egypt combat unit needs damage that spares allies: " + id);
			}

			var voiceSets = CovenantEgyptRoster.Units.Select(id => rules.Actors[id].TraitInfo<VoicedInfo>().VoiceSet.ToLowerInvariant()).Distinct().ToArray();
			// Each clip file name is a voice entry followed by its set's DefaultVariant. Clips
			// shared across sets are deduplicated.
			var clips = voiceSets.SelectMany(v => rules.Voices[v].Voices.Values.SelectMany(c => c).Select(c => c + rules.Voices[v].DefaultVariant)).Distinct().ToArray();
			foreach (var clip in clips)
			{
				Assert(mod.DefaultFileSystem.TryOpen(clip, out var stream), "Egypt voice clip missing: " + clip);
				using (stream)
				{
					ISoundFormat sound = null;
					foreach (var loader in mod.SoundLoaders)
					{
						// Rewinding before every attempt means a loader that read part of the
						// stream and rejected it cannot shift where the next loader starts.
						stream.Position = 0;
						if (loader.TryParseSound(stream, out sound))
							break;
					}

					using (sound)
					{
						Assert(sound != null && sound.SampleRate == 22050 && sound.Channels == 1 && sound.SampleBits == 16,
							"Egypt voice clip does not decode as 22050 Hz mono 16-bit: " + clip);
						using var pcm = sound.GetPCMInputStream();
						// Draining the PCM stream decodes the whole clip, so data past the header
						// is read as well.
						pcm.CopyTo(Stream.Null);
					}
				}
			}

			Console.WriteLine(JsonSerializer.Serialize(new
			{
				passed = true,
				units = CovenantEgyptRoster.Units,
				buildings = CovenantEgyptRoster.Buildings,
				combat = CovenantEgyptRoster.Combat,
				voiceSets,
				clips = clips.Length
			}));
		}
	}
}
