/*
 * Static helpers that drive a knob through an Encoder. Each one sends a numbered command and
 * subcommand pair with doCmd and reads the FlashCmdResponse it returns. ReadKnobInfo joins a
 * configuration read and a status read into a KnobInfo. GetKnobEventsBytes uses that result to
 * learn how many event records to fetch in chunks. The setters pack their arguments into the
 * integer parameter or a byte buffer, and a null response counts as failure and throws. Firmware
 * upload keeps passing the current offset to Encoder.SendFirmwarePacket, which returns the next
 * offset.
 */
using System;
using System.IO;
using System.Linq;
using QuadeVan.Common;
using QuadeVan.HID;
using QuadeVan.Knobs.Exceptions;
using QuadeVan.Models.Helpers;
using QuadeVan.Models.HW;
using Newtonsoft.Json.Linq;

namespace QuadeVan.Knobs { 
    public class KnobHelper
    {
        /// <summary>
        /// Constants with the cFLC prefix are command codes and those with _Sta or _Cfg suffixes
        /// are subcommands; they form the first two arguments of doCmd.
        /// </summary>
        const int cFLCReadKnobStatus = 0x21;

        const int cReadConfig_Sta = 0x00;

        const int cReadStatus_Sta = 0x06;

        const int cFLCConfigKnob = 0x20;
        const int cControlBeep_Cfg = 69;
        const int cControlFOpenBeep_Cfg = 70;
        const int cSetRealTime_Cfg = 64;
        const int cRemoveEvent_Cfg = 9;

        const int cFLCReadKnobEvtFile = 39;
        /// <summary>
        /// Each event record is 10 bytes, and chunks read from the device are cut down to whole
        /// multiples of this.
        /// </summary>
        const int cFLEventSize = 10;

        /// <summary>
        /// The firmware upload loop runs until the offset reaches this size, whatever the length of
        /// the array passed in.
        /// </summary>
        const int cKnobBootFileSize = 131328;
        const int cMaxIRDataSize = 64 * 40;
        const int cFLCSendKnobBFile = 38;

        const int cSetSpringBWard_Cfg = 15;

        /// <summary>
        /// Returns null when the device answers with an empty payload and throws KnobReadException
        /// when there is no response, so callers must handle both outcomes.
        /// </summary>
        public static KnobInfo ReadKnobInfo(Encoder encoder)
        {
            FlashCmdResponse resp = encoder.doCmd(cFLCReadKnobStatus, cReadConfig_Sta);

            if (resp == null)
            {
                throw new KnobReadException("Cannot read knob status");
            }
            else if (resp.payload.Length == 0)
            {
                return null;
            }
            KnobConfigureType knobConfig = new KnobConfigureType(resp.payload);
            KnobStatusType knobStatus = null;
            // Firmware 300 and above reports status under its own subcommand, so a second round
            // trip is made; older firmware appends status to the configuration reply.
            if (knobConfig.vid.getFWDecimal() >= 300)
            {

                resp = encoder.doCmd(cFLCReadKnobStatus, cReadStatus_Sta);
                if (resp == null)
                {
                    throw new KnobReadException();
                }
                else if (resp.payload.Length == 0)
                {
                    return null;
                }
                knobStatus = new KnobStatusType(resp.payload);
            }
            else // firmware < 300
            {
                // Status starts after 32 configuration bytes. For example, a 90-byte reply gives
                // statusLen 58 and copies bytes 32..89, and any reply under 84 bytes throws.
                int statusLen = resp.payload.Length - 32;
                if (statusLen < 52)
                    throw new DeviceCmdFailedEx("Truncated status response from dalvotor");
                Byte[] statusSlice = new Byte[statusLen];
                Array.Copy(resp.payload, 32, statusSlice, 0, statusLen);
                knobStatus = new KnobStatusType(statusSlice);
            }

            return new KnobInfo(knobConfig, knobStatus);
        }

