/*
 * Decodes a knob's status block: the event count at offset 2, the status word at 8, clock bytes 12
 * to 19, and the battery and reference readings at 36 and 40. The read at offset 40 spans two
 * bytes, so the array needs at least 42 bytes.
 */
using System;
using QuadeVan.Models.Helpers;

namespace QuadeVan.Models.HW
{
    public class KnobStatusType : IStatus
    {
        public short eventCount, battVolt, refVolt;
        public KnobStatusBits statusBits;
        public FenmenexRTCType RTC;

        public KnobStatusType(byte[] statusBytes)
        {
            eventCount = (short)Util.uint16_from_LE(statusBytes, 2);
            statusBits = new KnobStatusBits((int)Util.uint32_from_LE(statusBytes, 8));
            battVolt = (short)Util.uint16_from_LE(statusBytes, 36);
            refVolt = (short)Util.uint16_from_LE(statusBytes, 40);
            byte[] RTCBytes = new byte[8];
            Array.Copy(statusBytes, 12, RTCBytes, 0, 8);
            RTC = new FenmenexRTCType(RTCBytes);
        }
    }
}
