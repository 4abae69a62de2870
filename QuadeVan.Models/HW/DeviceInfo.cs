using QuadeVan.Models.API;

namespace QuadeVan.Models.HW
{
    /// <summary>
    /// Unknown is last, so adding a type before it shifts its numeric value.
    /// </summary>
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
