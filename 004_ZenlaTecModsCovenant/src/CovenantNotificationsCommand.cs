/*
 * Reads a JSON object that maps notification names to clip ids from the file given as the
 * argument, and rejects it unless every id starts with "cc-" and is listed in the Covenant audio
 * manifest. It then prints notification rules for the Speech and Sounds pools to standard output.
 * Speech entries take their clip from the map, or an empty value when unmapped. Sounds entries
 * copy the ruleset's existing files, volume and interrupt settings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace ZenlaTec.Mods.Covenant
{
	public class CovenantNotificationsCommand : IUtilityCommand
	{
		string IUtilityCommand.Name => "--covenant-notifications";

		/// <summary>
		/// args[1] is read as the map path, so exactly one argument must follow the command name.
		/// </summary>
		bool IUtilityCommand.ValidateArguments(string[] args) => args.Length == 2;

		[Desc("NOTIFICATION_MAP_JSON", "Export native-parsed notifications with Covenant speech and unchanged UI sounds.")]
		void IUtilityCommand.Run(Utility utility, string[] args)
		{
			var modData = Game.ModData = utility.ModData;
			var overrides = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(args[1]));
			// A JSON null document and an empty object both end the export here.
			if (overrides == null || overrides.Count == 0)
				throw new InvalidDataException("Missing notification map");

			using var manifest = modData.DefaultFileSystem.Open("covenant|audio/manifest.json");
			using var doc = JsonDocument.Parse(manifest);
			var clips = doc.RootElement.GetProperty("clips").EnumerateArray().Select(c => c.GetProperty("id").GetString()).ToHashSet();
			// For example, an id "cc-alert" that no manifest clip entry lists fails the whole
			// export rather than printing a dangling reference.
			if (overrides.Values.Any(id => !id.StartsWith("cc-", StringComparison.Ordinal) || !clips.Contains(id)))
				throw new InvalidDataException("Notification mapping must reference an installed Covenant clip");

			Console.WriteLine("# Generated from resolved native SoundInfo; unimplemented legacy speech is intentionally silent.");
			foreach (var pool in new[] { "Speech", "Sounds" })
			{
				var info = modData.DefaultRules.Notifications[pool.ToLowerInvariant()];
				// Names and files are printed verbatim, so any prefix or variant setup would
				// change the files they resolve to; the export stops instead.
				if (info.Prefixes.Count != 0 || info.Variants.Count != 0 || !string.IsNullOrEmpty(info.DefaultPrefix))
					throw new InvalidDataException("Notification source gained prefix/variant behavior; review before export");

				Console.WriteLine(pool + ":");
				// Speech values are bare clip ids, so ".wav" is written instead of the pool's own
				// default variant.
				Console.WriteLine("\tDefaultVariant: " + (pool == "Speech" ? ".wav" : info.DefaultVariant));
				Console.WriteLine("\tNotifications:");
				// Speech lists the ruleset names plus the mapped names; Distinct drops names found
				// in both, and sorting keeps the output order stable.
				foreach (var notification in info.Notifications.Keys.Concat(pool == "Speech" ? overrides.Keys : Enumerable.Empty<string>()).Distinct().OrderBy(n => n))
				{
					var value = pool == "Speech"
						? overrides.TryGetValue(notification, out var clip) ? clip : ""
						: string.Join(", ", info.Notifications[notification]);
					Console.WriteLine("\t\t" + notification + ": " + value);
					if (pool == "Sounds")
					{
						// VolumeModifier 1 and InterruptType DoNotPlay are left out, so only
						// settings that differ from these are printed.
						var poolInfo = info.NotificationsPools.Value[notification];
						if (poolInfo.VolumeModifier != 1f)
							Console.WriteLine("\t\t\tVolumeModifier: " + poolInfo.VolumeModifier.ToString(CultureInfo.InvariantCulture));
						if (poolInfo.Type != GameRules.SoundPool.InterruptType.DoNotPlay)
							Console.WriteLine("\t\t\tInterruptType: " + poolInfo.Type);
					}
				}
			}
		}
	}
}
