/*
 * Holds a firmware major and minor number, set once by the constructor and exposed only through
 * read-only properties.
 */
namespace QuadeVan.Models.HW
{
    public class FirmwareVersion
    {
        private int _firmwareMajor, _firmwareMinor;
        public FirmwareVersion(int major, int minor)
        {
            _firmwareMajor = major;
            _firmwareMinor = minor;
        }
        public int Major { get { return _firmwareMajor; } }
        public int Minor { get { return _firmwareMinor; } }
    }
}
