/*
 * Wraps a lock's decoded configuration and status behind the DeviceInfo members. It adds lock
 * questions: Flash Box or DalvoTor, padlock hardware and mode, programmed and verified state, and
 * Flash Box battery voltage. Each device-kind check goes through the vid in the configuration.
 */
using QuadeVan.Models.Helpers;
using System;

namespace QuadeVan.Models.HW
{
    public class LockInfo : DeviceInfo
    {
        private LockConfigureType _configure;
        private LockStatusType _status;
        public LockInfo(LockConfigureType configure, LockStatusType status)
        {
            _configure = configure;
            _status = status;
        }

        public LockConfigureType Configure
        {
            get
            {
                return _configure;
            }
        }

        public LockStatusType Status
        {
            get
            {
                return _status;
            }
        }

        public double GetFlashBoxBatteryVoltage()
        {
            if (Configure.vid.IsFlashBoxId())
            {
                // Only a Flash Box gets a reading; any other lock returns 0.0. For battVolt 500
                // and refVolt 300: 5.678545454545455 × 500 / 255 ≈ 11.13 V. A refVolt of 45 makes
                // the divisor zero, and the result is returned as is.
                return 5.678545454545455 * Status.battVolt / (Status.refVolt - 45);
            }
            else
            {
                return 0.0;
            }
        }

        public bool IsProgrammed()
        {
            // A lock counts as programmed once its configuration lists at least one fob ID.
            return Configure.numFobIDs > 0;
        }

        public bool IsVerified()
        {
            return Status.statusBits.masterPWVerified;
        }

        public bool IsPadlock()
        {
            // Padlock hardware is recognised by a short ID, built with prefix 'e', that begins
            // with "e20".
            string shortId = Configure.getLockID().ToShortId('e');
            return shortId.StartsWith("e20");
        }

        public bool InPadlockMode()
        {
            // Only the DalvoTor layout of LockOperationBits sets this flag, so it is always false
            // for a Flash Box.
            return Configure.opMode.isPadlockMode;
        }

        public string GetDeviceId()
        {
            return Configure.vid.ToShortId('e');
        }

        public string GetDeviceHwId()
        {
            return Util.bytes2hex(Configure.vid.getEight(), false);
        }

        public DeviceTypes GetDeviceType()
        {
            return DeviceTypes.Lock;
        }

        public IConfigure GetConfigure()
        {
            return Configure;
        }

        public IStatus GetStatus()
        {
            return Status;
        }

        public bool IsFlashBox()
        {
            return Configure.vid.IsFlashBoxId();
        }

        public bool IsDalvoTor()
        {
            return Configure.vid.IsDalvoTorId();
        }
    }
}
