/*
 * Checks a connected lock's settings against an account's sync data and corrects them where
 * needed. VerifyLockSettings decrypts the current and server credentials, then runs the ownership,
 * pad-lock mode, close-event, bootload-password and knob-beep checks in that order. Once one check
 * fails, the later checks are skipped. Each check repeats a LockHelper or KnobHelper command on a
 * worker thread while the lock's reported state differs from the wanted one. getLockStatus
 * separately copies the lock's reported state into a LockMeta.
 */
using CyvoVel.WPF.Properties;
using QuadeVan.Access;
using QuadeVan.Common;
using QuadeVan.Context;
using QuadeVan.HID;
using QuadeVan.Knobs;
using QuadeVan.Locks;
using QuadeVan.Models.API;
using QuadeVan.Models.Helpers;
using QuadeVan.Models.HW;
using System.Threading.Tasks;

namespace CyvoVel.CAW.WPF.Worker
{
    public class LockSettingsHelper
    {
        /// <summary>
        /// Set once by the constructor and shared by every verification step: the listener receives
        /// progress text, the encoder carries the device commands, and mDalvotor supplies the lock
        /// state that the loops test.
        /// </summary>
        private IWorkerListener mListener;
        private Encoder mEncoder;
        private IDalvoTor mDalvotor;

        internal LockSettingsHelper(IWorkerListener listener, Encoder encoder, IDalvoTor dalvotor)
        {
            mListener = listener;
            mEncoder = encoder;
            mDalvotor = dalvotor;
        }

        /// <summary>
        /// Returns a Response whose Message names only the first failed step. For example, if the
        /// mode check fails, Message becomes failed_to_verify_lock_mode, and the close-event,
        /// bootload and knob steps never run, though their progress texts still appear.
        /// </summary>
        internal async Task<Response> VerifyLockSettings(SyncResponse webSyncResult)
        {
            // 1) Check the access code to see if this lock belongs to this account
            mListener.ShowProgress(Resources.verifying_lock_settings);
            string session = CawContext.Session;
            string token = CawContext.Token;

            // Starts as a success; IntResponse stays 0 on every path here.
            Response result = new Response() { Success = true, IntResponse = 0, Message = string.Empty };
            // Both credential parts are decrypted with the same session and token. If either part
            // comes back null, VerifyAccessCode treats that whole set as absent.
            var currentMaster = new MasterMeta()
            {
                AccessIDBytes = Util.decryptCode(webSyncResult.CurrentAccessID, session, token),
                MasterPW = Util.decryptCode(webSyncResult.CurrentAccessCode, session, token)
            };
            var serverMaster = new MasterMeta()
            {
                AccessIDBytes = Util.decryptCode(webSyncResult.ServerAccessID, session, token),
                MasterPW = Util.decryptCode(webSyncResult.ServerAccessCode, session, token)
            };

            mListener.ShowProgress(Resources.retrieving_lock_status);
            // A failed ownership check records the failure, and no later check then runs.
            if (!await VerifyAccessCode(mEncoder, mDalvotor.GetLockInfo(), currentMaster, serverMaster))
            {
                result.Success = false;
                result.Message = Resources.failed_lock_does_not_belong_err;
            }

            // 2) Verify the mode is still the same(Pad/Non-Pad)
            mListener.ShowProgress(Resources.verifying_lock_mode);
            if (result.Success && !await verifyPadLockMode())
            {
                result.Success = false;
                result.Message = Resources.failed_to_verify_lock_mode;
            }

            mListener.ShowProgress(Resources.verifying_lock_status);
            // 3) check if the lock close event exists
            if (result.Success && !await verifyLockCloseEvent())
            {
                result.Success = false;
                result.Message = Resources.failed_to_verify_lock_close_event;
            }

            // 4) check if lock requires mpw to boot
            if (result.Success && !await verifyPWBLoad())
            {
                result.Success = false;
                result.Message = Resources.failed_to_verify_pwd_boot;
            }

            // 5) check knob beep
            if (result.Success && !await VerifyKnobBeep())
            {
                result.Success = false;
                result.Message = Resources.failed_to_verify_knob_beep;
            }

            return result;
        }

