/*
 * Runs the movement lab command on a copy of the lab map and checks the result. Every cell becomes
 * flat default terrain with no resources, while the actors, title and bounds are kept. A second
 * test checks that the command throws on any other map and leaves its map.bin byte-for-byte
 * unchanged.
 */
using ZenlaTec.Mods.Covenant;

namespace ZenlaTec.Tests.Covenant.Maps;

public class MovementLabTests
{
    [Fact]
    public void FlattensTheLabAndKeepsItsActors()
    {
        var folder = MapFixture.CopyMap("judah-movement-lab");
        using var before = MapFixture.Load(folder);
        // This is a precondition: the lab must start with at least one raised, resourced or
        // non-Clear cell, or the flatness check below would pass trivially.
        Assert.Contains(before.AllCells, c => before.Height[c] != 0 || before.Resources[c].Type != 0 || before.GetTerrainInfo(c).Type != "Clear");

        MapFixture.Run(new CovenantMovementLabCommand(), folder);

        using var map = MapFixture.Load(folder);
        // For every cell, the tile must be the rules' default tile, and the resource type and
        // height must both be zero.
        Assert.All(map.AllCells, c => Assert.Equal((map.Rules.TerrainInfo.DefaultTerrainTile, (byte)0, (byte)0), (map.Tiles[c], map.Resources[c].Type, map.Height[c])));
        // The actor keys must match in the same order, not only as a set.
        Assert.Equal(before.ActorDefinitions.Select(a => a.Key), map.ActorDefinitions.Select(a => a.Key));
        Assert.Equal((before.Title, before.Bounds), (map.Title, map.Bounds));
        Assert.True(File.Exists(Path.Combine(folder, "map.png")));
    }

    [Fact]
    public void RefusesAnyOtherMap()
    {
        var folder = MapFixture.CopyMap("wilderness-of-zin");
        var bin = File.ReadAllBytes(Path.Combine(folder, "map.bin"));
        Assert.Throws<InvalidOperationException>(() => MapFixture.Run(new CovenantMovementLabCommand(), folder));
        // map.bin is unchanged, so the refusal happens before anything is written.
        Assert.Equal(bin, File.ReadAllBytes(Path.Combine(folder, "map.bin")));
    }
}
