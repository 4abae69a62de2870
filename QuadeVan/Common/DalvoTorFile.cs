/*
 * A file payload made of raw bytes plus an integer type code.
 */
namespace QuadeVan.Common
{
    public class DalvoTorFile
    {
        public int Type { get; set; }
        public byte[] File { get; set; }
    }
}
