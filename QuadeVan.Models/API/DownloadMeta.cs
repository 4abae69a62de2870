/*
 * Describes a downloadable file by name, MIME type, string data and size.
 */
namespace QuadeVan.Models.API
{
    public class DownloadMeta
    {
        public string Name { get; set; }

        public string MimeType { get; set; }

        public string Data { get; set; }

        public int Size { get; set; }
    }
}
