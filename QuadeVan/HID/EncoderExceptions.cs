using System;

namespace QuadeVan.HID
{
    /// <summary>
    /// The encoder reports that the device held against it is of a kind it cannot serve.
    /// </summary>
    public class WrongDeviceEx : Exception
    {
        public WrongDeviceEx() { }
        public WrongDeviceEx(string message) : base(message) { }
        public WrongDeviceEx(string message, Exception innerException) : base(message, innerException) { }
    }

    /// <summary>
    /// Reading or writing the encoder's HID stream failed, e.g. the encoder was unplugged.
    /// </summary>
    public class HIDIOException : Exception
    {
        public HIDIOException() { }
        public HIDIOException(string message) : base(message) { }
        public HIDIOException(string message, Exception innerException) : base(message, innerException) { }
    }
}
