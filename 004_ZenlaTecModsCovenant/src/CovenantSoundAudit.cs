/*
 * Builds a sorted list of sound file references from a ruleset by reflecting over the public
 * fields of traits on selected actors, the weapons those fields name, voice sets and notification
 * pools. Weapon names found during inspection feed a worklist that is drained before voices and
 * notifications are added.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ZenlaTec.Mods.Covenant
{
	public static class CovenantSoundAudit
	{
		/// <summary>
		/// Owner is the actor, weapon, voice set or pool name. Component is the info type name or
		/// the collection name. Field is the field name or dictionary key.
		/// </summary>
		public record Cue(string Owner, string Component, string Field, string File);

		public static List<Cue> Collect(Ruleset rules)
		{
			var result = new List<Cue>();
			var weapons = new HashSet<string>();

			// Only strings and string sequences count; any other field value yields nothing.
			IEnumerable<string> Values(object value)
			{
				return value switch
				{
					string text => new[] { text },
					IEnumerable<string> list => list,
					_ => Array.Empty<string>()
				};
			}

			void Inspect(string owner, object info)
			{
				if (info == null)
					return;

				foreach (var field in info.GetType().GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public))
				{
					var values = Values(field.GetValue(info)).Where(v => !string.IsNullOrEmpty(v)).ToArray();
					// Values are lowercased before lookup, and names missing from rules.Weapons
					// are skipped.
					if (field.Name.Contains("Weapon", StringComparison.Ordinal))
						foreach (var weapon in values)
							if (rules.Weapons.ContainsKey(weapon.ToLowerInvariant()))
								weapons.Add(weapon.ToLowerInvariant());

					// Only values containing a dot count as files: "cc-shot.wav" is kept, "shot"
					// is dropped.
					if (field.Name.EndsWith("Sound", StringComparison.Ordinal) ||
						field.Name.EndsWith("Sounds", StringComparison.Ordinal) ||
						field.Name.EndsWith("SoundFiles", StringComparison.Ordinal) ||
						field.Name.EndsWith("Report", StringComparison.Ordinal))
						foreach (var file in values.Where(v => v.Contains('.')))
							result.Add(new Cue(owner, info.GetType().Name, field.Name, file));
				}
			}

			var voices = new HashSet<string>();
			foreach (var actor in rules.Actors.Values.Where(a => a.Name.StartsWith("ju_", StringComparison.Ordinal) || a.Name.StartsWith("eg_", StringComparison.Ordinal) || a.Name.StartsWith("ba_", StringComparison.Ordinal) || a.Name is "world" or "player" or "wheat_field"))
			{
				foreach (var trait in actor.TraitInfos<ZenlaTec.Traits.TraitInfo>())
					Inspect(actor.Name, trait);
				foreach (var voiced in actor.TraitInfos<ZenlaTec.Mods.Common.Traits.VoicedInfo>())
					voices.Add(voiced.VoiceSet.ToLowerInvariant());
			}

			var visited = new HashSet<string>();
			// Inspecting a weapon can add more weapon names, so unvisited names are taken one at a
			// time until none remain; each name is inspected once.
			while (weapons.Except(visited).FirstOrDefault() is { } name)
			{
				visited.Add(name);
				var weapon = rules.Weapons[name];
				Inspect(name, weapon);
				Inspect(name, weapon.Projectile);
				foreach (var warhead in weapon.Warheads)
					Inspect(name, warhead);
			}

			foreach (var name in voices)
			{
				var voice = rules.Voices[name];
				// Each variant gets the set's default variant appended, e.g. "cc-yes" plus ".wav".
				foreach (var pair in voice.Voices)
					foreach (var variant in pair.Value)
						result.Add(new Cue(name, nameof(voice.Voices), pair.Key, variant + voice.DefaultVariant));
			}

			foreach (var pool in rules.Notifications)
				foreach (var notification in pool.Value.Notifications)
					foreach (var variant in notification.Value)
						result.Add(new Cue(pool.Key, nameof(pool.Value.Notifications), notification.Key, variant + pool.Value.DefaultVariant));

			// OrderBy is stable, so cues with equal keys keep their collection order.
			return result.OrderBy(c => c.Owner).ThenBy(c => c.Component).ThenBy(c => c.Field).ToList();
		}

		/// <summary>
		/// True only for a case-sensitive "cc-" prefix together with a ".wav" suffix.
		/// </summary>
		public static bool Original(Cue cue) => cue.File.StartsWith("cc-", StringComparison.Ordinal) && cue.File.EndsWith(".wav", StringComparison.Ordinal);
	}
}
