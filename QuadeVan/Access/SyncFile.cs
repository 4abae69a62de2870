/*
 * Holds one file taken from a sync response: the one-byte type from its record header and its
 * payload, stored as the same array reference without copying. The constants name type codes in
 * two groups whose values overlap, so 0x02 is both FLASHCODES and KNOB_FIRMWARE, and the meaning
 * of a type depends on which group the caller checks.
 */
using QuadeVan.Models.Helpers;

namespace QuadeVan.Access
{
    public class SyncFile
    {
        public const byte FLASHCODES        = 0x02;
        public const byte HOLIDAYS          = 0x04;
        public const byte SCHEDULES         = 0x05;
        public const byte INVS              = 0x06;
        public const byte ACCESSLIST        = 0x07;
        public const byte LOSTFOBS          = 0x08;
        public const byte MANUALFOBS        = 0x09;
        public const byte BATTERY_LOCKS     = 0x0B;

        public static byte ENCODER_FIRMWARE = 0x01;
        public static byte KNOB_FIRMWARE    = 0x02;
        public static byte FOB_FIRMWARE     = 0x03;
        public static byte LOCK_FIRMWARE    = 0x04;
        public static byte BOX_FIRMWARE     = 0x05;

        private byte mFileType;

        private byte[] mFile;

        public SyncFile(byte fileType, byte[] file)
        {
            mFileType = fileType;
            mFile = file;
        }

        public byte FileType {
            get { return mFileType; }
        }

       public byte[] GetFile()
       {
           return mFile;
       }

    }

}
