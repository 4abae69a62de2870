/*
 * Splits a knob operation word into named flags in the constructor. Each flag is true when any bit
 * of its mask is set, and the flags are never recomputed afterwards.
 */
using QuadeVan.Models.Helpers;

namespace QuadeVan.Models.HW
{
    public class KnobOperationBits
    {
        private int rawBits;
        public bool kDebugMode, kSaveDebugInfo, keepLockOn, powerUpSecure, kSpringBWard, kATG0Flag, knobDST, disableBeep, openSch, closeSch, enableFPI, disableFOBeep, kMasterPW;

        public KnobOperationBits(int bits)
        {
            rawBits = bits;
            kDebugMode = (rawBits & (int)KnobOperationBitPosition.kDebugMode) > 0;
            kSaveDebugInfo = (rawBits & (int)KnobOperationBitPosition.kWriteDebugInfo) > 0;
            keepLockOn = (rawBits & (int)KnobOperationBitPosition.kKeepOpen) > 0;
            powerUpSecure = (rawBits & (int)KnobOperationBitPosition.kSecOnPOn) > 0;
            kSpringBWard = (rawBits & (int)KnobOperationBitPosition.kSpringBWard) > 0;

            kATG0Flag = (rawBits & (int)KnobOperationBitPosition.kATG0Flag) > 0;
            knobDST = (rawBits & (int)KnobOperationBitPosition.kDST) > 0;
            disableBeep = (rawBits & (int)KnobOperationBitPosition.kDisableBeep) > 0;
            openSch = (rawBits & (int)KnobOperationBitPosition.kOpenSch) > 0;
            closeSch = (rawBits & (int)KnobOperationBitPosition.kCloseSch) > 0;
            enableFPI = (rawBits & (int)KnobOperationBitPosition.kEnableFPI) > 0;
            disableFOBeep = (rawBits & (int)KnobOperationBitPosition.kDisFOBeep) > 0;
            // kMasterPW takes its mask from BLEntryBitPosition.bMasterPW, while every other flag
            // here uses a KnobOperationBitPosition mask. LockOperationBits uses the same mask for
            // bMasterPW.
            kMasterPW = (rawBits & (int)BLEntryBitPosition.bMasterPW) > 0;
        }
    }
}
