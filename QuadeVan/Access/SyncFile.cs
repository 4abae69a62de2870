using QuadeVan.Models.Helpers;

namespace QuadeVan.Access
{
    public class SyncFile
    {
        /// <summary>
        /// These are the file-type bytes of configuration files in a sync reply;
        /// ConfigFileTypesFound matches on these values.
        /// </summary>
        public const byte FLASHCODES        = (byte) 0x02;
        public const byte HOLIDAYS          = (byte) 0x04;
        public const byte SCHEDULES         = (byte) 0x05;
        public const byte INVS              = (byte) 0x06;
        public const byte ACCESSLIST        = (byte) 0x07;
        public const byte LOSTFOBS          = (byte) 0x08;
        public const byte MANUALFOBS        = (byte) 0x09;
        public const byte BATTERY_LOCKS     = (byte) 0x0B;

        /// <summary>
        /// Firmware type codes overlap the config codes above (0x02 and 0x04 appear in both), so a
        /// type byte is only meaningful together with what was requested.
        /// </summary>
        public static byte ENCODER_FIRMWARE = (byte) 0x01;
        public static byte KNOB_FIRMWARE    = (byte) 0x02;
        public static byte FOB_FIRMWARE     = (byte) 0x03;
        public static byte LOCK_FIRMWARE    = (byte) 0x04;
        public static byte BOX_FIRMWARE     = (byte) 0x05;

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
