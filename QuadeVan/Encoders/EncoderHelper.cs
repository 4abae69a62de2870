/*
 * Wraps an encoder's status and firmware commands. One routine streams a drive boot image in
 * packets and reports percentage progress. The getDeviceInfo overloads all lead into one private
 * retry loop, which asks the encoder for fob or lock status and builds a FobInfo or LockInfo from
 * the replies. When no device kind is given, the loop starts with the fob command and switches
 * between the fob and lock commands after a timeout or wrong-device error, so it can find
 * whichever kind is attached. Retries are bounded, and DeviceCmdFailedEx is thrown once they run
 * out.
 */
using System;
using System.Linq;
using QuadeVan.Fobs;
using QuadeVan.Common;
using QuadeVan.Locks;
using QuadeVan.Models.HW;
using QuadeVan.Locks.Exceptions;
using QuadeVan.HID;


namespace QuadeVan.Encoders
{
    public class EncoderHelper
    {
        /// <summary>
        /// Number of bytes streamed to the drive; the send loop stops once the returned offset
        /// reaches it, whatever the length of the firmware array.
        /// </summary>
        const int cDriveBootFileSize = 131586;
        const int cFLCSendDriveBFile = 6;
        const int cReadConfig_Sta = 0;
        const int cReadStatus_Sta = 0x06;
        const int cFLCReadFobStatus = 17;
        const int cFLCReadLockStatus = 49;

        public static bool SendFirmwarePacket(HID.Encoder encoder, byte[] firmware, IProgress updater)
        {
            int offset = 0;
            updater.UpdateProgress(0, 100);
            // Each call returns the next offset in IntResponse, so the encoder decides the packet
            // size, and a negative offset means failure. Example: offset 65793 gives
            // (65793/131586)*100 = 50 percent.
            while ( offset < cDriveBootFileSize )
            {
                offset = encoder.SendFirmwarePacket(cFLCSendDriveBFile, firmware, offset).IntResponse;
                if ( offset < 0 )
                    return false;

                int progress = (int)(((double)offset / (double)cDriveBootFileSize) * 100.0);
                updater.UpdateProgress(progress, 100);
            }
            return true;
        }

        /// <summary>
        /// Maps the device name to its status command, 17 for a fob and 49 for a lock; any other
        /// name throws ArgumentException before the encoder is used.
        /// </summary>
        public static DeviceInfo getDeviceInfo(Encoder encoder, string device, ICancellable cancellable)
        {
            switch ( device )
            {
                case Constants.DEVICE_FOB:
                    return getDeviceInfo(encoder, cFLCReadFobStatus, cancellable);
                case Constants.DEVICE_LOCK:
                    return getDeviceInfo(encoder, cFLCReadLockStatus, cancellable);
                default:
                    throw new ArgumentException("only fob & lock device supported");
            }
        }

        public static DeviceInfo getDeviceInfo(Encoder encoder, ICancellable cancellable)
        {
            // -1 tells the private overload that the kind is unknown, so it probes with the fob
            // command first and then the lock command.
            return getDeviceInfo(encoder, -1, cancellable);            
        }

