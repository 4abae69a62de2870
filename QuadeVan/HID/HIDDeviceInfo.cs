namespace QuadeVan.HID
{
    /// <summary>
    /// One USB HID device found by HIDConnection.enumerateFenmenexHIDDevices; Path opens it.
    /// </summary>
    public class HIDDeviceInfo
    {
        public HIDDeviceInfo(string path)
        {
            Path = path;
        }

        public string Path { get; private set; }
    }
}
