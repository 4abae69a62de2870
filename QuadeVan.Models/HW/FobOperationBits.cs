/*
 * Splits a fob operation word into named flags once, in the constructor. Each flag is true when
 * any bit of its FobOperationBitPosition mask is set. The raw word is kept, but nothing outside
 * the constructor reads it.
 */
using QuadeVan.Models.Helpers;

namespace QuadeVan.Models.HW
{
    public class FobOperationBits
    {
        private int rawBits;
        public bool debugMode, willWriteDebugInfo, isAdmin, isMaster, hasMasterPW, isBlocked, scheduleDefined;
        public bool isDST, noRollover, fSpringBWard;
        public FobOperationBits(int bits)
        {
            rawBits = bits;
            debugMode = (rawBits & (int)FobOperationBitPosition.fMFDebugMode) > 0;
            willWriteDebugInfo = (rawBits & (int)FobOperationBitPosition.fWriteDebugInfo) > 0;
            isAdmin = (rawBits & (int)FobOperationBitPosition.fOpenable) > 0;
            isMaster = (rawBits & (int)FobOperationBitPosition.fMaster) > 0;
            hasMasterPW = (rawBits & (int)FobOperationBitPosition.fMasterPW) > 0;
            isBlocked = (rawBits & (int)FobOperationBitPosition.fBlocked) > 0;
            scheduleDefined = (rawBits & (int)FobOperationBitPosition.fScheduleDefined) > 0;
            isDST = (rawBits & (int)FobOperationBitPosition.fDST) > 0;
            noRollover = (rawBits & (int)FobOperationBitPosition.fNoRollover) > 0;
            fSpringBWard = (rawBits & (int)FobOperationBitPosition.fSpringBWard) > 0;
        }

    }
}
