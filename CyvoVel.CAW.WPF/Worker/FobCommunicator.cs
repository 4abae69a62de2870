/*
 * Exposes fob operations over one encoder as awaitable methods. Each method hands a single
 * synchronous FobHelper call to Task.Run, using the encoder given at construction, and returns
 * that call's result unchanged. A caller such as a UI handler can therefore await device work
 * without blocking its own thread. The class holds no other state and adds no ordering between
 * calls; sequencing comes from how callers await them.
 */
using QuadeVan.Common;
using QuadeVan.Fobs;
using QuadeVan.HID;
using QuadeVan.Models.API;
using QuadeVan.Models.HW;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace CyvoVel.CAW.WPF.Worker
{
    public class FobCommunicator
    {
        /// <summary>
        /// Set once by the constructor and passed to every helper call.
        /// </summary>
        private Encoder mEncoder;

        public FobCommunicator(Encoder encoder)
        {
            mEncoder = encoder;
        }

        public async Task<bool> ClearEventsAsync()
        {
            return await Task.Run(() =>
            {
                return FobHelper.ClearFobEvents(mEncoder);
            });
        }

        /// <summary>
        /// Returns the event bytes exactly as the helper gives them; no parsing happens here.
        /// </summary>
        public async Task<byte[]> GetEventsAsync()
        {
            return await Task.Run(() =>
            {
                return FobHelper.GetFobEventsBytes(mEncoder);
            });
        }

        /// <summary>
        /// The whole file is handed over in one call, and progress reporting is left to the
        /// listener passed through to the helper.
        /// </summary>
        public async Task<bool> SendFirmwarePacketAsync(byte[] file, IProgress progressListener)
        {
            return await Task.Run(() =>
            {
                return FobHelper.SendFirmwarePacket(mEncoder, file, progressListener);
            });
        }

        public async Task<bool> ClearBlockedFobAsync()
        {
            return await Task.Run(() =>
            {
                return FobHelper.ClearBlockedFob(mEncoder);
            });
        }

        /// <summary>
        /// Read fob info
        /// </summary>
        /// <returns>Info about fob, i.e. ID, firmware, etc.</returns>
        public async Task<FobInfo> ReadFobInfoAsync()
        {
            return await Task.Run(() =>
            {
                return FobHelper.ReadFobInfo(mEncoder);
            });
        }

        public async Task<bool> ClearMasterPwAsync(MasterMeta fobMaster)
        {
            return await Task.Run(() =>
            {
                return FobHelper.ClearFobMPW(mEncoder, fobMaster);
            });
        }

        /// <summary>
        /// forceMatch is passed straight through as setMPW; what it changes is decided by
        /// FobHelper.VerifyFobMPW.
        /// </summary>
        public async Task<bool> VerifyMasterPwAsync(MasterMeta fobMaster, bool forceMatch = false)
        {
            return await Task.Run(() =>
            {
                return FobHelper.VerifyFobMPW(mEncoder, fobMaster, forceMatch);
            });
        }

        public async Task<bool> SetConfigIdAsync(uint configId)
        {
            return await Task.Run(() =>
            {
                return FobHelper.SetFobConfigId(mEncoder, configId);
            });
        }

        /// <summary>
        /// Unlike the bool-returning methods, this passes back the helper's Response object.
        /// </summary>
        public async Task<Response> ProcessConfigFilesAsync(List<byte[]> configFiles, IProgress progressListener)
        {
            return await Task.Run(() =>
            {
                return FobHelper.ProcessConfigFiles(mEncoder, configFiles, progressListener);
            });
        }

        /// <summary>
        /// The time is passed as a JSON object; FobHelper.SetFobClock decides what shape it must
        /// have.
        /// </summary>
        public async Task<bool> SetClockAsync(JObject time)
        {
            return await Task.Run(() =>
            {
                return FobHelper.SetFobClock(mEncoder, time);
            });
        }

        public async Task<bool> SetDstReversedAsync(bool dstReversed)
        {
            return await Task.Run(() =>
            {
                return FobHelper.SetDstReversed(mEncoder, dstReversed);
            });
        }
    }
}
