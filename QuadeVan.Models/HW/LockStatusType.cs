/*
 * Turns a raw little-endian lock status block into typed fields, using the DalvoTor or Flash Box
 * layout according to the constructor called. From the parsed key-code sector and address it can
 * also work out which key code the lock is on. Both layouts read bytes 0-7 the same way. The Flash
 * Box layout then inserts a motor count and an 8-byte RTC, which moves the shared fields 16 bytes
 * later, and it adds voltage and battery-count fields at the end.
 */
using QuadeVan.Models.Helpers;
using System;

namespace QuadeVan.Models.HW
{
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
            // The 16-bit values are cast to short, so any value above 32767 comes out negative.
            currentKCAddr = (short)Util.uint16_from_LE(statusBytes, 0);
            eventAddr = (short)Util.uint16_from_LE(statusBytes, 2);
            eventCount = (short)Util.uint16_from_LE(statusBytes, 4);
            currentKCSector = statusBytes[6];
            currentEventSector = statusBytes[7];
            // Here the status bits come from bytes 8-11, while the Flash Box layout reads them
            // from bytes 12-15 and passes true as the second argument.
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
            motorCount = Util.uint32_from_LE(statusBytes, 8);
            statusBits = new LockStatusBits((int)Util.uint32_from_LE(statusBytes, 12), true);
            // The RTC takes bytes 16-23 and is copied into its own array because FenmenexRTCType
            // is built from a separate byte array.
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

        public LockStatusType(byte[] statusBytes, bool isFlashBox)
        {
            // The flag picks which parser fills the fields; any field the chosen layout lacks
            // keeps its default value.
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
        /// Sectors 8-39 each hold 4096 bytes of codes KCSize bytes long. It returns -1 when the
        /// size, the sector or an address not on a code boundary is out of range.
        /// </summary>
        public long currentKCPointer(int KCSize)
        {
            if(KCSize < 3 || KCSize > 8)
            {
                return -1;
            }

            if(currentKCSector < 8 || currentKCSector > 39)
            {
                return -1;
            }

            if (currentKCAddr % KCSize != 0)
            {
                return -1;
            }

            // For example, KCSize 4, sector 10 and address 40 give (10 - 8) * 1024 + 10 = 2058;
            // with KCSize 3, 4096 / 3 truncates to 1365 codes per sector.
            return (currentKCSector - 8) * (4096 / KCSize) + (currentKCAddr / KCSize);
        }
    }
}
