namespace SyneZo.Bootloader.Tests;

public class FirmwareImageTests
{
    [Fact]
    public void BinImage_CutsFileInto256ByteBlocks()
    {
        var path = Path.GetTempFileName();
        File.WriteAllBytes(path, [.. Enumerable.Range(0, 600).Select(i => (byte)i)]);
        var image = new BinFirmwareImage();

        image.Load(path);

        // 600 bytes split as 256 + 256 + 88. The last block keeps the remainder without padding.
        Assert.Equal([256, 256, 88], image.Blocks.Select(b => b.Length));
        Assert.Equal(image.FileData, image.Blocks.SelectMany(b => b));
    }

    [Fact]
    public void S19Image_SkipsS0AndBlankLines_KeepsOrder_AndSplitsIntoCanPayloads()
    {
        var path = Path.GetTempFileName();
        var s1 = "S11400000102030405060708090A0B0C0D0E0F101152";
        var s9 = "S9030000FC";
        File.WriteAllLines(path, ["S00600004844521B", s1, "", "  ", s9]);
        var image = new S19FirmwareImage();

        image.Load(path);

        Assert.Equal([s1, s9], image.Records.Select(r => r.LineString));
        var payloads = image.Records[0].DataCan;
        // The 44-character line is sent as ASCII in 8-byte payloads: five full ones, then 4 bytes.
        Assert.Equal(6, payloads.Count);
        Assert.Equal(4, payloads[^1].Length);
        Assert.Equal((byte)'S', payloads[0][0]);
    }
}
