/*
 * Declares the library's user settings on ApplicationSettingsBase. Each property reads and writes
 * the base indexer under its own name, and its attributes give the setting's scope and its default
 * as text. Values are loaded and saved through SettingsFileProvider instead of the usual
 * user.config.
 */
using System.Configuration;

namespace QuadeVan.Properties
{
    /// <summary>
    /// The library's user settings. ConfigReader reads and writes them by name, so each property
    /// is named after its key in <see cref="QuadeVan.Common.Constants"/>. They are kept in the
    /// user's app data folder (see <see cref="SettingsFileProvider"/>).
    /// </summary>
    [SettingsProvider(typeof(SettingsFileProvider))]
    public sealed class Settings : ApplicationSettingsBase
    {
        /// <summary>
        /// The instance is created once and wrapped by SettingsBase.Synchronized, so all access
        /// through Default goes to this one wrapped object.
        /// </summary>
        private static Settings defaultInstance = (Settings)Synchronized(new Settings());

        public static Settings Default
        {
            get { return defaultInstance; }
        }

        /// <summary>
        /// True until the settings of an older version have been carried over.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("True")]
        public bool UpgradeRequired
        {
            // The first read loads every property through SettingsFileProvider.GetPropertyValues;
            // a key that was never saved yields its DefaultSettingValue converted to the property
            // type, here true.
            get { return (bool)this["UpgradeRequired"]; }
            // Assigning a value changes it only in memory; it reaches settings.json when Save
            // hands the values to SettingsFileProvider.SetPropertyValues.
            set { this["UpgradeRequired"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string server_key
        {
            // The indexer key must be spelled exactly like the property, because the provider
            // stores and finds values by property name.
            get { return (string)this["server_key"]; }
            set { this["server_key"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string cc
        {
            get { return (string)this["cc"]; }
            set { this["cc"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string caw_server_key
        {
            get { return (string)this["caw_server_key"]; }
            set { this["caw_server_key"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string session_key
        {
            get { return (string)this["session_key"]; }
            set { this["session_key"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string comm_serial_key
        {
            get { return (string)this["comm_serial_key"]; }
            set { this["comm_serial_key"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string account_name_key
        {
            get { return (string)this["account_name_key"]; }
            set { this["account_name_key"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string account_guid_key
        {
            get { return (string)this["account_guid_key"]; }
            set { this["account_guid_key"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string token_key
        {
            get { return (string)this["token_key"]; }
            set { this["token_key"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string nonce_key
        {
            get { return (string)this["nonce_key"]; }
            set { this["nonce_key"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string trusted_cert_info_key
        {
            get { return (string)this["trusted_cert_info_key"]; }
            set { this["trusted_cert_info_key"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool accept_self_signed_certs
        {
            // This reads false until a true value has been saved.
            get { return (bool)this["accept_self_signed_certs"]; }
            set { this["accept_self_signed_certs"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string issue_num_import_key
        {
            get { return (string)this["issue_num_import_key"]; }
            set { this["issue_num_import_key"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool using_default_key
        {
            get { return (bool)this["using_default_key"]; }
            set { this["using_default_key"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string server_version
        {
            // Like the other string settings, this reads as an empty string until a value has been
            // saved.
            get { return (string)this["server_version"]; }
            set { this["server_version"] = value; }
        }
    }
}
