using System.Buffers.Binary;
using System.IO.Compression;
using ZenlaTec.Mods.Covenant;

namespace ZenlaTec.Tests.Covenant.Maps;

public class MapPreviewTests
{
    /// <summary>Width, height and the RGB rows (filter bytes removed) of an 8-bit RGB PNG.</summary>
    static (int Width, int Height, byte[] Rgb) ReadPng(byte[] png)
    {
        Assert.Equal(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }, png[..8]);
        int width = 0, height = 0;
        var idat = new MemoryStream();
        for (var at = 8; at < png.Length;)
        {
            var length = BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(at));
            var type = System.Text.Encoding.ASCII.GetString(png, at + 4, 4);
            if (type == "IHDR")
                (width, height) = (BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(at + 8)), BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(at + 12)));
            if (type == "IDAT")
                idat.Write(png, at + 8, length);
            at += 12 + length;
        }

        var raw = new MemoryStream();
        using (var zlib = new ZLibStream(new MemoryStream(idat.ToArray()), CompressionMode.Decompress))
            zlib.CopyTo(raw);
        var rows = raw.ToArray();
        return (width, height, Enumerable.Range(0, height).SelectMany(y => rows.Skip(y * (width * 3 + 1) + 1).Take(width * 3)).ToArray());
    }

    [Fact]
    public void PreviewShowsEachCellInsideTheBoundsInItsTerrainColour()
    {
        var folder = MapFixture.CopyMap("pass-of-michmash");
        var yaml = File.ReadAllText(Path.Combine(folder, "map.yaml"));
        MapFixture.Run(new CovenantMapPreviewCommand(), folder);

        var (width, height, rgb) = ReadPng(File.ReadAllBytes(Path.Combine(folder, "map.png")));
        using var map = MapFixture.Load(folder);
        Assert.Equal((map.Bounds.Width, map.Bounds.Height), (width, height));
        foreach (var cell in new[] { new CPos(1, 1), new CPos(5, 15), new CPos(16, 15) })
        {
            var color = map.GetTerrainInfo(cell).Color;
            var i = ((cell.Y - map.Bounds.Top) * width + cell.X - map.Bounds.Left) * 3;
            Assert.Equal(new[] { color.R, color.G, color.B }, rgb[i..(i + 3)]);
        }

        Assert.Equal(new[] { "Clear", "Rock", "Road" }, new[] { new CPos(1, 1), new CPos(5, 15), new CPos(16, 15) }.Select(c => map.GetTerrainInfo(c).Type));
        Assert.Equal(yaml, File.ReadAllText(Path.Combine(folder, "map.yaml")));
    }
}