        private async Task<bool> VerifyAccessCode(Encoder encoder, LockInfo lockInfo, MasterMeta currentMaster, MasterMeta serverMaster)
        {
            bool currentMasterIsNull = currentMaster.AccessIDBytes == null || currentMaster.MasterPW == null;
            bool serverMasterIsNull = serverMaster.AccessIDBytes == null || serverMaster.MasterPW == null;
            // An incomplete current set sends the first attempt straight to the server set.
            bool tryServerMaster = currentMasterIsNull;
            // Loops until the lock reports verified or is not programmed; an unprogrammed lock
            // skips verification and counts as belonging to the account. A DeviceCmdFailedEx
            // restarts the loop, and fails the check from the third pass on.
            int tries = 0;
            while (lockInfo.IsProgrammed() && !lockInfo.IsVerified())
            {
                tries++;
                bool verified = false;
                bool wrongMaster = false;
                try
                {
                    if (!tryServerMaster)
                    {
                        verified = await Task.Run(() =>
                        {
                            return LockHelper.VerifyLockMPW(encoder, currentMaster, false);
                        });
                        // A rejected current set throws nothing and is not checked against the try
                        // limit, so the next pass simply tries the server set.
                        tryServerMaster = !verified;
                    }
                    else if (!serverMasterIsNull)
                    {
                        verified = await Task.Run(() =>
                        {
                            return LockHelper.VerifyLockMPW(encoder, serverMaster, false);
                        });
                        // Rejection by the server set is final, because both sets have now been
                        // tried.
                        wrongMaster = !verified;
                    }
                    else
                    {
                        // Neither set is usable, so the lock is treated as not belonging to the
                        // account.
                        wrongMaster = true;
                    }

                    if (verified)
                    {
                        // Re-reads the lock after a successful verification. A null result is
                        // thrown as a DeviceCmdFailedEx, so it takes the same retry path as a
                        // failed command.
                        LockInfo updatedLockInfo = await Task.Run(() =>
                        {
                            return LockHelper.ReadLockInfo(encoder);
                        });

                        if (updatedLockInfo == null)
                            throw new DeviceCmdFailedEx("Lock info was null!");

                        lockInfo = updatedLockInfo;
                    }
                    else
                    {
                        if (wrongMaster)
                        {
                            return false;
                        }
                    }

                    if (verified)
                        return true;
                }
                catch (DeviceCmdFailedEx)
                {
                    // Verification Failed, try again
                    if (tries >= 3)
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Runs only when the lock's pad-lock type and current mode disagree, and sets the mode to
        /// match the type. A true result ends the loop. An exception counts toward the three-try
        /// limit, while a false result without an exception starts another pass.
        /// </summary>
        private async Task<bool> verifyPadLockMode()
        {
            int tries = 0;
            while (mDalvotor.IsPadLock() != mDalvotor.IsInPadLockMode())
            {
                tries++;
                try
                {
                    if (await Task.Run(() =>
                    {
                        return LockHelper.setPadLockMode(mEncoder, mDalvotor.IsPadLock());
                    }))
                        break;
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
        /// Turns on saving of the lock-close event if the lock does not already save it, using the
        /// same retry rule as the mode check.
        /// </summary>
        private async Task<bool> verifyLockCloseEvent()
        {
            int tries = 0;
            while (!mDalvotor.IsSaveLockCloseEvent())
            {
                tries++;
                try
                {
                    if (await Task.Run(() =>
                    {
                        return LockHelper.SetSaveLockClosedEvent(mEncoder, true);
                    }))
                        break;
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
        /// Turns on the requirement for the master password to bootload if it is not already set,
        /// using the same retry rule.
        /// </summary>
        private async Task<bool> verifyPWBLoad()
        {
            int tries = 0;
            while (!mDalvotor.NeedsMPWToBootload())
            {
                tries++;
                try
                {
                    if (await Task.Run(() =>
                    {
                        return LockHelper.setLockBLoadMPW(mEncoder, true);
                    }))
                        break;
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

        private async Task<bool> VerifyKnobBeep()
        {
            int tries = 0;
            // Turns the knob's master beep off, with the same retry rule; as the knob can refuse
            // (false), a refusal counts toward the limit too.
            while (!mDalvotor.GetDisableBeep())
            {
                tries++;
                try
                {
                    if (await Task.Run(() =>
                    {
                        return KnobHelper.SetKnobMasterBeep(mEncoder, false);
                    }))
                        break;

                    if (tries >= 3)
                    {
                        return false;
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
        /// Builds a LockMeta from the lock's reported values without sending commands.
        /// FlashAccessBeep is the inverse of the lock's disable flag.
        /// </summary>
        public static LockMeta getLockStatus(IDalvoTor dalvotor)
        {
            LockMeta lockMeta = new LockMeta();
            lockMeta.AccessID = dalvotor.GetAccessID();
            lockMeta.LockConfigId = dalvotor.GetConfigID();
            lockMeta.FlashcodeFileID = dalvotor.GetKeycodeFileID();
            lockMeta.KeycodePointer = dalvotor.GetCurrentKeycodePointer();
            lockMeta.FlashAccessBeep = !dalvotor.GetDisableFOBeep();

            // Copies only nonzero group IDs. For example, IDs [5, 0, 7] add 5 and 7 to GroupIds.
            for(int x = 0; x < dalvotor.GetGroupIDs().Length; x++)
            {
                if (dalvotor.GetGroupIDs()[x] != 0)
                    lockMeta.GroupIds.Add(dalvotor.GetGroupIDs()[x]);
            }

            lockMeta.Programmed = dalvotor.IsProgrammed();

            return lockMeta;
        }
    }
}
