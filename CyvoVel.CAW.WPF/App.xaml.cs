/*
 * Prepares shared app state at startup: it makes sure a JSON data file exists in the user's app
 * data folder, carries settings forward when an upgrade is flagged, and assigns a communicator
 * serial if none is set. When launched with an argument, it takes a server and account either from
 * a single "dalvotorpc:" link or from a key=value launch file. It then looks up that server
 * record, adding one if it is not found, and copies the record into CawContext. Failures are
 * logged rather than stopping startup.
 */
using QuadeVan.Context;
using QuadeVan.Data;
using QuadeVan.Helpers;
using QuadeVan.Properties;
using System;
using System.IO;
using System.Windows;

namespace CyvoVel.CAW.WPF
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        void Application_Startup(object sender, StartupEventArgs e)
        {
            FileStream fs = null;
            try
            {
                // OpenOrCreate followed by the Close in finally only ensures the file exists and
                // leaves any contents untouched; if this fails, startup still continues.
                fs = new FileStream(Util.GetUserAppDataPath() + @"\appdata.json", FileMode.OpenOrCreate);
            }
            catch (IOException ex)
            {
                SupportLog.log(ex);
                // The second argument is the caption, so the exception text appears in the title
                // bar.
                MessageBox.Show("An error occured when trying to create the app data store...", ex.ToString());
            }
            finally
            {
                fs?.Close();
            }

            // Clearing the flag and saving means the upgrade runs only while the stored flag is
            // still true.
            if (Settings.Default.UpgradeRequired)
            {
                Settings.Default.Upgrade();
                Settings.Default.UpgradeRequired = false;
                Settings.Default.Save();
            }

            // Nothing else makes this communicator's serial, which every request sends and the
            // issue gives to the server: made once and kept, a letter and 8 hex digits (4 bytes).
            if (string.IsNullOrEmpty(CawContext.CommSerial))
            {
                CawContext.CommSerial = "C" + Guid.NewGuid().ToString("N").Substring(0, 8).ToUpper();
            }

            // With no arguments the server and account fields of CawContext are not set here.
            if (e.Args.Length > 0)
            {
                // In the link case this is the link text, and it is only used in the IOException
                // log message.
                string file = e.Args[0];
                string server = string.Empty;
                string account = string.Empty;

                try
                {
                    // Only a single argument containing the marker counts as a link; otherwise the
                    // first argument is read as a file path and any others are ignored.
                    if (e.Args.Length == 1 && e.Args[0].Contains("dalvotorpc:s="))
                    {
                        try
                        {
                            e.Args[0] = e.Args[0].Replace("dalvotorpc:", "");
                            // Parts must come in the order s, a, in:
                            // "dalvotorpc:s=host&a=acct&in=42" gives server "host", account "acct"
                            // and IssueNumImport "42".
                            var importData = e.Args[0].Split('&');

                            if (importData.Length == 3)
                            {
                                SupportLog.log("Importing data: " + string.Join(",", importData), true);

                                server = importData[0].Replace("s=", "");
                                account = importData[1].Replace("a=", "");
                                CawContext.IssueNumImport = importData[2].Replace("in=", "");
                            }
                            else
                            {
                                SupportLog.log("Wrong number of arguments.", true);
                            }
                        }
                        catch (Exception ex)
                        {
                            SupportLog.log("Issue setting up portable link: \n" + ex.Message, true);
                            SupportLog.log(ex.StackTrace, true);
                        }
                    }
                    else
                    { 
                        foreach (string line in File.ReadAllLines(file))
                        {
                            // Lines other than server and account, or with no equals sign, are
                            // ignored, and a later line overrides an earlier one.
                            string[] lineItem = line.Split('=');

                            // Only the text between the first and second equals signs is taken, so
                            // "server=a=b" yields "a". Keys must match exactly, including case and
                            // spaces.
                            if (lineItem.Length > 1 && lineItem[0] == "server")
                            {
                                server = lineItem[1];
                            }
                            else if (lineItem.Length > 1 && lineItem[0] == "account")
                            {
                                account = lineItem[1];
                            }
                        }
                    }

                    // A bare host gets a scheme so that Uri can parse it. Only the host and a
                    // port, if given, are kept, so "host:8443/path" becomes "host:8443", as the
                    // settings window keeps it.
                    if (!server.StartsWith("http"))
                    {
                        server = "https://" + server;
                    }

                    Uri uri = new Uri(server);
                    var ads = new ServerDataAccess2();
                    var sd = ads.Get(uri.Authority, account, "");

                    if (sd == null)
                    {
                        // The new record is the default one when no account was given. AccountGuid
                        // and Token reach the context at whatever values this new object holds,
                        // since they are not set here.
                        sd = new ServerData
                        {
                            Uri = uri.Authority,
                            AccountName = account,
                            IsDefault = account == string.Empty
                        };

                        ads.Add(sd.Uri, sd.AccountName, "", "", sd.AccountName == string.Empty);
                    }

                    // Whether the record was found or newly added, these values become the current
                    // server and account.
                    CawContext.AccountGuid = sd.AccountGuid;
                    CawContext.AccountName = sd.AccountName;
                    CawContext.ServerUrl = sd.Uri;
                    CawContext.Token = sd.Token;
                    CawContext.UsingDefaultAccount = sd.IsDefault;
                }
                catch (IOException ex)
                {
                    // This also catches a missing launch file, because FileNotFoundException
                    // derives from IOException.
                    SupportLog.log(string.Format("Cannot open launch file: {0}", file), true);
                    SupportLog.log(ex);
                }
                catch (UriFormatException ex)
                {
                    SupportLog.log(ex);
                }
            }
        }
    }
}
