using ZenlaTec.FileSystem;
using ZenlaTec.Mods.Common.Traits;

namespace ZenlaTec.Tests.Covenant.Traits;

/// <summary>Game tests share the engine's static Game state, so they run one at a time.</summary>
[CollectionDefinition("covenant-game", DisableParallelization = true)]
public class GameCollection { }

/// <summary>A game of the covenant mod started and ticked the way the launcher does it, its log kept.</summary>
static class GameFixture
{
    static readonly string ModRoot = FindModRoot();
    static readonly Lazy<ModData> modData = new(() => new ModData(Manifest.Find("covenant", new[] { Path.Combine(ModRoot, "zenlatec/mods") })));

    public static World Start(string map, string? local = null, string? bots = null)
    {
        Game.ModData = modData.Value;
        var botSlots = bots?.Split(',').Select(b => b.Split(':')).ToDictionary(b => b[0], b => b[1]) ?? new Dictionary<string, string>();
        var folder = new Folder(Path.Combine(ModRoot, "zenlatec/mods/covenant/maps", map));
        return GameStart.Start(modData.Value, new Map(modData.Value, folder), local, botSlots, ZenlaTec.Server.ServerType.Local, new StringWriter());
    }

    /// <summary>Ticks the world; each input line ("tick player command …") is given before its tick, as the launcher reads it.</summary>
    public static void Run(World world, int ticks, params string[] input)
    {
        for (var end = world.WorldTick + ticks; world.WorldTick < end && !Game.Exited;)
        {
            foreach (var line in input.Where(l => int.Parse(l.Split(' ')[0]) == world.WorldTick + 1))
                ZenlaTec.Launcher.Program.Input(world, line);
            Game.Tick(world);
        }
    }

    public static string Log(World world) => world.Output.ToString()!;
    public static Player Player(World world, string name) => world.Players.Single(p => p.InternalName == name);
    public static Actor[] Alive(World world, string type) => world.Actors.Where(a => a.Info.Name == type && a.IsInWorld && !a.IsDead).ToArray();

    /// <summary>The player's power instance, charged to full.</summary>
    public static SupportPowerInstance Charge(World world, string player, string power)
    {
        var instance = Player(world, player).PlayerActor.Trait<SupportPowerManager>().Powers[power];
        instance.remainingSubTicks = 0;
        return instance;
    }

    static string FindModRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "ZenlaTec.sln")))
            dir = dir.Parent!;
        return Path.Combine(dir.FullName, "004_ZenlaTecModsCovenant");
    }
}
