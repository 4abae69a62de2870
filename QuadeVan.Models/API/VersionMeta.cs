namespace QuadeVan.Models.API
{
    /// <summary>
    /// Meta data class to store the server version information
    /// </summary>
    public class VersionMeta
    {
        /// <summary>
        /// The server API Version.
        /// </summary>
        public string ServerApiVersion { get; set; }

        /// <summary>
        /// The server Android Version.
        /// </summary>
        public string ServerAndroidVersion { get; set; }

        /// <summary>
        /// The server Desktop Version.
        /// </summary>
        public string ServerDesktopVersion { get; set; }
    }
}
