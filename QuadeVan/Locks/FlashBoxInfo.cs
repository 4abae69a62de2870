/*
 * Implements the FlashBox variant, a lock without a knob. It passes only LockInfo to the base, so
 * the lock type is FlashBox and KnobInfo is null. Knob queries return neutral values, while
 * battery, beep, clock and low-battery answers come from the lock's own LockInfo.
 */
using QuadeVan.Models.HW;

namespace QuadeVan.Locks
{
    class FlashBoxInfo : AbstractDalvoTor
    {
        public FlashBoxInfo(LockInfo lockInfo) : base(lockInfo)
        {
        }

        public override double GetBatteryVoltage()
        {
            return _lockInfo.GetFlashBoxBatteryVoltage();
        }

        public override bool GetDisableBeep()
        {
            return _lockInfo.Configure.opMode.disableBeep;
        }

        public override bool GetDisableFOBeep()
        {
            return _lockInfo.Configure.opMode.disableFOBeep;
        }

        public override int GetKnobFirmwareDecimal()
        {
            return 0;
        }

        public override int GetKnobFirmwareMajor()
        {
            return 0;
        }

        public override int GetKnobFirmwareMinor()
        {
            return 0;
        }

        public override byte[] GetKnobHwSerialBytes()
        {
            return new byte[0];
        }

        public override string GetKnobShortSerial()
        {
            return "";
        }

        /// <summary>
        /// Returns null rather than an empty ID, so callers must check before using the result.
        /// </summary>
        public override FenmenexLongId GetKnobVid()
        {
            return null;
        }

        public override string GetTimeStrUTC()
        {
            return _lockInfo.Status.RTC.getTimeStrUTC();
        }

        public override int GetTimezoneOffset()
        {
            return _lockInfo.Status.RTC.getTimezoneOffset();
        }

        public override bool IsLowBattery()
        {
            return _lockInfo.Status.statusBits.lowBatt;
        }

        /// <summary>
        /// Never reports old firmware for this lock kind.
        /// </summary>
        public override bool IsOldLockFirmware()
        {
            return false;
        }

        /// <summary>
        /// Validity is judged on length alone, with no check of content; a null array throws here.
        /// </summary>
        public override bool IsValidFirmware(byte[] firmware)
        {
            return firmware.Length == LockHelper.cBoxBootFileSize;
        }
    }
}
