/*
 * Command-line utility that opens the map folder named by its one argument and writes the map's
 * rendered preview as map.png into that folder.
 */
using System;
using System.IO;
using ZenlaTec.FileSystem;

namespace ZenlaTec.Mods.Covenant
{
	public class CovenantMapPreviewCommand : IUtilityCommand
	{
		string IUtilityCommand.Name => "--covenant-map-preview";

		bool IUtilityCommand.ValidateArguments(string[] args)
		{
			// Needs exactly one directory argument, read from args[1].
			return args.Length == 2;
		}

		[Desc("MAP_DIRECTORY", "Generate a native map.png without changing terrain or map rules.")]
		void IUtilityCommand.Run(Utility utility, string[] args)
		{
			var modData = Game.ModData = utility.ModData;
			var path = Path.GetFullPath(args[1]);
			using var map = new Map(modData, new Folder(path));
			var preview = map.SavePreview();
			File.WriteAllBytes(Path.Combine(path, "map.png"), preview);
			Console.WriteLine($"Generated native terrain preview: {path} ({preview.Length} bytes)");
		}
	}
}
