using System;
using QuadeVan.Common;
using QuadeVan.Models.Helpers;
using QuadeVan.Models.HW;

namespace QuadeVan.HID
{
    /// <summary>
    /// The USB encoder. A command (command byte, sub-command, a 16-bit parameter and optional
    /// data) goes to the encoder itself (commands below 0x10) or through it to the fob, knob or
    /// lock held against it, and the reply comes back in the same report format.
    ///
    /// Report, 64 bytes both ways (all numbers little-endian):
    ///   0 command; 1 sub-command (request) or status (reply); 2 confirm status (reply);
    ///   3 sequence number of the exchange; 4-5 parameter (request) or address (reply);
    ///   6-7 total data length; 8 part index; 9 data bytes in this part; 10-61 data;
    ///   62-63 CRC-16 of bytes 0-61.
    /// Data longer than 52 bytes is split over several reports with the same sequence number.
    /// Reply status: 0 done, 1 refused, 2 no device on the encoder, 3 the device did not answer,
    /// 4 the device is of a kind the encoder cannot serve.
    /// </summary>
    public class Encoder
    {
        public const int cReportSize = 64;
        const int cPartDataSize = 52;
        const int cCrcOffset = 62;

        const int cQuickTimeoutMillis = 300;
        const int cTimeoutMillis = 2000;
        const int cMaxTries = 3;

        // firmware and file bytes sent per packet; a packet is the offset (4 bytes), the file
        // length (4 bytes) and then the bytes
        const int cPacketSize = 256;

        const int cFLCReadDriveStatus = 1;
        const int cReadConfig_Sta = 0;

        const int cStatusDone = 0;
        const int cStatusNoDevice = 2;
        const int cStatusNoAnswer = 3;
        const int cStatusWrongDevice = 4;

        private HIDConnection mConnection;
        private ICancellable mCancellable;
        private byte mSequence = 0;
        private FenmenexLongId mEncoderVid = null;

        public Encoder(HIDConnection connection, ICancellable cancellable)
        {
            mConnection = connection;
            mCancellable = cancellable;
        }

        /// <summary>
        /// The encoder's 8-byte id in hex.
        /// </summary>
        public string serialNumber
        {
            get
            {
                return Util.bytes2hex(GetEncoderVID().getEight(), false);
            }
        }

        public FenmenexLongId GetEncoderVID()
        {
            if (mEncoderVid == null)
            {
                FlashCmdResponse fcr = doCmd(cFLCReadDriveStatus, cReadConfig_Sta);
                if (fcr == null || fcr.payload.Length < 8)
                    throw new DeviceCmdFailedEx("Cannot read the encoder id");
                mEncoderVid = new FenmenexLongId(fcr.payload, 0);
            }
            return mEncoderVid;
        }

        public byte[] GetEncoderFenmenexIdFour()
        {
            return GetEncoderVID().getFour();
        }

        /// <summary>
        /// One try with a short wait, for probing: every fault raises its own exception.
        /// </summary>
        public FlashCmdResponse doCmdQuick(int cmd, int subCmd)
        {
            return Exchange(cmd, subCmd, 0, null, cQuickTimeoutMillis);
        }

        /// <summary>
        /// Retries an exchange that timed out or came back corrupt. Returns null when no good
        /// reply came (no device, no answer, a device of another kind); a command the device
        /// refuses raises DeviceCmdFailedEx.
        /// </summary>
        public FlashCmdResponse doCmd(int cmd, int subCmd, int param = 0, byte[] data = null)
        {
            for (int tries = 0; tries < cMaxTries; tries++)
            {
                mCancellable.CheckCancel(0);
                try
                {
                    return Exchange(cmd, subCmd, param, data, cTimeoutMillis);
                }
                catch (DeviceCmdTimeoutEx)
                {
                }
                catch (DeviceCorruptResponseEx)
                {
                }
                catch (DeviceAbsentEx)
                {
                    return null;
                }
                catch (WrongDeviceEx)
                {
                    return null;
                }
            }
            return null;
        }

