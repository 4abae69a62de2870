/*
 * Runs the lock-side workflows: syncing a lock with the server, uploading its event log, opening
 * it for a battery change, testing and recording its battery, and the firmware, access-code,
 * configuration and clock steps a sync may need. PerformAction sends each event to one async
 * method. That method reads the device through the Encoder with LockHelper and KnobHelper inside
 * Task.Run, talks to the server through mSyncAccess and mUpdateAccess, and ends by showing a
 * result or retry page through mWorkerListener. Access codes from the server are decrypted with
 * the CawContext session and token. Hardware steps retry a bounded number of times when
 * DeviceCmdFailedEx is thrown.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using CyberLib;
using QuadeVan.Access;
using QuadeVan.Common;
using QuadeVan.Context;
using QuadeVan.Helpers;
using QuadeVan.HID;
using QuadeVan.Knobs;
using QuadeVan.Locks;
using QuadeVan.Models;
using QuadeVan.Models.API;
using QuadeVan.Models.HW;
using CyvoVel.WPF;
using CyvoVel.WPF.Events;
using Newtonsoft.Json;
using Util = QuadeVan.Models.Helpers.Util;
using Resources = CyvoVel.WPF.Properties.Resources;

namespace CyvoVel.CAW.WPF.Worker
{
    /// <summary>
    /// Every failure page built here passes the event being handled to ShowInfoAction with the
    /// retry label, so the page holds that same event for another attempt.
    /// </summary>
    public class LockActionHandler : AbstractActionHandler
    {
        /// <summary>
        /// The base class keeps the listener as mWorkerListener. Every progress page, prompt and
        /// result page in this class goes through it.
        /// </summary>
        public LockActionHandler(IWorkerListener workerListener)
            : base(workerListener)
        {
        }

        /// <summary>
        /// Claims the nine event types that PerformAction has a case for. Any other type returns
        /// false.
        /// </summary>
        public override bool CanPerform(AppEventTypes eventType)
        {
            if (eventType == AppEventTypes.SyncLock
                || eventType == AppEventTypes.SyncLockOnline
                || eventType == AppEventTypes.DownloadLockEvents
                || eventType == AppEventTypes.ChangeBattery
                || eventType == AppEventTypes.ChangeBatteryDone
                || eventType == AppEventTypes.CheckBatteryStart
                || eventType == AppEventTypes.CheckBattery
                || eventType == AppEventTypes.BatteryReplaced
                || eventType == AppEventTypes.BatteryMoreInfo
                )
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Logs the event type first and then the exception. It then shows a retry page titled with
        /// the exception message, with the device communication text as the only info line whatever
        /// the exception was, and the failed event attached.
        /// </summary>
        protected override void OnException(Exception e, AppEvent appEvent)
        {
            SupportLog.log("AppEvent: " +
                                           appEvent.EventType.ToString(), true);
            SupportLog.log(e);

            string title = e.Message;
            // A single fixed info line is used for every exception, so the exception message in
            // the title is the only part that varies.
            List<string> info = new List<string>()
                {Resources.device_communication_err};
            mWorkerListener.ShowInfoAction(title, true, true,
                Resources.retry_lbl, info,
                appEvent);
        }

        /// <summary>
        /// Each case casts the event to the subclass it needs. An event with a matching type but
        /// another class throws InvalidCastException. Both sync types share SyncLock, and an
        /// unmatched type is only logged.
        /// </summary>
        protected override async Task PerformAction(Encoder encoder, AppEvent appEvent)
        {
            switch (appEvent.EventType)
            {
                case AppEventTypes.SyncLock:
                case AppEventTypes.SyncLockOnline:
                    await SyncLock(encoder, appEvent);
                    break;
                case AppEventTypes.DownloadLockEvents:
                    await DownloadLockEvents(encoder, (DownloadEventsEvent) appEvent);
                    break;
                case AppEventTypes.ChangeBattery:
                    await ChangeBattery(encoder, (ChangeBatteryEvent) appEvent);
                    break;
                // ChangeBattery attaches a ChangeBatteryDoneEvent to its success page after
                // opening the lock. PerformAction handles that type here.
                case AppEventTypes.ChangeBatteryDone:
                    var changeBatteryDoneEvent = (ChangeBatteryDoneEvent) appEvent;
                    // The app goes back to the previous page first and then asks whether the
                    // battery was swapped. Only a yes builds a BatteryReplacedEvent from the same
                    // lock data and records the date on the server. A no ends the event with no
                    // further page.
                    mWorkerListener.ShowLastPage();
                    bool batteryReplaced = new Confirm.Builder()
                        .Title(Resources.change_battery)
                        .Message(Resources.did_you_replace_the_battery)
                        .ConfirmText(Resources.yes_lbl)
                        .CancelText(Resources.no_lbl)
                        .Owner(mWorkerListener.GetWindow())
                        .Build()
                        .Show()
                        .Result;

                    if (batteryReplaced)
                    {
                        BatteryReplacedEvent batteryReplacedEvent =
                            new BatteryReplacedEvent(changeBatteryDoneEvent.LockMeta, changeBatteryDoneEvent.DalvoTor);
                        await ReportBatteryReplaced(encoder, batteryReplacedEvent);
                    }

                    break;
                // Only shows the battery test start page with the lock and its meta. No device
                // read or server call happens in this case.
                case AppEventTypes.CheckBatteryStart:
                    CheckBatteryStartEvent checkBatteryStartEvent = (CheckBatteryStartEvent) appEvent;
                    IDalvoTor dalvoTor = checkBatteryStartEvent.DalvoTor;
                    ILockMeta lockMeta = checkBatteryStartEvent.LockMeta;
                    mWorkerListener.ShowCheckBatteryStart(dalvoTor, lockMeta);
                    break;
                case AppEventTypes.CheckBattery:
                    await CheckBattery(encoder, (CheckBatteryEvent) appEvent);
                    break;
                case AppEventTypes.BatteryReplaced:
                    await ReportBatteryReplaced(encoder, (BatteryReplacedEvent) appEvent);
                    break;

                // Shows the stored test result, type and lock from the event as they are. Nothing
                // is read from the device again.
                case AppEventTypes.BatteryMoreInfo:
                    var bMoreInfoEvent = (CheckBatteryMoreInfoEvent) appEvent;
                    mWorkerListener.ShowBatteryMoreInfo(bMoreInfoEvent.TestResult, bMoreInfoEvent.Type,
                        bMoreInfoEvent.DalvoTor);
                    break;
                default:
                    SupportLog.log("Unknown AppEvent: " +
                                                   appEvent.EventType.ToString(), true);
                    break;
            }
        }

        /// <summary>
        /// Sync path: authenticate, read the lock, and ask the server about its serials. Then, as
        /// the answer requires, upgrade firmware, verify settings, re-read the lock, report its
        /// status, set the clock and configure. syncResult carries the first failure message and
        /// infos carries its detail lines for the final page. lockMeta stays null unless the status
        /// step runs.
        /// </summary>
        private async Task SyncLock(Encoder encoder, AppEvent appEvent)
        {
            List<String> infos = new List<string>();
            // syncResult.Success decides at each stage whether later stages run. Each failure sets
            // Success to false and sets a Message.
            Response syncResult = new Response();
            LockMeta lockMeta = null;
            bool deleted = false;
            // Authentication is checked before any device read, so a session problem stops the
            // sync before any progress page appears.
            await CheckAuthentication();

            mWorkerListener.ShowProgress(Resources.getting_lock_info_msg, "");
            // The device read runs through Task.Run, off the calling thread, as every LockHelper
            // and KnobHelper call in this class does.
            IDalvoTor dalvotor = await Task.Run(() => LockHelper.GetDalvoTor(encoder));
            String lockHwSerial = Util.bytes2hex(dalvotor.GetLockHwSerialBytes());
            String knobHwSerial = Util.bytes2hex(dalvotor.GetKnobHwSerialBytes());
            // The lock and knob hardware serials go to the server as hex strings. A successful
            // answer may name a FIRMWARE action. A failed one carries an error code, which the
            // else branch uses to offer adding an unprogrammed lock.
            SyncResponse syncLockResponse = await mSyncAccess.SyncLock(
                NewCancellationToken.Token, lockHwSerial, knobHwSerial);
            if (syncLockResponse.IsSuccessful)
            {
                if (syncLockResponse.Action == "FIRMWARE")
                {
                    // A failed upgrade sets syncResult to failure, which skips the settings,
                    // status and configure steps below. Its error message becomes the page title.
                    LockFirmwareResult lockFirmwareResult = await UpgradeFirmware(encoder, syncLockResponse,
                        dalvotor);
                    if (!lockFirmwareResult.getSuccess())
                    {
                        syncResult.Success = false;
                        syncResult.Message = lockFirmwareResult.getErrorMessage();
                    }
                }

                // The helper is created even after a failed upgrade, but it is used only inside
                // the success branch below.
                LockSettingsHelper lockSettingsHelper = new LockSettingsHelper(mWorkerListener, encoder, dalvotor);

                // If we don't have a result yet, do the rest of the operations:
                if (syncResult.Success)
                {
                    // A failed settings check replaces syncResult as a whole, so its message and
                    // flag go straight to the final page.
                    Response verifyLockSettingsResult = await lockSettingsHelper.VerifyLockSettings(syncLockResponse);
                    if (!verifyLockSettingsResult.Success)
                    {
                        syncResult = verifyLockSettingsResult;
                    }
                    else
                    {
                        mWorkerListener.ShowProgress(Resources.retrieving_updated_lock_info, "");
                        // The lock is read again after the settings step, so the status built from
                        // it matches the device as it is after that step.
                        dalvotor = await Task.Run(() => LockHelper.GetDalvoTor(encoder));
                        // The status flags come from the device. The name and the added and
                        // battery-replaced dates, in both date and timestamp form, come from the
                        // server's sync answer.
                        lockMeta = LockSettingsHelper.getLockStatus(dalvotor);
                        lockMeta.Name = syncLockResponse.Name;
                        lockMeta.DateLastReplaced = syncLockResponse.DateBatteryReplaced;
                        lockMeta.DateLastReplacedTs = syncLockResponse.DateBatteryReplacedTs;
                        lockMeta.DateAdded = syncLockResponse.DateAdded;
                        lockMeta.DateAddedTs = syncLockResponse.DateAddedTs;

                        // The report sends the re-read device and the merged meta. Its answer
                        // holds the clock data and the configure request used next.
                        mWorkerListener.ShowProgress(Resources.reporting_lock_status, "");
                        SyncResponse reportResult =
                            await mSyncAccess.ReportLockStatus(NewCancellationToken.Token, dalvotor,
                                lockMeta);
                        if (reportResult.IsSuccessful)
                        {
                            // SetClock's Response replaces syncResult, so a clock failure becomes
                            // the page title. Configuration still runs after a clock failure, and
                            // a failed configuration overwrites that message.
                            syncResult = await SetClock(encoder, reportResult);
                            if (reportResult.NeedsConfigure)
                            {
                                LockConfigurationResult configurationResult =
                                    await ConfigureLock(encoder, reportResult, dalvotor);
                                if (!configurationResult.getSuccessBool())
                                {
                                    syncResult.Success = false;
                                    syncResult.Message = configurationResult.getErrorMessage();
                                }
                                else
                                {
                                    // A configuration can delete the lock. deleted selects the
                                    // lock-deleted page instead of the lock info page at the end.
                                    deleted = configurationResult.getDeleteBool();
                                }
                            }
                        }
                        else
                        {
                            // A failed status report shows its own title, with a single line
                            // telling the user to contact the system administrator.
                            syncResult.Success = false;
                            syncResult.Message = Resources.failed_to_report_lock_status;
                            infos = new List<String>
                                {
                                    Resources.contact_sys_admin_msg
                                };
                        }
                    }
                }
            }
            else
            {
                syncResult.Success = false;
                if (syncLockResponse.Error != null)
                {
                    // A lock can be added here only when the server does not know it and it is not
                    // yet programmed. A programmed lock is reported in the next branch as
                    // belonging elsewhere.
                    if (syncLockResponse.Error.Code == "missing_lock" && !dalvotor.IsProgrammed())
                    {
                        // add new lock
                        bool cancelled = false;
                        string added_failed_msg = string.Empty;
                        // The loop repeats until the lock is added or the prompt is cancelled.
                        // Both outcomes leave the method with return.
                        while (!cancelled)
                        {
                            // CheckCancel(0) runs at the start of each pass, so a cancel requested
                            // while the prompt was shown stops the loop.
                            CheckCancel(0);

                            // Let's check if we get login number to add this lock.
                            if (!string.IsNullOrEmpty(CawContext.Instance.LoginNumber))
                            {
                                mWorkerListener.ShowProgress(Resources.adding_lock_msg, "");
                                string loginNumber = CawContext.Instance.LoginNumber;
                                UpdateResponse responseLock =
                                    await mUpdateAccess.AddFobOrLock(NewCancellationToken.Token,
                                        loginNumber, lockHwSerial);
                                if (responseLock.IsSuccessful)
                                {
                                    // After the lock is added, the whole sync runs again from the
                                    // start and now finds the lock on the server. That call shows
                                    // its own result page, so this one returns at once.
                                    await SyncLock(encoder, appEvent);
                                    return; // Exit out of the main loop.
                                }

                                if (responseLock.Error != null)
                                {
                                    // The first three characters of the error message are parsed
                                    // as a number. A message starting with "555" gives the
                                    // not-exist text and "434" gives the permissions text. Any
                                    // other value, or a prefix that is not a number and so leaves
                                    // -1, gives the general invalid-login text.
                                    int parsedErrorCode = -1;
                                    Int32.TryParse(
                                        responseLock.Error.Message.Substring(0, 3), out parsedErrorCode);

                                    if (parsedErrorCode == 555)
                                    {
                                        // An error occurred -- prompt again.
                                        added_failed_msg = Resources.invalid_login_number_not_exist;
                                    }
                                    else if (parsedErrorCode == 434)
                                    {
                                        // An error occurred -- prompt again.
                                        added_failed_msg = Resources.invalid_login_number_permissions;
                                    }
                                    else
                                    {
                                        // An error occurred -- prompt again.
                                        added_failed_msg = Resources.invalid_login_number;
                                    }
                                }
                                else
                                {
                                    // An error occurred -- prompt again.
                                    added_failed_msg = Resources.invalid_login_number;
                                }
                            }

                            // The prompt image matches the device kind. FlashBox is checked before
                            // padlock, and DalvoTor is the default.
                            String lockImage = "Images/DalvoTor.png";
                            if (dalvotor.IsFlashBox())
                            {
                                lockImage = "Images/FlashBox.png";
                            }
                            else if (dalvotor.IsPadLock())
                            {
                                lockImage = "Images/PadLock.png";
                            }

                            // The prompt is pre-filled with the current login number and shows the
                            // last failure text. Input is limited to 8 characters and checked
                            // against an 8-digit pattern.
                            PromptResult result = new Prompt.Builder()
                                .Title(Resources.enter_login_caption)
                                .Message(Resources.enter_login_for_lock_msg)
                                .Error(added_failed_msg)
                                .Value(CawContext.Instance.LoginNumber)
                                .MaxLength(8)
                                .Regex("[0-9]{8}")
                                .Owner(mWorkerListener.GetWindow())
                                .Image(lockImage)
                                .Build()
                                .Show();
                            // OK with an empty value sets an error and prompts again on the next
                            // pass. OK with a value stores it in CawContext, and the next pass
                            // tries to add the lock with it.
                            if (result.Result == PromptResultType.Ok)
                            {
                                if (string.IsNullOrEmpty(result.Value))
                                {
                                    added_failed_msg = Resources.invalid_login_number;
                                }
                                else
                                {
                                    CawContext.Instance.LoginNumber = result.Value;
                                }
                            }
                            else
                            {
                                // Cancelling clears the stored login number, so a later attempt
                                // prompts instead of reusing it. The event is then reported as
                                // cancelled.
                                CawContext.Instance.LoginNumber = String.Empty;
                                OnCancelled(appEvent);
                                return;
                            }
                        }

                        syncResult.Message = Resources.missing_lock_err_title;
                        infos = new List<String>
                            {Resources.missing_lock_err_msg};
                    }
                    else if (dalvotor.IsProgrammed())
                    {
                        // A programmed lock that the server rejects is shown as belonging to
                        // another system, whatever the server's error code.
                        syncResult.Message = Resources.failed_lock_does_not_belong_err;
                        infos = new List<String>
                            {Resources.device_doesnt_belong_sub_err};
                    }
                    else if (syncLockResponse.Error.Message != null)
                    {
                        // The server's own error message, when present, is the only info line
                        // under the generic title.
                        syncResult.Message = Resources.generic_error_title;
                        infos = new List<String> {syncLockResponse.Error.Message};
                    }
                    else
                    {
                        syncResult.Message = Resources.generic_error_title;
                        infos = new List<String>
                            {Resources.network_communication_err};
                    }
                }
                else
                {
                    // A failure without an Error object is titled as a missing lock and explained
                    // as a network problem.
                    syncResult.Message = Resources.missing_lock_err_title;
                    infos = new List<String>
                        {Resources.network_communication_err};
                }
            }

            // The lock-deleted page gets a Default event as its action. Otherwise the lock info
            // page shows the re-read device and the meta built during the status step.
            if (syncResult.Success)
            {
                if (deleted)
                {
                    mWorkerListener.ShowInfoAction(Resources.lock_deleted_title, true,
                        false, Resources.done_lbl, new List<string>()
                        {
                            Resources.lock_deleted_msg
                        }, new AppEvent(AppEventTypes.Default));
                }
                else
                {
                    mWorkerListener.ShowLockInfo(dalvotor, lockMeta);
                }
            }
            else
            {
                string title = syncResult.Message;
                mWorkerListener.ShowInfoAction(title, true, true,
                    Resources.retry_lbl, infos, appEvent);
            }
        }

        /// <summary>
        /// Event download: sync the lock as SyncLock does and verify its settings. Then read the
        /// lock and knob event logs and upload them with the event's lock meta. A failed settings
        /// check is copied into downloadResult while the download still runs, and the final page
        /// follows downloadResult.
        /// </summary>
        private async Task DownloadLockEvents(Encoder encoder, DownloadEventsEvent appEvent)
        {
            List<String> infos = new List<string>();
            Response downloadResult = new Response();
            ILockMeta lockMeta = appEvent.LockMeta;
            await CheckAuthentication();

            mWorkerListener.ShowProgress(Resources.getting_lock_info_msg, "");
            IDalvoTor dalvotor = await Task.Run(() => LockHelper.GetDalvoTor(encoder));
            String lockHwSerial = Util.bytes2hex(dalvotor.GetLockHwSerialBytes());
            String knobHwSerial = Util.bytes2hex(dalvotor.GetKnobHwSerialBytes());
            SyncResponse syncLockResponse = await
                mSyncAccess.SyncLock(NewCancellationToken.Token, lockHwSerial, knobHwSerial);
            if (syncLockResponse.IsSuccessful)
            {
                LockSettingsHelper lockSettingsHelper = new LockSettingsHelper(mWorkerListener, encoder, dalvotor);
                Response verifyLockSettingsResult = await lockSettingsHelper.VerifyLockSettings(syncLockResponse);
                // The lock is re-read after a successful settings check. Another read follows just
                // before the event logs whatever the check returned, and that read is the one the
                // upload uses.
                if (verifyLockSettingsResult.Success)
                {
                    mWorkerListener.ShowProgress(Resources.retrieving_updated_lock_info, "");
                    dalvotor = await Task.Run(() => LockHelper.GetDalvoTor(encoder));
                }
                else
                {
                    downloadResult = verifyLockSettingsResult;
                }

                mWorkerListener.ShowProgress(Resources.downloading_lock_events_msg, "");
                dalvotor = await Task.Run(() => LockHelper.GetDalvoTor(encoder));
                byte[] eventBytes = await Task.Run(() => LockHelper.GetLockEventsBytes(encoder));
                // The knob log starts empty. FlashBox devices send it empty, and other devices
                // have their knob log read.
                byte[] knobEventBytes = new byte[]
                {
                };
                if (!dalvotor.IsFlashBox())
                {
                    knobEventBytes = await Task.Run(() => KnobHelper.GetKnobEventsBytes(encoder));
                }

                // The meta is cast to LockMeta, so an ILockMeta of another class throws
                // InvalidCastException here.
                SyncResponse eventResult =
                    await mSyncAccess.DownloadLockEvents(NewCancellationToken.Token, eventBytes,
                        knobEventBytes, dalvotor, (LockMeta) lockMeta);
                // A failed upload replaces any earlier settings message with the download failure
                // text and adds no info line.
                if (!eventResult.IsSuccessful)
                {
                    downloadResult.Success = false;
                    downloadResult.Message = Resources.failed_to_download_lock_events_err;
                }
            }
            else
            {
                // A failed sync never touches the device logs. It shows the download failure with
                // a network line.
                downloadResult.Success = false;
                downloadResult.Message = Resources.failed_to_download_lock_events_err;
                infos = new List<String>
                    {
                        Resources.network_communication_err
                    };
            }

            if (downloadResult.Success)
            {
                // The success page uses a GoDownloadSuccessfulPage event as its action.
                mWorkerListener.ShowInfoAction(Resources.done_lbl, true, false, Resources.done_lbl,
                    new List<string>()
                    {
                        Resources.downloaded_lock_events_msg
                    }, new AppEvent(AppEventTypes.GoDownloadSuccessfulPage));
            }
            else
            {
                string title = downloadResult.Message;
                mWorkerListener.ShowInfoAction(title, true, true,
                    Resources.retry_lbl, infos, appEvent);
            }
        }

        /// <summary>
        /// Opens the lock for a battery change. The server gives a general access code for the
        /// lock's serial. The code is decrypted with the session and token, and the lock is opened
        /// with the comm serial, the code and the server time. Success leads to the
        /// ChangeBatteryDone step.
        /// </summary>
        private async Task ChangeBattery(Encoder encoder, ChangeBatteryEvent appEvent)
        {
            mWorkerListener.ShowProgress(Resources.getting_lock_info_msg, "");
            IDalvoTor dalvotor = await Task.Run(() => LockHelper.GetDalvoTor(encoder));
            ILockMeta lockMeta = appEvent.LockMeta;

            // The progress text changes before the server call, so the opening message covers both
            // the request and the open command.
            mWorkerListener.ShowProgress(Resources.opening_lock, "");
            String lockHwSerial = Util.bytes2hex(dalvotor.GetLockHwSerialBytes());
            UpdateResponse updateResult = await mUpdateAccess.ChangeBattery(
                NewCancellationToken.Token, lockHwSerial);

            byte[] accessCode = Util.decryptCode(updateResult.GeneralAccessCode,
                CawContext.Session, CawContext.Token);
            // The first character of CawContext.CommSerial is dropped and the rest of the hex text
            // is parsed into bytes.
            byte[] commSerialBytes = Util.parseHex(CawContext.CommSerial.Substring(1));

            // A failed call or one with no access code opens nothing and counts as a failed open.
            bool success = updateResult.IsSuccessful && accessCode != null && await Task.Run(() => LockHelper.OpenLock(
                encoder, commSerialBytes, accessCode, updateResult.ServerTime));
            if (success)
            {
                // The ChangeBatteryDoneEvent carries the freshly read device and the event's meta,
                // so the replaced-battery report later uses them.
                mWorkerListener.ShowInfoAction(Resources.lock_opened_title, true, false,
                    Resources.done_lbl, new List<string>()
                    {
                        Resources.lock_opened_msg
                    }, new ChangeBatteryDoneEvent(dalvotor, lockMeta));
            }
            else
            {
                // A failed open shows no info lines. It does not say whether the server call, the
                // decryption or the open command failed.
                string title = Resources.failed_to_open_lock;
                List<string> info = new List<String>();
                mWorkerListener.ShowInfoAction(title, true, true,
                    Resources.retry_lbl, info, appEvent);
            }
        }

        /// <summary>
        /// Battery test: dates start from the event's meta, the lock and its event log are read,
        /// five voltage readings are averaged, and the server counts the events in the log. The
        /// page shows results only when the server count succeeds.
        /// </summary>
        private async Task CheckBattery(Encoder encoder, CheckBatteryEvent appEvent)
        {
            await CheckAuthentication();
            mWorkerListener.ShowProgress(Resources.testing_fl_battery, "");

            // checkResult starts as a success with no message. Only a failed count request turns
            // it into a failure.
            Response checkResult = new Response
            {
                Success = true, IntResponse = 0, Message = String.Empty
            };

            // Get the FL battery voltage and the number of events
            BatteryTestResult testResult = new BatteryTestResult();
            IDalvoTor dalvoTor = appEvent.DalvoTor;
            ILockMeta lockMeta = appEvent.LockMeta;
            // The replacement dates set here are overwritten by the server's values when the count
            // request succeeds.
            testResult.DateAdded = lockMeta.GetAddedDate();
            testResult.DateAddedTs = lockMeta.GetAddedDateTs();
            testResult.DateLastReplaced = lockMeta.GetBatteryLastChangedDate();
            testResult.DateLastReplacedTs = lockMeta.GetBatteryLastChangedDateTs();

            // Update a disconnected lock:
            dalvoTor = await Task.Run(() => LockHelper.GetDalvoTor(encoder));
            byte[] events = await Task.Run(() => LockHelper.GetLockEventsBytes(encoder));

            // Get voltage:
            double sum = 0;
            // FlashBox devices are read through their lock info and others through their knob. A
            // null reading throws, which leaves the method with no partial result.
            for (int i = 0; i < 5; i++)
            {
                if (dalvoTor.IsFlashBox())
                {
                    LockInfo lockInfo = await Task.Run(() => LockHelper.ReadLockInfo(encoder));
                    if (lockInfo == null)
                        throw new QuadeVan.Locks.Exceptions.LockReadException("Cannot read lock status");
                    sum += lockInfo.GetFlashBoxBatteryVoltage();
                }
                else
                {
                    KnobInfo knobInfo = await Task.Run(() => KnobHelper.ReadKnobInfo(encoder));
                    if (knobInfo == null)
                        throw new QuadeVan.Knobs.Exceptions.KnobReadException("Cannot read knob status");
                    sum += knobInfo.GetBatteryVoltage();
                }
            }

            // Example: readings of 3.0, 3.1, 3.0, 2.9 and 3.0 volts sum to 15.0 and give an
            // average of 3.0.
            double avg = sum / 5;
            testResult.Voltage = avg;
            int numOpenCloseEvents = 0;

            // The raw event log goes with the hardware serial. The server returns total and
            // open/close counts and the battery-replaced date.
            UpdateResponse batteryEventResult = await mUpdateAccess.CheckBatteryOpenCloseEvents(
                NewCancellationToken.Token,
                Util.bytes2hex(dalvoTor.GetLockHwSerialBytes()), events);
            if (batteryEventResult.IsSuccessful)
            {
                int totalEvents = batteryEventResult.TotalEvents;
                numOpenCloseEvents = batteryEventResult.NumOpenCloseEvents;
                testResult.NumOpenCloseEvents = numOpenCloseEvents;
                testResult.NumEvents = totalEvents;
                testResult.DateLastReplaced = batteryEventResult.DateBatteryReplaced;
                testResult.DateLastReplacedTs = batteryEventResult.DateBatteryReplacedTs;
                // The date is also written into the meta from the event, so later pages that hold
                // that meta show the server's date.
                lockMeta.SetDateLastReplaced(batteryEventResult.DateBatteryReplaced);
                lockMeta.SetDateLastReplacedTs(batteryEventResult.DateBatteryReplacedTs);
            }
            else
            {
                checkResult.Success = false;
                checkResult.Message = Resources.failed_to_get_events_count_from_server;
            }

            if (checkResult.Success)
            {
                mWorkerListener.ShowBatteryResults(testResult, dalvoTor);
            }
            else
            {
                // A failed count shows its message with no info lines and attaches the same test
                // event for a retry.
                string title = checkResult.Message;
                mWorkerListener.ShowInfoAction(title, true, true,
                    Resources.retry_lbl, new List<string>(),
                    appEvent);
            }
        }

        /// <summary>
        /// Records a battery replacement. The lock and knob serials and the battery voltage are
        /// sent, and on success the returned date is copied into the event's meta.
        /// </summary>
        private async Task ReportBatteryReplaced(Encoder encoder, BatteryReplacedEvent appEvent)
        {
            List<String> infos = new List<string>();
            Response updateResult = new Response();

            IDalvoTor dalvotor = appEvent.DalvoTor;
            ILockMeta lockMeta = appEvent.LockMeta;
            await CheckAuthentication();

            mWorkerListener.ShowProgress(Resources.updating_last_battery_change_date, "");

            // The voltage comes from the DalvoTor object in the event and is not read from the
            // device again.
            string lockHwSerial = Util.bytes2hex(dalvotor.GetLockHwSerialBytes());
            string knobHwSerial = Util.bytes2hex(dalvotor.GetKnobHwSerialBytes());

            UpdateResponse batteryResult =
                await mUpdateAccess.UpdateBatteryReplacedDate(NewCancellationToken.Token, lockHwSerial,
                    knobHwSerial, dalvotor.GetBatteryVoltage());
            if (batteryResult.IsSuccessful)
            {
                lockMeta.SetDateLastReplaced(batteryResult.DateBatteryReplaced);
                lockMeta.SetDateLastReplacedTs(batteryResult.DateBatteryReplacedTs);
            }
            else
            {
                // A failed update shows its own title with a single line telling the user to
                // contact the system administrator.
                updateResult.Success = false;
                updateResult.Message = Resources.failed_to_update_battery_replaced;
                infos = new List<String>
                    {
                        Resources.contact_sys_admin_msg
                    };
            }

            if (updateResult.Success)
            {
                // On success the page uses GoDownloadSuccessfulPage as its action event, as the
                // download path does.
                mWorkerListener.ShowInfoAction(Resources.battery_replaced_updated, true, true,
                    Resources.done_lbl,
                    new List<string>(), new AppEvent(AppEventTypes.GoDownloadSuccessfulPage));
            }
            else
            {
                string title = updateResult.Message;
                mWorkerListener.ShowInfoAction(title, true, true,
                    Resources.retry_lbl, infos, appEvent);
            }
        }

        /// <summary>
        /// Returns true only when lock info exists, says the lock is not programmed, and says it is
        /// verified.
        /// </summary>
        private bool VerifyOldLockFirmwareUpgrade(Encoder encoder, IDalvoTor dalvotor)
        {
            LockInfo lockInfo = dalvotor.GetLockInfo();
            if (lockInfo != null && !lockInfo.IsProgrammed() && lockInfo.IsVerified())
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Checks the master password on a programmed lock before a bootload. The current code pair
        /// is used when both its arrays are present. Otherwise the server pair is used, and with
        /// neither no code is used. Each failed verify moves the state toward failure. The method
        /// returns false once no code is left, and true once the lock reads back as verified or not
        /// programmed.
        /// </summary>
        private async Task<bool> VerifyProgrammedLockFirmwareUpgrade(Encoder encoder, IDalvoTor dalvotor,
            byte[] accessID, byte[] accessCode, byte[] serverAccessID, byte[] serverAccessCode)
        {
            IDalvoTor tmpDalvotor = dalvotor;

            // lockMaster is shared by the passes. Falling back to the server pair overwrites its
            // fields in place.
            MasterMeta lockMaster = new MasterMeta();
            LockAccessCode lockAccessCode = LockAccessCode.NoAccessCode;
            if (accessID != null && accessCode != null)
            {
                lockAccessCode = LockAccessCode.CurrentAccessCode;
                lockMaster.AccessIDBytes = accessID;
                lockMaster.MasterPW = accessCode;
            }
            else if (serverAccessID != null && serverAccessCode != null)
            {
                lockAccessCode = LockAccessCode.ServerAccessCode;
                lockMaster.AccessIDBytes = serverAccessID;
                lockMaster.MasterPW = serverAccessCode;
            }

            bool verified = false;
            // Can sometimes take a few tries
            while (tmpDalvotor == null || tmpDalvotor.IsProgrammed() && !tmpDalvotor.IsVerified())
            {
                // With NoAccessCode on entry, no case matches, verified stays false, and the first
                // pass returns false.
                switch (lockAccessCode)
                {
                    case LockAccessCode.CurrentAccessCode:
                        verified = await Task.Run(() => LockHelper.VerifyLockMPW(encoder, lockMaster, false));
                        if (!verified)
                        {
                            lockAccessCode = LockAccessCode.NoAccessCode;
                            if (serverAccessID != null && serverAccessCode != null)
                            {
                                lockAccessCode = LockAccessCode.ServerAccessCode;
                                lockMaster.AccessIDBytes = serverAccessID;
                                lockMaster.MasterPW = serverAccessCode;
                            }
                        }

                        break;

                    case LockAccessCode.ServerAccessCode:
                        verified = await Task.Run(() => LockHelper.VerifyLockMPW(encoder, lockMaster, false));
                        // A failed server verify is final. The state becomes Failed, and the else
                        // branch below returns false.
                        lockAccessCode = verified ? lockAccessCode : LockAccessCode.Failed;
                        break;
                }

                if (verified)
                {
                    // After a successful verify the lock is re-read. If the new device still
                    // reports unverified, the next pass uses the same code again.
                    tmpDalvotor = await Task.Run(() => LockHelper.GetDalvoTor(encoder));
                }
                else // if failed
                {
                    // A failed current-code verify has already moved the state on: to the server
                    // code, which the next pass tries without re-reading the lock, or to
                    // NoAccessCode, which ends here as a failed server-code verify (Failed) does.
                    if (lockAccessCode == LockAccessCode.NoAccessCode
                        || lockAccessCode == LockAccessCode.Failed)
                    {
                        SupportLog.log("Could not verify master password. Does " +
                                                       "this lock belong to another system?",
                            true);
                        return false;
                    }
                }
            }

            // The loop ends only with the lock verified or not programmed, also when it never ran.
            return true;
        }

        /// <summary>
        /// Firmware upgrade: decrypt the four code arrays and check that a programmed lock may be
        /// bootloaded. Then send lock or box firmware and knob firmware, each followed by a reboot
        /// wait, and report the loaded flags to the server. A failed send returns early with an
        /// error and no report. The success flag is set only from the report.
        /// </summary>
        private async Task<LockFirmwareResult> UpgradeFirmware(Encoder encoder,
            SyncResponse syncLockResponse, IDalvoTor dalvotor)
        {
            // Decrypt access codes:
            var session = CawContext.Session;
            var token = CawContext.Token;

            byte[] currentAccessID =
                Util.decryptCode(syncLockResponse.CurrentAccessID, session, token);
            byte[] currentAccessCode =
                Util.decryptCode(syncLockResponse.CurrentAccessCode, session, token);

            byte[] serverAccessID =
                Util.decryptCode(syncLockResponse.ServerAccessID, session, token);
            byte[] serverAccessCode =
                Util.decryptCode(syncLockResponse.ServerAccessCode, session, token);

            LockFirmwareResult lockFirmwareResult = new LockFirmwareResult();
            var verified = true;

            // Unprogrammed locks skip the check. So do programmed locks that are neither old
            // firmware nor need the master password. verified stays true for all of them.
            if (dalvotor.IsProgrammed())
            {
                // Verify master access to this lock:
                if (dalvotor.IsOldLockFirmware())
                {
                    // Verify bootloading ability:
                    verified = VerifyOldLockFirmwareUpgrade(encoder, dalvotor);
                }
                else if (dalvotor.NeedsMPWToBootload())
                {
                    verified = await VerifyProgrammedLockFirmwareUpgrade(
                        encoder, dalvotor, currentAccessID, currentAccessCode,
                        serverAccessID, serverAccessCode);
                }
            }

            // A lock that fails the check gets both loaded flags false and a message, and nothing
            // is sent.
            if (!verified)
            {
                lockFirmwareResult.setKnobFWLoaded(false);
                lockFirmwareResult.setLockFWLoaded(false);
                lockFirmwareResult.setErrorMessage(Resources.lock_cannot_be_upgraded);
                return lockFirmwareResult;
            }

            // Check for firmware files:
            if (syncLockResponse.Files.Count > 0)
            {
                // Send firmware packets?
                SyncFile file =
                    syncLockResponse.GetFile(dalvotor.IsFlashBox()
                        ? SyncFile.BOX_FIRMWARE
                        : SyncFile.LOCK_FIRMWARE);
                if (file != null)
                {
                    // A file the device rejects throws before anything is sent, so no result
                    // object is returned for it.
                    if (!dalvotor.IsValidFirmware(file.GetFile()))
                    {
                        throw new InvalidOperationException("Corrupt lock firmware!");
                    }

                    // Upload:
                    mWorkerListener.ShowProgress(Resources.upgrading_lock_firmware_msg, "");
                    var firmwareSent = await Task.Run(() =>
                        LockHelper.SendFirmwarePacket(encoder, file.GetFile(), this));
                    if (firmwareSent)
                    {
                        mWorkerListener.ShowProgress(Resources.rebooting_lock_msg, "");
                        int inc = 500;
                        // This gives 23 steps of 500 ms (i = 0 through 22), about 11.5 s of
                        // waiting for the reboot. The progress value reaches the 11000 total on
                        // the last step. CheckCancel after each sleep lets the user stop the wait.
                        for (int i = 0; i <= 11000 / inc; i++)
                        {
                            // The bar value runs 0, 500, ... 11000. The last step shows it full
                            // just before the final sleep.
                            mWorkerListener.ShowProgressIncrement(i * inc, 11000);
                            await Task.Run(() => { Thread.Sleep(inc); }, NewCancellationToken.Token);
                            CheckCancel(inc);
                        }

                        lockFirmwareResult.setLockFWLoaded(true);
                    }
                    else
                    {
                        lockFirmwareResult.setLockFWLoaded(false);
                        lockFirmwareResult.setErrorMessage(
                            Resources.failed_to_upgrade_lock_firm_err);
                        return lockFirmwareResult;
                    }
                }

                // Knob firmware is checked after any lock firmware, on every device kind. An
                // absent file leaves the knob flag unset.
                SyncFile knobFile = syncLockResponse.GetFile(SyncFile.KNOB_FIRMWARE);
                if (knobFile != null)
                {
                    // Upload
                    mWorkerListener.ShowProgress(Resources.upgrading_knob_firmware_msg, "");
                    var firmwareSent = await Task.Run(() =>
                        KnobHelper.SendFirmwarePacket(encoder, knobFile.GetFile(), this));

                    if (firmwareSent)
                    {
                        mWorkerListener.ShowProgress(Resources.rebooting_knob_msg, "");
                        int inc = 500;
                        // This is the same 23-step, roughly 11.5-second reboot wait used for the
                        // lock firmware.
                        for (int i = 0; i <= 11000 / inc; i++)
                        {
                            mWorkerListener.ShowProgressIncrement(i * inc, 11000);
                            await Task.Run(() => { Thread.Sleep(inc); }, NewCancellationToken.Token);
                            CheckCancel(inc);
                        }

                        lockFirmwareResult.setKnobFWLoaded(true);
                    }
                    else
                    {
                        lockFirmwareResult.setKnobFWLoaded(false);
                        lockFirmwareResult.setErrorMessage(
                            Resources.failed_to_upgrade_knob_firm_err);
                        return lockFirmwareResult;
                    }
                }

                mWorkerListener.ShowProgress(Resources.reporting_lock_status, "");
                // The report sends both loaded flags. For example, lock firmware that was sent but
                // a failed report still gives a failure with the server-update message.
                UpdateResponse updateResponse = await mUpdateAccess.ReportLockFirmware(
                    NewCancellationToken.Token, dalvotor, lockFirmwareResult);
                if (!updateResponse.IsSuccessful)
                {
                    lockFirmwareResult.setSuccess(false);
                    lockFirmwareResult.setErrorMessage(Resources.failed_to_update_server);
                }
                else
                {
                    lockFirmwareResult.setSuccess(true);
                }
            }

            return lockFirmwareResult;
        }

        /// <summary>
        /// Configuration: collect the values from the status report, decrypt the server and current
        /// master pairs, and gather the config files. Required values are checked, then the lock
        /// goes through three steps in order: verify access, update access code, write config. Each
        /// failure returns with its own message. After success the lock is re-read and the
        /// configuration reported, and a failed report turns the result into a failure.
        /// </summary>
        private async Task<LockConfigurationResult> ConfigureLock(Encoder encoder,
            SyncResponse reportResult, IDalvoTor dalvotor)
        {
            // Decrypt access codes:
            var session = CawContext.Session;
            var token = CawContext.Token;

            // LED support depends on CawContext.ServerVersion. Without it, enableFlashBoxLED stays
            // true and UpdateLockConfig skips the LED step.
            bool supportsFlashBoxLEDSetting =
                Util.supportsFlashBoxLEDSetting(CawContext.ServerVersion);

            String hardwareSerial = Util.bytes2hex(dalvotor.GetLockHwSerialBytes());
            string serial = reportResult.Serial;
            long configId = reportResult.ConfigID;
            bool flashAccessBeep = reportResult.FlashAccessBeep;
            bool enableFlashBoxLED = true;
            if (supportsFlashBoxLEDSetting)
            {
                enableFlashBoxLED = reportResult.EnableFlashBoxLED;
            }

            bool reset = reportResult.WantReset;
            bool delete = reportResult.Delete;

            // Can't be null, it's an old system if so
            List<long> groupIds = reportResult.GroupIDs;

            MasterMeta serverMaster = new MasterMeta();
            serverMaster.AccessIDBytes =
                Util.decryptCode(reportResult.ServerAccessID, session, token);
            serverMaster.MasterPW =
                Util.decryptCode(reportResult.ServerAccessCode, session, token);

            MasterMeta currentMaster = new MasterMeta();
            currentMaster.AccessIDBytes =
                Util.decryptCode(reportResult.CurrentAccessID, session, token);
            currentMaster.MasterPW =
                Util.decryptCode(reportResult.CurrentAccessCode, session, token);

            List<byte[]> configFiles = new List<byte[]>();
            // Files are added in the order the server lists their types.
            foreach (byte configFoundByte in reportResult.ConfigFileTypesFound)
            {
                byte[] file = reportResult.GetFile(configFoundByte).GetFile();
                // Config files that are null or empty are skipped and never sent to the lock.
                // GetFile(configFoundByte) must return a file for every listed type, or the line
                // above throws.
                if (file != null && file.Length != 0)
                {
                    configFiles.Add(file);
                }
            }

            LockConfigurationResult configurationResult =
                new LockConfigurationResult(hardwareSerial, configId);

            //
            // Check if needed configuration values not set
            //
            if (serverMaster.AccessIDBytes == null || serverMaster.MasterPW == null
                                                   || serial == null
                                                   || groupIds == null)
            {
                configurationResult.setSuccess(false);
                configurationResult.setErrorMessage(Resources.failed_incomplete_config);
                return configurationResult;
            }

            // Build the configuration and verify the access code.
            LockConfiguration lockConfiguration = new LockConfiguration.Builder()
                .setHardwareSerial(hardwareSerial)
                .setSerial(serial)
                .setConfigId(configId)
                .setFlashBeep(flashAccessBeep)
                .setEnableFlashBoxLED(enableFlashBoxLED)
                .setReset(reset)
                .setDelete(delete)
                .setGroupIds(groupIds)
                .setServerMaster(serverMaster)
                .setCurrentMaster(currentMaster)
                .setConfigFiles(configFiles)
                .build();

            // All three steps get dalvotor.GetLockInfo() from the device as read before
            // configuration began. The access code is verified before it is changed, and the
            // config is written only after the code matches the server's.
            if (!await VerifyAccessCode(encoder, dalvotor.GetLockInfo(), lockConfiguration))
            {
                configurationResult.setSuccess(false);
                configurationResult.setErrorMessage(Resources.invalid_lock_access_code);
                return configurationResult;
            }

            //
            // Set the access code to the server's value
            //
            if (!await UpdateAccessCode(encoder, dalvotor.GetLockInfo(), lockConfiguration))
            {
                configurationResult.setSuccess(false);
                configurationResult.setErrorMessage(Resources.failed_update_access_lock_code);
                return configurationResult;
            }

            //
            // Actually configure the lock now
            //
            if (!await UpdateLockConfig(encoder, dalvotor.GetLockInfo(), lockConfiguration,
                supportsFlashBoxLEDSetting))
            {
                configurationResult.setSuccess(false);
                configurationResult.setErrorMessage(Resources.failed_to_configure_lock);
                return configurationResult;
            }

            //
            // All done with the configuration
            //
            configurationResult.setSuccess(true);

            if (configurationResult.getSuccessBool())
            {
                //
                // Report to the server about the new configuration
                //
                mWorkerListener.ShowProgress(Resources.retrieving_updated_lock_info, "");
                // Reading the lock again gives the report the device's new state. The reset and
                // delete flags go with it.
                dalvotor = await Task.Run(() => LockHelper.GetDalvoTor(encoder));
                configurationResult.setDalvoTor(dalvotor);
                configurationResult.setReset(reset);
                configurationResult.setDelete(delete);
                configurationResult.setSuccess(true);

                mWorkerListener.ShowProgress(Resources.reporting_lock_status, "");
                UpdateResponse updateResponse = await mUpdateAccess.ReportLockConfig(
                    NewCancellationToken.Token, configurationResult);
                if (!updateResponse.IsSuccessful)
                {
                    configurationResult.setSuccess(false);
                    configurationResult.setErrorMessage(Resources.failed_to_update_server);
                }
            }

            return configurationResult;
        }

        /// <summary>
        /// Verifies the master password on a programmed, unverified lock. Such a lock, or one
        /// already verified, returns true without any command. A failed current master switches to
        /// the server master. A failed server master returns false. Three passes that end in
        /// DeviceCmdFailedEx also return false.
        /// </summary>
        private async Task<bool> VerifyAccessCode(Encoder encoder, LockInfo lockInfo,
            LockConfiguration configuration)
        {
            mWorkerListener.ShowProgress(Resources.verifying_lock_access_code, "");

            // A null server master goes straight to the server master. A non-null one means the
            // current master is tried first.
            bool tryServerMaster = configuration.isServerMasterNull();

            // Can sometimes take a few tries
            int tries = 0;
            while (lockInfo.IsProgrammed() && !lockInfo.IsVerified())
            {
                tries++;
                bool wrongMaster = false;
                bool verified = false;

                try
                {
                    if (!tryServerMaster)
                    {
                        verified = await Task.Run(() => LockHelper.VerifyLockMPW(encoder,
                            configuration.getCurrentMaster(), false));
                        // A failed current master switches the next pass to the server master
                        // without reading the lock in between.
                        tryServerMaster = !verified;
                    }
                    else
                    {
                        verified = await Task.Run(() => LockHelper.VerifyLockMPW(encoder,
                            configuration.getServerMaster(), false));
                        wrongMaster = !verified;
                    }

                    if (verified)
                    {
                        // A successful verify reloads lock info so the loop condition sees the new
                        // state. A null read throws and counts as a failed pass.
                        LockInfo nLockInfo = await Task.Run(() => LockHelper.ReadLockInfo(encoder));
                        if (nLockInfo == null)
                        {
                            throw new DeviceCmdFailedEx("LockInfo was null.");
                        }

                        lockInfo = nLockInfo;
                    }
                    else if (wrongMaster)
                    {
                        return false;
                    }
                }
                catch (DeviceCmdFailedEx)
                {
                    // tries counts every pass, not only failing ones. For example, a
                    // current-master failure on pass 1 and exceptions on passes 2 and 3 return
                    // false at tries 3.
                    if (tries >= 3)
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Makes the lock's master match the server's. An unprogrammed lock starts as cleared. A
        /// programmed lock is compared first: a match ends at once, and a mismatch clears the lock
        /// with its own master and then verifies the server master. Three failed tries in either
        /// phase return false.
        /// </summary>
        private async Task<bool> UpdateAccessCode(Encoder encoder, LockInfo lockInfo,
            LockConfiguration configuration)
        {
            mWorkerListener.ShowProgress(Resources.updating_access_code, "");

            bool passwordCleared = !lockInfo.IsProgrammed();

            int tries = 0;
            while (true)
            {
                tries++;
                try
                {
                    MasterMeta serverMaster = configuration.getServerMaster();

                    // Compare the master Password with the server.
                    // If different, reset && change.
                    // If same, there is nothing to change.
                    if (!passwordCleared)
                    {
                        // The current pair comes from the lock's own configuration, and the server
                        // pair from the configuration ConfigureLock built.
                        byte[] currentAccessID = lockInfo.Configure.masterFobIDBytes;
                        byte[] currentAccessCode = lockInfo.Configure.masterPW;
                        byte[] serverAccessID = serverMaster.AccessIDBytes;
                        byte[] serverAccessCode = serverMaster.MasterPW;

                        bool same = true;
                        for (int i = 0; i < 8 && same; i++)
                        {
                            // Only the first 4 bytes of the access ID are compared, while all 8
                            // bytes of the code are compared. The loop stops at the first
                            // mismatch; until then the IDs must hold at least 4 bytes and the codes
                            // 8. A shorter array throws IndexOutOfRangeException, which the
                            // DeviceCmdFailedEx handler does not catch.
                            same = i >= 4 || currentAccessID[i] == serverAccessID[i];
                            same = same && currentAccessCode[i] == serverAccessCode[i];
                        }

                        // Example: IDs that share their first 4 bytes and codes equal in all 8
                        // give same true, so nothing is written.
                        if (same)
                        {
                            break;
                        }

                        MasterMeta lockMaster = new MasterMeta();
                        lockMaster.AccessIDBytes = lockInfo.Configure.masterFobIDBytes;
                        lockMaster.MasterPW = lockInfo.Configure.masterPW;
                        // The clear uses the master read from the lock itself, not the server's.
                        passwordCleared = await Task.Run(() =>
                            LockHelper.ClearLockMPW(encoder, lockMaster));
                        if (passwordCleared)
                        {
                            // A successful clear resets tries, so the server-code verify gets
                            // three fresh passes.
                            tries = 0;
                        }
                    }
                    else
                    {
                        // This VerifyLockMPW call passes true, where the other verify calls in
                        // this class pass false.
                        bool verified = await Task.Run(
                            () => LockHelper.VerifyLockMPW(encoder, serverMaster, true));
                        if (verified)
                        {
                            break;
                        }
                    }

                    // Three passes without a break throw here, and the handler below returns false
                    // at that count. Examples are three failed clears, or a clear followed by
                    // three failed verifies.
                    if (tries >= 3)
                    {
                        throw new DeviceCmdFailedEx("Failed, miserably.");
                    }
                }
                catch (DeviceCmdFailedEx)
                {
                    if (tries >= 3)
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Writes the configuration in a fixed order: config ID, groups, knob beep, FlashBox LED,
        /// config files, then an optional reset. The set flags mark finished steps so a retry skips
        /// them. Up to four passes run before false is returned.
        /// </summary>
        private async Task<bool> UpdateLockConfig(Encoder encoder, LockInfo lockInfo,
            LockConfiguration configuration, bool supportsFlashBoxLEDSetting)
        {
            if (configuration.getDelete())
            {
                mWorkerListener.ShowProgress(Resources.deleting_lock_msg, "");
            }
            else
            {
                mWorkerListener.ShowProgress(Resources.updating_lock_config_msg, "");
            }

            MasterMeta serverMaster = configuration.getServerMaster();

            bool setConfigId = false;
            bool setGroups = false;
            bool setBeep = false;
            bool setFlashBoxLED = false;
            bool loadedConfigFiles = false;

            // A reset writes config ID 0 instead of the server's ID.
            uint configId = configuration.getReset() ? 0 : (uint) configuration.getConfigId();
            List<long> groupIds = configuration.getGroupIds();
            bool beep = configuration.getFlashBeep();
            bool enableFlashBoxLED = configuration.getEnableFlashBoxLED();

            int tries = 0;
            while (true)
            {
                tries++;

                try
                {
                    // Configure the lock.
                    if (!setConfigId && !(await Task.Run(
                        () => LockHelper.SetLockConfigId(encoder, configId))))
                    {
                        throw new DeviceCmdFailedEx("failed to set config ID [" + configId + "]");
                    }

                    if (!setGroups && !(await Task.Run(
                        () => LockHelper.SetLockGroupIDs(encoder, groupIds))))
                    {
                        // The flag marks the step before the failing one as done, so the retry
                        // starts at the failing step. For example, if groups fail on pass 1, pass
                        // 2 skips the config ID and tries the groups again.
                        setConfigId = true;
                        throw new DeviceCmdFailedEx("failed to set lock groups");
                    }

                    if (!setBeep && !(await Task.Run(
                        () => KnobHelper.SetKnobBeep(encoder, beep))))
                    {
                        setConfigId = setGroups = true;
                        throw new DeviceCmdFailedEx("failed to set knob beep");
                    }

                    // The LED step runs only when the server supports the setting and the lock
                    // info says FlashBox. Otherwise the condition stops before any device call.
                    if (supportsFlashBoxLEDSetting && !setFlashBoxLED && lockInfo.IsFlashBox() &&
                        !(await Task.Run(() =>
                            LockHelper.setFlashBoxLEDFlash(encoder, enableFlashBoxLED))))
                    {
                        setConfigId = setGroups = setBeep = true;
                        throw new DeviceCmdFailedEx("failed to set FlashBox LED Flash");
                    }

                    if (!loadedConfigFiles)
                    {
                        // All earlier flags are set before the files load, so a failed config file
                        // retries only the file step. A failed file sets loadedConfigFiles false,
                        // and the next pass starts the files from the first one again.
                        setConfigId = setGroups = setBeep = setFlashBoxLED =
                            loadedConfigFiles = true;
                        List<byte[]> files = configuration.getConfigFiles();
                        foreach (byte[] file in files)
                        {
                            Response configRes = await Task.Run(() =>
                                LockHelper.ProcessConfigFile(encoder, file, this));
                            loadedConfigFiles = configRes.Success;
                            if (!loadedConfigFiles)
                            {
                                throw new DeviceCmdFailedEx("failed to load config file");
                            }
                        }
                    }

                    // With every earlier flag set and the files loaded, a failed reset retries
                    // only this clear, done with the server master.
                    if (configuration.getReset() && !(await Task.Run(
                        () => LockHelper.ClearLockMPW(encoder, serverMaster))))
                    {
                        throw new DeviceCmdFailedEx("failed to reset lock");
                    }

                    break;
                }
                catch (DeviceCmdFailedEx)
                {
                    // tries <= 3 retries after failures on passes 1 to 3. A fourth failing pass
                    // returns false, so four attempts are made in all.
                    if (tries <= 3)
                    {
                        continue;
                    }

                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Sets the knob clock from the server's JSON time, with the timezone and DST added, and
        /// then sets the DST-reversed flag. Each part is sent until it succeeds once, for up to
        /// four passes. A missing JSON object fails at once with its own message.
        /// </summary>
        private async Task<Response> SetClock(Encoder encoder, SyncResponse reportResponse)
        {
            Response clockResponse = new Response
            {
                Success = true, Message = String.Empty
            };
            Newtonsoft.Json.Linq.JObject serverTimeUTC = reportResponse.ServerTimeJson;
            int timezone = reportResponse.Timezone;
            int dst = reportResponse.DST;
            var dstReversed = reportResponse.DstReversed;
            if (serverTimeUTC != null)
            {
                try
                {
                    // TryAdd leaves a key that already exists, so any value the server already
                    // sent for these keys is kept.
                    serverTimeUTC.TryAdd("UserTimezone", timezone);
                    serverTimeUTC.TryAdd("IsDST", dst);
                }
                catch (JsonException)
                {
                }

                mWorkerListener.ShowProgress(Resources.syncing_clock, "");

                // These flags outlive each pass. A part that succeeded is not sent again when the
                // other part is retried.
                bool clockSet = false;
                bool dstReversedSet = false;

                int tries = 0;
                while (true)
                {
                    tries++;
                    try
                    {
                        //
                        // Syncing
                        //
                        if (!clockSet)
                        {
                            clockSet = await Task.Run(() => KnobHelper.SetKnobClock(encoder, serverTimeUTC));
                        }

                        if (!dstReversedSet)
                        {
                            dstReversedSet = await Task.Run(() => KnobHelper.SetDstReversed(encoder, dstReversed));
                        }

                        if (clockSet && dstReversedSet)
                        {
                            break;
                        }

                        // Example: the clock is set on pass 1 and the DST call fails on passes 1
                        // to 4. The check fails at tries 4 with the clock-sync message.
                        if (tries > 3)
                        {
                            clockResponse.Success = false;
                            clockResponse.Message = Resources.failed_to_sync_clock;
                            break;
                        }
                    }
                    catch (DeviceCmdFailedEx)
                    {
                        if (tries > 3)
                        {
                            clockResponse.Success = false;
                            clockResponse.Message = Resources.failed_to_sync_clock;
                            break;
                        }
                    }
                    catch (JsonException)
                    {
                        // A JsonException from the knob calls ends the loop at once with the
                        // date-format message and no retry.
                        clockResponse.Success = false;
                        clockResponse.Message = Resources.invalid_date_format;
                        break;
                    }
                }
            }
            else
            {
                clockResponse.Success = false;
                clockResponse.Message = Resources.failed_to_receive_date_time;
            }

            return clockResponse;
        }
    }
}
