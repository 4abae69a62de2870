/*
 * Takes one fob, read through an encoder, through a server sync. Sync looks the fob up by its long
 * serial and may first upgrade and reboot its firmware. It then checks the master password and
 * unblocks the fob, rereads it, reports its events and status, sets its clock and applies any
 * configuration the server returns. When the server does not know an unprogrammed fob, Sync
 * prompts for a login number, adds the fob and starts over. mFobInfo is shared by every step and
 * is replaced by a fresh read after device changes, so later checks see the fob's current state.
 */
using QuadeVan.Access;
using QuadeVan.Common;
using QuadeVan.Context;
using QuadeVan.Fobs;
using QuadeVan.HID;
using QuadeVan.Helpers;
using QuadeVan.Models;
using QuadeVan.Models.API;
using QuadeVan.Models.Helpers;
using QuadeVan.Models.HW;
using CyvoVel.WPF.Properties;
using CyvoVel.WPF.Worker;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace CyvoVel.CAW.WPF.Worker
{
    /// <summary>
    /// Deleted is copied from the configuration result, and only when that configuration succeeded.
    /// </summary>
    public class FobResponse : Response
    {
        public bool Deleted { get; set; }
    }

    public class Fob
    {
        /// <summary>
        /// Supplies a fresh cancellation token for each server call, and the ForceCancel and
        /// CheckCancel calls used when the user backs out.
        /// </summary>
        private ICancellableListener mCancellable;

        private IProgressListener mProgressListener;

        /// <summary>
        /// Wraps the same encoder used by FobHelper, so both talk to the fob currently on the
        /// encoder.
        /// </summary>
        private FobCommunicator mFobComm;

        private Encoder mEncoder;

        private SyncAccess mSyncAccess;

        private UpdateAccess mUpdateAccess;

        /// <summary>
        /// Current fob state. Loop conditions in VerifyAccessCode and CheckBlockedFob read it, so
        /// it must be replaced after any device change they depend on.
        /// </summary>
        private FobInfo mFobInfo;

        private FobMeta mFobMeta;

        private ContactMeta mContactMeta;

        public FobInfo FobInfo => mFobInfo;

        public FobMeta FobMeta => mFobMeta;

        public ContactMeta ContactMeta => mContactMeta;

        /// <summary>
        /// The hex form of the eight-byte vid is the identifier sent to SyncFob and AddFobOrLock.
        /// </summary>
        public string LongSerial => Util.bytes2hex(mFobInfo.Configure.vid.getEight(), false);

        public string ShortSerial => mFobInfo.Configure.vid.ToShortId();

        /// <summary>
        /// Meta starts from the fob's own config and access IDs. ContactMeta stays null until a
        /// sync gets past verification.
        /// </summary>
        public Fob(FobInfo fobInfo, Encoder encoder, ICancellableListener cancellable, IProgressListener progressListener)
        {
            mFobInfo = fobInfo;
            mFobMeta = new FobMeta();
            mFobMeta.FobConfigId = fobInfo.Configure.configID;
            mFobMeta.AccessId = fobInfo.Configure.accessID;
            mEncoder = encoder;
            mFobComm = new FobCommunicator(mEncoder);
            mCancellable = cancellable;
            mProgressListener = progressListener;
            mSyncAccess = new SyncAccess();
            mUpdateAccess = new UpdateAccess();
        }

        /// <summary>
        /// Each failure path returns with Success false plus a title and message. The success path
        /// only sets Deleted when a configuration ran.
        /// </summary>
        internal async Task<FobResponse> Sync()
        {
            FobResponse resp = new FobResponse();
            // A new token per server call lets one cancellation end the current call without
            // reusing an old token.
            SyncResponse syncResponse = await mSyncAccess.SyncFob(mCancellable.NewCancellationToken.Token, LongSerial);
            if (syncResponse.IsSuccessful)
            {
                // Firmware is upgraded, and the fob rebooted, before any password or config work,
                // so the later steps run against the new firmware.
                if (syncResponse.Action == "FIRMWARE")
                {
                    SyncFile firmware = syncResponse.GetFile(SyncFile.FOB_FIRMWARE);
                    FobFirmwareResult firmwareResult = await UpgradeFirmware(firmware);
                    if (!firmwareResult.IsSuccess)
                    {
                        resp.Success = false;
                        resp.Title = Resources.oops;
                        resp.Message = firmwareResult.ErrorMessage;
                        return resp;
                    }
                }

                // Uses the masters from this first sync answer, not from the later status report.
                Response verifyResponse = await VerifySettings(syncResponse.CurrentMaster, syncResponse.ServerMaster);
                if (verifyResponse.Success)
                {
                    mProgressListener.UpdateProgress(Resources.retrieving_updated_fob_info);
                    // Reread after verification and unblocking so the status report and config
                    // carry the fob's current IDs.
                    mFobInfo = await mFobComm.ReadFobInfoAsync();
                    mFobMeta = new FobMeta();
                    mFobMeta.FobConfigId = mFobInfo.Configure.configID;
                    mFobMeta.AccessId = mFobInfo.Configure.accessID;
                    mContactMeta = new ContactMeta
                    {
                        Name = syncResponse.Owner
                    };
                    byte[] fobEvents = await mFobComm.GetEventsAsync();
                    mProgressListener.UpdateProgress(Resources.reporting_fob_status);
                    SyncResponse reportResponse = await mSyncAccess.ReportFobStatus(mCancellable.NewCancellationToken.Token, fobEvents, mFobInfo, mFobMeta);
                    // A null report counts as a failure just like an unsuccessful one.
                    if (reportResponse != null && reportResponse.IsSuccessful)
                    {
                        // Events are cleared only after the server accepted them and only if there
                        // were any. A failed report leaves them on the fob for the next sync.
                        if (fobEvents.Length != 0)
                        {
                            await mFobComm.ClearEventsAsync();
                        }

                        mFobMeta.Expires = reportResponse.Expires;
                        mProgressListener.UpdateProgress(Resources.syncing_clock);
                        await SetClock(reportResponse);
                        // Configuration runs only when the report asks for it. Its failure
                        // replaces the title and message, but the clock has already been set.
                        if (reportResponse.NeedsConfigure)
                        {
                            FobConfigurationResult configureResult = await ConfigureFob(reportResponse);
                            if (configureResult.getSuccessBool())
                            {
                                resp.Deleted = configureResult.getDeleteBool();
                            }
                            else
                            {
                                resp.Success = false;
                                resp.Title = Resources.oops;
                                resp.Message = configureResult.getErrorMessage();
                            }
                        }
                    }
                    else
                    {
                        resp.Success = false;
                        resp.Title = Resources.failed_to_report_fob_status;
                        resp.Message = Resources.contact_sys_admin_msg;
                        // Narrows the message only for a missing_data error whose text contains
                        // "configuration not found"; any other report failure keeps the admin
                        // message.
                        if (reportResponse != null && reportResponse.Error != null && reportResponse.Error.Code == "missing_data" && reportResponse.Error.Message.Contains("configuration not found"))
                        {
                            resp.Message = Resources.failed_to_get_fob_configuration_err;
                        }
                    }
                }
                else
                {
                    resp.Success = verifyResponse.Success;
                    resp.Title = verifyResponse.Title;
                    resp.Message = verifyResponse.Message;
                }

                return resp;
            }

            // An unsuccessful sync with no error object is treated as a network failure below.
            if (syncResponse.Error != null)
            {
                if (syncResponse.Error.Code == "missing_fob")
                {
                    // A programmed fob that the server does not know is treated as belonging
                    // elsewhere, so no add is tried.
                    if (mFobInfo != null && mFobInfo.IsProgrammed())
                    {
                        resp.Success = false;
                        resp.Title = Resources.failed_fob_does_not_belong_err;
                        resp.Message = Resources.device_doesnt_belong_sub_err;
                        return resp;
                    }

                    string errorMessageContext = string.Empty;
                    // The loop has no break. It is left by returning a new Sync after a successful
                    // add, or through mCancellable once the user dismisses the prompt.
                    while (true)
                    {
                        string loginNumber = CawContext.Instance.LoginNumber;
                        // With no stored login the add is skipped, so the first prompt shows with
                        // an empty error.
                        if (!string.IsNullOrEmpty(loginNumber))
                        {
                            mProgressListener.UpdateProgress(Resources.adding_fob_msg);
                            UpdateResponse addFobResponse = await mUpdateAccess.AddFobOrLock(mCancellable.NewCancellationToken.Token, loginNumber, LongSerial);
                            if (addFobResponse.IsSuccessful)
                            {
                                // Starts a whole new sync now that the fob was added. If the
                                // server still reports missing_fob, this branch runs again.
                                return await Sync();
                            }

                            if (addFobResponse.Error != null)
                            {
                                DalvoTorError err = addFobResponse.Error;
                                int errorCode = -1;
                                // The first three characters of the error text pick the hint. For
                                // example, "555..." gives the not-exist text and "434..." the
                                // permissions text. Any other number, or text that does not parse
                                // (TryParse then leaves 0), falls to the generic invalid-login
                                // text.
                                int.TryParse(err.Message.Substring(0, 3), out errorCode);
                                if (errorCode == 555)
                                {
                                    errorMessageContext = Resources.invalid_login_number_not_exist;
                                }
                                else if (errorCode == 434)
                                {
                                    errorMessageContext = Resources.invalid_login_number_permissions;
                                }
                                else
                                {
                                    errorMessageContext = Resources.invalid_login_number;
                                }
                            }
                            else
                            {
                                errorMessageContext = Resources.invalid_login_number;
                            }
                        }

                        // SingleOrDefault returns null when no window is active, and the prompt
                        // then has no owner.
                        Window owner = Application.Current.Windows.OfType<Window>().SingleOrDefault(win => win.IsActive);
                        // The prompt is prefilled with the last login number, limited to 8
                        // characters, and shows why the previous add failed.
                        CyvoVel.WPF.PromptResult loginResponse = new CyvoVel.WPF.Prompt.Builder().Title(Resources.enter_login_caption).Message(Resources.enter_login_for_fob_msg).Error(errorMessageContext).MaxLength(8)
                            .Value(CawContext.Instance.LoginNumber)
                            .Owner(owner)
                            .Build()
                            .Show();
                        if (loginResponse.Result == CyvoVel.WPF.PromptResultType.OK)
                        {
                            // The entered value is tried on the next pass of the loop.
                            CawContext.Instance.LoginNumber = loginResponse.Value;
                        }
                        else
                        {
                            // Clearing the stored login means the next missing fob starts with an
                            // empty prompt.
                            CawContext.Instance.LoginNumber = string.Empty;
                            mCancellable.ForceCancel();
                            mCancellable.CheckCancel(0);
                        }
                    }
                }

                // Only reached for error codes other than missing_fob, because the missing_fob
                // loop exits only by return or through cancellation.
                resp.Success = false;
                resp.Title = Resources.generic_error_title;
                resp.Message = syncResponse.Error.Message ?? "";
            }
            else
            {
                resp.Success = false;
                resp.Title = Resources.network_error_msg;
                resp.Message = Resources.network_communication_err;
            }

            return resp;
        }

        /// <summary>
        /// Checks run in a fixed order: a complete server master, not a master fob, access code,
        /// then unblocking. Success returns the untouched new Response.
        /// </summary>
        private async Task<Response> VerifySettings(MasterMeta currentMaster, MasterMeta serverMaster)
        {
            Response result = new Response();
            // Both the access ID bytes and the password are needed. The same test gates
            // ConfigureFob.
            if (serverMaster.AccessIDBytes == null || serverMaster.MasterPW == null)
            {
                result.Success = false;
                result.Title = Resources.oops;
                result.Message = Resources.fob_status_no_server_master;
                return result;
            }

            if (mFobInfo.IsMaster)
            {
                result.Success = false;
                result.Title = Resources.oops;
                result.Message = Resources.fob_is_a_master;
                return result;
            }

            if (!await VerifyAccessCode(currentMaster, serverMaster))
            {
                // When the server master has data, a fob that fails verification is wiped and
                // continues as blank. Without server data it is rejected as not belonging.
                if (serverMaster.HasData())
                {
                    SupportLog.log("Trying to clear config of known fob, server data detected", true);
                    mFobInfo = await mFobComm.ReadFobInfoAsync();
                    if (!FobHelper.ClearFobConfig(mEncoder))
                    {
                        SupportLog.log("Failed to clear fob config", true);
                        result.Success = false;
                        result.Title = Resources.oops;
                        result.Message = Resources.failed_fob_does_not_belong_err;
                        return result;
                    }

                    // The reread after clearing matters because CheckBlockedFob decides from
                    // mFobInfo's blocked flag.
                    mFobInfo = await mFobComm.ReadFobInfoAsync();
                    SupportLog.log("Successfully cleared fob config", true);
                }
                else
                {
                    result.Success = false;
                    result.Title = Resources.oops;
                    result.Message = Resources.failed_fob_does_not_belong_err;
                    return result;
                }
            }

            if (!await CheckBlockedFob())
            {
                result.Success = false;
                result.Title = Resources.oops;
                result.Message = Resources.failed_to_unblock_fob_err;
                return result;
            }

            return result;
        }

        /// <summary>
        /// The fob is rebooted only when the packets loaded and the server accepted the report.
        /// Either failure fills ErrorMessage, which Sync shows.
        /// </summary>
        private async Task<FobFirmwareResult> UpgradeFirmware(SyncFile firmware)
        {
            mProgressListener.UpdateProgress(Resources.upgrading_fob_firmware_msg);
            FobFirmwareResult fobFirmwareResult = new FobFirmwareResult();
            fobFirmwareResult.IsLoaded = await mFobComm.SendFirmwarePacketAsync(firmware.GetFile(), mProgressListener);
            if (fobFirmwareResult.IsLoaded)
            {
                UpdateResponse updateFobResponse = await mUpdateAccess.ReportFobFirmware(mCancellable.NewCancellationToken.Token, mFobInfo, fobFirmwareResult);
                fobFirmwareResult.IsSuccess = updateFobResponse.IsSuccessful;
                if (fobFirmwareResult.IsSuccess)
                {
                    await RebootFob(mCancellable.NewCancellationToken.Token);
                }
                else
                {
                    fobFirmwareResult.ErrorMessage = Resources.failed_to_update_server;
                }
            }
            else
            {
                fobFirmwareResult.IsLoaded = false;
                fobFirmwareResult.ErrorMessage = Resources.failed_to_upgrade_fob_firm_err;
            }

            return fobFirmwareResult;
        }

        /// <summary>
        /// With a 500 ms step, i runs 0 to 22. That gives 23 sleeps, about 11.5 s in total, with
        /// progress reported from 0 up to 11000 of 11000.
        /// </summary>
        private async Task RebootFob(System.Threading.CancellationToken cancellationToken)
        {
            mProgressListener.UpdateProgress(Resources.rebooting_fob_msg);
            int increment = 500;
            for (int i = 0; i <= 11000 / increment; i++)
            {
                mProgressListener.UpdateProgress(i * increment, 11000);
                // The token passed to Task.Run only stops a sleep that has not started.
                // Cancellation is otherwise picked up by CheckCancel after each step.
                await Task.Run(delegate
                {
                    System.Threading.Thread.Sleep(increment);
                }, cancellationToken);
                mCancellable.CheckCancel(increment);
            }
        }

        /// <summary>
        /// Gathers the server's config files, fails early on incomplete data, then sets the access
        /// code before the config. It rereads the fob and reports the result to the server.
        /// </summary>
        private async Task<FobConfigurationResult> ConfigureFob(SyncResponse syncFobResponse)
        {
            // The hardware serial comes from getFobID rather than the vid used by LongSerial.
            string hwSerial = Util.bytes2hex(mFobInfo.Configure.getFobID().getEight(), false);
            string serial = syncFobResponse.Serial;
            long configId = syncFobResponse.ConfigID;
            bool reset = syncFobResponse.WantReset;
            bool deleted = syncFobResponse.Delete;
            MasterMeta serverMaster = syncFobResponse.ServerMaster;
            MasterMeta currentMaster = syncFobResponse.CurrentMaster;
            List<byte[]> configFiles = new List<byte[]>();
            List<byte> configFileTypes = syncFobResponse.ConfigFileTypesFound;
            foreach (byte type in configFileTypes)
            {
                byte[] content = syncFobResponse.GetFile(type).GetFile();
                // Null or empty file contents are dropped, so a type listed with no data sends
                // nothing.
                if (content != null && content.Length != 0)
                {
                    configFiles.Add(content);
                }
            }

            FobConfigurationResult configurationResult = new FobConfigurationResult(hwSerial, configId);
            bool knownFob = syncFobResponse.KnownFob;
            bool serverMasterIncomplete = serverMaster.AccessIDBytes == null || serverMaster.MasterPW == null;
            if (serial == null || serverMasterIncomplete)
            {
                configurationResult.setSuccess(success: false);
                configurationResult.setErrorMessage(Resources.failed_incomplete_config);
                return configurationResult;
            }

            FobConfiguration fobConfiguration = new FobConfiguration.Builder().setHardwareSerial(hwSerial).setSerial(serial).setConfigId(configId).setKnownFob(knownFob).setServerMaster(serverMaster)
                .setCurrentMaster(currentMaster)
                .setConfigFiles(configFiles)
                .setReset(reset)
                .setDelete(deleted)
                .build();
            // The access code must be settled first; UpdateFobConfig picks its master from the
            // same configuration, which UpdateAccessCode may have changed by clearing the current
            // master.
            if (!await UpdateAccessCode(fobConfiguration))
            {
                configurationResult.setSuccess(success: false);
                configurationResult.setErrorMessage(Resources.failed_update_fob_access_code);
                return configurationResult;
            }

            if (!await UpdateFobConfig(fobConfiguration))
            {
                configurationResult.setSuccess(success: false);
                configurationResult.setErrorMessage(Resources.failed_to_configure_fob);
                return configurationResult;
            }

            configurationResult.setSuccess(success: true);
            if (configurationResult.getSuccessBool())
            {
                // The fresh read is attached so the server's config report reflects the fob after
                // configuration.
                mFobInfo = await mFobComm.ReadFobInfoAsync();
                configurationResult.setFobInfo(mFobInfo);
                configurationResult.setReset(reset);
                configurationResult.setDelete(deleted);
                configurationResult.setSuccess(success: true);
                UpdateResponse updateFobResponse = await mUpdateAccess.ReportFobConfig(mCancellable.NewCancellationToken.Token, configurationResult);
                // A rejected report turns the whole result into a failure even though the fob was
                // already configured.
                if (!updateFobResponse.IsSuccessful)
                {
                    configurationResult.setSuccess(success: false);
                    configurationResult.setErrorMessage(Resources.failed_to_update_server);
                }
            }

            return configurationResult;
        }

        /// <summary>
        /// Returns true at once for a fob that is not blocked. mFobInfo is only reread after a
        /// successful clear, so a failed attempt keeps the loop going.
        /// </summary>
        private async Task<bool> CheckBlockedFob()
        {
            int tries = 0;
            while (mFobInfo.Configure.opMode.isBlocked)
            {
                try
                {
                    tries++;
                    if (await mFobComm.ClearBlockedFobAsync())
                    {
                        FobInfo fobInfo = await mFobComm.ReadFobInfoAsync();
                        if (fobInfo == null)
                        {
                            // A null read after unblocking is reported as failure rather than
                            // keeping the old blocked state.
                            return false;
                        }

                        mFobInfo = fobInfo;
                        return true;
                    }

                    // A failed clear on passes 1 to 3 just loops again. On pass 4 it throws, and
                    // the catch below turns that into false. So there are at most four attempts,
                    // and device errors before then are swallowed.
                    if (tries > 3)
                    {
                        throw new DeviceCmdFailedEx("too many tries to unblock fob");
                    }
                }
                catch (DeviceCmdFailedEx)
                {
                    if (tries > 3)
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Tries the current master first, then the server master, and finally forces the server
        /// master into the fob; false when that fails too or a read gives null. Device errors are
        /// swallowed and the loop retries, giving up with false after more than three passes.
        /// </summary>
        private async Task<bool> VerifyAccessCode(MasterMeta currentMaster, MasterMeta serverMaster)
        {
            // An incomplete current master is skipped, so the first pass goes straight to the
            // server master.
            bool tryServerMaster = currentMaster.AccessIDBytes == null || currentMaster.MasterPW == null;
            int tries = 0;
            // An unprogrammed or already verified fob skips all device calls and returns true.
            while (mFobInfo.IsProgrammed() && !mFobInfo.isVerified())
            {
                tries++;
                bool wrongMasterInFob = false;
                try
                {
                    bool verified;
                    if (!tryServerMaster)
                    {
                        verified = await mFobComm.VerifyMasterPwAsync(currentMaster, forceMatch: false);
                        // A wrong current master throws nothing. The next pass then tries the
                        // server master instead of counting as a failure.
                        tryServerMaster = !verified;
                    }
                    else
                    {
                        verified = await mFobComm.VerifyMasterPwAsync(serverMaster, forceMatch: false);
                        wrongMasterInFob = !verified;
                    }

                    if (verified)
                    {
                        FobInfo fobInfo = await mFobComm.ReadFobInfoAsync();
                        if (fobInfo == null)
                        {
                            return false;
                        }

                        mFobInfo = fobInfo;
                        return true;
                    }

                    if (wrongMasterInFob)
                    {
                        verified = await mFobComm.VerifyMasterPwAsync(serverMaster, forceMatch: true);
                        if (verified)
                        {
                            FobInfo readFobInfo = await mFobComm.ReadFobInfoAsync();
                            if (readFobInfo == null)
                            {
                                return false;
                            }

                            mFobInfo = readFobInfo;
                            return true;
                        }

                        return false;
                    }
                }
                catch (DeviceCmdFailedEx)
                {
                    if (tries > 3)
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Works as a small state machine: verify a master, clear the password if needed, then
        /// force the server master in. If a round of three passes fails, the fob config may be
        /// wiped once and the rounds restarted.
        /// </summary>
        private async Task<bool> UpdateAccessCode(FobConfiguration fobConfiguration)
        {
            mProgressListener.UpdateProgress(Resources.updating_access_code);
            // Uses the server master from the start when no current master is known.
            bool tryServerMaster = fobConfiguration.isCurrentMasterNull();
            // An unprogrammed fob has no password to clear, so it goes straight to forcing the
            // server master.
            bool passwordCleared = !mFobInfo.IsProgrammed();
            bool hasClearedConfig = false;
            int tries = 0;
            while (true)
            {
                tries++;
                try
                {
                    if (!passwordCleared)
                    {
                        MasterMeta fobMaster = !tryServerMaster ? fobConfiguration.getCurrentMaster() : fobConfiguration.getServerMaster();
                        if (await mFobComm.VerifyMasterPwAsync(fobMaster))
                        {
                            // The server master verifying, or both masters being equal, means
                            // nothing needs to change.
                            if (tryServerMaster || fobConfiguration.mastersMatch())
                            {
                                break;
                            }

                            // A verified but different current master is cleared, so the next pass
                            // writes the server master.
                            passwordCleared = await mFobComm.ClearMasterPwAsync(fobMaster);
                        }
                        else if (fobConfiguration.getKnownFob())
                        {
                            if (tryServerMaster)
                            {
                                // On a known fob the server master is also used to clear the
                                // password after its own verify failed.
                                passwordCleared = await mFobComm.ClearMasterPwAsync(fobMaster);
                            }
                            else
                            {
                                // Switching to the server master restarts the count, so the server
                                // master gets its own three passes.
                                tryServerMaster = true;
                                tries = 0;
                            }
                        }
                        else
                        {
                            // An unknown fob whose master does not verify is not touched further.
                            return false;
                        }
                    }
                    else if (await mFobComm.VerifyMasterPwAsync(fobConfiguration.getServerMaster(), forceMatch: true))
                    {
                        break;
                    }

                    // Passes 1 and 2 that do not finish simply loop; pass 3 throws into the catch,
                    // so each round gives up after three passes. That is one fewer than
                    // UpdateFobConfig and CheckBlockedFob.
                    if (tries >= 3)
                    {
                        throw new DeviceCmdFailedEx("failed to execute");
                    }
                }
                catch (DeviceCmdFailedEx ex)
                {
                    SupportLog.log(ex);
                    if (tries >= 3)
                    {
                        // tryServerMaster and passwordCleared keep their values after the wipe.
                        // Only the tries count and the current master change.
                        if (shouldClearConfigOfKnownFob(fobConfiguration, hasClearedConfig))
                        {
                            if (!await clearFobConfigAndCurrentMaster(fobConfiguration))
                            {
                                SupportLog.log("Failed to clear fob config", true);
                                return false;
                            }

                            hasClearedConfig = true;
                            tries = 0;
                            continue;
                        }

                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// True only when the server master has no data and no wipe has run yet in this call. This
        /// limits wiping to once per call.
        /// </summary>
        private bool shouldClearConfigOfKnownFob(FobConfiguration fobConfiguration, bool hasClearedConfig)
        {
            return !fobConfiguration.getServerMaster().HasData() && !hasClearedConfig;
        }

        /// <summary>
        /// Reading before and after the wipe keeps mFobInfo in step with the fob. Dropping the
        /// current master makes later master choices use the server master.
        /// </summary>
        private async Task<bool> clearFobConfigAndCurrentMaster(FobConfiguration fobConfiguration)
        {
            SupportLog.log("Fob is known on server but fob is configured with another server's data. Fob configuration will be cleared.", true);
            mFobInfo = await mFobComm.ReadFobInfoAsync();
            if (!FobHelper.ClearFobConfig(mEncoder))
            {
                return false;
            }

            mFobInfo = await mFobComm.ReadFobInfoAsync();
            fobConfiguration.clearCurrentMaster();
            return true;
        }

        /// <summary>
        /// The config ID and the files are remembered as done across retries, so a pass resends
        /// only what has not yet succeeded. The reset step is retried on every pass that reaches
        /// it.
        /// </summary>
        private async Task<bool> UpdateFobConfig(FobConfiguration fobConfiguration)
        {
            if (fobConfiguration.getDelete())
            {
                mProgressListener.UpdateProgress(Resources.deleting_fob_msg);
            }
            else
            {
                mProgressListener.UpdateProgress(Resources.updating_fob_config_msg);
            }

            bool setConfigID = false;
            bool loadedConfigFiles = false;
            bool hasClearedConfig = false;
            // A reset sends config ID 0 instead of the server's ID. Otherwise the long ID is cast
            // to uint.
            uint configID = fobConfiguration.getReset() ? 0u : (uint)fobConfiguration.getConfID();
            int tries = 0;
            while (true)
            {
                tries++;
                try
                {
                    // Short-circuit: SetConfigIdAsync is called only until it first succeeds.
                    if (!(setConfigID = setConfigID || await mFobComm.SetConfigIdAsync(configID)))
                    {
                        throw new DeviceCmdFailedEx("failed to set config ID [" + configID + "]");
                    }

                    if (!loadedConfigFiles)
                    {
                        setConfigID = true;
                        loadedConfigFiles = (await mFobComm.ProcessConfigFilesAsync(fobConfiguration.getConfigFiles(), mProgressListener)).Success;
                        if (!loadedConfigFiles)
                        {
                            throw new DeviceCmdFailedEx("failed to load config file");
                        }
                    }

                    // Prefers the current master and falls back to the server master once it has
                    // been cleared or was never known.
                    MasterMeta fobMaster = !fobConfiguration.isCurrentMasterNull() ? fobConfiguration.getCurrentMaster() : fobConfiguration.getServerMaster();
                    if (fobConfiguration.getReset() && !FobHelper.ClearFobMPW(mEncoder, fobMaster))
                    {
                        throw new DeviceCmdFailedEx("failed to reset lock");
                    }

                    break;
                }
                catch (DeviceCmdFailedEx)
                {
                    // Passes 1 to 4 may fail before giving up. After one allowed wipe the count
                    // restarts and up to four more passes run.
                    if (tries > 3)
                    {
                        if (!shouldClearConfigOfKnownFob(fobConfiguration, hasClearedConfig))
                        {
                            return false;
                        }

                        if (!await clearFobConfigAndCurrentMaster(fobConfiguration))
                        {
                            SupportLog.log("Failed to clear fob config", true);
                            return false;
                        }

                        hasClearedConfig = true;
                        tries = 0;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Server time is sent with timezone and DST added; the clock and DST-reversed flag are
        /// retried independently, giving up after more than three failed passes. The result is not
        /// checked by Sync.
        /// </summary>
        private async Task<Response> SetClock(SyncResponse reportResponse)
        {
            Response clockResponse = new Response();
            // A null server time fails with its own message and makes no device calls.
            Newtonsoft.Json.Linq.JObject serverTimeUTC = reportResponse.ServerTimeJson;
            int timeZone = reportResponse.Timezone;
            int dst = reportResponse.DST;
            bool dstReversed = reportResponse.DstReversed;
            if (serverTimeUTC != null)
            {
                try
                {
                    // TryAdd keeps a value the server already sent for either key.
                    serverTimeUTC.TryAdd("UserTimezone", timeZone);
                    serverTimeUTC.TryAdd("IsDST", dst);
                }
                catch (Newtonsoft.Json.JsonException)
                {
                }

                mProgressListener.UpdateProgress(Resources.syncing_clock);
                bool clockSet = false;
                bool dstReversedSet = false;
                // The clock and the DST-reversed flag are tracked separately, so a part that
                // succeeded is not sent again.
                int tries = 0;
                while (true)
                {
                    tries++;
                    try
                    {
                        if (!clockSet)
                        {
                            clockSet = await mFobComm.SetClockAsync(serverTimeUTC);
                        }

                        if (!dstReversedSet)
                        {
                            dstReversedSet = await mFobComm.SetDstReversedAsync(dstReversed);
                        }

                        if (clockSet && dstReversedSet)
                        {
                            break;
                        }

                        // Passes 1 to 3 that do not finish loop again. Pass 4 throws, and the
                        // catch records the failure message.
                        if (tries > 3)
                        {
                            throw new DeviceCmdFailedEx("too many tries to set clock");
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
                    catch (Newtonsoft.Json.JsonException)
                    {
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

            // A successful run returns the Response as constructed, with only failure paths
            // setting Success and Message.
            return clockResponse;
        }
    }
}
