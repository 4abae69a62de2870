/*
 * Answers AbstractDalvoTor's queries for a lock paired with a knob by reading the knob's data.
 * Battery voltage and the low-battery bit, the clock and timezone, the beep flags, and the knob's
 * firmware version and serial are all taken from _knobInfo and its configured vid. Only the
 * old-firmware check and the firmware size check use anything else.
 */
using QuadeVan.Models.HW;

namespace QuadeVan.Locks
{
    /// <summary>
    /// View for a DalvoTor lock with its knob; the knob holds the clock, the battery and the beep
    /// settings.
    /// </summary>
    class DalvoTorInfo : AbstractDalvoTor
    {
        public DalvoTorInfo(LockInfo lockInfo, KnobInfo knobInfo) : base(lockInfo, knobInfo)
        {
        }

        public override double GetBatteryVoltage()
        {
            return _knobInfo.GetBatteryVoltage();
        }

        public override bool GetDisableBeep()
        {
            return _knobInfo.Configure.opMode.disableBeep;
        }

        public override bool GetDisableFOBeep()
        {
            return _knobInfo.Configure.opMode.disableFOBeep;
        }

        public override int GetKnobFirmwareDecimal()
        {
            return GetKnobVid().getFWDecimal();
        }

        public override int GetKnobFirmwareMajor()
        {
            return GetKnobVid().firmwareMajor;
        }

        public override int GetKnobFirmwareMinor()
        {
            return GetKnobVid().firmwareMinor;
        }

        public override byte[] GetKnobHwSerialBytes()
        {
            // These eight vid bytes are what UpdateAccess.ReportLockFirmware sends in hex as
            // knob_serial.
            return GetKnobVid().getEight();
        }

        public override string GetKnobShortSerial()
        {
            return _knobInfo.GetDeviceId();
        }

        public override FenmenexLongId GetKnobVid()
        {
            return _knobInfo.Configure.vid;
        }

        public override string GetTimeStrUTC()
        {
            return _knobInfo.Status.RTC.getTimeStrUTC();
        }

        public override int GetTimezoneOffset()
        {
            return _knobInfo.Status.RTC.getTimezoneOffset();
        }

        public override bool IsLowBattery()
        {
            return _knobInfo.Status.statusBits.battLow;
        }

        /// <summary>
        /// Firmware below 3.00 speaks the old protocol (no master password handshake).
        /// </summary>
        public override bool IsOldLockFirmware()
        {
            return GetLockFirmwareDecimal() < 300;
        }

        public override bool IsValidFirmware(byte[] firmware)
        {
            // A firmware image is accepted on its length alone, which must equal
            // LockHelper.cLockBootFileSize; its contents are not checked here.
            return firmware.Length == LockHelper.cLockBootFileSize;
        }
    }
}
