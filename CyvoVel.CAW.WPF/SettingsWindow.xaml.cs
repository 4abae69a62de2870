/*
 * Edits the server URL, self-signed certificate acceptance and account name in a window that
 * snapshots the application context when it opens and compares that snapshot with the fields when
 * it closes. Every way of closing runs one handler. If Save was not pressed and the fields differ,
 * a yes/no prompt decides whether to save. Saving reduces the URL to a scheme-less form, finds or
 * adds a stored account record for it, and writes that record's values back into the shared
 * context.
 */
using QuadeVan.Context;
using QuadeVan.Data;
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace CyvoVel.CAW.WPF
{
    class AppSettingsViewModel
    {
        public string ServerURL { get; set; }
        public bool AcceptSelfSignedCerts { get; set; }
        public string AccountName { get; set; }
        public string CommSerial { get; set; }

        public override bool Equals(object obj)
        {
            var rhs = obj as AppSettingsViewModel;
            // CommSerial is left out of the comparison, so it never makes the window count as
            // changed.
            return rhs != null && this.ServerURL == rhs.ServerURL && this.AcceptSelfSignedCerts == rhs.AcceptSelfSignedCerts && this.AccountName == rhs.AccountName;
        }

        public override int GetHashCode()
        {
            // Combines the same three fields that Equals compares, so equal instances get equal
            // hashes.
            return this.ServerURL.GetHashCode() + this.AcceptSelfSignedCerts.GetHashCode() + this.AccountName.GetHashCode();
        }
    }

    /// <summary>
    /// Interaction logic for SettingsWindow.xaml
    /// </summary>
    public partial class SettingsWindow : Window
    {
        /// <summary>
        /// Set to true by Save just before Close, or set from the prompt's answer inside the
        /// closing handler; the settings are written only when it ends up true.
        /// </summary>
        private bool mSaveSettings;
        private AppSettingsViewModel mOriginalSettings;

        public SettingsWindow()
        {
            InitializeComponent();
            // The box starts ticked if trusted certificate info is stored or the accept flag is
            // set. For example, a false flag with certificate info present still shows ticked.
            this.mOriginalSettings = new AppSettingsViewModel
            {
                ServerURL = CawContext.ServerUrl,
                AcceptSelfSignedCerts = !string.IsNullOrEmpty(CawContext.TrustedCertInfo) || CawContext.AcceptSelfSignedCerts,
                AccountName = CawContext.AccountName,
                CommSerial = CawContext.CommSerial
            };
            this.ServerURLField.Text = this.mOriginalSettings.ServerURL;
            this.AcceptSelfSignedCertsField.IsChecked = this.mOriginalSettings.AcceptSelfSignedCerts;
            this.AccountField.Text = this.mOriginalSettings.AccountName;
            this.CommSerial.Text = this.mOriginalSettings.CommSerial;
            // Cancel, Escape, Save and the window's own close all reach this handler.
            this.Closing += SettingsWindow_Closing;
        }

        /// <summary>
        /// Handle the window closing event.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void SettingsWindow_Closing(object sender, CancelEventArgs e)
        {
            var newSettings = GatherSettings();
            // Compares against the snapshot, so retyping the original values counts as no change.
            var settingsChanged = !newSettings.Equals(this.mOriginalSettings);
            // if they have not explicitly 'Saved' the settings, ask if they want to
            // save before closing.
            if (!mSaveSettings && settingsChanged)
            {
                var confirm = new CyberLib.Confirm.Builder()
                    .Title(CyvoVel.WPF.Properties.Resources.confirm_lbl)
                    .Message(CyvoVel.WPF.Properties.Resources.do_you_want_to_save_changes)
                    .ConfirmText(CyvoVel.WPF.Properties.Resources.yes_lbl)
                    .CancelText(CyvoVel.WPF.Properties.Resources.no_lbl)
                    .Owner(this)
                    .Build()
                    .Show();
                // A No answer leaves the flag false, so nothing is written; closing is never
                // cancelled here.
                mSaveSettings = confirm.Result;
            }
            if (mSaveSettings)
            {
                var sda = new ServerDataAccess2();
                var uri = newSettings.ServerURL;
                // Get the string without the URL path.
                uri = QuadeVan.Models.Helpers.Util.getURLWithoutPath(uri);
                // Strip off the protocol.
                if (uri.StartsWith("https://"))
                {
                    // Replace removes every occurrence of the text, not only the prefix.
                    uri = uri.Replace("https://", "");
                }
                else if (uri.StartsWith("http://"))
                {
                    uri = uri.Replace("http://", "");
                }
                // Now look up the account record.
                var account = sda.Get(uri, newSettings.AccountName, "");
                // If no account record, create one.
                if (account == null)
                {
                    // Only Uri, AccountName and IsDefault are set here; the AccountGuid and Token
                    // copied into the context below are not read back from the store.
                    account = new ServerData
                    {
                        Uri = uri,
                        AccountName = newSettings.AccountName,
                        IsDefault = newSettings.AccountName == string.Empty
                    };
                    // An empty account name marks the new record as the default account.
                    sda.Add(account.Uri, account.AccountName, "", "", account.AccountName == string.Empty);
                }
                // Clearing this stops the next window open from showing the box ticked through the
                // certificate-info path.
                if (!newSettings.AcceptSelfSignedCerts)
                {
                    // Revert the 'Accept all SSL certs' setting
                    CawContext.TrustedCertInfo = string.Empty;
                }
                // Update the application context.
                CawContext.AccountGuid = account.AccountGuid;
                CawContext.AccountName = account.AccountName;
                // The context keeps the scheme-less URI, which is what the next window open will
                // display.
                CawContext.ServerUrl = account.Uri;
                CawContext.Token = account.Token;
                CawContext.UsingDefaultAccount = account.IsDefault;
                CawContext.AcceptSelfSignedCerts = newSettings.AcceptSelfSignedCerts;
            }
        }
        private AppSettingsViewModel GatherSettings()
        {
            // CommSerial is not gathered, matching Equals.
            var viewModel = new AppSettingsViewModel
            {
                ServerURL = this.ServerURLField.Text,
                AcceptSelfSignedCerts = this.AcceptSelfSignedCertsField.IsChecked.GetValueOrDefault(false),
                AccountName = this.AccountField.Text
            };
            return viewModel;
        }
        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            Save();
        }
        private void Save()
        {
            // Setting the flag before Close makes the closing handler skip the prompt and save.
            this.mSaveSettings = true;
            this.Close();
        }
        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                // Return saves from any focused control in the window.
                Save();
            }
            else if (e.Key == Key.Escape)
            {
                // Escape goes through the same closing handler, so changed fields still prompt.
                this.Close();
            }
        }
    }
}
