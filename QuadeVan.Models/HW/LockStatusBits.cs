/*
 * Decodes a lock status word into boolean flags using either the DalvoTor masks from
 * LockStatusBitPosition or the Flash Box masks from FlashBoxStatusBitPosition. Several flags
 * appear in both layouts but come from differently named masks. Each layout leaves some flags
 * false. knobSensor, motorHallRead and the two wait flags come only from the DalvoTor reader. The
 * door, Bluetooth, battery, clock, knob schedule and hold flags come only from the Flash Box
 * reader.
 */
using QuadeVan.Models.Helpers;

namespace QuadeVan.Models.HW
{
    public class LockStatusBits
    {
        /// <summary>
        /// Keeps the word last passed to a reader; nothing in the class reads it back.
        /// </summary>
        private int rawBits;
        /// <summary>
        /// The flags are plain public fields, set once by a reader and open to change by callers
        /// afterwards.
        /// </summary>
        public bool knobSensor, motorSensor, doorSensorL, doorSensorR,
               hasMasterFobAccess, addFob, deleteFob, motorHallRead, waitPLOpen, waitPLClose,
               keycodeVerified, resetFobList, masterPWVerified, resetKCPointer, keycodeRollover, isLockHoliday, lostFobID;
        public bool btStayWake, btConnected, btModuleOff, turnOnBTooth;
        public bool deadBatt, lowBatt, KRTCHalt, outOfKnobSch, holdOpen, holdClose;

        /// <summary>
        /// This constructor always uses the DalvoTor layout.
        /// </summary>
        public LockStatusBits(int bits)
        {
            // A Flash Box word passed to this constructor is read with the DalvoTor masks.
            readDalvoTorBits(bits);
        }

        /// <summary>
        /// Picks one reader. Any lock that is not a Flash Box gets the DalvoTor layout, the same
        /// split LockOperationBits uses.
        /// </summary>
        public LockStatusBits(int bits, bool isFlashBox)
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
            // The DalvoTor layout leaves the door, Bluetooth and battery flags false.
            rawBits = bits;
            knobSensor = (rawBits & (int)LockStatusBitPosition.lsKnobSensor) > 0;
            motorSensor = (rawBits & (int)LockStatusBitPosition.lsMotorSensor) > 0;
            hasMasterFobAccess = (rawBits & (int)LockStatusBitPosition.lHasMFAccess) > 0;
            // Here addFob and deleteFob come from the lsMAStage and lsMDStage masks; the Flash Box
            // reader uses isMaChanged and isMdChanged instead.
            addFob = (rawBits & (int)LockStatusBitPosition.lsMAStage) > 0;
            deleteFob = (rawBits & (int)LockStatusBitPosition.lsMDStage) > 0;
            motorHallRead = (rawBits & (int)LockStatusBitPosition.lMotorHallRead) > 0;
            waitPLOpen = (rawBits & (int)LockStatusBitPosition.lWaitPLOpen) > 0;
            waitPLClose = (rawBits & (int)LockStatusBitPosition.lWaitPLClose) > 0;
            keycodeVerified = (rawBits & (int)LockStatusBitPosition.lKCVerified) > 0;
            resetFobList = (rawBits & (int)LockStatusBitPosition.lResetFobList) > 0;
            masterPWVerified = (rawBits & (int)LockStatusBitPosition.lMPWVerified) > 0;
            resetKCPointer = (rawBits & (int)LockStatusBitPosition.lResetKCPtr) > 0;
            keycodeRollover = (rawBits & (int)LockStatusBitPosition.lRollKC) > 0;
            isLockHoliday = (rawBits & (int)LockStatusBitPosition.lLockHoliday) > 0;
            lostFobID = (rawBits & (int)LockStatusBitPosition.lLostFobID) > 0;
        }

        /// <summary>
        /// Reads the bits used by Flash Box
        /// </summary>
        /// <param name="bits">Bit information</param>
        private void readFlashBoxBits(int bits)
        {
            rawBits = bits;
            // doorSensorL here and doorSensorR further down are the only door flags. knobSensor
            // stays false in this layout.
            doorSensorL = (rawBits & (int)FlashBoxStatusBitPosition.doorSensorL) > 0;
            motorSensor = (rawBits & (int)FlashBoxStatusBitPosition.motorSensor) > 0;
            // In this layout, hasMasterFobAccess comes from isMasterOpenable.
            hasMasterFobAccess = (rawBits & (int)FlashBoxStatusBitPosition.isMasterOpenable) > 0;
            addFob = (rawBits & (int)FlashBoxStatusBitPosition.isMaChanged) > 0;
            deleteFob = (rawBits & (int)FlashBoxStatusBitPosition.isMdChanged) > 0;
            keycodeVerified = (rawBits & (int)FlashBoxStatusBitPosition.isKeycodeVerified) > 0;
            resetFobList = (rawBits & (int)FlashBoxStatusBitPosition.isNewFobList) > 0;
            masterPWVerified = (rawBits & (int)FlashBoxStatusBitPosition.isMasterPWVerified) > 0;
            resetKCPointer = (rawBits & (int)FlashBoxStatusBitPosition.isNewKCFile) > 0;
            keycodeRollover = (rawBits & (int)FlashBoxStatusBitPosition.isRollingKC) > 0;
            isLockHoliday = (rawBits & (int)FlashBoxStatusBitPosition.isHoliday) > 0;
            lostFobID = (rawBits & (int)FlashBoxStatusBitPosition.isLostFob) > 0;
            doorSensorR = (rawBits & (int)FlashBoxStatusBitPosition.isDoorSensor_R) > 0;
            // The four Bluetooth flags exist only in this layout.
            btStayWake = (rawBits & (int)FlashBoxStatusBitPosition.bt_wakeup) > 0;
            btConnected = (rawBits & (int)FlashBoxStatusBitPosition.bt_con) > 0;
            btModuleOff = (rawBits & (int)FlashBoxStatusBitPosition.bt_Off) > 0;
            turnOnBTooth = (rawBits & (int)FlashBoxStatusBitPosition.bt_TurnOnBTooth) > 0;
            // deadBatt, lowBatt, KRTCHalt and outOfKnobSch are set only here, so a lock's battery
            // and clock state is reported only for a Flash Box word.
            deadBatt = (rawBits & (int)FlashBoxStatusBitPosition.isDeadBatt) > 0;
            lowBatt = (rawBits & (int)FlashBoxStatusBitPosition.isBatteryLow) > 0;
            KRTCHalt = (rawBits & (int)FlashBoxStatusBitPosition.isKRTCHalt) > 0;
            outOfKnobSch = (rawBits & (int)FlashBoxStatusBitPosition.isOffKnobSch) > 0;
            holdOpen = (rawBits & (int)FlashBoxStatusBitPosition.holdOpen) > 0;
            holdClose = (rawBits & (int)FlashBoxStatusBitPosition.holdClose) > 0;
        }


    }
}
