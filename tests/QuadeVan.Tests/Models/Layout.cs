using System;
using System.Buffers.Binary;

namespace QuadeVan.Tests.Models
{
    /// <summary>
    /// Writes device blocks byte by byte, as the encoder hands them over (little-endian fields).
    /// </summary>
    static class Layout
    {
        /// <summary>
        /// An 8-byte ID: product byte, firmware major and minor, 4-byte ID big-endian, CRC left 0.
        /// </summary>
        public static byte[] Block(int length, char product, int major, int minor, uint id = 0x0000012C)
        {
            byte[] b = new byte[length];
            b[0] = (byte)product;
            b[1] = (byte)major;
            b[2] = (byte)minor;
            BinaryPrimitives.WriteUInt32BigEndian(b.AsSpan(3), id);
            return b;
        }

        public static void U16(byte[] b, int offset, int value)
        {
            BinaryPrimitives.WriteUInt16LittleEndian(b.AsSpan(offset), (ushort)value);
        }

        public static void U32(byte[] b, int offset, long value)
        {
            BinaryPrimitives.WriteUInt32LittleEndian(b.AsSpan(offset), (uint)value);
        }

        /// <summary>
        /// RTC bytes in BCD: second, minute, hour, day, month, weekday, year since 1996, timezone.
        /// </summary>
        public static void Rtc(byte[] b, int offset, byte tz)
        {
            byte[] rtc = { 0x05, 0x07, 0x09, 0x03, 0x11, 0x02, 0x28, tz };
            rtc.CopyTo(b, offset);
        }
    }
}