        private static DeviceInfo getDeviceInfo(Encoder encoder, int cmd, ICancellable cancellable)
        {
            const int   cMaxTries = 5;

            bool explicitDevice = cmd != -1;
            int numOfTries = cMaxTries;

            // With no explicit device, reqCmd starts at the fob command and may flip to the lock
            // command in the timeout and wrong-device handlers below.
            int reqCmd = explicitDevice ? cmd : cFLCReadFobStatus;
            // numOfTries counts down from 5 to 0 inclusive, so there are at most six passes. Every
            // failing path, including an unrecognised lock id, takes one try, and every success
            // returns from inside the loop.
            while ( numOfTries >= 0 )
            {
                // Cancellation is checked before each attempt, so a cancel takes effect between
                // retries.
                cancellable.CheckCancel(0);
                try
                {
                    // The config read always comes first; its payload holds the long id whose
                    // firmware number decides whether a second, status read is made. Only firmware
                    // above 300 gets that read; otherwise the status part stays null.
                    FlashCmdResponse fcr = encoder.doCmdQuick(reqCmd, cReadConfig_Sta);
                    FenmenexLongId vlid = new FenmenexLongId(fcr.payload, 0);
                    byte[] rawPayload = fcr.payload; // payload may or may not have enough bytes for the device version; now we check for it...
                    byte[] rawStatusPayload = null;

                    // if necessary...
                    if ( vlid.getFWDecimal() > 300 )
                    {
                        // fw 3.00....
                        fcr = encoder.doCmd(reqCmd, cReadStatus_Sta);
                        // A null status reply becomes DeviceCmdFailedEx, so the handler below
                        // counts it as a failed try instead of returning partial info.
                        if ( fcr != null )
                            rawStatusPayload = fcr.payload;
                        else
                            throw new DeviceCmdFailedEx("cannot find device");
                    }
                    // Lock replies split by id type: one type takes its status from the separate
                    // status read, the other carries its status inside the config payload.
                    if ( reqCmd == cFLCReadLockStatus )
                    {
                        if ( vlid.IsDalvoTorId() )
                        {
                            LockConfigureType lc = new LockConfigureType(rawPayload);
                            LockStatusType ls = null;
                            if ( rawStatusPayload != null )
                                ls = new LockStatusType(rawStatusPayload);
                            return new LockInfo(lc, ls);
                        }
                        else if ( vlid.IsFlashBoxId() )
                        {
                            // raw str payload is accessible only in defunct programmers (thumb drive)
                            // e.g. flashbox and the like.
                            LockConfigureType lc = new LockConfigureType(rawPayload);
                            // The status part starts at byte 128 of the config payload, and fewer
                            // than 180 bytes is treated as truncated and retried. Example: a
                            // 200-byte payload yields a 72-byte slice covering offsets 128 to 199.
                            if (rawPayload.Length < 180)
                                throw new DeviceCmdFailedEx("Truncated status response from flashbox");
                            Byte[] statusSlice = new Byte[rawPayload.Length - 128];
                            Array.Copy(rawPayload, 128, statusSlice, 0, rawPayload.Length - 128);
                            LockStatusType ls = new LockStatusType(statusSlice, true);
                            return new LockInfo(lc, ls);
                        }
                        else
                        {
                            numOfTries--;
                            continue; // unknown lock id, ask again
                        }
                    }
                    // Reached only for the fob command; every lock reply has returned or asked
                    // again above.
                    FobConfigureType fc = new FobConfigureType(rawPayload);
                    FobStatusType fs = null;
                    if ( rawStatusPayload != null )
                        fs = new FobStatusType(rawStatusPayload);
                    return new FobInfo(fc, fs);
                }
                catch ( DeviceAbsentEx )
                {
                    // device was absent on instruction cmd attempt.
                    numOfTries--;
                }
                catch ( DeviceCmdFailedEx )
                {
                    /* device may have been blocked. */
                    numOfTries--;
                }
                catch ( DeviceCorruptResponseEx )
                {
                    /* device may have been blocked */
                    numOfTries--;
                }
                catch ( DeviceCmdTimeoutEx )
                {
                    /* device may be present but unaccessible on this method attempt */
                    if ( !explicitDevice )
                    {
                        // if we are not looking for a specific device, try the other way.
                        if ( reqCmd == cFLCReadFobStatus )
                            reqCmd = cFLCReadLockStatus;
                        else
                            reqCmd = cFLCReadFobStatus;                        
                    }
                    // else drop through.
                    numOfTries--;
                }
                catch ( WrongDeviceEx )
                {
                    /* device may be present but unaccessible on this method attempt */
                    if ( !explicitDevice )
                    {
                        // if we are not looking for a specific device, try the other way.
                        if ( reqCmd == cFLCReadFobStatus )
                            reqCmd = cFLCReadLockStatus;
                        else
                            reqCmd = cFLCReadFobStatus;                        
                    }
                    // else drop through.
                    numOfTries--;
                }
            }            

            // Reached after the sixth failed pass; absent, blocked, timed-out and unrecognised
            // devices all end in this same exception type.
            throw new DeviceCmdFailedEx("cannot find device");
        }
    }
}
