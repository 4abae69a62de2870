/*
 * Declares LockType and an interface that exposes a device's state through parameterless queries:
 * kind checks, lock and knob identifiers and serials, firmware versions, battery and time values,
 * access, config and keycode identifiers, status flags, and summary LockInfo and KnobInfo objects.
 * Only IsValidFirmware takes an argument, which is a firmware byte array to check.
 */
using QuadeVan.Common;
using QuadeVan.Models.HW;

namespace QuadeVan.Locks
{
    public enum LockType
    {
        DalvoTor,
        FlashBox
    }

    public interface IDalvoTor
    {
        LockType GetLockType();
        bool IsFlashBox();
        bool IsDalvoTor();
        bool IsPadLock();
        bool IsInPadLockMode();

        FenmenexLongId GetLockVid();
        FenmenexLongId GetKnobVid();

        int GetLockFirmwareDecimal();
        int GetKnobFirmwareDecimal();

        /// <summary>
        /// Firmware is offered both as a single decimal value and as separate major and minor
        /// parts, for the lock and for the knob alike.
        /// </summary>
        int GetLockFirmwareMajor();
        int GetLockFirmwareMinor();

        int GetKnobFirmwareMajor();
        int GetKnobFirmwareMinor();

        double GetBatteryVoltage();
        short GetNumberLostFobs();
        byte GetKCRMode();

        string GetTimeStrUTC();
        int GetTimezoneOffset();

        long GetAccessID();
        int GetConfigID();
        uint GetKeycodeFileID();
        long GetCurrentKeycodePointer();

        uint[] GetGroupIDs();
        int GetNumFobIDs();

        byte[] GetLockHwSerialBytes();
        byte[] GetKnobHwSerialBytes();
        string GetLockShortSerial();
        string GetKnobShortSerial();

        bool IsVerified();
        bool IsProgrammed();
        bool NeedsMPWToBootload();
        bool IsLowBattery();
        bool GetDisableFOBeep();
        bool GetDisableBeep();
        bool IsSaveLockCloseEvent();
        bool IsOldLockFirmware();
        bool IsValidFirmware(byte[] firmware);

        LockInfo GetLockInfo();
        KnobInfo GetKnobInfo();
    }
}
