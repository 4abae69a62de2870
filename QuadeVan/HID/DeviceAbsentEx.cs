/*
 * Exception type that only passes its message to the base Exception constructor.
 */
using System;

namespace QuadeVan.HID
{
    class DeviceAbsentEx : Exception
    {
        public DeviceAbsentEx(string msg) : base(msg)
        { }
    }
}
