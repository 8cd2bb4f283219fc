/*
 * Command-line utility that flattens only a folder named judah-movement-lab. It sets every cell to
 * the default terrain tile, clears resources, zeroes height, saves the map, then writes map.png
 * from the result.
 */
using System;
using System.IO;
using ZenlaTec.FileSystem;

namespace ZenlaTec.Mods.Covenant
{
	public class CovenantMovementLabCommand : IUtilityCommand
	{
		string IUtilityCommand.Name => "--covenant-movement-lab";

		bool IUtilityCommand.ValidateArguments(string[] args)
		{
			return args.Length == 2;
		}

		[Desc("MAP_DIRECTORY", "Rebuild only the dedicated flat movement lab using the native map writer.")]
		void IUtilityCommand.Run(Utility utility, string[] args)
		{
			var modData = Game.ModData = utility.ModData;
			var path = Path.GetFullPath(args[1]);
			// Only the final directory name is checked. A path ending in a separator yields an
			// empty name and is rejected.
			if (Path.GetFileName(path) != "judah-movement-lab")
				throw new InvalidOperationException("Only the dedicated movement lab may be flattened.");

			using var folder = new Folder(path);
			using var map = new Map(modData, folder);
			foreach (var cell in map.AllCells)
			{
				map.Tiles[cell] = map.Rules.TerrainInfo.DefaultTerrainTile;
				map.Resources[cell] = default;
				map.Height[cell] = 0;
			}

			// The preview is rendered after the flattening loop, so it shows the flattened map.
			map.Save(folder);
			File.WriteAllBytes(Path.Combine(path, "map.png"), map.SavePreview());
			Console.WriteLine($"Native flat movement lab saved: {path}");
		}
	}
}
