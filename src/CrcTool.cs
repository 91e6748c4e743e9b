/*
 * Computes CRC checksums for a fixed set of parameterised standards using byte-wise table lookup.
 * Each standard's width, polynomial, initial value, final XOR and reflection flag sit in one
 * dictionary. The first Calculate for a standard builds its 256-entry table from those values and
 * caches it, and later calls reuse it. CalculateBytes and both Verify overloads all go through
 * Calculate.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;

namespace SyneZo.Bootloader
{
    /// <summary>
    /// CRC计算工具类，提供常用CRC标准的计算和校验功能
    /// </summary>
    public static class CrcTool
    {
        // CRC参数
        private class CrcParameters
        {
            /// <summary>
            /// Every defined width is at least 8, which the Width - 8 shifts in table building and
            /// in the non-reflected step rely on.
            /// </summary>
            public readonly int Width;
            public readonly ulong Polynomial;
            public readonly ulong InitialValue;
            public readonly ulong FinalXorValue;
            public readonly bool ReflectInput;
            public readonly bool ReflectOutput;

            public CrcParameters(
                int width,
                ulong polynomial,
                ulong initialValue,
                ulong finalXorValue,
                bool reflectInput,
                bool reflectOutput)
            {
                Width = width;
                Polynomial = polynomial;
                InitialValue = initialValue;
                FinalXorValue = finalXorValue;
                ReflectInput = reflectInput;
                ReflectOutput = reflectOutput;
            }
        }

        // 预定义CRC标准参数
        private static readonly Dictionary<CrcStandard, CrcParameters> CrcStandards = new()
        {
            [CrcStandard.Crc8] = new CrcParameters(8, 0x07, 0x00, 0x00, false, false),
            [CrcStandard.Crc8Itu] = new CrcParameters(8, 0x07, 0x00, 0x55, false, false),
            [CrcStandard.Crc16Ibm] = new CrcParameters(16, 0x8005, 0x0000, 0x0000, true, true),
            [CrcStandard.Crc16Ccitt] = new CrcParameters(16, 0x1021, 0xFFFF, 0x0000, false, false),
            [CrcStandard.Crc16Xmodem] = new CrcParameters(16, 0x1021, 0x0000, 0x0000, false, false),
            [CrcStandard.Crc16Modbus] = new CrcParameters(16, 0x8005, 0xFFFF, 0x0000, true, true),
            [CrcStandard.Crc32] = new CrcParameters(32, 0x04C11DB7, 0xFFFFFFFF, 0xFFFFFFFF, true, true),
            [CrcStandard.Crc64Ecma] = new CrcParameters(64, 0x42F0E1EBA9EA3693, 0xFFFFFFFFFFFFFFFF, 0xFFFFFFFFFFFFFFFF, true, true)
        };

        // 查表缓存，每个CRC标准使用256项的查表
        private static readonly ConcurrentDictionary<CrcStandard, ulong[]> LookupTables = new();

        /// <summary>
        /// 位反转（用于反射输入或输出）
        /// </summary>
        /// <param name="value">待反转的值</param>
        /// <param name="bitCount">反转的位数</param>
        /// <returns>反转后的值</returns>
        private static ulong Reflect(ulong value, int bitCount)
        {
            ulong result = 0;
            // Mirrors the low bitCount bits and drops any bits above them, e.g. Reflect(0x01, 8) =
            // 0x80 and Reflect(0b110, 3) = 0b011.
            for (int i = 0; i < bitCount; i++)
            {
                if ((value & (1UL << i)) != 0)
                {
                    result |= 1UL << (bitCount - 1 - i);
                }
            }
            return result;
        }

        /// <summary>
        /// 生成CRC查表
        /// </summary>
        /// <param name="parameters">CRC参数</param>
        /// <returns>查表数组</returns>
        private static ulong[] GenerateLookupTable(CrcParameters parameters)
        {
            ulong[] table = new ulong[256];
            // Marks the register's highest bit; when that bit is set before a left shift, the
            // polynomial is XORed in.
            ulong topBit = 1UL << (parameters.Width - 1);
            // Builds Width one-bits without computing 1UL << 64, which C# would turn into 1UL <<
            // 0; for width 16 this is 0x7FFF << 1 | 1 = 0xFFFF, and for width 64 it is all ones.
            ulong mask = ((1UL << (parameters.Width - 1)) - 1) << 1 | 1;

            for (uint i = 0; i < 256; i++)
            {
                // For reflected standards the entry is built from the mirrored index in normal bit
                // order and mirrored back at the end, so it suits a register that shifts right.
                ulong crc = parameters.ReflectInput ? Reflect(i, 8) : i;
                // Puts the index byte in the top 8 bits of the Width-bit register; for width 8 the
                // shift is zero.
                crc <<= (parameters.Width - 8);

                for (int bit = 0; bit < 8; bit++)
                {
                    if ((crc & topBit) != 0)
                    {
                        crc = (crc << 1) ^ parameters.Polynomial;
                    }
                    else
                    {
                        crc <<= 1;
                    }
                }

                if (parameters.ReflectInput)
                {
                    crc = Reflect(crc, parameters.Width);
                }

                // The left shifts push bits above Width into the ulong, so the mask trims them
                // off.
                table[i] = crc & mask;
            }

            return table;
        }

        /// <summary>
        /// 计算指定CRC标准的校验值
        /// </summary>
        /// <param name="standard">CRC标准</param>
        /// <param name="data">待校验数据</param>
        /// <returns>CRC校验值（无符号整数）</returns>
        public static ulong Calculate(CrcStandard standard, byte[] data)
        {
            // An unknown enum value fails here, before any table is built or cached.
            if (!CrcStandards.TryGetValue(standard, out var parameters))
            {
                throw new ArgumentException("不支持的CRC标准", nameof(standard));
            }

            // 获取或生成查表
            if (!LookupTables.TryGetValue(standard, out var table))
            {
                // Concurrent first calls may each build a table; the entries are identical, so the
                // last write leaves the same content.
                table = GenerateLookupTable(parameters);
                LookupTables[standard] = table;
            }

            // Every reflected standard here starts from 0 or all ones, which reads the same in
            // either bit order, so the start value is not mirrored.
            ulong crc = parameters.InitialValue;
            ulong mask = ((1UL << (parameters.Width - 1)) - 1) << 1 | 1;

            foreach (byte b in data)
            {
                if (parameters.ReflectInput)
                {
                    // Reflected step: the low byte meets the data byte and the register shifts
                    // right. For width 16, register 0x1234 and byte 0x56 give index 0x62 and
                    // (0x0012 ^ table[0x62]).
                    byte tabIndex = (byte)((crc ^ b) & 0xFF);
                    crc = (crc >> 8) ^ table[tabIndex];
                }
                else
                {
                    // Non-reflected step: the top byte meets the data byte and the register shifts
                    // left. For XMODEM, register 0x1234 and byte 0x56 give index 0x44, and after
                    // masking 0x3400 ^ table[0x44].
                    byte tabIndex = (byte)(((crc >> (parameters.Width - 8)) ^ b) & 0xFF);
                    crc = (crc << 8) ^ table[tabIndex];
                }

                // Clears the bits that the left shift moved past Width, so the next top-byte index
                // stays correct.
                crc &= mask;
            }

            // With empty data the loop does not run, and the result is InitialValue XOR
            // FinalXorValue, e.g. 0 for CRC-32.
            return (crc ^ parameters.FinalXorValue) & mask;
        }

        /// <summary>
        /// 计算CRC并返回字节数组（用于需要将CRC附加到数据后的场景）
        /// 采用小端序存储（与常见协议兼容）
        /// </summary>
        public static byte[] CalculateBytes(CrcStandard standard, byte[] data)
        {
            ulong crc = Calculate(standard, data);
            // Rounds the width up to whole bytes: 8 gives 1 byte, 16 gives 2, 32 gives 4.
            int byteCount = (CrcStandards[standard].Width + 7) / 8;
            byte[] result = new byte[byteCount];

            for (int i = 0; i < byteCount; i++)
            {
                // Lowest byte first, so the CRC-16 value 0x1234 becomes [0x34, 0x12].
                result[i] = (byte)((crc >> (i * 8)) & 0xFF);
            }
            return result;
        }

        /// <summary>
        /// 验证数据的CRC校验值是否匹配
        /// </summary>
        public static bool Verify(CrcStandard standard, byte[] data, ulong expectedCrc)
        {
            return Calculate(standard, data) == expectedCrc;
        }

        /// <summary>
        /// 验证数据的CRC校验值是否匹配（重载：接收字节数组格式的期望CRC）
        /// </summary>
        public static bool Verify(CrcStandard standard, byte[] data, byte[] expectedCrc)
        {
            // SequenceEqual also compares lengths, so the expected bytes must be exactly the
            // width's byte count, lowest byte first.
            return CalculateBytes(standard, data).AsSpan().SequenceEqual(expectedCrc);
        }
    }

    /// <summary>
    /// 常用CRC标准枚举
    /// </summary>
    public enum CrcStandard
    {
        /// <summary>
        /// CRC-8标准(宽度8位, 多项式0x07)
        /// </summary>
        Crc8,

        /// <summary>
        /// CRC-8/ITU标准(宽度8位, 多项式0x07, 最终异或0x55)
        /// </summary>
        Crc8Itu,

        /// <summary>
        /// CRC-16/IBM标准(宽度16位, 多项式0x8005)
        /// </summary>
        Crc16Ibm,

        /// <summary>
        /// CRC-16/CCITT标准(宽度16位, 多项式0x1021)
        /// </summary>
        Crc16Ccitt,

        /// <summary>
        /// CRC-16/XMODEM标准(宽度16位, 多项式0x1021)
        /// </summary>
        Crc16Xmodem,

        /// <summary>
        /// CRC-16/MODBUS标准(宽度16位, 多项式0x8005)
        /// </summary>
        Crc16Modbus,

        /// <summary>
        /// CRC-32标准(宽度32位, 多项式0x04C11DB7)
        /// </summary>
        Crc32,

        /// <summary>
        /// CRC-64/ECMA-182标准(宽度64位, 多项式0x42F0E1EBA9EA3693)
        /// </summary>
        Crc64Ecma
    }
}
