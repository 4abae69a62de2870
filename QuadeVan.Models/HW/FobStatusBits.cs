/*
 * Splits a fob status word into named battery, clock, schedule, password, holiday and validity
 * flags, once in the constructor, using FobStatusBitPosition masks. FobInfo.isVerified reads
 * masterPWVerified from it.
 */
using QuadeVan.Models.Helpers;

namespace QuadeVan.Models.HW
{
    public class FobStatusBits
    {
        private int rawBits;
        public bool deadBattery, lowBattery, clockStopped, outOfSchedule, masterPWVerified, isInHoliday;
        public bool invalidFob;

        public FobStatusBits(int bits)
        {
            rawBits = bits;
            // Each test is true when any bit of the mask is set.
            deadBattery = (rawBits & (int)FobStatusBitPosition.flDeadBatt) > 0;
            lowBattery = (rawBits & (int)FobStatusBitPosition.flBattLow) > 0;
            clockStopped = (rawBits & (int)FobStatusBitPosition.flRTCHalt) > 0;
            outOfSchedule = (rawBits & (int)FobStatusBitPosition.flOutFobSch) > 0;
            masterPWVerified = (rawBits & (int)FobStatusBitPosition.flMasterOK) > 0;
            isInHoliday = (rawBits & (int)FobStatusBitPosition.flHoliday) > 0;
            invalidFob = (rawBits & (int)FobStatusBitPosition.flInvalidFob) > 0;
        }
    }
}