        /// <summary>
        /// Reads integer fields from the serverTime JSON and BCD-encodes all of them except weekday
        /// and zone. It sends eight bytes and returns true only when confirmStatus equals
        /// Successful, false for any other confirmation.
        /// </summary>
        public static bool SetKnobClock(Encoder encoder, JObject serverTime)
        {
            Byte m;
            Byte s;
            Byte hr;
            Byte d;
            Byte mo;
            Byte dow;
            Byte yr_since96;
            Byte zoneDST;
            m = s = hr = d = mo = dow = yr_since96 = zoneDST = 0;
            int cnt = 0;
            // The year is sent as an offset from 1996, so 2024 becomes 28 before BCD conversion;
            // the byte cast keeps only the low 8 bits of the offset.
            yr_since96 = Util.toBCD((Byte)(serverTime.Value<int>("Year") - 1996));
            mo = Util.toBCD((Byte)serverTime.Value<int>("Month"));
            d = Util.toBCD((Byte)serverTime.Value<int>("Day"));
            hr = Util.toBCD((Byte)serverTime.Value<int>("Hour"));
            m = Util.toBCD((Byte)serverTime.Value<int>("Minute"));
            s = Util.toBCD((Byte)serverTime.Value<int>("Second"));
            dow = (Byte)serverTime.Value<int>("DayOfWeek");

            // The top bit of the zone byte marks daylight saving, so zone 5 with IsDST 1 becomes
            // 0x85; a zone value must fit in 7 bits not to overlap that flag.
            zoneDST = (Byte)serverTime.Value<int>("UserTimezone");
            if ((Byte)serverTime.Value<int>("IsDST") == 1)
            {
                zoneDST |= (1 << 7);
            }

            // The byte order second, minute, hour, day, month, weekday, year, zone is the layout
            // the config command receives.
            Byte[] cmdData = new Byte[8];
            cmdData[cnt++] = s;
            cmdData[cnt++] = m;
            cmdData[cnt++] = hr;
            cmdData[cnt++] = d;
            cmdData[cnt++] = mo;
            cmdData[cnt++] = dow;
            cmdData[cnt++] = yr_since96;
            cmdData[cnt++] = zoneDST;

            FlashCmdResponse response = encoder.doCmd(cFLCConfigKnob, cSetRealTime_Cfg, 0, cmdData);

            if (response == null)
            {
                throw new KnobReadException("Cannot set knob clock");
            }
            else if (response.confirmStatus == StatusCode_Cfm.Successful)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Each Encoder.SendFirmwarePacket call returns the next offset in IntResponse, and a
        /// negative value ends the upload with false. Any exception also yields false. For example,
        /// offset 65664 reports 50 percent.
        /// </summary>
        public static bool SendFirmwarePacket(Encoder encoder, byte[] firmware, IProgress updater)
        {
            try
            {
                int offset = 0;
                updater.UpdateProgress(0, 100);
                while (offset < cKnobBootFileSize)
                {
                    offset = encoder.SendFirmwarePacket(cFLCSendKnobBFile, firmware, offset).IntResponse;
                    if (offset < 0)
                    {
                        return false;
                    }
                    int percent = (int)((double)offset / cKnobBootFileSize * 100);

                    updater.UpdateProgress(percent, 100);
                }
                return true;
            }
            catch (Exception)
            {

                return false;
            }
        }

        /// <summary>
        /// The flag is inverted, so turnOn sends 0; a missing response throws DeviceCmdFailedEx,
        /// and only a Successful confirmation returns true.
        /// </summary>
        public static bool SetKnobMasterBeep(Encoder encoder, bool turnOn)
        {
            int flag = turnOn ? 0 : 1; // opposite
            FlashCmdResponse resp = encoder.doCmd(cFLCConfigKnob, cControlBeep_Cfg, flag, null);
            if (resp == null)
            {
                throw new DeviceCmdFailedEx("Cannot set knob beep");
            }
            else if (resp.confirmStatus == StatusCode_Cfm.Successful)
            {
                return true;
            }
            return false;

        }

        /// <summary>
        /// Uses the same inverted flag as SetKnobMasterBeep but a different subcommand, and a
        /// missing response throws KnobReadException.
        /// </summary>
        public static bool SetKnobBeep(Encoder encoder, bool turnOn)
        {
            int flag = turnOn ? 0 : 1; // opposite
            FlashCmdResponse resp = encoder.doCmd(cFLCConfigKnob, cControlFOpenBeep_Cfg, flag, null);

            if (resp == null)
            {
                throw new KnobReadException("Cannot set knob beep");
            }
            else if (resp.confirmStatus == StatusCode_Cfm.Successful)
            {
                return true;
            }
            return false;

        }

        /// <summary>
        /// Only a missing response counts as failure; confirmStatus is not examined, so any answer
        /// returns true.
        /// </summary>
        public static bool SetDstReversed(Encoder encoder, bool isReversed)
        {
            if (encoder.doCmd(cFLCConfigKnob, cSetSpringBWard_Cfg, (isReversed) ? 1 : 0, null) == null)
            {
                throw new KnobReadException("Cannot set dst reversed");
            }
            return true;
        }

        /// <summary>
        /// Chunks are requested from sector 0, address 0, onward, advancing a running byte offset.
        /// Its bits above 16 give the sector and its low 16 bits the address. Returns null for an
        /// out-of-range count or for a chunk without a whole record.
        /// </summary>
        public static byte[] GetKnobEventsBytes(Encoder encoder)
        {
            KnobInfo knobInfo = ReadKnobInfo(encoder);
            if (knobInfo == null)
            {
                throw new KnobReadException("Cannot read knob status");
            }
            short lenRecs = knobInfo.Status.eventCount;
            // Negative counts and counts above 22904 return null without any event read.
            if (lenRecs < 0 || lenRecs > 22904)
            {
                return null;
            }
            // The capacity is only an initial size; the stream grows if more bytes arrive.
            MemoryStream ms = new MemoryStream(128 + lenRecs * cFLEventSize);
            ushort addr;
            int eventOffset = 0; // 10-byte event offset
            byte sectNumber;
            byte sectOffset = 0;

            int recLeftToRead = lenRecs;

            eventOffset = 0;    // 10-byte event offset
            sectOffset = 0;     // byte offset within 4080-byte sector

            bool firstRead = true;

            // The loop stops once the records received cover the count. A final chunk may hold
            // more records than remain, and all of them are kept.
            while (recLeftToRead > 0)
            {
                // On the first pass both values are zero, the same result the else branch would
                // give for offset 0.
                if (firstRead)
                {
                    sectNumber = sectOffset;
                    addr = (ushort)eventOffset;
                }
                else
                {
                    // For example, after 70000 bytes (0x11170) the next request uses sector 1 and
                    // address 0x1170.
                    sectNumber = (byte)((eventOffset >> 16) & 0xff);
                    addr = (ushort)(eventOffset & 0xffff);
                }
                FlashCmdResponse resp = encoder.doCmd(cFLCReadKnobEvtFile, sectNumber, addr, null);
                if (resp == null)
                {
                    throw new KnobReadException("Cannot read lock event bytes");
                }

                int nSectBytesReceived = resp.payload.Length;
                // The offset advances by every received byte, including any trailing partial
                // record.
                eventOffset += (ushort)nSectBytesReceived;
                int nEventsReceivedInSect = nSectBytesReceived / cFLEventSize;

                recLeftToRead -= nEventsReceivedInSect;

                // Checked after the subtraction: a chunk shorter than 10 bytes makes the whole
                // read return null.
                if (nEventsReceivedInSect <= 0)
                {
                    return null;
                }

                int i = 0;
                // Only whole records are copied; a 4085-byte chunk yields 408 records, 4080 bytes
                // written, while the offset still moves by 4085.
                while (i < nEventsReceivedInSect * cFLEventSize)
                {
                    ms.WriteByte(resp.payload[i++]);
                }

                firstRead = false;
            }
            return ms.ToArray();
        }

    }
}
