// Stand-in for the engine's main menu: Game.Mod=<mod> without Launch.Map opens the widgets of the chrome layouts
// that mod.yaml lists under ChromeLayout (`Type@ID:` with `Logic:` and `Children:`), creates each widget's logic
// classes through their [ObjectCreator.UseCtor] constructor (arguments by name: widget, modData), and runs the
// menu's delayed actions, 40 ms a step, until a lobby starts a game (then played as Launch.Map's is), the menu
// exits, or 300 s of menu time pass. Buttons without logic do nothing.
using System.Reflection;
using ZenlaTec.Widgets;

namespace ZenlaTec.Launcher
{
	public static partial class Program
	{
		public static int RunMenu(IReadOnlyDictionary<string, string> settings, IEnumerable<string> input)
		{
			var modData = new ModData(Manifest.Find(settings["Game.Mod"], ModSearchPaths(settings)));
			Game.ModData = modData;
			Game.Reset(null);
			var layouts = modData.Manifest.Yaml.TryGetValue("ChromeLayout", out var y) ? y.Nodes.Select(n => n.Key) : Enumerable.Empty<string>();
			var logics = new List<(Widget Widget, string[] Logic)>();
			foreach (var file in layouts)
			{
				using var s = modData.DefaultFileSystem.Open(file);
				foreach (var node in MiniYaml.FromStream(s, file))
					Ui.Root.Children.Add(LoadWidget(modData, node, Ui.Root, logics));
			}

			foreach (var (widget, names) in logics)
				foreach (var name in names)
					CreateLogic(modData.FindType(name, typeof(ChromeLogic)), widget, modData);

			for (var step = 0; step < 7500 && !Game.Exited && Game.World == null; step++)
				Game.TickMenu(40);
			if (Game.World == null)
			{
				Console.WriteLine("MENU closed without a game");
				return 0;
			}

			return RunWorld(Game.World, settings, Game.World.IsReplay ? Game.World.ReplayInput : input);
		}

		static Widget LoadWidget(ModData modData, MiniYamlNode node, Widget parent, List<(Widget, string[])> logics)
		{
			var parts = node.Key.Split('@', 2);
			var type = parts[0] == "Container" ? typeof(Widget) : modData.FindType(parts[0] + "Widget", typeof(Widget));
			var widget = (Widget)Activator.CreateInstance(type);
			widget.Id = parts.Length > 1 ? parts[1] : null;
			widget.Parent = parent;
			var fields = node.Value.ToDictionary();
			if (fields.TryGetValue("Logic", out var logic))
				logics.Add((widget, logic.Value.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)));
			if (fields.TryGetValue("Children", out var children))
				foreach (var child in children.Nodes)
					widget.Children.Add(LoadWidget(modData, child, widget, logics));
			return widget;
		}

		static object CreateLogic(Type type, Widget widget, ModData modData)
		{
			var ctor = type.GetConstructors().First(c => c.GetCustomAttribute<ObjectCreator.UseCtorAttribute>() != null);
			var args = ctor.GetParameters().Select(p => p.Name switch { "widget" => widget, "modData" => (object)modData, _ => null }).ToArray();
			return ctor.Invoke(args);
		}
	}
}
