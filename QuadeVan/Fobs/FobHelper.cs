/*
 * Drives a fob through an encoder. It reads the fob's config and status, verifies and clears its
 * master password, and clears its events, block state and config. It also sets the fob's clock,
 * config id and DST direction, streams boot firmware and config files, and downloads the event
 * log. Most routines start from ReadFobInfo, which sends the status command and, for firmware 300
 * and up, a second status read. A null doCmd reply is mostly turned into FobReadException, while a
 * confirm status other than Successful yields false. SendConfiguration sets the clock, sends each
 * file and then stamps the config id, in that order.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using QuadeVan.Helpers;
using QuadeVan.HID;
using QuadeVan.Models;
using QuadeVan.Models.API;
using QuadeVan.Models.HW;
using QuadeVan.Common;
using QuadeVan.Models.Helpers;
using QuadeVan.Fobs.Exceptions;

namespace QuadeVan.Fobs
{
    public class FobHelper
    {
        const int cFLCReadFobStatus = 17;
        const int cGetUnitID_Sta = 0x02;
        const int cReadStatus_Sta = 0x06;
        const int cFLCSendFobFLFile = 24;
        const int cFLCReadFobEvtFile = 23;
        const int cFLCConfigFob = 16;
        const int cClearConfig_Sta = 0x11;
        const int cSetRealTime_Cfg = 0x40;
        const int cSetMasterPW_Cfg = 0x32;
        const int cUnblockFob_Cfg = 0x34;
        const int cSetConfigID_Cfg = 12;
        const int cSetSpringBWard_Cfg = 15;
        const int cFLCSendFobBFile = 22;
        const int cFLCAccessFob = 18;
        const int cReadConfig_Sta = 0;
        const int cRemoveEvent_Cfg = 9;
        const int cFLEventSize = 10;
        /// <summary>
        /// Events that fit in a 4096-byte flash sector at 10 bytes each; integer division gives
        /// 409.
        /// </summary>
        const int cFlashEventPSector = 4096/cFLEventSize;
        /// <summary>
        /// Bytes of fob boot firmware to stream; the send loop runs until the returned offset
        /// reaches this size.
        /// </summary>
        const int cFobBootFileSize = 131328;
        const int cMaxIRDataSize = 2560;
        const int cFlashFobPID = 70;
        const int cVerifyMPW_Acc = 1;
        const int cFLADeviceID = 1;
        const int cFLTIrDADrive = 1;

        /// <summary>
        /// Returns null when either reply has an empty payload, and throws FobReadException when
        /// either reply is missing. Firmware below 300 yields a FobInfo whose Status is null, so
        /// callers must check Status before using it.
        /// </summary>
        public static FobInfo ReadFobInfo(HID.Encoder encoder)
        {
            FlashCmdResponse fcr = encoder.doCmd(cFLCReadFobStatus, cReadConfig_Sta);
            if ( fcr == null )                
                throw new FobReadException("Cannot read fob status");
            if ( fcr.payload.Length == 0 )
                return null; // something went wrong, should be useful header and config information.
            FobConfigureType fct = new FobConfigureType(fcr.payload);
            FobStatusType fst = null;

            if ( fct.vid.getFWDecimal() >= 300 )
            {
                fcr = encoder.doCmd(cFLCReadFobStatus, cReadStatus_Sta);
                if ( fcr == null )
                    throw new FobReadException();
                if ( fcr.payload.Length == 0 )
                    return null;
                fst = new FobStatusType(fcr.payload);
            }
            return new FobInfo(fct, fst);
        }

        public static bool HasFobMasterPW(HID.Encoder encoder)
        {            
            return HasFobMasterPW(ReadFobInfo(encoder));
        }

        public static bool HasFobMasterPW(FobInfo fobInfo)
        {
            return fobInfo.Configure.opMode.hasMasterPW;
        }

        /// <summary>
        /// First strips the password using the caller's credentials, then runs a second verify with
        /// setMPW true and a fresh MasterMeta (4-byte id and 8-byte password arrays), followed by a
        /// second MakeFobNew. Returns false if the first step fails, or if the second verify
        /// succeeds but the second MakeFobNew fails; a failed second verify still returns true.
        /// </summary>
        public static bool ClearFobMPW(HID.Encoder encoder, MasterMeta masterMeta)
        {
            if ( !FobHelper.MakeFobNew(encoder, masterMeta) )
                return false;

            // now clear the fob back to factory default.
            MasterMeta mmFactoryDefault = new MasterMeta();
            mmFactoryDefault.AccessIDBytes = new byte[4];
            mmFactoryDefault.MasterPW = new byte[8];
            bool successfulVerifyMPW = FobHelper.VerifyFobMPW(encoder, mmFactoryDefault, true);
            if ( !successfulVerifyMPW || !FobHelper.MakeFobNew(encoder, mmFactoryDefault) )
            {
                if ( successfulVerifyMPW ) // only show the failure if we recieved the acc verify.
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Goes ahead only when VerifyFobMPW reports the password verified. It then sends the
        /// set-master-password config command with no data; only a missing reply throws, and the
        /// confirm status is not checked.
        /// </summary>
        public static bool MakeFobNew(HID.Encoder encoder, MasterMeta masterMeta)
        {
            if ( !FobHelper.VerifyFobMPW(encoder, masterMeta, false) )
                return false;            

            if ( encoder.doCmd(cFLCConfigFob, cSetMasterPW_Cfg) == null )
                throw new FobReadException("Cannot clear fob mpw");

            return true;
        }

        /// <summary>
        /// Removes as many 409-event sectors as the stored events occupy, rounded up, with a
        /// minimum of one. A null FobInfo returns false, and a null Status falls back to one
        /// sector.
        /// </summary>
        public static bool ClearFobEvents(HID.Encoder encoder)
        {
            FobInfo fi = FobHelper.ReadFobInfo(encoder);
            int size = 1;
            if ( fi != null )
            {
                if ( fi.Status != null && fi.Status.eventCount > cFlashEventPSector )
                {
                    // Example: 1000 events gives 1000/409 = 2, and since 2*409 = 818 differs from
                    // 1000, 3 sectors are removed.
                    size = fi.Status.eventCount / cFlashEventPSector;
                    if ( size * cFlashEventPSector != fi.Status.eventCount )
                        size++;
                }
            }
            else
                return false;

            int sectorCount = size;
            // need to get byte value when sector count is negative
            if ( size < 0 )
                sectorCount = 256 - size;

            // The sector count is the argument of the remove-event config command; only a
            // Successful confirm status returns true.
            FlashCmdResponse fcr = encoder.doCmd(cFLCConfigFob, cRemoveEvent_Cfg, sectorCount);
            if ( fcr == null )
                throw new FobReadException("Cannot clear fob events");
            if ( fcr.confirmStatus == StatusCode_Cfm.Successful )
                return true;
            return false;
        }

        /// <summary>
        /// Streams each file in turn with the same send command. Each SendFirmwarePacket reply
        /// supplies the next offset, and progress is measured against the combined length of all
        /// files. Every packet's message is appended to r.Message between markers. An empty list
        /// sends nothing and returns Success true.
        /// </summary>
        public static Response ProcessConfigFiles(HID.Encoder encoder, List<byte[]> configFiles, IProgress updater)
        {
            Response r = new Response();
            r.Success = false;            
            updater.UpdateProgress(0, 100);

            int offsetTotal = 0;
            double totalLength = configFiles.Sum((byte[] file) => { return file.Length; });

            foreach ( byte[] file in configFiles )
            {
                int offset = 0;
                while ( offset < file.Length )
                {
                    Response sendFirmwarePacketResult = encoder.SendFirmwarePacket(cFLCSendFobFLFile, file, offset);
                    r.Message = r.Message + "sendFirmwarePacket:\n";
                    r.Message = r.Message + sendFirmwarePacketResult.Message;
                    r.Message = r.Message + "--end sendFirmwarePacket--\n";

                    // offsetTotal grows by how far this packet advanced. Example: files of 1000
                    // and 3000 bytes make a total of 4000; once the first file is done,
                    // offsetTotal is 1000 and progress is 25.
                    offsetTotal += sendFirmwarePacketResult.IntResponse - offset;
                    offset = sendFirmwarePacketResult.IntResponse;
                    // A negative offset ends the whole batch, and files after the failing one are
                    // not sent.
                    if ( offset < 0 )
                    {
                        string msg = "loading a config file failed, offset: " + offset.ToString();
                        r.Success = false;
                        r.Message = r.Message + msg + "\n";
                        return r;
                    }

                    int progress = (int)(((double)offsetTotal / totalLength) * 100.0);
                    updater.UpdateProgress(progress, 100);
                }
            }
            r.Success = true;
            return r;
        }

        // used to configure fw2.x
        public static Response ProcessConfigFile(HID.Encoder encoder, byte[] configFile, IProgress updater)
        {
            // Same packet loop for a single file, with progress measured against that file's
            // length. An empty file returns Success false, because the loop body never runs.
            Response r = new Response();
            r.Success = false;
            r.Message = "inside FobHelper::sendConfigFile, size: " + configFile.Length.ToString()+"\n";
            updater.UpdateProgress(0, 100);

            int offset = 0;
            while ( offset < configFile.Length )
            {
                Response sendFirmwarePacketResult = encoder.SendFirmwarePacket(cFLCSendFobFLFile, configFile, offset);
                r.Message = r.Message + "sendFirmwarePacket:\n";
                r.Message = r.Message + sendFirmwarePacketResult.Message;
                r.Message = r.Message + "--end sendFirmwarePacket--\n";

                offset = sendFirmwarePacketResult.IntResponse;
                if ( offset < 0 )
                {
                    string msg = "loading a config file failed, offset: " + offset.ToString();
                    r.Message = r.Message + msg + "\n";
                    return r;
                }

                int progress = (int) ( ((double)offset / (double)configFile.Length) * 100.0 );
                updater.UpdateProgress(progress, 100);
                r.Success = true;
            }
            return r;
        }

        // used to configure fw3.x
        public static bool SendConfiguration(HID.Encoder encoder, byte[] configArr, MasterMeta mm, IProgress updater)
        {
            // Layout: bytes 0-1 hold a little-endian header length n, and the next n bytes are
            // UTF-8 JSON with a servertime object and a configid number. The rest is a run of
            // entries, each a type byte, a 4-byte little-endian length and that many data bytes.
            // Example: n = 40 puts the first type byte at offset 42 and its data at 47.
            if ( configArr == null || configArr.Length < 2 )
                return false;

            // first two bytes represent length of rest of file including header (json data)
            int headerLen = Util.uint16_from_LE(configArr, 0);
            // Rejects a header length longer than the bytes after the length field, which keeps
            // the header copy in bounds.
            if ( headerLen > configArr.Length - 2 )
                return false;

            // +2 to skip header length bytes
            byte[] headerArr = new byte[headerLen];
            Array.Copy(configArr, 2, headerArr, 0, headerLen);            
            Newtonsoft.Json.Linq.JObject configHeader = Newtonsoft.Json.JsonConvert.DeserializeObject<Newtonsoft.Json.Linq.JObject>(new string( System.Text.Encoding.UTF8.GetChars(headerArr) ));
            Newtonsoft.Json.Linq.JObject serverTimeHeader = configHeader.Value<Newtonsoft.Json.Linq.JObject>("servertime");
            uint configIdHeader = configHeader.Value<uint>("configid");

            // The clock is set from servertime before any file is sent; if that fails, nothing
            // else is written.
            int offset = 2 + headerLen;

            // now use servertimedata for clock
            if ( !FobHelper.SetFobClock(encoder, serverTimeHeader) )
                return false;

            updater.UpdateProgress(0, 100);

            // now process each file
            while ( offset < configArr.Length )
            {
                // each file entry needs a type byte and a 4 byte length
                if ( configArr.Length - offset < 5 )
                    return false;

                // Each entry is read as the type byte, then the length, then a check of the length
                // against the bytes remaining, then a copy of the data.
                byte fileType = configArr[offset++];

                byte[] fileLenBytes = new byte[4];                
                Array.Copy(configArr, offset, fileLenBytes, 0, 4);                
                uint fileLen = Util.uint32_from_LE(fileLenBytes, 0);
                offset += 4;
                // Comparing as uint keeps a length with its top bit set from passing as a negative
                // int.
                if ( fileLen > (uint)(configArr.Length - offset) )
                    return false;
                byte[] file = new byte[fileLen];            
                Array.Copy(configArr, offset, file, 0, (int) fileLen);
                // A failed file send stops the run before the config id is written, so the fob
                // keeps its previous id.
                if ( !FobHelper.ProcessFile(encoder, fileType, file) )
                    return false;

                offset += (int) fileLen;

                int progress = (int) ( ((double)offset / (double)configArr.Length) * 100.0 );
                updater.UpdateProgress(progress, 100);
            }


            // the server gave us a config id for the fob to have after successful configure
            if ( !FobHelper.SetFobConfigId(encoder, configIdHeader) )
                return false;            
            return true;
        }

        private static bool ProcessFile(HID.Encoder encoder, int fileType, byte[] file)
        {
            // Sends the whole file in one SendConfigFile call, using the same command number as
            // the packet streams above.
            return encoder.SendConfigFile(cFLCSendFobFLFile, file).Success;
        }

        public static FirmwareVersion ReadFobFirmwareVersion(Encoder encoder)
        {
            return ReadFobFirmwareVersion(ReadFobInfo(encoder));
        }

        // Read firmware version from a fob info object returned from ReadFobInfo()
        public static FirmwareVersion ReadFobFirmwareVersion(FobInfo fobInfo)
        {            
            // Major and minor come from the version fields of the config's long id; no separate
            // read is made.
            var fw = fobInfo.Configure.vid;           
            return new FirmwareVersion(fw.firmwareMajor, fw.firmwareMinor);
        }

        public static bool SendFirmwarePacket(HID.Encoder encoder, byte[] firmware, IProgress updater)
        {      
            try 
            { 
                int offset = 0;
                updater.UpdateProgress(0, 100);
                // Same streaming as the drive routine, but with the fob boot command and size.
                // Example: offset 65664 of 131328 is 50 percent.
                while ( offset < cFobBootFileSize )
                {
                    offset = encoder.SendFirmwarePacket(cFLCSendFobBFile, firmware, offset).IntResponse;
                    if ( offset < 0 )
                        return false;

                    int progress = (int)(((double)offset / (double)cFobBootFileSize) * 100.0);
                    updater.UpdateProgress(progress, 100);
                }
                return true;
            }
            catch(Exception ex)
            { 
                throw ex;
            }
        }

        public static byte[] GetFobEventsBytes(HID.Encoder encoder)
        {
            // Downloads the event log in reply-sized chunks until eventCount events are counted,
            // writing only whole 10-byte events to the output. A missing status throws. An event
            // count outside 0 to 22904 is logged and returns a one-byte array.
            FobInfo fobInf = FobHelper.ReadFobInfo(encoder);
            if ( fobInf == null || fobInf.Status == null )
                throw new FobReadException("Cannot read fob status");
            int eventCount = fobInf.Status.eventCount;
            if ( eventCount < 0 || eventCount > 22904 )
            {
                SupportLog.log("Invalid event count was read.");
                return new byte[1];
            }

            // The capacity is only a starting size, and the stream grows if more bytes arrive.
            MemoryStream fobEventStream = new MemoryStream(128 + eventCount*cFLEventSize);
            int eventOffset = 0;
            int eventsRead = 0;

            while ( eventsRead < eventCount )
            {
                // The byte offset is split into a page byte (bits 16-23) and a 16-bit offset
                // within that page. Example: 70000 is 0x11170, which gives page 0x01 and offset
                // 0x1170.
                ushort currOffset_16 = (ushort)(eventOffset & 0xffff);
                Byte currP_8 = (Byte)(eventOffset >> 16 & 0xff);

                FlashCmdResponse fcr = encoder.doCmd(cFLCReadFobEvtFile, currP_8, currOffset_16);
                if ( fcr == null )
                    throw new FobReadException("Cannot read fob event bytes");

                // eventOffset advances by the full payload, while eventsRead counts only whole
                // events, so trailing bytes of a partial event are neither written nor read again.
                int bytesRead = fcr.payload.Length;
                // what I read is total data
                eventOffset += bytesRead;
                // eventOffset becomes new read offset
                bytesRead /= cFLEventSize;
                eventsRead += bytesRead; // return events read.
                
                // A reply under ten bytes adds no events and would leave the loop repeating the
                // same read, so it throws.
                if ( bytesRead <= 0 ) 
                    throw new FobReadException("Invalid payload length");                

                // dump to output stream
                int idx = 0;
                while ( idx < bytesRead*cFLEventSize )
                    fobEventStream.WriteByte(fcr.payload[idx++]);                                
            }
            return fobEventStream.ToArray();
        }

        public static bool HasFobUpdates(HID.Encoder encoder, FobMeta fobMeta)
        {
            return HasFobUpdates(ReadFobInfo(encoder), fobMeta);
        }

        /// <summary>
        /// True unless the fob's own config id, the meta's recorded fob id and the server id all
        /// match. Example: ids 7, 7, 8 give true; 7, 7, 7 give false.
        /// </summary>
        public static bool HasFobUpdates(FobInfo fobInfo, IFobMeta fobMeta)
        {
            var configIds = new List<int>();
            configIds.Add(fobInfo.Configure.configID);
            configIds.Add(fobMeta.GetFobConfigId());
            configIds.Add(fobMeta.GetServerConfigId());
            if ( (fobMeta.GetFobConfigId() != fobMeta.GetServerConfigId()) || 
                    (fobInfo.Configure.configID != fobMeta.GetServerConfigId() || (fobInfo.Configure.configID != fobMeta.GetFobConfigId())) )
                return true;
            return false;
        }

        // as of now, US3, only verified the MPW for appending mpw effects... we dont need it for clearFobMPW
        // without appending that effect, we are conducting acc_verification authentication coms as normal.
        public static bool VerifyFobMPW(HID.Encoder encoder, MasterMeta masterMeta, bool setMPW)
        {
            /*  handshake:    
                ENCODER -> FOB: 4 byte id request.
                FOB -> ENCODER: 4 byte id response.
                ENCODER -> FOB: 64 byte acc_vfy cmd.
                FOB -> ENCODER: status cmd response w/ mpw_verified status bit.
            */

            FobInfo fobInfo = ReadFobInfo(encoder);
            // Firmware below major 3 cannot run the handshake and returns false. A fob already in
            // master mode returns true with no exchange.
            if ( fobInfo.Configure.vid.firmwareMajor < 3 )
                return false;

            if ( fobInfo.Configure.opMode.isMaster )
                return true;

            // now we are verifying a not masterpw fob, do the handshake.

            // 2.) STATUS cmd request, which requests custom seed. (new address for seed purposes.) s1.
            // sample num, we need to change this every time to add randomness
            // first, request status to get custom seed -> seed1
            byte[] seedRandom = new byte[2];
            // Two bytes from the cryptographic generator form the seed, so each verify scrambles
            // the password differently.
            using ( var rng = System.Security.Cryptography.RandomNumberGenerator.Create() )
                rng.GetBytes(seedRandom);
            ushort seedValue = BitConverter.ToUInt16(seedRandom, 0);
            
            // Mirrors the request doCmd sends below: command 17, sub-command 2, two zero bytes,
            // then the seed in little-endian order. It is built only to compute the CRC.
            byte[] statusReq = new byte[6];
            statusReq[0] = cFLCReadFobStatus;
            statusReq[1] = cGetUnitID_Sta;
            statusReq[2] = 0;
            statusReq[3] = 0;
            byte[] seedBytes = new byte[2];
            Util.uint16_to_LE(seedValue, seedBytes, 0);
            statusReq[4] = seedBytes[0];
            statusReq[5] = seedBytes[1];

            // The CRC covers the 6-byte status request built with the same seedValue sent below.
            // The seed and CRC together form the 4-byte scramble seed, so the request bytes and
            // the doCmd call must use the same seed.
            ushort crc = Util.Crc16(statusReq, 0, 6);
            byte[] crcBytes = new byte[2];
            Util.uint16_to_LE(crc, crcBytes, 0);
            // only 4 bytes are used for seeding:
            byte[] seedFour = new byte[] { seedBytes[0], seedBytes[1], crcBytes[0], crcBytes[1] };

            // This request passes the seed to the fob; its reply is used for nothing beyond the
            // null check.
            FlashCmdResponse encoderIDFCR = encoder.doCmd(cFLCReadFobStatus, cGetUnitID_Sta, seedValue);
            if ( encoderIDFCR == null )
                throw new FobReadException("Failed to read fob status in verify mpw");
            
            // third, send access request with seed accordingly -> flashkey
            byte[] accRequestBytes = new byte[64+8];
            // encoder four, id
            byte[] encFourBytes = encoder.GetEncoderFenmenexIdFour();
            
            // The credential check comes after the seed request, so a MasterMeta missing either
            // array still costs one status exchange before returning false.
            if ( masterMeta.MasterPW == null || masterMeta.AccessIDBytes == null )
                return false;

            // Access request layout: bytes 0-3 hold the encoder id, 4-7 the access id, 12-19 the
            // clock data, 20-23 the status bits when setMPW, 24-31 the scrambled password and
            // 34-35 the second and minute. All other bytes stay zero.
            Array.Copy(encFourBytes, accRequestBytes, 4);
            Array.Copy(masterMeta.AccessIDBytes, 0, accRequestBytes, 4, 4);
            
            if ( setMPW )
            {
                // [20,21,22,23,24,25,26,27] -> mpw and status bits.
                int status = 1 << 8; // bit 8 is set_new_pw bit
                // 1 << 8 is 0x100, so bytes 20-23 become 00 01 00 00 in little-endian order.
                byte[] statusbits = new byte[4];
                Util.uint32_to_LE((uint)status,statusbits,0);
                Array.Copy(statusbits,0,accRequestBytes,20,4);
            }
            // mpw[8]
            byte[] mpw = new byte[masterMeta.MasterPW.Length];
            Array.Copy(masterMeta.MasterPW, mpw, masterMeta.MasterPW.Length);                      
            
            Util.scrambleFobCode(8,
                                 mpw,
                                 seedFour
                                );
            Array.Copy(mpw, 0, accRequestBytes, 24, 8);

            FenmenexRTCType currentRTC = FenmenexRTCType.getHexRTC();
            // We are hexing up the data:            
            accRequestBytes[35] = currentRTC.minute;
            accRequestBytes[34] = currentRTC.second;
            FenmenexRTCType.setToSeconds(currentRTC);
            // our FenmenexRTCType had to extract from the RTC class ^^^, so we reset this temp back to seconds, and now purely hex.            
            Array.Copy(currentRTC.data, 0, accRequestBytes, 12, 8);

            // The access reply is not checked; success is judged only by rereading status and
            // testing the master-password-verified bit.
            encoder.doCmd(cFLCAccessFob, cVerifyMPW_Acc, 0, accRequestBytes);

            fobInfo = ReadFobInfo(encoder);
            return fobInfo.Status.statusBits.masterPWVerified;
        }

        // process the returned json information as input data for the desired device.
        public static bool SetFobClock(HID.Encoder encoder, Newtonsoft.Json.Linq.JObject serverTime)
        {
            // Builds the 8-byte clock record in the order second, minute, hour, day, month, day of
            // week, year, timezone. All fields except day of week and timezone go through
            // Util.toBCD.
            byte year = 0, month = 0, day = 0, hour = 0, minute = 0, second = 0, servertimezone = 0, dayofweek = 0;
            // Year is stored relative to 1996, so 2024 becomes 28 before conversion.
            year = Util.toBCD((byte) (serverTime.Value<int>("Year")-1996));
            month = Util.toBCD((byte) serverTime.Value<int>("Month"));
            day = Util.toBCD((byte) serverTime.Value<int>("Day"));
            hour = Util.toBCD((byte) serverTime.Value<int>("Hour"));
            minute = Util.toBCD((byte) serverTime.Value<int>("Minute"));
            second = Util.toBCD((byte) serverTime.Value<int>("Second"));
            dayofweek = (byte) serverTime.Value<int>("DayOfWeek");

            servertimezone = (byte) serverTime.Value<int>("UserTimezone");
            // Bit 7 of the timezone byte flags DST. Example: timezone 5 with IsDST 1 gives 0x85.
            if ( (byte) serverTime.Value<int>("IsDST") == 1 )
                servertimezone |= 0x80;

            byte[] fobDateTimeBytes = new byte[8];
            fobDateTimeBytes[0] = second;
            fobDateTimeBytes[1] = minute;
            fobDateTimeBytes[2] = hour;
            fobDateTimeBytes[3] = day;
            fobDateTimeBytes[4] = month;
            fobDateTimeBytes[5] = dayofweek;
            fobDateTimeBytes[6] = year;
            fobDateTimeBytes[7] = servertimezone;

            FlashCmdResponse fcr = encoder.doCmd(cFLCConfigFob, cSetRealTime_Cfg, 0, fobDateTimeBytes);
            if ( fcr == null )
                throw new FobReadException("Cannot set fob clock");
            if ( fcr.confirmStatus == StatusCode_Cfm.Successful )
                return true;
            return false;
        }

        public static bool SetFobConfigId(HID.Encoder encoder, uint configId)
        {
            // Writes the id as 4 little-endian bytes; any non-null reply counts as success,
            // whatever its confirm status.
            byte[] configBytes = new byte[4];
            Util.uint32_to_LE(configId, configBytes, 0);
            if ( encoder.doCmd(cFLCConfigFob, cSetConfigID_Cfg, 0, configBytes) == null )
                throw new FobReadException("Cannot set fob config id");
            return true;
        }

        public static bool ClearBlockedFob(HID.Encoder encoder)
        {
            if ( encoder.doCmd(cFLCConfigFob, cUnblockFob_Cfg) == null)
                throw new FobReadException("Cannot set unblock fob");            
            return true;
        }

        public static bool SetDstReversed(HID.Encoder encoder, bool isReversed)
        {
            // The command argument is 1 when reversed and 0 otherwise; as with the other
            // single-command setters, only a missing reply throws.
            if ( encoder.doCmd(cFLCConfigFob, cSetSpringBWard_Cfg, isReversed ? 1 : 0) == null )
                throw new FobReadException("Cannot set dst reversed");
            return true;
        }

        public static bool ClearFobConfig(HID.Encoder encoder)
        {
            if ( encoder.doCmd(cFLCConfigFob, cClearConfig_Sta) == null )
                throw new FobReadException("Cannot clear fob config");
            return true;
        }
    }
}
