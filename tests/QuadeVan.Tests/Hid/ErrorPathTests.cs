using System;
using EncoderDevice;
using QuadeVan.Encoders;
using QuadeVan.Fobs;
using QuadeVan.Fobs.Exceptions;
using QuadeVan.HID;
using QuadeVan.Knobs;
using QuadeVan.Knobs.Exceptions;
using QuadeVan.Locks;
using QuadeVan.Locks.Exceptions;
using Xunit;

namespace QuadeVan.Tests.Hid
{
    public class ErrorPathTests
    {
        static Bench Faulty(string device, string fault)
        {
            Bench bench = Bench.With(device);
            switch (fault)
            {
                case "no reply": bench.Device.DropReplies = int.MaxValue; break;
                case "corrupt reply": bench.Device.CorruptReplies = int.MaxValue; break;
                case "wrong device": bench.Device.WrongDevice = true; break;
                case "no device": bench.Device.Device = null; break;
            }
            return bench;
        }

        /// <summary>
        /// Probing gives up after its tries with DeviceCmdFailedEx, which the sync page shows;
        /// a helper's read sees no reply and raises its own read exception.
        /// </summary>
        [Theory]
        [InlineData("no reply")]
        [InlineData("corrupt reply")]
        [InlineData("wrong device")]
        [InlineData("no device")]
        public void AFaultyDeviceIsNotFound(string fault)
        {
            Bench bench = Faulty("fob", fault);
            Assert.Throws<DeviceCmdFailedEx>(() => EncoderHelper.getDeviceInfo(bench.Encoder, bench));
            Assert.Throws<FobReadException>(() => FobHelper.ReadFobInfo(Faulty("fob", fault).Encoder));
            Assert.Throws<LockReadException>(() => LockHelper.ReadLockInfo(Faulty("lock", fault).Encoder));
        }

        [Fact]
        public void AskingForTheOtherKindOfDeviceFails()
        {
            Bench bench = Bench.With("lock");

            Assert.Throws<DeviceCmdFailedEx>(() => EncoderHelper.getDeviceInfo(bench.Encoder, "fob", bench));
            Assert.Equal(6, bench.Device.Requests);
        }

        /// <summary>
        /// A lock of no known kind is asked for as often as a missing one, then not found.
        /// </summary>
        [Fact]
        public void ALockOfUnknownKindIsNotFound()
        {
            Bench bench = Bench.With("lock");
            bench.Device.Device.Config[0] = (byte)'X';

            Assert.Throws<DeviceCmdFailedEx>(() => bench.Ends(() => EncoderHelper.getDeviceInfo(bench.Encoder, "lock", bench)));
        }

        /// <summary>
        /// A status read that comes back empty, or a fob below firmware 3.00 that has none,
        /// raises the helper's read exception.
        /// </summary>
        [Fact]
        public void AnEmptyStatusIsAReadError()
        {
            Bench oldFob = new Bench(new DeviceUnit(UnitKind.Fob, 0x12C, 2, 9));
            Assert.Throws<FobReadException>(() => FobHelper.GetFobEventsBytes(oldFob.Encoder));

            Bench bench = Bench.With("lock");
            bench.Device.EmptyRepliesTo = 0x21;
            Assert.Throws<KnobReadException>(() => KnobHelper.GetKnobEventsBytes(bench.Encoder));

            bench.Device.EmptyRepliesTo = 0x31;
            Assert.Throws<LockReadException>(() => LockHelper.VerifyLockMPW(bench.Encoder, Bench.Master(40), true));
            Assert.Throws<LockReadException>(() => LockHelper.OpenLock(bench.Encoder, new byte[4], new byte[8], Bench.ServerTime()));
            Assert.Throws<LockReadException>(() => LockHelper.GetLockEventsBytes(bench.Encoder));
        }

        /// <summary>
        /// A reply that comes back corrupt is asked for again.
        /// </summary>
        [Fact]
        public void ACorruptReplyIsRetried()
        {
            Bench bench = Bench.With("fob");
            bench.Device.CorruptReplies = 2;

            Assert.Equal("F0000012C", FobHelper.ReadFobInfo(bench.Encoder).GetDeviceId());
        }

        [Fact]
        public void AClosedEncoderRaisesHIDIOException()
        {
            Bench bench = Bench.With("fob");
            bench.Encoder.Close();

            Assert.Throws<HIDIOException>(() => FobHelper.ReadFobInfo(bench.Encoder));
        }

        [Fact]
        public void FirmwareNotTakenEndsTheUpload()
        {
            Bench bench = Bench.With("fob");
            bench.Device.DropReplies = int.MaxValue;

            Assert.False(FobHelper.SendFirmwarePacket(bench.Encoder, new byte[131328], bench));
        }
    }
}
