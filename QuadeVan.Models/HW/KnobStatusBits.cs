/*
 * Splits a raw knob status word into eight boolean flags, one per KnobStatusBitPosition mask, all
 * set once in the constructor and never changed afterwards.
 */
using QuadeVan.Models.Helpers;

namespace QuadeVan.Models.HW
{
    /// <summary>
    /// Splits the raw knob status word into one flag per KnobStatusBitPosition mask.
    /// </summary>
    public class KnobStatusBits
    {
        /// <summary>
        /// Holds the word passed to the constructor; nothing else writes it.
        /// </summary>
        private int rawBits;
        public bool deadBatt, battLow, kRTCHalt, outKnobSch, holdOpen, holdClose, kHoliday, kMPWVerify;

        public KnobStatusBits(int bits)
        {
            rawBits = bits;
            // Each flag is true when any bit of its mask is set in the word.
            deadBatt = (rawBits & (int)KnobStatusBitPosition.kDeadBatt) > 0;
            battLow = (rawBits & (int)KnobStatusBitPosition.kBattLow) > 0;
            kRTCHalt = (rawBits & (int)KnobStatusBitPosition.kRTCHalt) > 0;
            outKnobSch = (rawBits & (int)KnobStatusBitPosition.kOutKnobSch) > 0;
            holdOpen = (rawBits & (int)KnobStatusBitPosition.kHoldOpen) > 0;
            holdClose = (rawBits & (int)KnobStatusBitPosition.kHoldClose) > 0;
            kHoliday = (rawBits & (int)KnobStatusBitPosition.kHoliday) > 0;
            kMPWVerify = (rawBits & (int)KnobStatusBitPosition.kMPWVerify) > 0;
        }
    }
}
