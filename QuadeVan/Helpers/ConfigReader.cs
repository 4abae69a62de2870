using QuadeVan.Properties;

namespace QuadeVan.Helpers
{
    /// <summary>
    /// Reads and saves the library's settings by key (the keys in QuadeVan.Common.Constants).
    /// </summary>
    public static class ConfigReader
    {
        public static object GetSetting(string key)
        {
            return Settings.Default[key];
        }

        /// <summary>
        /// Stores the value and saves the settings at once, so it is there on the next start.
        /// </summary>
        public static void SaveSetting(string key, object value)
        {
            Settings.Default[key] = value;
            Settings.Default.Save();
        }
    }
}
