/*
 * Handles the connection events (CHECK_CONNECTION, CONNECT, DISCONNECT and CHECK_FOR_UPDATES)
 * without ever opening an encoder. A server status query drives everything. HandleStatusRequest
 * maps the returned action to authenticating, issuing a communicator number, finishing that issue
 * or, once connected, checking for a newer application build. The issue steps loop back through
 * Connect until the server reports CONNECTED or something fails. Connection and account details
 * live in CawContext and are persisted through ServerDataAccess2 whenever a token is present.
 * Untrusted server certificates prompt the user and, if accepted, rerun the whole event.
 */
using QuadeVan.Access;
using QuadeVan.Common;
using QuadeVan.Context;
using QuadeVan.Encoders;
using QuadeVan.Fobs.Exceptions;
using QuadeVan.Helpers;
using QuadeVan.HID;
using QuadeVan.Knobs.Exceptions;
using QuadeVan.Locks.Exceptions;
using QuadeVan.Models;
using QuadeVan.Models.HW;
using CyvoVel.WPF;
using CyvoVel.WPF.Events;
using CyvoVel.WPF.Exceptions;
using static CyvoVel.WPF.Prompt;
using CyvoVel.WPF.Worker;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;

namespace CyvoVel.CAW.WPF.Worker
{
    using Properties = CyvoVel.WPF.Properties;

    public class ConnectActionHandler : AbstractActionHandler
    {
        public ConnectActionHandler(IWorkerListener workerListener) : base(workerListener)
        {
        }

