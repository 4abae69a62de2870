using QuadeVan.Models.Helpers;
using System;

namespace QuadeVan.Models.HW
{
    /// <summary>
    /// Splits a lock operation word into flags, using the DalvoTor or Flash Box layout. Flags not
    /// read by the chosen layout stay false.
    /// </summary>
    public class LockOperationBits
    {
        private int rawBits;
        public bool debugMode, willWriteDebugInfo, masterPWAccess, masterFobCanOpen,
               isPadlockMode, saveLockCloseEvent, masterPWBLoad, fwdKeyCode, backKeyCode, rollKeyCode;
        public bool lockDST, powerUpSecure, springBackward, BATG0Flag, disableBeep, openSch, closeSch, enableFPI, disableFOBeep, bMasterPW;

        /// <summary>
        /// Unlike LockStatusBits, this class has no single-argument constructor, so the caller must
        /// always pick the layout.
        /// </summary>
        public LockOperationBits(int bits, bool isFlashBox)
        {
            if (!isFlashBox)
            {
                readDalvoTorBits(bits);
            }
            else
            {
                readFlashBoxBits(bits);
            }
        }

        /// <summary>
        /// Reads the bits used by DalvoTor
        /// </summary>
        /// <param name="bits">Bit information</param>
        private void readDalvoTorBits(int bits)
        {
            // LOCK OPERATION BITS
            rawBits = bits;
            debugMode = (rawBits & (int)LockOperationBitPosition.lMFDebugMode) > 0;
            willWriteDebugInfo = (rawBits & (int)LockOperationBitPosition.lWriteDebugInfo) > 0;
            masterPWAccess = (rawBits & (int)LockOperationBitPosition.lMasterPWAccess) > 0;
            masterFobCanOpen = (rawBits & (int)LockOperationBitPosition.lMFCanOpen) > 0;
            isPadlockMode = (rawBits & (int)LockOperationBitPosition.lPadlockMode) > 0;
            saveLockCloseEvent = (rawBits & (int)LockOperationBitPosition.lSaveCloseEvent) > 0;
            // The masterPWBLoad field is read from the lMaster mask.
            masterPWBLoad = (rawBits & (int)LockOperationBitPosition.lMaster) > 0;
            fwdKeyCode = (rawBits & (int)LockOperationBitPosition.lUseFWDKC) > 0;
            backKeyCode = (rawBits & (int)LockOperationBitPosition.lUseBackKC) > 0;
            rollKeyCode = (rawBits & (int)LockOperationBitPosition.lUseRollingKC) > 0;
            // The DalvoTor layout does not set powerUpSecure, the beep flags or the schedule
            // flags.
            lockDST = (rawBits & (int)LockOperationBitPosition.lDST) > 0;
        }

        /// <summary>
        /// Reads the bits used by Flash Box
        /// </summary>
        /// <param name="bits">Bit information</param>
        private void readFlashBoxBits(int bits)
        {
            rawBits = bits;
            debugMode = (rawBits & (int)FlashBoxOperationBitPosition.lMFDebugMode) > 0;
            willWriteDebugInfo = (rawBits & (int)FlashBoxOperationBitPosition.lWriteDebugInfo) > 0;
            masterPWAccess = (rawBits & (int)FlashBoxOperationBitPosition.lMasterPWAccess) > 0;
            masterFobCanOpen = (rawBits & (int)FlashBoxOperationBitPosition.lMFCanOpen) > 0;
            // The powerUpSecure field is read from the lBLProtect mask.
            powerUpSecure = (rawBits & (int)FlashBoxOperationBitPosition.lBLProtect) > 0;
            saveLockCloseEvent = (rawBits & (int)FlashBoxOperationBitPosition.lSaveCloseEvent) > 0;
            masterPWBLoad = (rawBits & (int)FlashBoxOperationBitPosition.lMaster) > 0;
            springBackward = (rawBits & (int)FlashBoxOperationBitPosition.lSpringBWard) > 0;
            fwdKeyCode = (rawBits & (int)FlashBoxOperationBitPosition.lUseFWDKC) > 0;
            backKeyCode = (rawBits & (int)FlashBoxOperationBitPosition.lUseBackKC) > 0;
            rollKeyCode = (rawBits & (int)FlashBoxOperationBitPosition.lUseRollingKC) > 0;
            BATG0Flag = (rawBits & (int)FlashBoxOperationBitPosition.lBATG0Flag) > 0;
            lockDST = (rawBits & (int)FlashBoxOperationBitPosition.lDST) > 0;
            disableBeep = (rawBits & (int)FlashBoxOperationBitPosition.lDisableBeep) > 0;
            openSch = (rawBits & (int)FlashBoxOperationBitPosition.lOpenSch) > 0;
            closeSch = (rawBits & (int)FlashBoxOperationBitPosition.lCloseSch) > 0;
            enableFPI = (rawBits & (int)FlashBoxOperationBitPosition.lEnableFPI) > 0;
            disableFOBeep = (rawBits & (int)FlashBoxOperationBitPosition.lDisFOBeep) > 0;
            // The bMasterPW flag comes from BLEntryBitPosition, not from the Flash Box enum.
            bMasterPW = (rawBits & (int)BLEntryBitPosition.bMasterPW) > 0;
        }
    }


