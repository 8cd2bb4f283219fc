using ZenlaTec.FileSystem;

namespace ZenlaTec.Tests.Covenant.Maps;

/// <summary>The covenant mod as the launcher loads it, temporary folders, and running a command as the utility program does.</summary>
static class MapFixture
{
    public static readonly string ModRoot = FindModRoot();
    public static string ModMaps => Path.Combine(ModRoot, "zenlatec/mods/covenant/maps");

    static readonly Lazy<ModData> modData = new(() => new ModData(Manifest.Find("covenant", new[] { Path.Combine(ModRoot, "zenlatec/mods") })));
    public static ModData ModData => modData.Value;

    public static void Run(IUtilityCommand command, params string[] args)
    {
        args = args.Prepend(command.Name).ToArray();
        Assert.True(command.ValidateArguments(args));
        command.Run(new Utility(ModData), args);
    }

    public static string TempDir() => Directory.CreateTempSubdirectory("covenant-maps-").FullName;

    /// <summary>A copy of one of the mod's map folders under a new temporary folder.</summary>
    public static string CopyMap(string name, string? target = null)
    {
        target ??= Path.Combine(TempDir(), name);
        Directory.CreateDirectory(target);
        foreach (var file in Directory.GetFiles(Path.Combine(ModMaps, name)))
            File.Copy(file, Path.Combine(target, Path.GetFileName(file)));
        return target;
    }

    public static Map Load(string folder) => new(ModData, new Folder(folder));

    static string FindModRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "ZenlaTec.sln")))
            dir = dir.Parent!;
        return Path.Combine(dir.FullName, "004_ZenlaTecModsCovenant");
    }
}
