/*
 * Contract for an image loaded from a file path that reports a total data count.
 */
namespace SyneZo.Bootloader;

public interface IFirmwareImage
{
    int TotalDataCount { get; }
    void Load(string filePath);
}
