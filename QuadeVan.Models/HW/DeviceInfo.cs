/*
 * Declares the kinds of device and a device contract that returns two string identifiers,
 * configure and status objects, and the device's kind.
 */
using QuadeVan.Models.API;

namespace QuadeVan.Models.HW
{
    public enum DeviceTypes
    {
        Lock,
        Knob,
        Fob,
        Unknown,
        GenI,
        NoDevice
    }
    public interface DeviceInfo
    {
        string GetDeviceId();
        string GetDeviceHwId();

        IConfigure GetConfigure();
        IStatus GetStatus();

        DeviceTypes GetDeviceType();
    }
}
