/*
 * Decodes a lock's operation word into boolean flags at construction time. It picks the Flash Box
 * or DalvoTor mask set from the flag the caller passes. LockConfigureType supplies that flag from
 * the device ID, and LockInfo reads isPadlockMode. Each assignment sets its flag true when any bit
 * of its mask is set in the word.
 */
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
        /// <summary>
        /// Holds the word as it was passed in. The flags are computed once and never refreshed from
        /// it.
        /// </summary>
        private int rawBits;
        public bool debugMode, willWriteDebugInfo, masterPWAccess, masterFobCanOpen,
               isPadlockMode, saveLockCloseEvent, masterPWBLoad, fwdKeyCode, backKeyCode, rollKeyCode;
        public bool lockDST, powerUpSecure, springBackward, BATG0Flag, disableBeep, openSch, closeSch, enableFPI, disableFOBeep, bMasterPW;

        /// <summary>
        /// Exactly one reader runs. isFlashBox false covers every lock that is not a Flash Box, not
        /// only a DalvoTor.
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
            // isPadlockMode exists only in this layout. readFlashBoxBits leaves it false, so
            // LockInfo.InPadlockMode is false for a Flash Box.
            isPadlockMode = (rawBits & (int)LockOperationBitPosition.lPadlockMode) > 0;
            saveLockCloseEvent = (rawBits & (int)LockOperationBitPosition.lSaveCloseEvent) > 0;
            // masterPWBLoad is tested with an lMaster mask in both layouts, each from its own
            // enum.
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
            // Both readers store the word in rawBits, which nothing else in the class reads.
            rawBits = bits;
            debugMode = (rawBits & (int)FlashBoxOperationBitPosition.lMFDebugMode) > 0;
            willWriteDebugInfo = (rawBits & (int)FlashBoxOperationBitPosition.lWriteDebugInfo) > 0;
            masterPWAccess = (rawBits & (int)FlashBoxOperationBitPosition.lMasterPWAccess) > 0;
            masterFobCanOpen = (rawBits & (int)FlashBoxOperationBitPosition.lMFCanOpen) > 0;
            // In this layout, powerUpSecure comes from the lBLProtect mask.
            powerUpSecure = (rawBits & (int)FlashBoxOperationBitPosition.lBLProtect) > 0;
            saveLockCloseEvent = (rawBits & (int)FlashBoxOperationBitPosition.lSaveCloseEvent) > 0;
            masterPWBLoad = (rawBits & (int)FlashBoxOperationBitPosition.lMaster) > 0;
            // springBackward, BATG0Flag and bMasterPW are set only by this reader.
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
            // bMasterPW takes its mask from BLEntryBitPosition, the same mask KnobOperationBits
            // uses for kMasterPW.
            bMasterPW = (rawBits & (int)BLEntryBitPosition.bMasterPW) > 0;
        }
    }
}
