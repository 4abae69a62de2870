using QuadeVan.Common;
using QuadeVan.Helpers;

namespace QuadeVan.Context
{
    /// <summary>
    /// The CAW server, account and communicator this program works with. The static values are
    /// kept through ConfigReader, so they last from one start to the next; the instance holds
    /// what lasts for this run only.
    /// </summary>
    public class CawContext
    {
        private static CawContext _instance;
        private static object _lockObject = new object();

        public static CawContext Instance
        {
            get
            {
                lock (_lockObject)
                {
                    if (_instance == null)
                    {
                        _instance = new CawContext();
                    }
                    return _instance;
                }
            }
        }

        /// <summary>
        /// True while a session with the server is open.
        /// </summary>
        public bool Connected { get; set; }

        /// <summary>
        /// The login number typed for the device being added, kept while the add is retried.
        /// </summary>
        public string LoginNumber { get; set; }

        public static string ServerUrl
        {
            get { return ConfigReader.GetSetting(Constants.CawServerKey) as string; }
            set { ConfigReader.SaveSetting(Constants.CawServerKey, value); }
        }

        public static string AccountName
        {
            get { return ConfigReader.GetSetting(Constants.AccountKey) as string; }
            set { ConfigReader.SaveSetting(Constants.AccountKey, value); }
        }

        public static string AccountGuid
        {
            get { return ConfigReader.GetSetting(Constants.AccountGuid) as string; }
            set { ConfigReader.SaveSetting(Constants.AccountGuid, value); }
        }

        public static string Token
        {
            get { return ConfigReader.GetSetting(Constants.TokenKey) as string; }
            set { ConfigReader.SaveSetting(Constants.TokenKey, value); }
        }

        public static string Session
        {
            get { return ConfigReader.GetSetting(Constants.SessionKey) as string; }
            set { ConfigReader.SaveSetting(Constants.SessionKey, value); }
        }

        public static string CommSerial
        {
            get { return ConfigReader.GetSetting(Constants.CommSerialKey) as string; }
            set { ConfigReader.SaveSetting(Constants.CommSerialKey, value); }
        }

        public static string LastNonce
        {
            get { return ConfigReader.GetSetting(Constants.NonceKey) as string; }
            set { ConfigReader.SaveSetting(Constants.NonceKey, value); }
        }

        /// <summary>
        /// "server\tcertificate hash" of the certificate the user chose to trust, or empty.
        /// </summary>
        public static string TrustedCertInfo
        {
            get { return ConfigReader.GetSetting(Constants.TrustedCertInfoKey) as string; }
            set { ConfigReader.SaveSetting(Constants.TrustedCertInfoKey, value); }
        }

        public static bool AcceptSelfSignedCerts
        {
            get { return (bool)ConfigReader.GetSetting(Constants.AcceptSelfSignedCerts); }
            set { ConfigReader.SaveSetting(Constants.AcceptSelfSignedCerts, value); }
        }

        /// <summary>
        /// The issue number handed over by a dalvotorpc: link, or empty.
        /// </summary>
        public static string IssueNumImport
        {
            get { return ConfigReader.GetSetting(Constants.IssueNumImport) as string; }
            set { ConfigReader.SaveSetting(Constants.IssueNumImport, value); }
        }

        public static bool UsingDefaultAccount
        {
            get { return (bool)ConfigReader.GetSetting(Constants.UsingDefaultKey); }
            set { ConfigReader.SaveSetting(Constants.UsingDefaultKey, value); }
        }

        public static string ServerVersion
        {
            get { return ConfigReader.GetSetting(Constants.ServerVersion) as string; }
            set { ConfigReader.SaveSetting(Constants.ServerVersion, value); }
        }
    }
}
