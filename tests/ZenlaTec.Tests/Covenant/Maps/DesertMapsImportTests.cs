/*
 * Builds a small desert map in a temp project layout and zips it as an .oramap under
 * zenlatec/engine/mods/ra/maps. It writes a plan whose recorded SHA-256 is that archive's hash,
 * then runs CovenantDesertMapsCommand on the plan through MapFixture. The imported map is loaded
 * from zenlatec/mods/covenant/maps/<id> three folders above the plan. It is checked for tileset,
 * title, player and rule nodes, renamed actors, a moved spawn with its camp, the dropped mine and
 * provenance. Plans that disagree with their source must throw InvalidDataException before any
 * mods folder is created.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using ZenlaTec.FileSystem;
using ZenlaTec.Mods.Covenant;

namespace ZenlaTec.Tests.Covenant.Maps;

public class DesertMapsImportTests
{
    /// <summary>A project root holding a 40×30 desert .oramap with two spawns, a tree beside the first and two
    /// mines, and a plan for it; returns the plan's path.</summary>
    static string MakeSource(Func<string, string>? editPlan = null)
    {
        var root = MapFixture.TempDir();
        var build = Path.Combine(root, "build");
        Directory.CreateDirectory(build);
        using (var map = new Map(MapFixture.ModData, MapFixture.ModData.DefaultTerrainInfo["DESERT"], 40, 30))
        {
            // Fills column x = 20 with tile 4 on all 30 rows.
            for (var y = 0; y < 30; y++)
                map.Tiles[new CPos(20, y)] = new TerrainTile(4, 0);
            // The type 1 resource cell sits under the first mine at 30,5.
            map.Resources[new CPos(30, 5)] = new ResourceTile(1, 3);
            // Builds a Neutral-owned actor node of the given type at "x,y".
            MiniYamlNode Actor(string id, string type, string location)
                => new(id, new MiniYaml(type, new[] { new MiniYamlNode("Owner", "Neutral"), new MiniYamlNode("Location", location) }));
            map.ActorDefinitions = new[]
            {
                Actor("a0", "mpspawn", "10,10"), Actor("a1", "mpspawn", "30,20"), Actor("a2", "t04", "11,10"),
                Actor("a3", "mine", "30,5"), Actor("a4", "mine", "30,21")
            };
            // Saving to a folder gives map.yaml and map.bin, which are then zipped as the only two
            // entries.
            map.Save(new Folder(build));
        }

        var oramap = Path.Combine(root, "zenlatec/engine/mods/ra/maps/desert-2.oramap");
        Directory.CreateDirectory(Path.GetDirectoryName(oramap)!);
        using (var zip = ZipFile.Open(oramap, ZipArchiveMode.Create))
            foreach (var name in new[] { "map.yaml", "map.bin" })
                zip.CreateEntryFromFile(Path.Combine(build, name), name);

        // The hash covers the whole archive file, so any change to the .oramap breaks the plan's
        // match.
        var hash = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(oramap))).ToLowerInvariant();
        var plan = Path.Combine(root, "plans/desert/plan.json");
        Directory.CreateDirectory(Path.GetDirectoryName(plan)!);
        // The $$ raw string leaves single braces literal, and only {{hash}} is interpolated.
        var json = $$"""{"upstreamRelease":"release-20250330","maps":[{"id":"dune-sea","source":"desert-2","sha256":"{{hash}}","players":2,"title":"Dune Sea","originalTitle":"Desert Two","author":"A. Mapper"}]}""";
        File.WriteAllText(plan, editPlan?.Invoke(json) ?? json);
        return plan;
    }

    [Fact]
    public void ImportsTheLayoutWithClearStartCompounds()
    {
        var plan = MakeSource();
        MapFixture.Run(new CovenantDesertMapsCommand(), plan);

        // The plan sits at root/plans/desert/plan.json, so three ".." steps lead back to root.
        var target = Path.GetFullPath(Path.Combine(plan, "../../../zenlatec/mods/covenant/maps/dune-sea"));
        using var map = MapFixture.Load(target);
        Assert.Equal(("DESERT", "Dune Sea", "covenant"), (map.Tileset, map.Title, map.RequiresMod));
        Assert.Equal(new[] { "PlayerReference@Neutral", "PlayerReference@Player1", "PlayerReference@Player2" }, map.PlayerDefinitions.Select(p => p.Key));
        Assert.Equal(new[] { "World", "Player" }, map.RuleDefinitions.Nodes.Select(n => n.Key));

        // Actor nodes are turned into ActorReferences so typed inits such as LocationInit can be
        // read.
        var actors = map.ActorDefinitions.ToDictionary(a => a.Key, a => new ActorReference(a.Value.Value, a.Value.ToDictionary()));
        Assert.Equal("t04", actors["Scenery0"].Type);
        var home = actors["Spawn1"].Get<LocationInit>().Value;
        // The nearest cell whose 11×8 compound leaves out the tree at 11,10.
        Assert.Equal(new CPos(10, 13), home);
        // The camp sits at the spawn offset by -5,-2, which is 5,11 for a spawn at 10,13.
        Assert.Equal(home + new CVec(-5, -2), actors["Player1Camp"].Get<LocationInit>().Value);
        Assert.Equal("Player1", actors["Player1Camp"].Save().Nodes.Single(n => n.Key == "CovenantStartSlot").Value.Value);
        // The mine at 30,21 lies in the second compound and is dropped.
        Assert.Equal(new CPos(30, 5), Assert.Single(actors, a => a.Key.StartsWith("Wheat")).Value.Get<LocationInit>().Value);

        var provenance = JsonDocument.Parse(File.ReadAllText(Path.Combine(target, "provenance.json"))).RootElement;
        Assert.Equal((2, map.Uid), (provenance.GetProperty("playerSlots").GetInt32(), provenance.GetProperty("Uid").GetString()));
        // nativeResources must equal the number of type 1 resource cells left in the imported map.
        Assert.Equal(map.AllCells.Count(c => map.Resources[c].Type == 1), provenance.GetProperty("nativeResources").GetInt32());
    }

    [Theory]
    [InlineData("release-20250330", "release-20240101")]
    [InlineData("\"players\":2", "\"players\":3")]
    [InlineData("\"sha256\":\"", "\"sha256\":\"0")]
    [InlineData("dune-sea", "../dune-sea")]
    public void RejectsAPlanThatDoesNotMatchItsSource(string original, string replacement)
    {
        var plan = MakeSource(json => json.Replace(original, replacement));
        Assert.Throws<InvalidDataException>(() => MapFixture.Run(new CovenantDesertMapsCommand(), plan));
        // Nothing is created under zenlatec/mods, not even a partial map folder.
        Assert.False(Directory.Exists(Path.GetFullPath(Path.Combine(plan, "../../../zenlatec/mods"))));
    }
}
