using System.Text;

namespace SyneZo.Bootloader.Tests;

public class CrcToolTests
{
    /// <summary>
    /// The ASCII digits 1 to 9 are the usual CRC check input. Each expected value below is that
    /// algorithm's check result.
    /// </summary>
    private static readonly byte[] Check = Encoding.ASCII.GetBytes("123456789");

    [Theory]
    [InlineData(CrcStandard.Crc8, 0xF4UL)]
    [InlineData(CrcStandard.Crc8Itu, 0xA1UL)]
    [InlineData(CrcStandard.Crc16Ibm, 0xBB3DUL)]
    [InlineData(CrcStandard.Crc16Ccitt, 0x29B1UL)]
    [InlineData(CrcStandard.Crc16Xmodem, 0x31C3UL)]
    [InlineData(CrcStandard.Crc16Modbus, 0x4B37UL)]
    [InlineData(CrcStandard.Crc32, 0xCBF43926UL)]
    [InlineData(CrcStandard.Crc64Ecma, 0x995DC9BBDF1939FAUL)]
    public void Calculate_GivesPublishedCheckValue(CrcStandard standard, ulong expected)
    {
        Assert.Equal(expected, CrcTool.Calculate(standard, Check));
    }

    [Fact]
    public void CalculateBytes_IsLowByteFirst_AndVerifyComparesBothForms()
    {
        // Bytes come low first: 0x31C3 gives C3 31, and 0xCBF43926 gives 26 39 F4 CB.
        Assert.Equal(new byte[] { 0xC3, 0x31 }, CrcTool.CalculateBytes(CrcStandard.Crc16Xmodem, Check));
        Assert.Equal(new byte[] { 0x26, 0x39, 0xF4, 0xCB }, CrcTool.CalculateBytes(CrcStandard.Crc32, Check));
        Assert.Single(CrcTool.CalculateBytes(CrcStandard.Crc8, Check));

        Assert.True(CrcTool.Verify(CrcStandard.Crc16Modbus, Check, 0x4B37UL));
        // The byte-swapped value must fail, so Verify does not accept either byte order.
        Assert.False(CrcTool.Verify(CrcStandard.Crc16Modbus, Check, 0x374BUL));
        Assert.True(CrcTool.Verify(CrcStandard.Crc16Xmodem, Check, new byte[] { 0xC3, 0x31 }));
        // The byte form must match CalculateBytes, low byte first.
        Assert.False(CrcTool.Verify(CrcStandard.Crc16Xmodem, Check, new byte[] { 0x31, 0xC3 }));
    }
}