        /// <summary>
        /// Unlisted events return false. If one reached PerformAction anyway, its default branch
        /// would only log it.
        /// </summary>
        public override bool CanPerform(AppEventTypes eventType)
        {
            switch (eventType)
            {
                case AppEventTypes.CHECK_CONNECTION:
                case AppEventTypes.CONNECT:
                case AppEventTypes.DISCONNECT:
                case AppEventTypes.CHECK_FOR_UPDATES:
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Because this always returns false, PerformAction and CheckConnection always receive a
        /// null encoder.
        /// </summary>
        protected override bool RequiresEncoder(AppEventTypes eventType)
        {
            return false;
        }

        /// <summary>
        /// Authentication failures send the user back to the connect page with the exception's
        /// message, instead of the base retry page.
        /// </summary>
        protected override void OnAuthException(AuthenticationException e, AppEvent appEvent)
        {
            mWorkerListener.ShowConnectPage(e.Message);
        }

        /// <summary>
        /// The exception's own message becomes the single link title beneath the generic error
        /// heading.
        /// </summary>
        protected override void OnException(Exception e, AppEvent appEvent)
        {
            string message = Properties.Resources.generic_error_title;
            string details = e.Message;
            string retryText = Properties.Resources.retry_lbl;

            var linkTitles = new List<string>
            {
                details
            };

            mWorkerListener.ShowInfoAction(message, true, true, retryText, linkTitles, appEvent, false);
        }

        protected override async void OnHttpException(HttpRequestException e, AppEvent appEvent)
        {
            // An untrusted certificate gets its own page below instead of the network error page.
            if (!(e is UntrustedCertificateException))
                base.OnHttpException(e, appEvent);
            if (e is UntrustedCertificateException)
            {
                UntrustedCertificateException uce = e as UntrustedCertificateException;

                // When AcceptSelfSignedCerts is set, no dialog appears and the certificate is
                // recorded directly.
                if (!CawContext.AcceptSelfSignedCerts)
                {
                    bool confirmResult = new CyberLib.Confirm.Builder()
                    .Title(Properties.Resources.untrusted_certificate_title)
                    .Message(String.Format(Properties.Resources.untrusted_certificate_msg, uce.serverShortURL))
                    .ConfirmText(Properties.Resources.trust_anyway_lbl)
                    .Owner(mWorkerListener.GetWindow())
                    .Build()
                    .Show().Result;
                    if (!confirmResult)
                    {
                        string message = Properties.Resources.untrusted_certificate_title;
                        string details = String.Format(Properties.Resources.untrusted_certificate_msg, uce.serverShortURL);
                        string retryText = Properties.Resources.retry_lbl;

                        var linkTitles = new List<string>
                        {
                            details
                        };

                        // Declining shows the certificate message as a retry page, and trust is
                        // not recorded.
                        mWorkerListener.ShowInfoAction(message, false, true, retryText, linkTitles, appEvent, false);
                        return;
                    }
                }
                // The URL and certificate hash are stored in CawContext before Execute runs the
                // same event again from the start, including its running-process warning.
                CawContext.TrustedCertInfo = uce.urlAndCertHash;
                await Execute(appEvent);
            }
        }

        /// <summary>
        /// Every exception from the steps is caught here, including AuthenticationException and
        /// CancelException. They are reported through OnHttpException or OnException and never
        /// reach the auth or cancel handlers in Execute.
        /// </summary>
        protected override async Task PerformAction(Encoder encoder, AppEvent appEvent)
        {
            try
            {
                switch (appEvent.EventType)
                {
                    case AppEventTypes.CHECK_CONNECTION:
                        await CheckConnection(encoder, appEvent);
                        break;
                    case AppEventTypes.CONNECT:
                        await Connect(appEvent);
                        break;
                    case AppEventTypes.DISCONNECT:
                        await Disconnect(appEvent);
                        break;
                    case AppEventTypes.CHECK_FOR_UPDATES:
                        await CheckForUpdates(appEvent);
                        break;
                    default:
                        SupportLog.log("Unknown AppEvent: " + appEvent.EventType.ToString(), true);
                        break;
                }
            }
            catch (HttpRequestException hre)
            {
                SupportLog.log("Failed to connect: " + hre.Message, true);
                OnHttpException(hre, appEvent);
            }
            catch (Exception e)
            {
                SupportLog.log("Failed to connect: " + e.Message, true);
                OnException(e, appEvent);
            }
        }

        private async Task CheckForUpdates(AppEvent appEvent)
        {
            mWorkerListener.ShowProgress(Properties.Resources.checking_for_updates, CawContext.ServerUrl);
            ServerProperties serverProperties = await mSyncAccess.GetServerProperties(NewCancellationToken.Token);
            // The server's caw_version is stored whatever the comparison below decides.
            CawContext.ServerVersion = serverProperties.caw_version;

            string currentVersion = QuadeVan.Data.Util.GetAssemblyVersion();
            // Only a negative result offers the download. Any other result, or choosing skip, goes
            // straight to the home page.
            int result = QuadeVan.Data.Util.CompareVersionStrings(currentVersion, serverProperties.dalvotorAssistantVer);

            if (result < 0)
            {
                bool confirmResult = new CyberLib.Confirm.Builder()
                        .Title(Properties.Resources.update_available_title)
                        .Message(String.Format(Properties.Resources.update_available_msg, serverProperties.dalvotorAssistantVer, currentVersion))
                        .Owner(mWorkerListener.GetWindow())
                        .ConfirmText(Properties.Resources.download_lbl)
                        .CancelText(Properties.Resources.skip_lbl)
                        .Build()
                        .Show().Result;
                if (confirmResult)
                {
                    string fileUrl = serverProperties.dalvotorAssistantPath;
                    string downloadedFile;

                    //parse filename from url
                    int indexOfLastForwardSlash = fileUrl.LastIndexOf("/");
                    if (indexOfLastForwardSlash < 0)
                        downloadedFile = fileUrl;
                    else
                        downloadedFile = fileUrl.Substring(indexOfLastForwardSlash + 1);

                    // Backslashes become underscores so the name cannot point into a subfolder
                    // below Downloads.
                    downloadedFile = downloadedFile.Replace('\\', '_');

                    string tempSuffix = "-incomplete";
                    var downloadsFolder = new Syroot.Windows.IO.KnownFolder(Syroot.Windows.IO.KnownFolderType.Downloads);
                    string downloadsPath = downloadsFolder.Path;
                    // For example, the target becomes Downloads\setup.exe-incomplete, and it only
                    // gets its final name after the download call returns.
                    string downloadTempFile = System.IO.Path.Combine(downloadsPath, downloadedFile + tempSuffix);

                    mWorkerListener.ShowProgress(Properties.Resources.downloading_lbl, CawContext.ServerUrl);
                    SupportLog.log("Downloading to " + downloadTempFile, true);
                    await mSyncAccess.DownloadFileToLocation(NewCancellationToken.Token, fileUrl, downloadTempFile);
                    //remove -incomplete suffix
                    string downloadSuccessFile = downloadTempFile.Replace(tempSuffix, "");
                    // File.Delete does not fail when the file is absent. It clears an older copy
                    // because File.Move fails if the target already exists.
                    System.IO.File.Delete(downloadSuccessFile);
                    System.IO.File.Move(downloadTempFile, downloadSuccessFile);

                    mWorkerListener.ShowInfo(Properties.Resources.download_complete_title, "");

                    bool exitConfirmed = new CyberLib.Confirm.Builder()
                        .Title(Properties.Resources.download_complete_title)
                        .Message(String.Format(Properties.Resources.download_complete_msg, downloadSuccessFile))
                        .Owner(mWorkerListener.GetWindow())
                        .ConfirmText(Properties.Resources.exit_lbl)
                        .CancelText(Properties.Resources.cancel_lbl)
                        .Build()
                        .Show().Result;
                    if (exitConfirmed)
                    {
                        SupportLog.log(Properties.Resources.exiting_lbl, true);
                        // Dispatcher.Invoke runs Exit on the UI thread, whichever thread this
                        // continuation resumed on.
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            mWorkerListener.Exit();
                        });
                    }
                    else
                    {
                        mWorkerListener.ShowHomePage();
                    }
                }
                else
                {
                    mWorkerListener.ShowHomePage();
                }
            }
            else
            {
                mWorkerListener.ShowHomePage();
            }
        }