        /// <summary>
        /// Sends the packet of bytes that starts at offset. IntResponse is the next offset the
        /// device asks for, or -1 when it did not take the packet.
        /// </summary>
        public Response SendFirmwarePacket(int cmd, byte[] bytes, int offset)
        {
            Response r = new Response();
            int length = Math.Min(cPacketSize, bytes.Length - offset);
            FlashCmdResponse fcr = null;
            if (offset >= 0 && length > 0)
            {
                byte[] packet = new byte[8 + length];
                Util.uint32_to_LE((uint)offset, packet, 0);
                Util.uint32_to_LE((uint)bytes.Length, packet, 4);
                Array.Copy(bytes, offset, packet, 8, length);
                try
                {
                    fcr = doCmd(cmd, 0, 0, packet);
                }
                catch (DeviceCmdFailedEx ex)
                {
                    r.Message = ex.Message + "\n";
                }
            }
            if (fcr == null || fcr.payload.Length < 4)
            {
                r.Success = false;
                r.IntResponse = -1;
                r.Message = r.Message + "packet at offset " + offset + " of " + bytes.Length + " not taken\n";
                return r;
            }
            r.IntResponse = (int)Util.uint32_from_LE(fcr.payload, 0);
            r.Message = "packet at offset " + offset + " taken, next offset " + r.IntResponse + "\n";
            return r;
        }

        /// <summary>
        /// Sends a whole file in packets; Success is false when a packet was not taken.
        /// </summary>
        public Response SendConfigFile(int cmd, byte[] file)
        {
            Response r = new Response();
            int offset = 0;
            while (offset < file.Length)
            {
                Response packet = SendFirmwarePacket(cmd, file, offset);
                r.Message = r.Message + packet.Message;
                if (packet.IntResponse <= offset)
                {
                    r.Success = false;
                    return r;
                }
                offset = packet.IntResponse;
            }
            return r;
        }

        public void Close()
        {
            mConnection.Close();
        }

        private FlashCmdResponse Exchange(int cmd, int subCmd, int param, byte[] data, int timeoutMillis)
        {
            byte sequence = ++mSequence;
            int total = data == null ? 0 : data.Length;
            int part = 0;
            do
            {
                int count = Math.Min(cPartDataSize, total - part * cPartDataSize);
                byte[] report = new byte[cReportSize];
                report[0] = (byte)cmd;
                report[1] = (byte)subCmd;
                report[3] = sequence;
                Util.uint16_to_LE((ushort)param, report, 4);
                Util.uint16_to_LE((ushort)total, report, 6);
                report[8] = (byte)part;
                report[9] = (byte)count;
                if (count > 0)
                    Array.Copy(data, part * cPartDataSize, report, 10, count);
                Util.uint16_to_LE(Util.Crc16(report, 0, cCrcOffset), report, cCrcOffset);
                mConnection.WriteReport(report);
                part++;
            } while (part * cPartDataSize < total);

            FlashCmdResponse fcr = null;
            int received = 0;
            part = 0;
            while (fcr == null || received < fcr.payload.Length)
            {
                byte[] report = mConnection.ReadReport(timeoutMillis);
                if (report == null)
                    throw new DeviceCmdTimeoutEx("No reply to command " + cmd + "/" + subCmd);
                if (Util.Crc16(report, 0, cCrcOffset) != Util.uint16_from_LE(report, cCrcOffset))
                    throw new DeviceCorruptResponseEx("Bad checksum in the reply to command " + cmd + "/" + subCmd);
                if (report[3] != sequence)
                    continue; // a late reply to an earlier exchange
                if (fcr == null)
                {
                    fcr = new FlashCmdResponse();
                    fcr.cmd = report[0];
                    fcr.status = report[1];
                    fcr.confirmStatus = report[2];
                    fcr.addr = Util.uint16_from_LE(report, 4);
                    fcr.payload = new byte[Util.uint16_from_LE(report, 6)];
                }
                int count = report[9];
                if (report[0] != cmd || report[8] != part || count > cPartDataSize
                    || received + count > fcr.payload.Length || (count == 0 && fcr.payload.Length > 0))
                    throw new DeviceCorruptResponseEx("Reply out of order for command " + cmd + "/" + subCmd);
                Array.Copy(report, 10, fcr.payload, received, count);
                received += count;
                part++;
            }

            switch (fcr.status)
            {
                case cStatusDone:
                    return fcr;
                case cStatusNoDevice:
                    throw new DeviceAbsentEx("No device on the encoder");
                case cStatusNoAnswer:
                    throw new DeviceCmdTimeoutEx("The device did not answer command " + cmd + "/" + subCmd);
                case cStatusWrongDevice:
                    throw new WrongDeviceEx("The device on the encoder cannot take command " + cmd + "/" + subCmd);
                default:
                    throw new DeviceCmdFailedEx("Command " + cmd + "/" + subCmd + " refused, status " + fcr.status);
            }
        }
    }
}
