/*
 * Exception types for three device command outcomes: a failed command, a timed-out command and a
 * corrupt response, each with the standard empty, message and message-plus-inner constructors.
 */
using System;


namespace QuadeVan.HID
{

    /// <summary>
    /// All three derive directly from Exception, not from a shared base, so each must be caught by
    /// name.
    /// </summary>
    public class DeviceCmdFailedEx : Exception
    {
        public DeviceCmdFailedEx() { }
        public DeviceCmdFailedEx(string message) : base(message) { }
        public DeviceCmdFailedEx(string message, Exception innerException) : base(message, innerException) { }
    }

    public class DeviceCmdTimeoutEx : Exception
    {
        public DeviceCmdTimeoutEx() { }
        public DeviceCmdTimeoutEx(string message) : base(message) { }
        public DeviceCmdTimeoutEx(string message, Exception innerException) : base(message, innerException) { }
    }

    public class DeviceCorruptResponseEx : Exception
    {
        public DeviceCorruptResponseEx() { }
        public DeviceCorruptResponseEx(string message) : base(message) { }
        public DeviceCorruptResponseEx(string message, Exception innerException) : base(message, innerException) { }
    }
}
