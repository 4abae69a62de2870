/*
 * Holds shared constants: keys for settings, relative request paths, upper-case command and status
 * words, device kind names and two programming mode numbers. Because they are const, the values
 * are compiled into callers, so other assemblies keep the old values until they are rebuilt.
 */
namespace QuadeVan.Common
{
    public static class Constants
    {
        /// <summary>
        /// These are key strings, and anything matching on them depends on the literal text, so
        /// changing a value is more than a rename.
        /// </summary>
        public const string CookieKey = "cc";
        public const string ServerKey = "server_key";
        public const string RememberMeKey = "remember_me";
        public const string RememberMeUserNameKey = "remember_me_username";

        /// <summary>
        /// These are paths relative to a server address, and each begins with a slash.
        /// </summary>
        public const string LoginPath = "/wp-login.php";
        public const string ServicePath = "/wp-admin/admin-ajax.php";
        /// <summary>
        /// More key strings follow the two paths, running through AcceptSelfSignedCerts.
        /// </summary>
        public const string CommSerialKey = "comm_serial_key";
        public const string SessionKey = "session_key";
        public const string AccountKey = "account_name_key";
        public const string TrustedCertInfoKey = "trusted_cert_info_key";
        public const string AccountGuid = "account_guid_key";
        public const string CawServerKey = "caw_server_key";
        public const string TokenKey = "token_key";
        public const string NonceKey = "nonce_key";
        public const string UsingDefaultKey = "using_default_key";
        public const string IssueNumImport = "issue_num_import_key";
        public const string ServerVersion = "server_version";
        public const string AcceptSelfSignedCerts = "accept_self_signed_certs";

        /// <summary>
        /// CawSync and CawUpdate each add one segment to CawEndpoint, while CawProperties sits
        /// under a different root.
        /// </summary>
        public const string CawEndpoint = "/endpoint/services/dalvotor";
        public const string CawSync = "/endpoint/services/dalvotor/sync";
        public const string CawUpdate = "/endpoint/services/dalvotor/update";
        public const string CawProperties = "/CyberAuditWeb/services/cellnode/getServerProperties.do";

        /// <summary>
        /// A session name comes first, then upper-case command and status words.
        /// </summary>
        public const string CawSessionName = "FLSESSID";
        public const string CawAuthenticate = "AUTHENTICATE";
        public const string CawStatus = "STATUS";
        public const string CawConnected = "CONNECTED";
        public const string CawFirmware = "FIRMWARE";
        public const string CawConfigure = "CONFIGURE";
        public const string CawAddDevice = "ADD_DEVICE";
        public const string CawBatteryReplaced = "BATTERY_REPLACED";
        public const string CawCheckBattery = "CHECK_BATTERY";
        public const string CawChangeBattery = "CHANGE_BATTERY";

        public const string IssueCommunicator = "ISSUE_COMMUNICATOR";
        public const string GetCommunicatorToken = "GET_COMMUNICATOR_TOKEN";
        public const string FinishIssueCommunicator = "FINISH_ISSUE_COMMUNICATOR";

        /// <summary>
        /// Device kind names are lower-case, unlike the words above.
        /// </summary>
        public const string DEVICE_FOB = "fob";
        public const string DEVICE_LOCK = "lock";
        public const string DEVICE_KNOB = "knob";

        /// <summary>
        /// Only two programming mode numbers are defined here: 1 and 2.
        /// </summary>
        public const int PROGRAM_MANUAL = 1;
        public const int PROGRAM_ENCODER = 2;
    }
}