        /// <summary>
        /// Shows the splash page and then follows the same status handling as Connect. The encoder
        /// argument is not used.
        /// </summary>
        private async Task CheckConnection(Encoder encoder, AppEvent appEvent)
        {
            mWorkerListener.ShowSplashPage();
            SyncResponse statusResponse = await mSyncAccess.GetStatus(NewCancellationToken.Token);
            await HandleStatusRequest(statusResponse, appEvent);
        }

        private async Task Authenticate(SyncResponse statusResponse, AppEvent appEvent)
        {
            mWorkerListener.ShowProgress(Properties.Resources.authenticating_lbl, CawContext.ServerUrl);
            CawContext.LastNonce = statusResponse.Nonce;

            // With no stored token, the page offers reissuing on the server. Its retry raises
            // RESET_CONNECTION rather than the original event.
            if(string.IsNullOrEmpty(CawContext.Token))
            {
                var message = Properties.Resources.invalid_token;
                var linkTitles = new List<string>
                {
                    Properties.Resources.reissue_on_server_lbl
                };
                var retryText = Properties.Resources.retry_lbl;

                mWorkerListener.ShowInfoAction(message, false, true, retryText, linkTitles, new AppEvent(AppEventTypes.RESET_CONNECTION), true);
                return;
            }

            var authenticateResponse = await mUpdateAccess.Authenticate(NewCancellationToken.Token, CawContext.LastNonce);

            if (authenticateResponse != null && authenticateResponse.IsSuccessful)
            {
                // The account fields come from the response JSON and are persisted with the server
                // URL and token. The flow then continues into the update check.
                CawContext.AccountGuid = authenticateResponse.GetJsonProperty<string>("account_guid");
                CawContext.AccountName = authenticateResponse.GetJsonProperty<string>("account_name");
                CawContext.UsingDefaultAccount = authenticateResponse.GetJsonProperty<bool>("is_default");
                new QuadeVan.Data.ServerDataAccess2().Update(CawContext.ServerUrl, CawContext.AccountName, CawContext.AccountGuid, CawContext.Token, CawContext.UsingDefaultAccount);
                await CheckForUpdates(appEvent);

            }
            else
            {
                // A null response gets a fixed text; otherwise the server's error message is
                // shown.
                mWorkerListener.ShowConnectPage(authenticateResponse != null ? authenticateResponse.Error.Message : "Authentication request failed.");
            }
        }

        private async Task Issue(AppEvent appEvent)
        {
            mWorkerListener.ShowProgress(Properties.Resources.enter_issue_caption, CawContext.ServerUrl);

            string issueNumber = string.Empty;
            string issueError = string.Empty;

            do
            {
                // The imported number is used only on a pass with no error, so after a rejected
                // number the user is prompted instead.
                if (CawContext.IssueNumImport != "" && issueError == "")
                {
                    issueNumber = CawContext.IssueNumImport;
                }
                else
                {
                    // The prompt is prefilled with the last number tried and the last error, and
                    // accepts at most 8 characters.
                    PromptResult promptResult = new Builder()
                        .Title(Properties.Resources.enter_issue_caption)
                        .Message(Properties.Resources.enter_issue_msg)
                        .ConfirmText(Properties.Resources.issue_lbl)
                        .Value(issueNumber)
                        .Error(issueError)
                        .MaxLength(8)
                        .Image("Images/Phone.png")
                        .Owner(mWorkerListener.GetWindow())
                        .Build()
                        .Show();
                    // Cancelling ends the issue flow through OnCancelled, without calling Connect.
                    if (promptResult.Result == PromptResultType.CANCELED)
                    {
                        OnCancelled(appEvent);
                        return;
                    }
                    issueNumber = promptResult.Value;
                }

                var response = await mUpdateAccess.IssueCommunicator(NewCancellationToken.Token, issueNumber);
                // Persisting happens after every attempt, even a failed one, whenever a token is
                // present.
                if (!string.IsNullOrEmpty(CawContext.Token))
                {
                    new QuadeVan.Data.ServerDataAccess2().Update(CawContext.ServerUrl, CawContext.AccountName, CawContext.AccountGuid, CawContext.Token, CawContext.UsingDefaultAccount);
                }

                if (response.IsSuccessful)
                {
                    // Clearing the import keeps a later run from reusing a number that has already
                    // been issued.
                    CawContext.IssueNumImport = "";
                    break;
                }
                SupportLog.log("Failed to issue number: " + issueNumber, true);
                issueError = Properties.Resources.invalid_issue_number;

            } while (true);

            // Connect queries the status again, so HandleStatusRequest picks the next step, for
            // example FINISH_ISSUE_COMMUNICATOR or CONNECTED.
            await Connect(appEvent);
        }

