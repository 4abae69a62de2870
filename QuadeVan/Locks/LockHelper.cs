/*
 * Static helpers that read, configure, authenticate against and reprogram a lock through an
 * Encoder's doCmd command and subcommand pairs. ReadLockInfo is called first by most other
 * methods; it decodes configuration and status with a layout chosen by device kind and firmware.
 * VerifyLockMPW and OpenLock share a handshake: they send a random command ID and derive a
 * four-byte key from it and its CRC16. That key scrambles the password placed in a 72-byte access
 * parameter block. Uploads pass the current offset back to the Encoder until the data is consumed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using QuadeVan.Common;
using QuadeVan.Helpers;
using QuadeVan.HID;
using QuadeVan.Knobs;
using QuadeVan.Locks.Exceptions;
using QuadeVan.Models.API;
using QuadeVan.Models.Helpers;
using QuadeVan.Models.HW;
using Newtonsoft.Json.Linq;

namespace QuadeVan.Locks
{
    public class LockHelper
    {

        /// <summary>
        /// As in KnobHelper, cFLC constants are command codes and _Sta, _Cfg and _Acc constants are
        /// the subcommands sent with them.
        /// </summary>
        const int cFLCReadLockStatus = 0x31;
        const int cReadConfig_Sta = 0x00;
        const int cReadStatus_Sta = 0x06;

        const int cFLCConfigLock = 0x30;
        const int cGetUnitID_Sta = 2;
        const int cRemoveEvent_Cfg = 9;

        const int cFLCReadLockEvtFile = 55;
        const int cFLEventSize = 10;

        const int cFLCSendLockBFile = 54; // firmware+boot+config
        /// <summary>
        /// The only firmware lengths SendFirmwarePacket accepts; any other length is rejected
        /// before anything is sent.
        /// </summary>
        public const int cLockBootFileSize = 65792;
        public const int cBoxBootFileSize = 131328;

        const int cMaxIRDataSize = 64 * 40;

        const int cOpenlock_Acc = 0;
        const int cVerifyMPW_Acc = 1;
        const int cFLCAccessLock = 0x32;

        const int cFLCSendLockFLFile = 0x38;

        const int cResetFobID_Cfg = 85;
        const int cResetKCodeCount_Cfg = 84;
        const int cEnablePadLockMode_Cfg = 86;
        const int cDisablePadLockMode_Cfg = 87;

        const int cSetConfigID_Cfg = 12;
        const int cSetGroupID_Cfg = 13;

        const int cControlCloseEvent_Cfg = 90;
        const int cControlLockBLoad_Cfg = 91;
        const int cControlHBFlash_Cfg = 93;

        const int cFLADeviceID = 1;
        const int cFLAKeyCode = 2;

        // Emitter/Sensor types
        const int cFLTIrDADrive = 1;
        const int cFLTIrDAFob = 2;

        //
        // Sector equates
        //
        const int cFEBytesPSector = 4090;//4080 data bytes plus 2 bytes CRC
        const int cLockEventSSector = 56;        //First sector for lock event storage
        const int cLockEventESector = 111;       //Last sector

        /// <summary>
        /// Reads the state of the lock, meaning the lock's config and status info
        /// </summary>
        /// <param name="encoder"></param>
        /// <returns></returns>
        /// <exception cref="LockReadException"></exception>
        public static LockInfo ReadLockInfo(Encoder encoder)
        {
            // An empty payload gives null and a missing response throws. DalvoTor firmware 300 and
            // above uses a separate status subcommand; older DalvoTor puts status after 56
            // configuration bytes and other devices after 128.
            FlashCmdResponse resp = encoder.doCmd(cFLCReadLockStatus, cReadConfig_Sta);

            if (resp == null)
            {
                throw new LockReadException("Cannot read lock status");
            }
            else if (resp.payload.Length == 0)
            {
                return null;
            }
            LockConfigureType lockCfg = new LockConfigureType(resp.payload);
            LockStatusType lockSta = null;
            // The boolean passed to LockStatusType tells it which of the two embedded layouts it
            // is decoding.
            if (lockCfg.vid.IsDalvoTorId())
            {
                if (lockCfg.vid.getFWDecimal() >= 300)
                {
                    resp = encoder.doCmd(cFLCReadLockStatus, cReadStatus_Sta);
                    if (resp == null)
                    {
                        throw new LockReadException("Cannot read lock status");
                    }
                    else if (resp.payload.Length == 0)
                    {
                        return null;
                    }
                    lockSta = new LockStatusType(resp.payload);
                }
                else
                {
                    // For example, an older DalvoTor reply needs at least 82 bytes (56 plus 26),
                    // and the other branch needs at least 180 (128 plus 52).
                    int statusLen = resp.payload.Length - 56;
                    if (statusLen < 26)
                        throw new DeviceCmdFailedEx("Truncated status response from dalvotor");
                    Byte[] statusSlice = new Byte[statusLen];
                    Array.Copy(resp.payload, 56, statusSlice, 0, statusLen);
                    lockSta = new LockStatusType(statusSlice, false);
                }
            }
            else
            {
                int statusLen = resp.payload.Length - 128;
                if (statusLen < 52)
                    throw new DeviceCmdFailedEx("Truncated status response from flashbox");
                Byte[] statusSlice = new Byte[statusLen];
                Array.Copy(resp.payload, 128, statusSlice, 0, statusLen);
                lockSta = new LockStatusType(statusSlice, true);
            }

            return new LockInfo(lockCfg, lockSta);
        }

        public static IDalvoTor GetDalvoTor(Encoder encoder)
        {
            // This overload performs its own ReadLockInfo and passes the result, null included, to
            // the overload below.
            return GetDalvoTor(encoder, ReadLockInfo(encoder));
        }

        public static IDalvoTor GetDalvoTor(Encoder encoder, LockInfo lockInfo)
        {
            // A FlashBox result needs no knob read. Any other lock also needs a KnobInfo, and a
            // missing knob or lock throws DeviceCmdFailedEx.
            if (lockInfo == null)
            {
                throw new DeviceCmdFailedEx("couldn't find lock");
            }

            if (lockInfo.IsFlashBox())
            {
                return new FlashBoxInfo(lockInfo);
            }
            KnobInfo knobInfo = KnobHelper.ReadKnobInfo(encoder);
            if (knobInfo == null)
            {
                throw new DeviceCmdFailedEx("can't find knob");
            }
            return new DalvoTorInfo(lockInfo, knobInfo);
        }

        /// <summary>
        ///  Determines if there are network updates available
        /// </summary>
        /// <param name="encoder"></param>
        /// <param name="lockMeta"></param>
        /// <returns></returns>
        public static bool HasLockUpdates(Encoder encoder, LockMeta lockMeta)
        {
            // Performs a fresh device read before the comparison.
            return HasLockUpdates(ReadLockInfo(encoder), lockMeta);
        }

        /// <summary>
        /// Returns false only when the device config ID, the lock ID stored in the meta and the
        /// server ID are all equal; for example, 5, 5 and 6 gives true.
        /// </summary>
        public static bool HasLockUpdates(LockInfo lockInfo, ILockMeta lockMeta)
        {
            List<int> configIds = new List<int>();
            configIds.Add(lockInfo.Configure.configID);
            configIds.Add(lockMeta.GetLockConfigId());
            configIds.Add(lockMeta.GetServerConfigId());
            if (lockMeta.GetLockConfigId() != lockMeta.GetServerConfigId()
                || lockInfo.Configure.configID != lockMeta.GetServerConfigId()
                || lockInfo.Configure.configID != lockMeta.GetLockConfigId())
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Verifies the master password and optionally sets the master password if it is not already set.
        /// Not supported on DalvoTor firmware &lt; 3 because of differences in proto.
        ///
        /// ref: SEncCmdAccessLock_Req, SEncCmdint16AResponse_Datab
        /// SEncCmdAccessLock_Req: 44 bytes of payload
        /// 1. byte cmd: 0x32
        /// 2. byte subcmd: 1
        /// 3. byte[8] value: EncoderFenmenexID, bytes 1..4 (encoder SN), then 4 bytes from LockMeta masterPWid (3-6)
        ///  - then copy 8 bytes from LockMeta GetMasterPW scrambled with EncoderFenmenexID 5..8 and Cmd 4..5
        /// 4. byte[32]: last 2 bytes are setTime
        /// 
        /// SEncCmdint16AResponse_Datab
        /// C#: FlashCmdResponse
        /// 1. byte command
        /// 2. byte status: 1: returns the next two
        /// 3. uint16 addr: returns the masterPW verified bits
        /// 4. returns confirmation
        /// 
        /// </summary>
        /// <param name="encoder"></param>
        /// <param name="masterMeta"></param>
        /// <param name="setMPW"></param>
        /// <returns></returns>
        public static bool VerifyLockMPW(Encoder encoder, MasterMeta masterMeta, bool setMPW)
        {
            // The lock state is read first; DalvoTor locks with firmware major below 3 return
            // false before any access command is sent.
            LockInfo lockInfo = ReadLockInfo(encoder);
            if (lockInfo == null)
            {
                throw new LockReadException("Cannot read lock status");
            }
            if (lockInfo.IsDalvoTor())
            {
                if (lockInfo.Configure.vid.firmwareMajor < 3)
                {
                    // for lock's before proto version 3, we only have a simple method for validating mpw
                    // outside of the cFLCAccessLock method.
                    return false;
                }
            }

            // calculate the subcommand
            //     see FlashCmd.C_encoder_do_cmd()
            //     this ensures that we have a matched set of command requests and responses
            ushort iCmdID = (ushort)System.Security.Cryptography.RandomNumberGenerator.GetInt32(0x10000);
            // The six-byte header holds the status command, the GetUnitID subcommand, two zero
            // bytes and the little-endian random ID. The ID plus the header's CRC16 form uniqueID;
            // ID 0x1234 gives uniqueID 34 12 followed by the CRC's low and high bytes.
            Byte[] cmdSubCmd = new Byte[6];
            cmdSubCmd[0] = cFLCReadLockStatus;      // cmd byte
            cmdSubCmd[1] = cGetUnitID_Sta;          // subcmd
            cmdSubCmd[2] = 0;                       // extra control bits
            cmdSubCmd[3] = 0;                       // reserved
            Byte[] bId = new Byte[2];
            Util.uint16_to_LE(iCmdID, bId, 0);
            cmdSubCmd[4] = bId[0];
            cmdSubCmd[5] = bId[1];
            ushort crc16 = Util.Crc16(cmdSubCmd, 0, 6);
            Byte[] crc16Bytes = new Byte[2];
            Util.uint16_to_LE(crc16, crc16Bytes, 0);
            Byte[] uniqueID = new Byte[] { cmdSubCmd[4], cmdSubCmd[5], crc16Bytes[0], crc16Bytes[1] };

            // The same random ID is then sent with GetUnitID, so the lock receives the value the
            // key was derived from. Only a missing reply throws, and its contents are not used.
            FlashCmdResponse resp = encoder.doCmd(cFLCReadLockStatus, cGetUnitID_Sta, iCmdID, null);
            if (resp == null)
            {
                throw new LockReadException("Cannot read lock status");
            }

            // Layout filled here: 0..3 encoder ID, 4..7 access ID, 12..19 RTC data, 20..23
            // password config when setMPW, 24..31 scrambled password, 34 second, 35 minute; the
            // rest stays zero.
            Byte[] parameters = new Byte[72];

            Byte[] fenmenexIdFour = encoder.GetEncoderFenmenexIdFour();
            // A separate copy is handed to scrambleFobCode rather than the caller's MasterPW
            // array.
            Byte[] mpw = new Byte[masterMeta.MasterPW.Length];
            Array.Copy(masterMeta.MasterPW, mpw, masterMeta.MasterPW.Length);

            // Both sources need at least four bytes, otherwise Array.Copy throws an
            // ArgumentException.
            Array.Copy(fenmenexIdFour, parameters, 4);                          // 1..4 encoder serial number
            Array.Copy(masterMeta.AccessIDBytes, 0, parameters, 4, 4);       // 5..8 LockMeta PWID (from lock)
            if (setMPW)
            {
                // Sets bit 9, which is written little-endian as 00 02 00 00.
                int pwConfigured = 0 | 0x200;// (1 << 9), Master PIN not sent to lock
                Byte[] bPWConfig = new Byte[4];
                Util.uint32_to_LE((uint)pwConfigured, bPWConfig, 0);
                Array.Copy(bPWConfig, 0, parameters, 20, 4);         // 21..24 pw config parameter
            }
            Util.scrambleFobCode(8, mpw, uniqueID);
            // Only the first eight bytes of the scrambled copy are used, so MasterPW must have at
            // least eight.
            Array.Copy(mpw, 0, parameters, 24, 8);          // 25..31 scrambled Master Pin with either zeroes or masterpw

            // fabricate the setTime: timeSyncForCode(is_mail=false) to fabricate a dummyTimeDanFS
            FenmenexRTCType rtc = FenmenexRTCType.getHexRTC();
            // Minute and second are taken before setToSeconds runs on rtc, and rtc.data is copied
            // only after it, so this order must be kept.
            parameters[35] = rtc.minute;
            parameters[34] = rtc.second;
            FenmenexRTCType.setToSeconds(rtc);
            // finish setTime of SEncCmdDandF_Data
            Array.Copy(rtc.data, 0, parameters, 12, 8);

            // The access command's reply is ignored; success is judged by reading the status
            // again.
            encoder.doCmd(cFLCAccessLock, cVerifyMPW_Acc, 0, parameters);

            // The result is the masterPWVerified bit from this fresh read.
            lockInfo = ReadLockInfo(encoder);
            if (lockInfo == null)
            {
                throw new LockReadException("Cannot read lock status");
            }
            return lockInfo.Status.statusBits.masterPWVerified;
        }

        /// <summary>
        /// Opens the lock, no response so unsure of actual result
        /// 
        /// ref: SEncCmdAccessLock_Req
        /// 1. byte, command [0] 
        /// 2. byte, sub command [1] 
        /// 3. byte[4], encoder.serialNumber [2]
        /// 4. byte[4], encoder.serialNumber [6]
        /// 5. byte[4], activeFob.SerialNumber [10]
        /// 6. byte[8], activeFob.keycode scrambled with encoder.serialNumber, cmd, and cmdID
        /// 7. byte[6], payload of rtc
        /// 
        /// </summary>
        /// <param name="encoder"></param>
        /// <returns></returns>
        public static bool OpenLock(Encoder encoder, byte[] commSerialBytes, byte[] accessPw, JObject serverTime)
        {
            // Applies the same firmware gate as VerifyLockMPW; DalvoTor locks with firmware major
            // below 3 return false.
            LockInfo lockInfo = ReadLockInfo(encoder);
            if (lockInfo == null)
            {
                throw new LockReadException("Cannot read lock status");
            }
            if (lockInfo.IsDalvoTor())
            {
                if (lockInfo.Configure.vid.firmwareMajor < 3)
                {
                    // for lock's before proto version 3, we only have a simple method for validating mpw
                    // outside of the cFLCAccessLock method.
                    return false;
                }
            }

            // calculate the subcommand
            //     see FlashCmd.C_encoder_do_cmd()
            //     this ensures that we have a matched set of command requests and responses
            ushort iCmdID = (ushort)System.Security.Cryptography.RandomNumberGenerator.GetInt32(0x10000);
            // Builds the same header and uniqueID key as VerifyLockMPW from a fresh random command
            // ID.
            Byte[] cmdSubCmd = new Byte[6];
            cmdSubCmd[0] = cFLCReadLockStatus;      // cmd byte
            cmdSubCmd[1] = cGetUnitID_Sta;          // subcmd
            cmdSubCmd[2] = 0;                       // extra control bits
            cmdSubCmd[3] = 0;                       // reserved
            Byte[] bId = new Byte[2];
            Util.uint16_to_LE(iCmdID, bId, 0);
            cmdSubCmd[4] = bId[0];
            cmdSubCmd[5] = bId[1];
            ushort crc16 = Util.Crc16(cmdSubCmd, 0, 6);
            Byte[] crc16Bytes = new Byte[2];
            Util.uint16_to_LE(crc16, crc16Bytes, 0);
            Byte[] uniqueID = new Byte[] { cmdSubCmd[4], cmdSubCmd[5], crc16Bytes[0], crc16Bytes[1] };

            FlashCmdResponse resp = encoder.doCmd(cFLCReadLockStatus, cGetUnitID_Sta, iCmdID, null);
            if (resp == null)
            {
                throw new LockReadException("Cannot read lock status");
            }

            Byte[] parameters = new Byte[72];

            Byte[] fenmenexIdFour = encoder.GetEncoderFenmenexIdFour();
            Byte[] mpw = new Byte[accessPw.Length];
            Array.Copy(accessPw, mpw, accessPw.Length);

            // commSerialBytes fills both 0..3 and 4..7, so it needs at least four bytes.
            Array.Copy(commSerialBytes, parameters, 4);                            // 1..4 encoder serial number
            Array.Copy(commSerialBytes, 0, parameters, 4, 4);       // 5..8 LockMeta PWID (from lock)

            Util.scrambleFobCode(8, mpw, uniqueID);                 // scramble scrambleFobCode
            Array.Copy(mpw, 0, parameters, 24, 8);                  // 25..31 scrambled Master Pin with either zeroes or masterpw

            // Bytes 32 and 33 are set to 1 here, while VerifyLockMPW leaves them zero.
            parameters[32] = 1;
            parameters[33] = 1;


            // The clock comes from the supplied serverTime rather than the local clock used in
            // VerifyLockMPW.
            FenmenexRTCType rtc = FenmenexRTCType.getHexRTC(serverTime);
            parameters[35] = rtc.minute;
            parameters[34] = rtc.second;
            FenmenexRTCType.setToSeconds(rtc);
            Array.Copy(rtc.data, 0, parameters, 12, 8);

            // Copies the first four bytes of BitConverter's eight-byte form of 0x20, which is 20
            // 00 00 00 on little-endian machines.
            Array.Copy(BitConverter.GetBytes((long)(0 | 0x20)), 0, parameters, 20, 4);


            FlashCmdResponse openResponse = encoder.doCmd(cFLCAccessLock, cOpenlock_Acc, 0, parameters);
            if (openResponse == null)
            {
                // Since there is no response from the lock when using the openlock command with fenmenex code,
                // we use this opportunity to determine what happens from the incoming bytes from the wire.

                // temporarily logged for debug purposed
                SupportLog.log("cmd: cFLCAccessLock, status: cOpenlock_Acc, resp was null", true);
            }

            // True means only that the open command got a response; a null response has already
            // been logged and gives false.
            return (openResponse != null);
        }


        /// <summary>
        /// The length check runs after the initial 0 percent update, and its DeviceCmdFailedEx is
        /// caught below and turned into false. Other exception types are not caught here. For
        /// example, offset 32896 of 65792 reports 50 percent.
        /// </summary>
        public static bool SendFirmwarePacket(Encoder encoder, byte[] firmware, IProgress updater)
        {
            try
            {
                int offset = 0;
                int firmwareLen = firmware.Length;
                updater.UpdateProgress(0, 100);

                if (firmwareLen != cLockBootFileSize && firmwareLen != cBoxBootFileSize)
                {
                    throw new DeviceCmdFailedEx("Corrupt firmware file");
                }

                while (offset < firmwareLen)
                {
                    offset = encoder.SendFirmwarePacket(cFLCSendLockBFile, firmware, offset).IntResponse;
                    if (offset < 0)
                    {
                        return false;
                    }
                    int percent = (int)((double)offset / (double)firmwareLen * 100);

                    updater.UpdateProgress(percent, 100);
                }
                return true;
            }
            catch (DeviceCmdFailedEx)
            {
                // Covers the length check and any DeviceCmdFailedEx raised during sending.
                return false;
            }
        }

        // reads all the configure and event block of a lock
        public static byte[] GetLockEventsBytes(Encoder encoder)
        {
            // Same chunked read as KnobHelper.GetKnobEventsBytes, except that a chunk with no
            // whole record throws LockReadException instead of returning null.
            LockInfo lockInfo = ReadLockInfo(encoder);
            if (lockInfo == null)
            {
                throw new LockReadException("Cannot read lock status");
            }
            short lenRecs = lockInfo.Status.eventCount;
            if (lenRecs < 0 || lenRecs > 22904)
            {
                return null;
            }
            MemoryStream ms = new MemoryStream(128 + lenRecs * cFLEventSize);
            ushort addr;
            int eventOffset = 0; // 10-byte event offset
            byte sectNumber;
            byte sectOffset = 0;

            int recLeftToRead = lenRecs;

            eventOffset = 0;    // 10-byte event offset
            sectOffset = 0;     // byte offset within 4080-byte sector

            bool firstRead = true;
            //Gather events
            while (recLeftToRead > 0)
            {
                if (firstRead)
                {

                    sectNumber = sectOffset;
                    addr = (ushort)eventOffset;
                }
                else
                {

                    // For example, after 70000 bytes (0x11170) the request uses sector 1 and
                    // address 0x1170.
                    sectNumber = (byte)((eventOffset >> 16) & 0xff);
                    addr = (ushort)(eventOffset & 0xffff);
                }
                FlashCmdResponse resp = encoder.doCmd(cFLCReadLockEvtFile, sectNumber, addr, null);
                if (resp == null)
                {
                    throw new LockReadException("Cannot read lock event bytes");
                }

                int nSectBytesReceived = resp.payload.Length;
                // Trailing bytes of a partial record still advance the offset but are not written.
                eventOffset += (ushort)nSectBytesReceived;
                int nEventsReceivedInSect = nSectBytesReceived / cFLEventSize;

                recLeftToRead -= nEventsReceivedInSect;

                if (nEventsReceivedInSect <= 0)
                {
                    throw new LockReadException("Cannot read lock event bytes");
                }

                int i = 0;
                while (i < nEventsReceivedInSect * cFLEventSize)
                {
                    ms.WriteByte(resp.payload[i++]);
                }
                firstRead = false;

            }
            return ms.ToArray();
        }

        public static Response ProcessConfigFile(Encoder encoder, byte[] configFile, IProgress updater)
        {
            // Message collects each packet's diagnostics; with an empty file the loop never runs
            // and Success stays false.
            Response response = new Response();
            response.Success = false;

            response.Message = "inside LockHelper::sendConfigFile, size: " + configFile.Length.ToString() + "\n";

            updater.UpdateProgress(0, 100);
            int offset = 0;
            while (offset < configFile.Length)
            {
                Response res = encoder.SendFirmwarePacket(cFLCSendLockFLFile, configFile, offset);

                response.Message = response.Message + "sendFirmwarePacket:\n";
                response.Message = response.Message + res.Message;
                response.Message = response.Message + "--end sendFirmwarePacket--\n";

                // The Encoder returns the next offset to send from, or a negative value on
                // failure.
                offset = res.IntResponse;

                if (offset < 0)
                {
                    string errMsg = "loading a config file failed, offset: " + offset;
                    response.Message = response.Message + errMsg + "\n";
                    return response;
                }
                int percent = (int)((double)offset / (double)configFile.Length * 100);

                updater.UpdateProgress(percent, 100);
                response.Success = true;
            }
            return response;
        }

        /// <summary>
        /// Layout: two-byte little-endian header length, a UTF-8 JSON header with servertime and
        /// configid, then records of one type byte, a four-byte little-endian length and the data.
        /// Any size that overruns returns false.
        /// </summary>
        public static bool SendConfiguration(Encoder encoder, byte[] configBytes, MasterMeta mm, IProgress updater)
        {
            if (configBytes.Length < 2)
            {
                return false;
            }
            int headerLen = Util.uint16_from_LE(configBytes, 0);
            // For example, header length 0x0040 needs at least 66 bytes, and records then begin at
            // offset 66.
            if (headerLen > configBytes.Length - 2)
            {
                return false;
            }
            byte[] headerBytes = new byte[headerLen];
            Array.Copy(configBytes, 2, headerBytes, 0, headerLen);
            String headerStr = System.Text.Encoding.UTF8.GetString(headerBytes, 0, headerBytes.Length);
            // JObject.Parse throws on malformed JSON; only the size checks here return false.
            JObject configjson = JObject.Parse(headerStr);
            JObject serverTime = (JObject)configjson["servertime"];
            uint configId = configjson.Value<uint>("configid");
            int readPointer = 2 + headerLen;
            // set Clock
            if (!KnobHelper.SetKnobClock(encoder, serverTime))
            {
                return false;
            }
            updater.UpdateProgress(0, 100);
            while (readPointer < configBytes.Length)
            {
                byte fileType = configBytes[readPointer];
                readPointer++;
                // After the type byte, four length bytes must remain.
                if (configBytes.Length - readPointer < 4)
                {
                    return false;
                }
                byte[] fileLenBytes = new byte[4];
                Array.Copy(configBytes, readPointer, fileLenBytes, 0, 4);
                uint fileLen = Util.uint32_from_LE(fileLenBytes, 0);
                readPointer += 4;
                // A record may not claim more bytes than remain in the container.
                if (fileLen > (uint)(configBytes.Length - readPointer))
                {
                    return false;
                }
                byte[] cmdData = new byte[fileLen];
                Array.Copy(configBytes, readPointer, cmdData, 0, (int)fileLen);

                // Every record is sent with the same lock file command, and the first failure
                // stops the loop.
                if (!ProcessFile(encoder, fileType, cmdData))
                {
                    return false;
                }

                readPointer = readPointer + (int)fileLen;
                // Progress counts container bytes consumed, header included.
                int percent = (int)(readPointer / (double)configBytes.Length * 100);
                updater.UpdateProgress(percent, 100);
            }

            // The config ID is stored only after every record was accepted.
            if (!SetLockConfigId(encoder, configId))
            {
                return false;
            }
            return true;
        }

        static bool ProcessFile(Encoder encoder, int fileType, byte[] file)
        {
            // Sends the whole file in one SendConfigFile call and returns its Success flag.
            return encoder.SendConfigFile(cFLCSendLockFLFile, file).Success;
        }

        public static bool SetLockGroupIDs(Encoder encoder, List<long> groupIDs)
        {
            // Eight slots of four little-endian bytes each: IDs beyond the eighth are ignored,
            // missing slots stay zero, and each long keeps only its low 32 bits, so [7] gives 07
            // 00 00 00 then 28 zero bytes.
            Byte[] groupIDBytes = new Byte[32];
            for (int gi = 0; gi < 8; gi++)
            {
                if (gi < groupIDs.Count)
                    Util.uint32_to_LE((uint)groupIDs[gi], groupIDBytes, gi * 4);
                else
                {
                    groupIDBytes[gi * 4] = 0;
                    groupIDBytes[gi * 4 + 1] = 0;
                    groupIDBytes[gi * 4 + 2] = 0;
                    groupIDBytes[gi * 4 + 3] = 0;
                }
            }
            // Only a missing response counts as failure.
            if (encoder.doCmd(cFLCConfigLock, cSetGroupID_Cfg, 0, groupIDBytes) == null)
            {
                throw new DeviceCmdFailedEx("Cannot set lock config id");
            }
            return true;
        }

        public static bool SetLockConfigId(Encoder encoder, uint configId)
        {
            Byte[] cID = new Byte[4];
            // The ID is written as four little-endian bytes; only a missing response fails.
            Util.uint32_to_LE(configId, cID, 0);

            if (encoder.doCmd(cFLCConfigLock, cSetConfigID_Cfg, 0, cID) == null)
            {
                throw new LockReadException("Cannot set lock config id");
            }
            return true;

        }

        public static bool MakeLockNew(Encoder encoder, MasterMeta masterMeta)
        {
            // Access Config Lock:  FOR MASTER PASSWORD access the lock and logs in automatically

            if (!VerifyLockMPW(encoder, masterMeta, false))
            {
                // Verification failed
                return false;
            }
            // Else use the 200 command to reset the fob ID table with the previous increments 
            //   ID still reset to zero
            if (encoder.doCmd(cFLCConfigLock, cResetFobID_Cfg, 0, null) == null)
            {
                throw new LockReadException("Cannot reset lock fob ids");
            }
            return true;

        }

        /// <summary>
        /// Sends the KCodeCount reset subcommand and fails only on a missing response.
        /// </summary>
        public static bool ResetFlashPointer(Encoder encoder)
        {
            if (encoder.doCmd(cFLCConfigLock, cResetKCodeCount_Cfg, 0, null) == null)
            {
                throw new LockReadException("Cannot reset lock flash pointer");
            }
            return true;
        }

        public static bool ClearLockMPW(Encoder encoder, MasterMeta masterMeta)
        {
            // sends commands to lock to make it read as new.
            // this could cause problems with already-registered flashfob
            // with the trade off that we can register already-registered flashfobs
            if (!MakeLockNew(encoder, masterMeta))
            {
                // Already verified MPW OR Verification failed
                return false;
            }
            // erase the master password assuming the lock has the masterpw

            {
                Byte[] oldPw = null;
                Byte[] oldId = null;

                if (masterMeta.MasterPW != null)
                {
                    oldPw = new Byte[masterMeta.MasterPW.Length];
                    Array.Copy(masterMeta.MasterPW, oldPw, masterMeta.MasterPW.Length);
                }
                if (masterMeta.AccessIDBytes != null)
                {
                    oldId = new Byte[masterMeta.AccessIDBytes.Length];
                    Array.Copy(masterMeta.AccessIDBytes, oldId, masterMeta.AccessIDBytes.Length);
                }

                // A fresh MasterMeta with a 4-byte access ID and an 8-byte password meets the
                // sizes VerifyLockMPW copies.
                MasterMeta erasePwMeta = new MasterMeta();
                erasePwMeta.AccessIDBytes = new Byte[4];
                erasePwMeta.MasterPW = new Byte[8];

                // erasePw has all zero bytes
                bool verifiedPw = VerifyLockMPW(encoder, erasePwMeta, true);
                // The && stops MakeLockNew from running unless that verification succeeded.
                bool erasedPw = verifiedPw && MakeLockNew(encoder, erasePwMeta);
                // False only when verification succeeded but the reset failed; a failed
                // verification still lets the method return true.
                if (!erasedPw && verifiedPw)
                {
                    return false;
                }
            }
            return true;
        }

        public static bool SetSaveLockClosedEvent(Encoder encoder, bool turnOn)
        {
            // Sends 1 to enable and 0 to disable; only a missing response fails.
            int val = turnOn ? 1 : 0;
            if (encoder.doCmd(cFLCConfigLock, cControlCloseEvent_Cfg, val, null) == null)
            {
                throw new LockReadException("Cannot enable/disable save close events");
            }
            return true;
        }

        public static bool setPadLockMode(Encoder encoder, bool turnOn)
        {
            // Enabling and disabling use two distinct subcommands rather than a flag value.
            int subCmd = turnOn ? cEnablePadLockMode_Cfg : cDisablePadLockMode_Cfg;
            if (encoder.doCmd(cFLCConfigLock, subCmd, 0, null) == null)
            {
                throw new LockReadException("Cannot enable/disable padlock mode");
            }
            return true;
        }

        public static bool setLockBLoadMPW(Encoder encoder, bool turnOn)
        {
            // Sends 1 to enable and 0 to disable; a missing response throws DeviceCmdFailedEx.
            int val = turnOn ? 1 : 0;
            if (encoder.doCmd(cFLCConfigLock, cControlLockBLoad_Cfg, val, null) == null)
            {
                throw new DeviceCmdFailedEx("Cannot enable/disable master password for lock boot load ");
            }
            return true;
        }

        public static bool setFlashBoxLEDFlash(Encoder encoder, bool turnOn)
        {
            // Inverted like the knob beep flags: turnOn sends 0.
            int val = turnOn ? 0 : 1; // opposite
            if (encoder.doCmd(cFLCConfigLock, cControlHBFlash_Cfg, val, null) == null)
            {
                throw new DeviceCmdFailedEx("Cannot enable/disable FlashBox LED Flash");
            }
            return true;
        }
    }
}
