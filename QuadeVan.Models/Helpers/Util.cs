using System;
using System.Diagnostics;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace QuadeVan.Models.Helpers
{
    /// <summary>
    /// Byte, hex, BCD, CRC and version helpers shared by the models, the library and the program.
    /// </summary>
    public static class Util
    {
        public static ushort uint16_from_LE(byte[] bytes, int offset)
        {
            return (ushort)(bytes[offset] | (bytes[offset + 1] << 8));
        }

        public static uint uint32_from_LE(byte[] bytes, int offset)
        {
            return (uint)(bytes[offset] | (bytes[offset + 1] << 8) | (bytes[offset + 2] << 16) | (bytes[offset + 3] << 24));
        }

        public static uint uint32_from_BE(byte[] bytes, int offset)
        {
            return (uint)((bytes[offset] << 24) | (bytes[offset + 1] << 16) | (bytes[offset + 2] << 8) | bytes[offset + 3]);
        }

        public static void uint16_to_LE(ushort value, byte[] bytes, int offset)
        {
            bytes[offset] = (byte)value;
            bytes[offset + 1] = (byte)(value >> 8);
        }

        public static void uint32_to_LE(uint value, byte[] bytes, int offset)
        {
            for (int i = 0; i < 4; i++)
                bytes[offset + i] = (byte)(value >> (8 * i));
        }

        /// <summary>
        /// Upper-case hex of bytes[offset .. offset + length): a negative offset starts at 0 and a
        /// negative length runs to the end; with a separator the bytes are split by spaces.
        /// </summary>
        public static string bytes2hex(byte[] bytes, bool separator = false, int offset = -1, int length = -1)
        {
            if (bytes == null)
                return "";
            if (offset < 0) offset = 0;
            if (length < 0) length = bytes.Length - offset;
            StringBuilder sb = new StringBuilder();
            for (int i = offset; i < offset + length; i++)
            {
                if (separator && i > offset) sb.Append(' ');
                sb.Append(bytes[i].ToString("X2"));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Parses hex text (spaces, dashes and colons between bytes are skipped).
        /// </summary>
        public static byte[] parseHex(string hex)
        {
            string clean = new string(hex.Where(c => c != ' ' && c != '-' && c != ':').ToArray());
            if (clean.Length % 2 != 0)
                throw new FormatException("Odd number of hex digits: " + hex);
            return Convert.FromHexString(clean);
        }

        public static int fromBCD(byte value)
        {
            return (value >> 4) * 10 + (value & 0x0F);
        }

        public static byte toBCD(byte value)
        {
            return (byte)(((value / 10) << 4) | (value % 10));
        }

        /// <summary>
        /// CRC-8 of the 8-byte ID (polynomial x^8 + x^5 + x^4 + 1, reflected, initial value 0).
        /// </summary>
        public static byte Crc8(byte[] bytes, int offset, int length)
        {
            byte crc = 0;
            for (int i = offset; i < offset + length; i++)
            {
                byte b = bytes[i];
                for (int bit = 0; bit < 8; bit++)
                {
                    bool mix = ((crc ^ b) & 1) != 0;
                    crc >>= 1;
                    if (mix) crc ^= 0x8C;
                    b >>= 1;
                }
            }
            return crc;
        }

        /// <summary>
        /// CRC-16 (CCITT polynomial 0x1021, initial value 0xFFFF).
        /// </summary>
        public static ushort Crc16(byte[] bytes, int offset, int length)
        {
            ushort crc = 0xFFFF;
            for (int i = offset; i < offset + length; i++)
            {
                crc ^= (ushort)(bytes[i] << 8);
                for (int bit = 0; bit < 8; bit++)
                    crc = (crc & 0x8000) != 0 ? (ushort)((crc << 1) ^ 0x1021) : (ushort)(crc << 1);
            }
            return crc;
        }

        /// <summary>
        /// Scrambles the first length bytes of code in place with the 4-byte seed; scrambling
        /// twice with the same seed gives the code back.
        /// </summary>
        public static void scrambleFobCode(int length, byte[] code, byte[] seed)
        {
            for (int i = 0; i < length && i < code.Length; i++)
                code[i] ^= (byte)(seed[i % 4] + 31 * i);
        }

        /// <summary>
        /// Decrypts a code sent by the server: AES-256-CBC with the SHA-256 of the token as key and
        /// the first 16 bytes of the SHA-256 of the session as IV.
        /// </summary>
        public static byte[] decryptCode(byte[] code, string session, string token)
        {
            if (code == null)
                return null;
            using (Aes aes = Aes.Create())
            {
                aes.Key = SHA256.HashData(Encoding.UTF8.GetBytes(token ?? ""));
                aes.IV = SHA256.HashData(Encoding.UTF8.GetBytes(session ?? "")).Take(16).ToArray();
                return aes.DecryptCbc(code, aes.IV);
            }
        }

        public static DateTime UnixTimeStampToDateTime(long unixTimeStamp)
        {
            return DateTimeOffset.FromUnixTimeSeconds(unixTimeStamp).LocalDateTime;
        }

        /// <summary>
        /// The scheme and host of a URL (or the host alone when no scheme is given), without path.
        /// </summary>
        public static string getURLWithoutPath(string url)
        {
            if (Uri.TryCreate(url, UriKind.Absolute, out Uri uri) && uri.Scheme.StartsWith("http"))
                return uri.GetLeftPart(UriPartial.Authority);
            int slash = url.IndexOf('/');
            return slash < 0 ? url : url.Substring(0, slash);
        }

        /// <summary>
        /// CAW servers from version 2.4 on take the FlashBox LED setting.
        /// </summary>
        public static bool supportsFlashBoxLEDSetting(string serverVersion)
        {
            if (string.IsNullOrEmpty(serverVersion))
                return false;
            string[] parts = serverVersion.Split('.');
            int major = 0, minor = 0;
            int.TryParse(parts[0], out major);
            if (parts.Length > 1) int.TryParse(parts[1], out minor);
            return major > 2 || (major == 2 && minor >= 4);
        }

        public static bool IsCyberLinkRunning()
        {
            return Process.GetProcessesByName("CyberLink").Length > 0;
        }

        public static bool AlreadyRunning()
        {
            Process current = Process.GetCurrentProcess();
            return Process.GetProcessesByName(current.ProcessName).Any(p => p.Id != current.Id);
        }
    }
}
