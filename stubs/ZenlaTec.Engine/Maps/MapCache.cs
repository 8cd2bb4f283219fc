// Stand-in for the engine's map cache: the maps in the folders that mod.yaml lists under MapFolders, each as a
// preview (package, uid, title, tileset, status), found by uid.
using System.Collections;
using ZenlaTec.FileSystem;

namespace ZenlaTec
{
	public enum MapStatus { Available, Unavailable }

	public partial class MapPreview
	{
		public readonly string Uid;
		public string PackageName { get; }
		public string Title { get; }
		public string TileSet { get; }
		public MapStatus Status { get; }

		public MapPreview(Map map)
		{
			Uid = map.Uid;
			PackageName = map.Package.Name;
			Title = map.Title;
			TileSet = map.Tileset;
			Status = MapStatus.Available;
		}

		/// <summary>A map that the cache does not hold.</summary>
		public MapPreview(string uid)
		{
			Uid = uid;
			Status = MapStatus.Unavailable;
		}
	}

	public sealed partial class MapCache : IEnumerable<MapPreview>
	{
		readonly Dictionary<string, MapPreview> previews = new();

		public MapCache(ModData modData)
		{
			var mods = new Dictionary<string, string> { [modData.Manifest.Id] = modData.Manifest.ModFolder };
			var folders = modData.Manifest.Yaml.TryGetValue("MapFolders", out var y) ? y.Nodes.Select(n => n.Key) : Enumerable.Empty<string>();
			foreach (var folder in folders.Select(f => modData.DefaultFileSystem.OpenPackage(f, mods).Name).Where(Directory.Exists))
			{
				foreach (var dir in Directory.GetDirectories(folder).Where(d => File.Exists(Path.Combine(d, "map.yaml"))).Order(StringComparer.Ordinal))
				{
					using var map = new Map(modData, new Folder(dir));
					previews[map.Uid] = new MapPreview(map);
				}
			}
		}

		/// <summary>The map with this uid, or an unavailable preview when the cache does not hold it.</summary>
		public MapPreview this[string uid] => previews.TryGetValue(uid, out var preview) ? preview : new MapPreview(uid);

		public IEnumerator<MapPreview> GetEnumerator() => previews.Values.GetEnumerator();
		IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
	}

	public partial class ModData
	{
		MapCache mapCache;

		public MapCache MapCache => mapCache ??= new MapCache(this);
	}
}