        private async Task FinishIssue(AppEvent appEvent)
        {
            mWorkerListener.ShowProgress(Properties.Resources.finishing_issue_lbl, CawContext.ServerUrl);

            UpdateResponse response = null;
            // With a token, the issue is finished directly. Without one, a token is requested
            // first and persisted only if CawContext.Token is non-empty afterwards.
            if (!string.IsNullOrEmpty(CawContext.Token))
            {
                response = await mUpdateAccess.FinishIssueCommunicator(NewCancellationToken.Token);
            }
            else
            {
                response = await mUpdateAccess.GetAuthToken(NewCancellationToken.Token);
                if (!string.IsNullOrEmpty(CawContext.Token))
                {
                    new QuadeVan.Data.ServerDataAccess2().Update(CawContext.ServerUrl, CawContext.AccountName, CawContext.AccountGuid, CawContext.Token, CawContext.UsingDefaultAccount);
                }
            }

            // On success, Connect re-queries the status. On failure, the server's error message
            // becomes the link title, and retry repeats the same event.
            if (response.IsSuccessful)
            {
                await Connect(appEvent);
            }
            else
            {
                string message = Properties.Resources.oops;
                var linkTitles = new List<string>
                {
                    response.Error.Message
                };
                var retryText = Properties.Resources.retry_lbl;

                mWorkerListener.ShowInfoAction(message, true, true, retryText, linkTitles, appEvent, true);
            }
        }

        private async Task Connect(AppEvent appEvent)
        {
            mWorkerListener.ShowProgress(Properties.Resources.connecting_lbl, CawContext.ServerUrl);
            SyncResponse statusResponse = await mSyncAccess.GetStatus(NewCancellationToken.Token);
            await HandleStatusRequest(statusResponse, appEvent);
        }

        /// <summary>
        /// Once the disconnect call returns, the connect page is always shown with an empty
        /// message.
        /// </summary>
        private async Task Disconnect(AppEvent appEvent)
        {
            mWorkerListener.ShowProgress(Properties.Resources.disconnecting_lbl, CawContext.ServerUrl);
            await mSyncAccess.Disconnect(NewCancellationToken.Token);
            mWorkerListener.ShowConnectPage("");
        }

        /// <summary>
        /// Actions are matched as exact, case-sensitive strings. Each match hands off to a step
        /// that may itself come back here through Connect.
        /// </summary>
        private async Task HandleStatusRequest(SyncResponse statusResponse, AppEvent appEvent)
        {
            if (statusResponse.Action == "AUTHENTICATE")
            {
                await Authenticate(statusResponse, appEvent);
            }
            else if (statusResponse.Action == "ISSUE_COMMUNICATOR")
            {
                await Issue(appEvent);
            }
            else if (statusResponse.Action == "FINISH_ISSUE_COMMUNICATOR")
            {
                await FinishIssue(appEvent);
            }
            else if (statusResponse.Action == "CONNECTED")
            {
                await CheckForUpdates(appEvent);
            }
            else
            {
                // An unrecognised action, or a response without one, lands on the connect page.
                // The message is empty when the response carries no error.
                string message = string.Empty;
                if (statusResponse.Error != null)
                {
                    message = statusResponse.Error.Message;
                    // Any error code containing dalvotor_unsupported has the server's text
                    // replaced with a fixed explanation.
                    if(statusResponse.Error.Code.Contains("dalvotor_unsupported"))
                    {
                        message = "The DalvoTor module for this account is not enabled."+
                            "\nPlease contact your system administrator if the problem persists.";
                    }
                }
                mWorkerListener.ShowConnectPage(message);
            }
        }
    }
}
