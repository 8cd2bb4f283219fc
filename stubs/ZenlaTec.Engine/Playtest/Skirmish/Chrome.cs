// Stand-in for the engine's UI: chrome collections read from the files mod.yaml lists under `Chrome`
// (none ship: the mod's UI art is not in the project), chrome metrics, and a root widget that holds no widgets.
using ZenlaTec.Primitives;
namespace ZenlaTec.Graphics
{
	public partial class Sprite { }

	public partial class Collection
	{
		public string Image, Image2x, Image3x;
		public int[] PanelRegion;
		public int PanelSides;
		public Dictionary<string, Rectangle> Regions = new();
	}

	public static partial class ChromeProvider
	{
		static Dictionary<string, Collection> collections;

		public static IReadOnlyDictionary<string, Collection> Collections => collections ??= Load();

		static Dictionary<string, Collection> Load()
		{
			var m = Game.ModData.Manifest;
			var files = m.Yaml.TryGetValue("Chrome", out var y) ? y.Nodes.Select(n => n.Key) : Enumerable.Empty<string>();
			return files.SelectMany(f =>
			{
				using var s = Game.ModData.DefaultFileSystem.Open(f);
				return MiniYaml.FromStream(s, f);
			}).ToDictionary(n => n.Key, n =>
			{
				var c = new Collection();
				var d = n.Value.ToDictionary();
				c.Image = d.GetValueOrDefault("Image")?.Value;
				if (d.TryGetValue("Regions", out var regions))
					c.Regions = regions.Nodes.ToDictionary(r => r.Key, r =>
					{
						var v = r.Value.Value.Split(',').Select(int.Parse).ToArray();
						return new Rectangle(v[0], v[1], v[2], v[3]);
					});
				return c;
			});
		}

		/// <summary>
		/// Nine blank sprites stand in for the panel pieces, and no image is read. They come only
		/// when the collection has a PanelRegion, which Load never sets.
		/// </summary>
		public static Sprite[] GetPanelImages(string collection) =>
			Collections.TryGetValue(collection, out var c) && c.PanelRegion != null ? Enumerable.Range(0, 9).Select(_ => new Sprite()).ToArray() : Array.Empty<Sprite>();
	}

	public partial class Renderer { public float WindowScale = 1f; }
}

namespace ZenlaTec.Widgets
{
	public partial class Widget
	{
		public string Id;
		public Widget Parent;
		public readonly List<Widget> Children = new();
		public Func<bool> IsVisible = () => true;
		public void RemoveChild(Widget child) { Children.Remove(child); child.Parent = null; }
		public Widget GetOrNull(string id) => GetOrNull<Widget>(id);
		public T GetOrNull<T>(string id) where T : Widget =>
			Children.Select(c => c.Id == id && c is T t ? t : c.GetOrNull<T>(id)).FirstOrDefault(w => w != null);
		public T Get<T>(string id) where T : Widget => GetOrNull<T>(id) ?? throw new InvalidOperationException("Widget " + id + " not found");
	}

	public static partial class Ui { public static readonly Widget Root = new() { Id = "ROOT" }; }

	public static partial class ChromeMetrics
	{
		/// <summary>
		/// This stub gives a fixed result: every key reports no metric and leaves value at its
		/// type's default.
		/// </summary>
		public static bool TryGet<T>(string key, out T value)
		{
			value = default;
			return false;
		}
	}
}

namespace ZenlaTec.Mods.Common.Widgets
{
	public partial class ImageWidget : ZenlaTec.Widgets.Widget { public string ImageCollection; }
}

namespace ZenlaTec
{
	public static partial class Game { public static readonly Graphics.Renderer Renderer = new(); }
}

namespace ZenlaTec.Primitives
{
	public readonly partial struct Rectangle
	{
		public static bool operator ==(Rectangle a, Rectangle b) => a.X == b.X && a.Y == b.Y && a.Width == b.Width && a.Height == b.Height;
		public static bool operator !=(Rectangle a, Rectangle b) => !(a == b);
		public override bool Equals(object obj) => obj is Rectangle r && r == this;
		public override int GetHashCode() => HashCode.Combine(X, Y, Width, Height);
	}
}
