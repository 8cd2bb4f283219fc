/*
 * Calls CovenantConfirmationMapsCommand directly through its IUtilityCommand interface on the
 * fixture mod root, then reads the exported JSON. The export must list three maps in order, each
 * with map.bin as lowercase SHA-256 hex and base64, plus per-slot starts. The command must refuse
 * an existing output file, a faction-balance lock file and any map edited away from the start
 * template. In each refused case the existing file stays untouched or nothing is written.
 */
using System.Security.Cryptography;
using System.Text.Json;
using ZenlaTec.Mods.Covenant;

namespace ZenlaTec.Tests.Covenant.Maps;

public class ConfirmationMapsTests
{
    /// <summary>
    /// The argument array starts with the command's own name, followed by the project root and the
    /// output path. Validation is asserted before Run.
    /// </summary>
    static void Export(string root, string output)
    {
        IUtilityCommand command = new CovenantConfirmationMapsCommand();
        var args = new[] { command.Name, root, output };
        Assert.True(command.ValidateArguments(args));
        command.Run(new Utility(null), args);
    }

    [Fact]
    public void ExportsTheThreeMapsWithHashesAndStarts()
    {
        var output = Path.Combine(MapFixture.TempDir(), "confirmation.json");
        Export(MapFixture.ModRoot, output);

        var maps = JsonDocument.Parse(File.ReadAllText(output)).RootElement.GetProperty("maps").EnumerateArray().ToArray();
        // The "original" entry is built from the match-egypt-judah map folder, as the hash check
        // below shows.
        Assert.Equal(new[] { "original", "wilderness-of-zin", "pass-of-michmash" }, maps.Select(m => m.GetProperty("id").GetString()));
        var first = maps[0];
        var bin = File.ReadAllBytes(Path.Combine(MapFixture.ModMaps, "match-egypt-judah/map.bin"));
        Assert.Equal(Convert.ToHexString(SHA256.HashData(bin)).ToLowerInvariant(), first.GetProperty("mapBinSha256").GetString());
        Assert.Equal(Convert.ToBase64String(bin), first.GetProperty("mapBinBase64").GetString());
        var starts = first.GetProperty("starts").EnumerateArray().ToArray();
        Assert.Equal(new[] { "Judah", "Opposition" }, starts.Select(s => s.GetProperty("slot").GetString()));
        Assert.Equal("7,6", starts[0].GetProperty("location").GetString());
        // Judah starts at 7,6, and each of the two starts lists five actors.
        Assert.All(starts, s => Assert.Equal(5, s.GetProperty("actors").GetArrayLength()));
    }

    [Fact]
    public void RefusesAnExistingOutputAndAnOpenLock()
    {
        var output = Path.Combine(MapFixture.TempDir(), "confirmation.json");
        File.WriteAllText(output, "keep");
        Assert.Throws<InvalidOperationException>(() => Export(MapFixture.ModRoot, output));
        Assert.Equal("keep", File.ReadAllText(output));

        // A fresh root that holds only the lock file is enough to make the export refuse.
        var root = MapFixture.TempDir();
        Directory.CreateDirectory(Path.Combine(root, "artifacts/zenlatec"));
        File.WriteAllText(Path.Combine(root, "artifacts/zenlatec/faction-balance-driver.lock"), "");
        Assert.Throws<InvalidOperationException>(() => Export(root, Path.Combine(root, "out.json")));
    }

    [Theory]
    [InlineData("Tileset: DESERT", "Tileset: TEMPERATE")]
    [InlineData("Owner: Judah\n\t\tLocation: 7,9", "Owner: Neutral\n\t\tLocation: 7,9")]
    [InlineData("Players:", "Weapons:\nPlayers:")]
    public void RejectsAMapThatLeftTheStartTemplate(string original, string replacement)
    {
        var root = MapFixture.TempDir();
        // All three maps are copied so the single edit below is the only reason for the failure.
        foreach (var name in new[] { "match-egypt-judah", "wilderness-of-zin", "pass-of-michmash" })
            MapFixture.CopyMap(name, Path.Combine(root, "zenlatec/mods/covenant/maps", name));
        var yaml = Path.Combine(root, "zenlatec/mods/covenant/maps/match-egypt-judah/map.yaml");
        var text = File.ReadAllText(yaml);
        Assert.Contains(original, text);
        File.WriteAllText(yaml, text.Replace(original, replacement));

        Assert.Throws<InvalidDataException>(() => Export(root, Path.Combine(root, "out.json")));
        Assert.False(File.Exists(Path.Combine(root, "out.json")));
    }
}
