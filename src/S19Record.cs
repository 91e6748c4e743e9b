/*
 * Keeps one S19 text line and cuts it into CAN payloads.
 */
namespace SyneZo.Bootloader
{
    public class S19Record
    {
        public string LineString { get; }
        public List<byte> DataS19 { get; }
        public List<byte[]> DataCan { get; }
        public S19Record(string lineString)
        {
            LineString = lineString;
            DataS19 = [.. from c in lineString
                          select (byte)c];
            DataCan = [];
            // Each byte is the low 8 bits of a character code, so a 20-character line gives
            // payloads of 8, 8 and 4 bytes.
            for (int i = 0; i < DataS19.Count; i += 8)
            {
                DataCan.Add([.. DataS19.Skip(i).Take(8)]);
            }
        }
    }
}
