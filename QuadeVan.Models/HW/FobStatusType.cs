/*
 * Decodes a fob's status block into fields at fixed little-endian offsets. The status word is
 * handed to FobStatusBits and the eight clock bytes to FenmenexRTCType. The highest offset read is
 * 41, so the array needs at least 42 bytes; bytes 5 to 7 are skipped. FobInfo turns battVolt and
 * refVolt into a voltage.
 */
using System;
using QuadeVan.Models.Helpers;

namespace QuadeVan.Models.HW
{
    public class FobStatusType : IStatus
    {
        public short eventAddr, eventCount;
        public int firmChecksum, debugAddr;
        public byte eventSector;
        public FobStatusBits statusBits;
    
        public FenmenexRTCType RTC;
         
        /// <summary>
        /// These fields are cast from 16-bit unsigned reads, so a raw value above 32767 becomes
        /// negative.
        /// </summary>
        public short RTCAddr, battVolt, eventSectorEnd, maxFobEvents,refVolt;
        public byte RCON, BV, lowBattCount, deadBattCount;

        public FobStatusType(byte[] statusBytes)
        {
            eventAddr = (short)Util.uint16_from_LE(statusBytes, 0);
            eventCount = (short)Util.uint16_from_LE(statusBytes, 2);
            eventSector = statusBytes[4];
            statusBits = new FobStatusBits((int)Util.uint32_from_LE(statusBytes, 8));
            byte[] RTCBytes = new byte[8];
            // The 8 RTC bytes at offsets 12 to 19 are copied out for FenmenexRTCType.
            Array.Copy(statusBytes, 12, RTCBytes, 0, 8);
            RTC = new FenmenexRTCType(RTCBytes);
            firmChecksum = (int)Util.uint32_from_LE(statusBytes, 20);
            debugAddr = (int)Util.uint32_from_LE(statusBytes, 24);
            RTCAddr = (short)Util.uint16_from_LE(statusBytes, 28);
            battVolt = (short)Util.uint16_from_LE(statusBytes, 30);
            eventSectorEnd = (short)Util.uint16_from_LE(statusBytes, 32);
            maxFobEvents = (short)Util.uint16_from_LE(statusBytes, 34);
            refVolt = (short)Util.uint16_from_LE(statusBytes, 36);
            RCON = statusBytes[38];
            BV = statusBytes[39];
            lowBattCount = statusBytes[40];
            deadBattCount = statusBytes[41];
        }
    }
}
