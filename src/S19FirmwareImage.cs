/*
 * Turns a firmware text file into ordered line records for S19Protocol to send over CAN.
 */
namespace SyneZo.Bootloader
{
    /// <summary>
    /// S19 固件镜像类，文件中的 S0 记录及空行会被忽略。
    /// </summary>
    public class S19FirmwareImage
    {
        public List<S19Record> Records { get; } = [];
        public void Load(string filePath)
        {
            // Clearing first lets Load run again without keeping records from an earlier file.
            Records.Clear();
            Records.AddRange(from line in File.ReadAllLines(filePath)
                             where !line.StartsWith("S0")
                             where !string.IsNullOrWhiteSpace(line)
                             select new S19Record(line));
        }
    }
}
