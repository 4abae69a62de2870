/*
 * Drives one app event through a shared lifecycle. Execute optionally waits for a USB encoder,
 * hands it to the subclass's PerformAction, and maps each known exception type to a log entry and
 * a user-facing page. It always closes any encoder it opened. Subclasses decide which events they
 * accept, whether an encoder is needed and how generic failures are shown. Server calls take their
 * tokens from NewCancellationToken, which replaces the shared CancellationTokenSource on every
 * read, so ForceCancel and CheckCancel act only on the most recently issued source. Firmware
 * checks read the encoder's VID and ask the sync service what to do. On a FIRMWARE action they
 * push the image, wait out the reboot and report the result.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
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
using CyvoVel.WPF.Events;
using CyvoVel.WPF.Exceptions;
using CyvoVel.WPF.Worker;

namespace CyvoVel.CAW.WPF.Worker
{
    using Properties = CyvoVel.WPF.Properties;

    /// <summary>
    /// The class implements both listener interfaces so that this instance can be passed as the
    /// listener argument to HIDContext.SetupEncoder and EncoderHelper.SendFirmwarePacket.
    /// </summary>
    public abstract class AbstractActionHandler : ICancellableListener, IProgressListener
    {
        protected IWorkerListener mWorkerListener;
        protected SyncAccess mSyncAccess;
        protected UpdateAccess mUpdateAccess;
        /// <summary>
        /// This source is shared by Execute, Reset, CheckCancel, ForceCancel and
        /// NewCancellationToken, and several of them swap it for a new one. Any holder of an older
        /// token therefore no longer sees later cancellations.
        /// </summary>
        private CancellationTokenSource mCancellationTokenSource;

        public abstract bool CanPerform(AppEventTypes eventType);
        protected abstract Task PerformAction(Encoder encoder, AppEvent appEvent);
        protected abstract void OnException(Exception e, AppEvent appEvent);

        public AbstractActionHandler(IWorkerListener workerListener)
        {
            mWorkerListener = workerListener;
            
            mSyncAccess = new SyncAccess();
            mUpdateAccess = new UpdateAccess();
            // Creating a source here means CheckCancel and ForceCancel find a non-null source even
            // before the first Execute, which replaces it anyway.
            mCancellationTokenSource = new CancellationTokenSource();
        }

        /// <summary>
        /// Every handled exception is logged twice, first as a line naming the event type and then
        /// as the exception, before the matching page is shown. Exception types not caught here
        /// still propagate to the caller, after the finally block closes the encoder.
        /// </summary>
        public async Task Execute(AppEvent appEvent)
        {
            // This is only a warning: the event still runs after the message box is dismissed.
            if (QuadeVan.Models.Helpers.Util.IsCyberLinkRunning())
            {
                MessageBox.Show("An instance of CyberLink is running and could interfere with IR10 communication. Please close CyberLink while using this application.", "Warning");
            }

            // A fresh source keeps a cancellation left over from an earlier run from aborting this
            // one at the first CheckCancel.
            mCancellationTokenSource = new CancellationTokenSource();
            Encoder encoder = null;
            try
            {
                // When RequiresEncoder returns false, no encoder is awaited and PerformAction
                // receives null.
                if (RequiresEncoder(appEvent.EventType))
                {
                    encoder = await WaitForEncoderIn();
                }
                
                await PerformAction(encoder, appEvent);
            }
            catch (AuthenticationException ae)
            {
                // Authentication failures, such as the one CheckAuthentication throws, are routed
                // to OnAuthException rather than the subclass's generic OnException.
                SupportLog.log("AppEvent: " + appEvent.EventType.ToString(), true);
                SupportLog.log(ae);
                OnAuthException(ae, appEvent);
            }
            catch (HttpRequestException e)
            {
                SupportLog.log("AppEvent: " + appEvent.EventType.ToString(), true);
                SupportLog.log(e);
                OnHttpException(e, appEvent);
            }
            catch (HIDIOException e)
            {
                SupportLog.log("AppEvent: " + appEvent.EventType.ToString(), true);
                SupportLog.log(e);
                OnException(e, appEvent);
            }
            catch (FobReadException e)
            {
                SupportLog.log("AppEvent: " + appEvent.EventType.ToString(), true);
                SupportLog.log(e);
                OnException(e, appEvent);
            }
            catch (KnobReadException e)
            {
                SupportLog.log("AppEvent: " + appEvent.EventType.ToString(), true);
                SupportLog.log(e);
                OnException(e, appEvent);
            }
            catch (LockReadException e)
            {
                SupportLog.log("AppEvent: " + appEvent.EventType.ToString(), true);
                SupportLog.log(e);
                OnException(e, appEvent);
            }
            catch (InvalidOperationException e)
            {
                SupportLog.log("AppEvent: " + appEvent.EventType.ToString(), true);
                SupportLog.log(e);
                OnException(e, appEvent);
            }
            catch (CancelException ce)
            {
                // Both cancellation paths end in OnCancelled. CancelException comes from
                // CheckCancel; TaskCanceledException comes from an awaited task that observed a
                // cancelled token.
                SupportLog.log("AppEvent: " + appEvent.EventType.ToString(), true);
                SupportLog.log(ce);
                OnCancelled(appEvent);
            }
            catch (TaskCanceledException tce)
            {
                SupportLog.log("AppEvent: " + appEvent.EventType.ToString(), true);
                SupportLog.log(tce);
                OnCancelled(appEvent);
            }
            finally
            {
                // The encoder is null when none was required, or when WaitForEncoderIn itself
                // threw before returning one.
                if (encoder != null)
                {
                    encoder.Close();
                }
            }
        }

        protected virtual bool RequiresEncoder(AppEventTypes eventType)
        {
            return true;
        }

        /// <summary>
        /// The cancelled page offers a retry of the same appEvent, and its link list holds a single
        /// empty title.
        /// </summary>
        protected virtual void OnCancelled(AppEvent appEvent)
        {
            string message = Properties.Resources.task_cancelled_msg;
            string cancelText = String.Empty;
            string retryText = Properties.Resources.retry_lbl;

            var linkTitles = new List<string>
            {
                cancelText
            };

            mWorkerListener.ShowInfoAction(message, true, true, retryText, linkTitles, appEvent, false);
        }

        protected virtual void OnHttpException(HttpRequestException e, AppEvent appEvent)
        {
            string message = Properties.Resources.network_error_msg;
            string details = Properties.Resources.network_communication_err;
            string retryText = Properties.Resources.retry_lbl;

            var linkTitles = new List<string>
            {
                details
            };

            mWorkerListener.ShowInfoAction(message, true, true, retryText, linkTitles, appEvent, false);
        }

        protected virtual void OnAuthException(AuthenticationException e, AppEvent appEvent)
        {
            string message = Properties.Resources.oops;
            string details = Properties.Resources.unauthenticated_err;
            string retryText = Properties.Resources.retry_lbl;

            var linkTitles = new List<string>
            {
                details
            };

            mWorkerListener.ShowInfoAction(message, true, true, retryText, linkTitles, appEvent, false);
        }

        /// <summary>
        /// Discards any pending cancellation, so the next CheckCancel passes.
        /// </summary>
        public void Reset()
        {
            mCancellationTokenSource = new CancellationTokenSource();
        }

        /// <summary>
        /// The first attempt runs on the calling thread. Only if it returns null does a pool thread
        /// repeatedly show the insert message, call CheckCancel and retry. A ForceCancel ends that
        /// loop with a CancelException that surfaces from this await. maxWaitMillis is only handed
        /// to CheckCancel.
        /// </summary>
        internal async Task<Encoder> WaitForEncoderIn(int maxWaitMillis = 50, bool checkFirmware = false)
        {
            Encoder encoder = HIDContext.SetupEncoder(this);
            await Task.Run(() =>
            {
                while (encoder == null)
                {
                    mWorkerListener.ShowInfo(Properties.Resources.insert_usb_msg, "");
                    CheckCancel(maxWaitMillis);
                    encoder = HIDContext.SetupEncoder(this);
                }
            });

            if (checkFirmware)
            {
                mWorkerListener.ShowProgress(Properties.Resources.checking_encoder_firmware_msg, "");
                // The Response from UpgradeEncoder is not inspected here; the encoder is returned
                // either way.
                await UpgradeEncoder(encoder);
            }
            return encoder;
        }

        public async Task<Response> UpgradeEncoder(Encoder encoder)
        {
            mWorkerListener.ShowProgress(Properties.Resources.checking_encoder_firmware_msg, "");
            Response syncResult = new Response();

            // The VID read runs on a pool thread and is awaited before anything else happens.
            FenmenexLongId vidLong = await Task.Run(() =>
            {
                 return encoder.GetEncoderVID();
            });
            // The eight bytes from getEight are turned into the hex string that identifies the
            // encoder to the sync service.
            string vidStr = QuadeVan.Models.Helpers.Util.bytes2hex(vidLong.getEight(), false);
            vidLong.ToShortId();
            
            CancellationToken cancelToken = NewCancellationToken.Token;
            SyncResponse syncResponse = await mSyncAccess.SyncEncoder(cancelToken, vidStr);

            // Only the exact action "FIRMWARE" starts an upgrade. Any other action returns
            // syncResult as it was created.
            if (syncResponse.Action == "FIRMWARE")
            {
                EncoderFirmwareResult encoderFirmwareResult = await UpgradeFirmware(encoder, syncResponse);
                if (!encoderFirmwareResult.getSuccess())
                {
                    syncResult.Success = false;
                    syncResult.Message = encoderFirmwareResult.getErrorMessage();
                }
            }
            return syncResult;
        }

        /// <summary>
        /// With no files in the response, the result comes back with none of its setters called. If
        /// files exist but none is the encoder firmware, nothing is sent, but the encoder is still
        /// reopened and the status still reported.
        /// </summary>
        private async Task<EncoderFirmwareResult> UpgradeFirmware(Encoder encoder, SyncResponse syncResponse)
        {
            EncoderFirmwareResult firmwareResult = new EncoderFirmwareResult();
            if (syncResponse.Files.Count > 0)
            {
                SyncFile encoderFirmware = syncResponse.GetFile(SyncFile.ENCODER_FIRMWARE);
                if (encoderFirmware != null)
                {
                    mWorkerListener.ShowProgress(Properties.Resources.upgrading_encoder_firmware_msg, "");
                    // The firmware transfer runs on a pool thread, with this handler as its
                    // listener.
                    if (await Task.Run(() => EncoderHelper.SendFirmwarePacket(encoder, encoderFirmware.GetFile(), this)))
                    {
                        mWorkerListener.ShowProgress(Properties.Resources.rebooting_encoder_msg, "");
                        int inc, total;
                        inc = 500;
                        // With inc = 500, total = (11000 / 500) * 500 = 11000. The loop runs for i
                        // = 0..22, which is 23 steps. Progress is reported at 0, 500, ..., 11000,
                        // and the sleeps add up to about 11.5 seconds while the device reboots.
                        total = (11000 / inc) * inc;
                        for (int i = 0; i <= 11000 / inc; i++)
                        {
                            mWorkerListener.ShowProgressIncrement(i * inc, total);
                            // Each step takes a fresh token, and the CheckCancel after it polls
                            // that same source, so a ForceCancel during the wait ends the loop by
                            // the next step.
                            await Task.Run(() => { Thread.Sleep(inc); }, NewCancellationToken.Token);
                            CheckCancel();
                        }
                        firmwareResult.setLoaded(true);
                    }
                    else
                    {
                        firmwareResult.setLoaded(false);
                        firmwareResult.setErrorMessage(Properties.Resources.failed_to_upgrade_encoder_firm_err);
                    }
                }

                // The encoder is waited for and opened again because the old handle refers to the
                // device from before the reboot.
                encoder = await WaitForEncoderIn();
                mWorkerListener.ShowProgress(Properties.Resources.reporting_encoder_status, "");

                CancellationToken cancelToken = NewCancellationToken.Token;
                UpdateResponse response = await mUpdateAccess.ReportEncoderFirmware(cancelToken, firmwareResult, encoder);
                // The encoder opened again here serves only the report; the caller closes its own.
                encoder.Close();
                // Success here reflects only whether the server accepted the report.
                if (!response.IsSuccessful)
                {
                    firmwareResult.setSuccess(false);
                    firmwareResult.setErrorMessage(Properties.Resources.failed_to_update_server);
                }
                else
                {
                    firmwareResult.setSuccess(true);
                }
            }

            return firmwareResult;
        }

        /// <summary>
        /// Throws AuthenticationException unless the server ends up reporting CONNECTED. Inside
        /// Execute, that exception reaches OnAuthException.
        /// </summary>
        protected async Task CheckAuthentication()
        {
            mWorkerListener.ShowProgress(Properties.Resources.connecting_lbl, "");
            bool connected = false;
            
            CancellationToken cancelToken = NewCancellationToken.Token;
            SyncResponse getStatusResponse = await mSyncAccess.GetStatus(cancelToken);
            if (getStatusResponse.IsSuccessful)
            {
                // The nonce is stored before branching because Authenticate sends
                // CawContext.LastNonce.
                CawContext.LastNonce = getStatusResponse.Nonce;
                if (getStatusResponse.Action == "CONNECTED")
                {
                    connected = true;
                }
                else if (getStatusResponse.Action == "AUTHENTICATE")
                {
                    mWorkerListener.ShowProgress(Properties.Resources.authenticating_lbl, "");
                    
                    cancelToken = NewCancellationToken.Token;
                    UpdateResponse authResponse = await mUpdateAccess.Authenticate(cancelToken, CawContext.LastNonce);
                    if (authResponse.IsSuccessful && authResponse.Action == "CONNECTED")
                    {
                        connected = true;
                    }
                }
            }

            // This is reached by an unsuccessful status response, any action other than the two
            // handled ones, or a failed or unconnected authentication.
            if (!connected)
            {
                throw new AuthenticationException();
            }
        }

        /// <summary>
        /// Forwards the values unchanged to the worker listener's progress bar.
        /// </summary>
        public void UpdateProgress(int progress, int total)
        {
            mWorkerListener.ShowProgressIncrement(progress, total);
        }

        public void UpdateProgress(string line1, string line2 = "")
        {
            mWorkerListener.ShowProgress(line1, line2);
        }

        /// <summary>
        /// Throws CancelException once the current source has been cancelled. It replaces the
        /// source first, so the very next check passes. A null source never throws.
        /// </summary>
        public void CheckCancel(int maxWaitMillis = 0)
        {
            if(mCancellationTokenSource != null && mCancellationTokenSource.IsCancellationRequested)
            {
                mCancellationTokenSource = new CancellationTokenSource();
                throw new CancelException();
            }
        }

        /// <summary>
        /// Cancels only the current source. Tokens handed out by earlier NewCancellationToken reads
        /// belong to replaced sources and are unaffected. A disposed source is logged instead of
        /// throwing.
        /// </summary>
        public void ForceCancel()
        {
            if(mCancellationTokenSource != null)
            {
                try
                {
                    mCancellationTokenSource.Cancel();
                }
                catch (ObjectDisposedException e)
                {
                    SupportLog.log("Canceling request failed, token has been disposed", true);
                    SupportLog.log(e);
                }
            }
        }

        /// <summary>
        /// Every read has a side effect: it replaces the shared source, dropping any cancellation
        /// requested on the previous one. Two reads in a row yield two different sources.
        /// </summary>
        public CancellationTokenSource NewCancellationToken
        {
            get
            {
                mCancellationTokenSource = new CancellationTokenSource();
                return mCancellationTokenSource;
            }
        }
    }
}
