/*
 * Carries an access serial, AccessPW bytes, a global-config flag and a server time string.
 */
namespace QuadeVan.Models.API
{
    public class AccessMeta
    {

        public string AccessSerial { get; set; }

        public byte[] AccessPW { get; set; }

        public bool IsGlobalConfig { get; set; }

        public string ServerTimeStr { get; set; }

    }
}
