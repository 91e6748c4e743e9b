/*
 * Reads a firmware file fully into memory and cuts it into consecutive blocks of at most 256
 * bytes, only the last one shorter; BinProtocol writes these blocks in order.
 */
namespace SyneZo.Bootloader;

public class BinFirmwareImage
{
    public const int WriteBlockSize = 256;
    private readonly List<byte[]> _blocks = [];

    public byte[]? FileData {
        get; private set;
    }
    public IReadOnlyList<byte[]> Blocks => _blocks;

    public int FileSize => FileData?.Length ?? 0;

    public void Load(string filePath)
    {
        FileData = File.ReadAllBytes(filePath.Trim());
        // Clearing first stops a second Load from appending to earlier blocks; an empty file
        // yields no blocks.
        _blocks.Clear();

        var offset = 0;
        while (offset < FileData.Length) {
            var length = Math.Min(WriteBlockSize, FileData.Length - offset);
            var block = new byte[length];
            Buffer.BlockCopy(FileData, offset, block, 0, length);
            _blocks.Add(block);
            offset += length;
        }
    }
}
