/*
 * Wraps a knob's decoded configuration and status behind the DeviceInfo members. It gives the
 * short ID with prefix 'E', the hex hardware ID from the eight ID bytes, and the Knob device type.
 */
using QuadeVan.Models.Helpers;
using System;

namespace QuadeVan.Models.HW
{
    public class KnobInfo : DeviceInfo
    {
        private KnobStatusType _status;
        private KnobConfigureType _configure;
        public KnobInfo(KnobConfigureType configure, KnobStatusType status)
        {
            _configure = configure;
            _status = status;
        }

        public KnobStatusType Status
        {
            get
            {
                return _status;
            }
        }

        public KnobConfigureType Configure
        {
            get
            {
                return _configure;
            }
        }

        public double GetBatteryVoltage()
        {
            // Uses the same scaling as the fob. For battVolt 800 and refVolt 320: 1.024 × 800 /
            // 256 = 3.2 V. A refVolt of 64 gives infinity or NaN, and both are returned as 0.0.
            double volt = 1.024 * Status.battVolt / (Status.refVolt - 64);
            return Double.IsInfinity(volt) || Double.IsNaN(volt) ? 0.0 : volt;
        }

        public string GetDeviceId()
        {
            return Configure.vid.ToShortId('E');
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
            return DeviceTypes.Knob;
        }
    }
}
