namespace QuadeVan.Models.HW
{
    /// <summary>
    /// Masks of the fob operation word, one bit a flag.
    /// </summary>
    public enum FobOperationBitPosition
    {
        fMFDebugMode = 1 << 0,
        fWriteDebugInfo = 1 << 1,
        fOpenable = 1 << 2,
        fMaster = 1 << 3,
        fMasterPW = 1 << 4,
        fBlocked = 1 << 5,
        fScheduleDefined = 1 << 6,
        fDST = 1 << 7,
        fNoRollover = 1 << 8,
        fSpringBWard = 1 << 9
    }

    /// <summary>
    /// Masks of the fob status word, one bit a flag.
    /// </summary>
    public enum FobStatusBitPosition
    {
        flDeadBatt = 1 << 0,
        flBattLow = 1 << 1,
        flRTCHalt = 1 << 2,
        flOutFobSch = 1 << 3,
        flMasterOK = 1 << 4,
        flHoliday = 1 << 5,
        flInvalidFob = 1 << 6
    }

    /// <summary>
    /// Masks of the knob operation word, one bit a flag.
    /// </summary>
    public enum KnobOperationBitPosition
    {
        kDebugMode = 1 << 0,
        kWriteDebugInfo = 1 << 1,
        kKeepOpen = 1 << 2,
        kSecOnPOn = 1 << 3,
        kSpringBWard = 1 << 4,
        kATG0Flag = 1 << 5,
        kDST = 1 << 6,
        kDisableBeep = 1 << 7,
        kOpenSch = 1 << 8,
        kCloseSch = 1 << 9,
        kEnableFPI = 1 << 10,
        kDisFOBeep = 1 << 11
    }

    /// <summary>
    /// Masks of the knob status word, one bit a flag.
    /// </summary>
    public enum KnobStatusBitPosition
    {
        kDeadBatt = 1 << 0,
        kBattLow = 1 << 1,
        kRTCHalt = 1 << 2,
        kOutKnobSch = 1 << 3,
        kMPWVerify = 1 << 4,
        kHoliday = 1 << 5,
        kHoldOpen = 1 << 6,
        kHoldClose = 1 << 7
    }

    /// <summary>
    /// Masks of the DalvoTor lock operation word, one bit a flag.
    /// </summary>
    public enum LockOperationBitPosition
    {
        lMFDebugMode = 1 << 0,
        lWriteDebugInfo = 1 << 1,
        lMasterPWAccess = 1 << 2,
        lMFCanOpen = 1 << 3,
        lPadlockMode = 1 << 4,
        lSaveCloseEvent = 1 << 5,
        lMaster = 1 << 6,
        lUseFWDKC = 1 << 7,
        lUseBackKC = 1 << 8,
        lUseRollingKC = 1 << 9,
        lDST = 1 << 10
    }

    /// <summary>
    /// Masks of the DalvoTor lock status word, one bit a flag.
    /// </summary>
    public enum LockStatusBitPosition
    {
        lsKnobSensor = 1 << 0,
        lsMotorSensor = 1 << 1,
        lHasMFAccess = 1 << 2,
        lsMAStage = 1 << 3,
        lsMDStage = 1 << 4,
        lMotorHallRead = 1 << 5,
        lWaitPLOpen = 1 << 6,
        lWaitPLClose = 1 << 7,
        lKCVerified = 1 << 8,
        lResetFobList = 1 << 9,
        lMPWVerified = 1 << 10,
        lResetKCPtr = 1 << 11,
        lRollKC = 1 << 12,
        lLockHoliday = 1 << 13,
        lLostFobID = 1 << 14
    }

    /// <summary>
    /// Masks of the FlashBox operation word, one bit a flag.
    /// </summary>
    public enum FlashBoxOperationBitPosition
    {
        lMFDebugMode = 1 << 0,
        lWriteDebugInfo = 1 << 1,
        lMasterPWAccess = 1 << 2,
        lMFCanOpen = 1 << 3,
        lBLProtect = 1 << 4,
        lSaveCloseEvent = 1 << 5,
        lMaster = 1 << 6,
        lSpringBWard = 1 << 7,
        lUseFWDKC = 1 << 8,
        lUseBackKC = 1 << 9,
        lUseRollingKC = 1 << 10,
        lBATG0Flag = 1 << 11,
        lDST = 1 << 12,
        lDisableBeep = 1 << 13,
        lOpenSch = 1 << 14,
        lCloseSch = 1 << 15,
        lEnableFPI = 1 << 16,
        lDisFOBeep = 1 << 17
    }

    /// <summary>
    /// Masks of the FlashBox status word, one bit a flag.
    /// </summary>
    public enum FlashBoxStatusBitPosition
    {
        doorSensorL = 1 << 0,
        motorSensor = 1 << 1,
        isMasterOpenable = 1 << 2,
        isMaChanged = 1 << 3,
        isMdChanged = 1 << 4,
        isKeycodeVerified = 1 << 5,
        isNewFobList = 1 << 6,
        isMasterPWVerified = 1 << 7,
        isNewKCFile = 1 << 8,
        isRollingKC = 1 << 9,
        isHoliday = 1 << 10,
        isLostFob = 1 << 11,
        isDoorSensor_R = 1 << 12,
        bt_wakeup = 1 << 13,
        bt_con = 1 << 14,
        bt_Off = 1 << 15,
        bt_TurnOnBTooth = 1 << 16,
        isDeadBatt = 1 << 17,
        isBatteryLow = 1 << 18,
        isKRTCHalt = 1 << 19,
        isOffKnobSch = 1 << 20,
        holdOpen = 1 << 21,
        holdClose = 1 << 22
    }

    /// <summary>
    /// Masks of the bootloader entry bits shared by the knob and FlashBox operation words; they sit
    /// above the bits those words use.
    /// </summary>
    public enum BLEntryBitPosition
    {
        bMasterPW = 1 << 24
    }
}