    /// <summary>
    /// Decodes a lock status block. The DalvoTor layout needs 26 bytes and the Flash Box layout
    /// needs 46. Offsets differ between the two from byte 8 onward.
    /// </summary>
    public class LockStatusType : IStatus
    {
        public short currentKCAddr, eventAddr, eventCount, lastFobID;
        public int firmChecksum, debugAddr;
        public byte currentKCSector, currentEventSector;
        public byte currentLockEvent, totalMFAccess;

        public byte RCON;
        public LockStatusBits statusBits;

        public byte BV;

        public bool isFlashBox;
        public long motorCount;
        public FenmenexRTCType RTC;
        public short preRTCAddr, refVolt, battVolt;
        public byte lowBCount, deadBCount;

        /// <summary>
        /// This constructor always parses the DalvoTor layout, so RTC, motorCount and the voltage
        /// fields stay at their defaults.
        /// </summary>
        public LockStatusType(byte[] statusBytes)
        {
            isFlashBox = false;
            parseDalvoTorBytes(statusBytes);
        }

        private void parseDalvoTorBytes(byte[] statusBytes)
        {
            currentKCAddr = (short)Util.uint16_from_LE(statusBytes, 0);
            eventAddr = (short)Util.uint16_from_LE(statusBytes, 2);
            eventCount = (short)Util.uint16_from_LE(statusBytes, 4);
            currentKCSector = statusBytes[6];
            currentEventSector = statusBytes[7];
            statusBits = new LockStatusBits((int)Util.uint32_from_LE(statusBytes, 8));
            firmChecksum = (int)Util.uint32_from_LE(statusBytes, 12);
            debugAddr = (int)Util.uint32_from_LE(statusBytes, 16);
            lastFobID = (short)Util.uint16_from_LE(statusBytes, 20);
            RCON = statusBytes[22];
            currentLockEvent = statusBytes[23];
            totalMFAccess = statusBytes[24];
            BV = statusBytes[25];
        }

        private void parseFlashBoxBytes(byte[] statusBytes)
        {
            currentKCAddr = (short)Util.uint16_from_LE(statusBytes, 0);
            eventAddr = (short)Util.uint16_from_LE(statusBytes, 2);
            eventCount = (short)Util.uint16_from_LE(statusBytes, 4);
            currentKCSector = statusBytes[6];
            currentEventSector = statusBytes[7];
            // In the Flash Box layout, the motor count takes offset 8, which pushes the status
            // bits to offset 12.
            motorCount = Util.uint32_from_LE(statusBytes, 8);
            statusBits = new LockStatusBits((int)Util.uint32_from_LE(statusBytes, 12), true);
            byte[] RTCBytes = new byte[8];
            Array.Copy(statusBytes, 16, RTCBytes, 0, 8);
            RTC = new FenmenexRTCType(RTCBytes);
            firmChecksum = (int)Util.uint32_from_LE(statusBytes, 24);
            debugAddr = (int)Util.uint32_from_LE(statusBytes, 28);
            lastFobID = (short)Util.uint16_from_LE(statusBytes, 32);
            RCON = statusBytes[34];
            currentLockEvent = statusBytes[35];
            totalMFAccess = statusBytes[36];
            BV = statusBytes[37];
            preRTCAddr = (short)Util.uint16_from_LE(statusBytes, 38);
            refVolt = (short)Util.uint16_from_LE(statusBytes, 40);
            battVolt = (short)Util.uint16_from_LE(statusBytes, 42);
            lowBCount = statusBytes[44];
            deadBCount = statusBytes[45];
        }

        /// <summary>
        /// The isFlashBox field records which layout was parsed.
        /// </summary>
        public LockStatusType(byte[] statusBytes, bool isFlashBox)
        {
            this.isFlashBox = isFlashBox;
            if (!isFlashBox)
            {
                parseDalvoTorBytes(statusBytes);
            }
            else
            {
                parseFlashBoxBytes(statusBytes);
            }
        }

        /// <summary>
        /// Turns the key-code sector and in-sector address into an absolute key-code index. It
        /// returns -1 when any input is out of range.
        /// </summary>
        public long currentKCPointer(int KCSize)
        {
            // Key-code sizes outside 3 to 8 bytes are rejected.
            if(KCSize < 3 || KCSize > 8)
            {
                return -1;
            }

            // Sectors 8 to 39 are valid, which gives 32 sectors counted from sector 8.
            if(currentKCSector < 8 || currentKCSector > 39)
            {
                return -1;
            }

            // The address must fall on a key-code boundary.
            if (currentKCAddr % KCSize != 0)
            {
                return -1;
            }

            // Each 4096-byte sector holds 4096 / KCSize whole codes. For example, sector 10,
            // address 24 and size 6 give 2 * 682 + 4 = 1368.
            return (currentKCSector - 8) * (4096 / KCSize) + (currentKCAddr / KCSize);
        }
    }
}
