using System.IO;
using System.Linq;
using System.Text.Json;
using ZenlaTec.Mods.Common.Traits;
using ZenlaTec.Mods.Common.Traits.Render;

namespace ZenlaTec.Mods.Covenant
{
	public partial class CovenantAssetCheckCommand
	{
		/// <summary>
		/// For the buildable actors of all three factions (or of the one named by args[2]) the sprite image
		/// "&lt;Image or actor name&gt;.png", and every sound file the resolved rules name (CovenantSoundAudit's cues),
		/// must open in the mod's file system. Writes the report to args[1], then fails when anything is missing.
		/// </summary>
		[Desc("REPORT_JSON [judah|egypt|babylon]", "Check that the sprite images and sound files named by the resolved faction rules are installed.")]
		void IUtilityCommand.Run(Utility utility, string[] args)
		{
			var mod = Game.ModData = utility.ModData;
			var rules = mod.DefaultRules;
			var factions = new[] { "judah", "egypt", "babylon" }.Where(f => args.Length == 2 || f == args[2]).ToArray();
			if (factions.Length == 0)
				throw new InvalidDataException("Unknown faction: " + args[2]);

			// A faction's actors are those its "~faction.<name>" prerequisite makes buildable.
			var actors = rules.Actors.Values.Where(a => a.TraitInfoOrDefault<BuildableInfo>() is { } b && factions.Any(f => b.Prerequisites.Contains("~faction." + f)))
				.OrderBy(a => a.Name, StringComparer.Ordinal).ToArray();
			var missingActors = actors.Where(a => !a.HasTraitInfo<RenderSpritesInfo>()).Select(a => a.Name).ToArray();
			var images = actors.Where(a => a.HasTraitInfo<RenderSpritesInfo>()).Select(a => (a.TraitInfo<RenderSpritesInfo>().Image ?? a.Name) + ".png");
			var sounds = CovenantSoundAudit.Collect(rules).Select(c => c.File).Distinct().OrderBy(f => f, StringComparer.Ordinal).ToArray();
			var imageFiles = images.Distinct().OrderBy(f => f, StringComparer.Ordinal).ToArray();
			var missingImages = imageFiles.Where(f => !mod.DefaultFileSystem.Exists(f)).ToArray();
			var missingSounds = sounds.Where(f => !mod.DefaultFileSystem.Exists(f)).ToArray();
			var passed = missingActors.Length == 0 && missingImages.Length == 0 && missingSounds.Length == 0;
			File.WriteAllText(args[1], JsonSerializer.Serialize(new
			{
				passed,
				factions,
				actors = actors.Length,
				images = imageFiles,
				sounds,
				missingActors,
				missingImages,
				missingSounds
			}, new JsonSerializerOptions { WriteIndented = true }) + "\n");
			Console.WriteLine($"Checked {actors.Length} actors: {imageFiles.Length} images, {sounds.Length} sound files; " +
				$"missing {missingActors.Length} actors, {missingImages.Length} images, {missingSounds.Length} sounds.");
			if (!passed)
				throw new InvalidDataException("Covenant assets missing; see " + args[1]);
		}
	}
}
