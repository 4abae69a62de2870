// Stand-in for the USB encoder device: the stream of HID reports that QuadeVan.HID.Encoder writes
// and reads (a report id byte, then the 64-byte report that Encoder describes), answered by the
// encoder and the lock (with its knob), FlashBox or fob held against it.
using System;
using System.Collections.Generic;
using System.IO;
using QuadeVan.Models.Helpers;

namespace EncoderDevice
{
    public class EncoderStandIn : Stream
    {
        public const int cStatusDone = 0, cStatusRefused = 1, cStatusNoDevice = 2, cStatusNoAnswer = 3, cStatusWrongDevice = 4;

        const int cReportSize = 64;
        const int cPartDataSize = 52;
        const int cCrcOffset = 62;

        /// <summary>The encoder itself, and what is held against it (Device, and Knob with a DalvoTor).</summary>
        public DeviceUnit Self;
        public DeviceUnit Device;
        public DeviceUnit Knob;

        /// <summary>The next DropReplies requests get no reply; the next CorruptReplies replies
        /// go out with a damaged byte.</summary>
        public int DropReplies;
        public int CorruptReplies;
        /// <summary>Replies to this command go out with no payload, as from a damaged store.</summary>
        public int EmptyRepliesTo = -1;
        /// <summary>The device held against the encoder is of a kind the encoder cannot serve.</summary>
        public bool WrongDevice;
        /// <summary>Requests received whole.</summary>
        public int Requests;

        private Queue<byte[]> mReplies = new Queue<byte[]>();
        private byte[] mHeader;
        private List<byte> mData;
        private int mNextPart;
        private bool mClosed;

        public EncoderStandIn(uint encoderId, DeviceUnit device, DeviceUnit knob = null)
        {
            Self = new DeviceUnit(UnitKind.Encoder, encoderId, 1, 0);
            Device = device;
            Knob = knob;
        }

        public override bool CanRead { get { return true; } }
        public override bool CanWrite { get { return true; } }
        public override bool CanSeek { get { return false; } }
        public override bool CanTimeout { get { return true; } }

        /// <summary>
        /// Replies are made as a request comes in, so a read finding none waits no longer: it
        /// times out at once.
        /// </summary>
        public override int ReadTimeout { get; set; }

        public override int Read(byte[] buffer, int offset, int count)
        {
            if (mClosed)
                throw new ObjectDisposedException("EncoderStandIn");
            if (mReplies.Count == 0)
                throw new TimeoutException("No report from the encoder");
            byte[] report = mReplies.Dequeue();
            buffer[offset] = 0;
            Array.Copy(report, 0, buffer, offset + 1, Math.Min(cReportSize, count - 1));
            return Math.Min(cReportSize + 1, count);
        }

        /// <summary>
        /// Takes one report (report id first). A report with a bad checksum or out of order is
        /// dropped, as the encoder does; the last part of a request makes the reply.
        /// </summary>
        public override void Write(byte[] buffer, int offset, int count)
        {
            if (mClosed)
                throw new ObjectDisposedException("EncoderStandIn");
            if (count != cReportSize + 1)
                return;
            byte[] report = new byte[cReportSize];
            Array.Copy(buffer, offset + 1, report, 0, cReportSize);
            if (Util.Crc16(report, 0, cCrcOffset) != Util.uint16_from_LE(report, cCrcOffset))
                return;
            if (report[8] == 0)
            {
                mHeader = report;
                mData = new List<byte>();
                mNextPart = 0;
            }
            if (mHeader == null || report[8] != mNextPart || report[3] != mHeader[3])
                return;
            for (int i = 0; i < report[9]; i++)
                mData.Add(report[10 + i]);
            mNextPart++;
            if (mData.Count < Util.uint16_from_LE(mHeader, 6))
                return;

            Requests++;
            byte[] header = mHeader;
            mHeader = null;
            if (DropReplies > 0)
            {
                DropReplies--;
                return;
            }
            int param = Util.uint16_from_LE(header, 4);
            Reply reply = Answer(header[0], header[1], param, mData.ToArray());
            reply.Addr = param;
            if (header[0] == EmptyRepliesTo)
                reply.Payload = new byte[0];
            Send(header[0], header[3], reply);
        }

        private Reply Answer(int cmd, int subCmd, int param, byte[] data)
        {
            byte[] encoderFour = new byte[4];
            Array.Copy(Self.Config, 3, encoderFour, 0, 4);
            int family = cmd >> 4;
            if (family == 0)
                return Self.Answer(cmd, subCmd, param, data, encoderFour);
            if (Device == null)
                return new Reply(cStatusNoDevice);
            if (WrongDevice)
                return new Reply(cStatusWrongDevice);

            // fob commands are 0x10-0x1F, knob 0x20-0x2F, lock 0x30-0x3F; a device left
            // unaddressed does not answer. A FlashBox has no knob and takes the knob's
            // settings (clock, beep) itself.
            DeviceUnit unit = null;
            if (family == 1 && Device.Kind == UnitKind.Fob || family == 3 && Device.IsLock)
                unit = Device;
            else if (family == 2)
                unit = Knob != null || Device.Kind != UnitKind.FlashBox || (cmd & 0x0F) != 0 ? Knob : Device;
            if (unit == null)
                return new Reply(cStatusNoAnswer);
            return unit.Answer(cmd, subCmd, param, data, encoderFour);
        }

        private void Send(byte cmd, byte sequence, Reply reply)
        {
            int total = reply.Payload.Length;
            int part = 0;
            do
            {
                int count = Math.Min(cPartDataSize, total - part * cPartDataSize);
                byte[] report = new byte[cReportSize];
                report[0] = cmd;
                report[1] = (byte)reply.Status;
                report[2] = (byte)reply.Confirm;
                report[3] = sequence;
                Util.uint16_to_LE((ushort)reply.Addr, report, 4);
                Util.uint16_to_LE((ushort)total, report, 6);
                report[8] = (byte)part;
                report[9] = (byte)count;
                if (count > 0)
                    Array.Copy(reply.Payload, part * cPartDataSize, report, 10, count);
                Util.uint16_to_LE(Util.Crc16(report, 0, cCrcOffset), report, cCrcOffset);
                if (part == 0 && CorruptReplies > 0)
                {
                    CorruptReplies--;
                    report[10] ^= 0x5A;
                }
                mReplies.Enqueue(report);
                part++;
            } while (part * cPartDataSize < total);
        }

        protected override void Dispose(bool disposing)
        {
            mClosed = true;
            base.Dispose(disposing);
        }

        public override long Length { get { throw new NotSupportedException(); } }
        public override long Position { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
        public override void Flush() { throw new NotSupportedException(); }
        public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }
        public override void SetLength(long value) { throw new NotSupportedException(); }
    }
}
