/*
 * Wraps an 8-byte hardware ID copied from a buffer. Byte 0 is the product character, and the low
 * seven bits of byte 1 plus byte 2 give the firmware version. Bytes 3 to 6 hold the big-endian ID,
 * and byte 7 is a CRC8 over bytes 0 to 6. Accessors return copies or decoded views, and
 * ChangeProductID builds a new instance, so the stored bytes stay as constructed.
 */
using QuadeVan.Models.Helpers;
using System;

namespace QuadeVan.Models.HW
{
    public class FenmenexLongId
    {
        private byte[] Eight;

        public int productId { get; set; }

        public int firmwareMajor { get; set; }

        public int firmwareMinor { get; set; }

        public FenmenexLongId(byte[] bytes, int offset)
        {
            Eight = new byte[8];

            // Array.Copy throws if fewer than eight bytes follow offset, and the caller's array is
            // not kept.
            Array.Copy(bytes, offset, Eight, 0, 8);
            productId = Eight[0];
            // The top bit of byte 1 is masked off, so 0x85 gives major 5.
            firmwareMajor = Eight[1] & 127;
            firmwareMinor = Eight[2];
        }


        public bool isScriptable()
        {
            byte id = Eight[3];
            return id >= 16 && id < 54;
        }

        public byte[] getEight()
        {
            byte[] bytes = new byte[8];

            Array.Copy(Eight, bytes, 8);

            return bytes;
        }

        public byte[] getFour()
        {
            byte[] FOUR = new byte[4];

            Array.Copy(Eight, 3, FOUR, 0, 4);

            return FOUR;
        }

        public uint getID()
        {
            return Util.uint32_from_BE(this.Eight, 3);
        }

        public bool IsCrcOK()
        {
            return Util.Crc8(Eight, 0, 7) == this.Eight[7];
        }

        /// <summary>
        /// With the default ' ', the prefix is the product byte as a character, followed by the hex
        /// of bytes 3 to 6; a call with no argument binds to the parameterless overload instead.
        /// </summary>
        public string ToShortId(char forcePrefix = ' ')
        {
            if (forcePrefix == ' ')
                forcePrefix = (char)this.productId;
            return forcePrefix.ToString() + Util.bytes2hex(this.Eight, false, 3, 4);
        }

        /// <summary>
        /// Box and lock IDs map to the 'e' prefix and fob IDs to 'F'; any other product byte throws.
        /// </summary>
        public string ToShortId()
        {
            if (IsFlashBoxId() || IsDalvoTorId())
                return ToShortId('e');
            else if (IsFobId()) return ToShortId('F');

            throw new InvalidOperationException("Invalid product ID: " + Util.bytes2hex(Eight));
        }

        public FenmenexLongId ChangeProductID(char productID)
        {
            byte[] bytes = this.getEight();
            bytes[0] = (byte)productID;
            // The CRC is recomputed so IsCrcOK holds on the returned ID, while this instance is
            // left unchanged.
            bytes[7] = Util.Crc8(bytes, 0, 7);
            return new FenmenexLongId(bytes, 0);
        }

        public string getFWString() => this.firmwareMajor.ToString() + "." + this.firmwareMinor.ToString();

        /// <summary>
        /// Major 2 and minor 5 give 205.
        /// </summary>
        public int getFWDecimal() => this.firmwareMajor * 100 + this.firmwareMinor;

        public bool IsFlashBoxId() => this.Eight[0] == 'B';

        public bool IsDalvoTorId() => this.Eight[0] == 'e';

        public bool IsFobId() => this.Eight[0] == 'F';
    }
}
