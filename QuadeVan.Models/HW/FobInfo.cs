/*
 * Wraps a fob's decoded configuration and status and answers device questions from them: short and
 * hardware IDs, device type, battery voltage, and the programmed, verified and master flags. Every
 * member reads through the Configure and Status properties.
 */
using QuadeVan.Models.Helpers;
using System;

namespace QuadeVan.Models.HW
{
    public class FobInfo : DeviceInfo
    {
        private FobConfigureType _configure;
        private FobStatusType _status;
        /// <summary>
        /// Neither argument is checked for null. A member that reads a field of a null Configure or
        /// Status throws when it is called.
        /// </summary>
        public FobInfo(FobConfigureType configure, FobStatusType status)
        {
            _configure = configure;
            _status = status;
        }

        public double getBatteryVoltage()
        {
            // For battVolt 800 and refVolt 320: 1.024 × 800 / 256 = 3.2 V. When refVolt is 64, the
            // result is infinity, or NaN if battVolt is also 0, and both are returned as 0.0.
            double volt = 1.024 * Status.battVolt / (Status.refVolt - 64);
            return Double.IsInfinity(volt) || Double.IsNaN(volt) ? 0.0 : volt;
        }

        /// <summary>
        /// A fob counts as programmed when the master password flag is set in its operation word.
        /// </summary>
        public bool IsProgrammed()
        {
            return Configure.opMode.hasMasterPW;
        }

        public bool isVerified()
        {
            return Status.statusBits.masterPWVerified;
        }

        /// <summary>
        /// Goes through FobConfigureType.isMaster, which throws when opMode is null.
        /// </summary>
        public bool IsMaster
        {
            get
            {
                return Configure.isMaster();
            }
        }

        public string GetDeviceId()
        {
            return Configure.vid.ToShortId('F');
        }

        public string GetDeviceHwId()
        {
            return Util.bytes2hex(Configure.vid.getEight(), false);
        }

        public IConfigure GetConfigure()
        {
            return Configure;
        }

        public IStatus GetStatus()
        {
            return Status;
        }

        public DeviceTypes GetDeviceType()
        {
            return DeviceTypes.Fob;
        }

        public FobConfigureType Configure {
            get
            {
                return _configure;
            }
        }

        public FobStatusType Status
        {
            get
            {
                return _status;
            }
        }
    }
}
