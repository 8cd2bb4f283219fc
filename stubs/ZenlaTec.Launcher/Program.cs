// Stand-in for the engine's launcher and utility program:
//   [Engine.ModSearchPaths=a,b] --utility <mod> <command> [args]
// loads the mod from the search paths and runs the IUtilityCommand whose Name is <command>.
using System.Reflection;

namespace ZenlaTec.Launcher
{
	public static partial class Program
	{
		public static int Main(string[] args)
		{
			// Key=Value settings come first; everything from "--utility" on is the command line, passed as given.
			var utility = Array.IndexOf(args, "--utility");
			var settings = args.Take(utility < 0 ? args.Length : utility).Where(a => a.Contains('=')).Select(a => a.Split('=', 2)).ToDictionary(a => a[0], a => a[1]);
			var rest = utility < 0 ? Array.Empty<string>() : args[utility..];
			if (rest.Length >= 3 && rest[0] == "--utility")
				return RunUtility(rest[1], rest[2..], ModSearchPaths(settings));
			if (settings.ContainsKey("Game.Mod") && settings.ContainsKey("Launch.Map"))
				return RunGame(settings, Console.IsInputRedirected ? Console.In.ReadToEnd().Split('\n') : Array.Empty<string>(), Console.Out);
			if (settings.ContainsKey("Game.Mod"))
				return RunMenu(settings, Console.IsInputRedirected ? Console.In.ReadToEnd().Split('\n') : Array.Empty<string>());

			Console.Error.WriteLine("Usage: [Engine.ModSearchPaths=PATHS] --utility MOD COMMAND [ARGS]");
			Console.Error.WriteLine("       [Engine.ModSearchPaths=PATHS] Game.Mod=MOD Launch.Map=MAP [Launch.Ticks=N] (see GameLoop.cs)");
			Console.Error.WriteLine("       [Engine.ModSearchPaths=PATHS] Game.Mod=MOD [Launch.Ticks=N] (the main menu; see Menu.cs)");
			return 1;
		}

		/// <summary>
		/// Engine.ModSearchPaths (comma-separated folders that hold mod folders), else every "zenlatec/mods" folder
		/// found in, or one level below, the current and launcher folders and their parents.
		/// </summary>
		public static string[] ModSearchPaths(IReadOnlyDictionary<string, string> settings)
		{
			if (settings.TryGetValue("Engine.ModSearchPaths", out var paths))
				return paths.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
			var found = new List<string>();
			foreach (var start in new[] { Directory.GetCurrentDirectory(), AppContext.BaseDirectory })
				for (var dir = new DirectoryInfo(start); dir != null; dir = dir.Parent)
					foreach (var candidate in new[] { dir.FullName }.Concat(SafeSubdirectories(dir)).Select(d => Path.Combine(d, "zenlatec", "mods")))
						if (Directory.Exists(candidate) && !found.Contains(candidate))
							found.Add(candidate);
			return found.ToArray();
		}

		static IEnumerable<string> SafeSubdirectories(DirectoryInfo dir)
		{
			try { return dir.GetDirectories().Select(d => d.FullName).OrderBy(d => d, StringComparer.Ordinal).ToArray(); }
			catch (UnauthorizedAccessException) { return Array.Empty<string>(); }
		}

		/// <summary>Finds the command in the mod's assemblies, checks its arguments and runs it; a failed check prints its message and returns 1.</summary>
		public static int RunUtility(string modId, string[] commandArgs, string[] searchPaths)
		{
			Environment.ExitCode = 0;
			try
			{
				var modData = new ModData(Manifest.Find(modId, searchPaths));
				var commands = modData.Assemblies.SelectMany(a => a.GetTypes())
					.Where(t => typeof(IUtilityCommand).IsAssignableFrom(t) && !t.IsAbstract && !t.IsInterface)
					.Select(t => (IUtilityCommand)Activator.CreateInstance(t)).ToArray();
				var command = commands.FirstOrDefault(c => c.Name == commandArgs[0]);
				if (command == null)
				{
					Console.Error.WriteLine($"Unknown command {commandArgs[0]}. Commands: {string.Join(" ", commands.Select(c => c.Name).OrderBy(n => n))}");
					return 1;
				}

				if (!command.ValidateArguments(commandArgs))
				{
					var desc = command.GetType().GetInterfaceMap(typeof(IUtilityCommand)).TargetMethods
						.Select(m => m.GetCustomAttribute<DescAttribute>()).FirstOrDefault(d => d != null);
					Console.Error.WriteLine($"Invalid arguments for '{command.Name}'.");
					if (desc != null)
						Console.Error.WriteLine($"Usage: {command.Name} {string.Join(" ", desc.Lines.SkipLast(1))}\n  {desc.Lines[^1]}");
					return 1;
				}

				command.Run(new Utility(modData), commandArgs);
				return Environment.ExitCode;
			}
			catch (Exception e) when (e is InvalidDataException or InvalidOperationException or KeyNotFoundException or IOException or System.Text.Json.JsonException)
			{
				Console.Error.WriteLine($"{e.GetType().Name}: {e.Message}");
				return 1;
			}
		}
	}
}
