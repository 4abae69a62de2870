/*
 * Reads fob, lock and FlashBox info through the helpers and checks the decoded ids, firmware
 * numbers, event counts, voltages and clock. It then counts the requests getDeviceInfo makes while
 * probing for whatever sits on the encoder.
 */
using EncoderDevice;
using QuadeVan.Encoders;
using QuadeVan.Fobs;
using QuadeVan.Locks;
using QuadeVan.Models.HW;
using Xunit;

namespace QuadeVan.Tests.Hid
{
    public class ReadDeviceTests
    {
        [Fact]
        public void ReadFobInfoGivesConfigAndStatus()
        {
            Bench bench = Bench.With("fob");
            bench.Device.Device.Events.AddRange(Bench.Bytes(30, 1));

            FobInfo info = FobHelper.ReadFobInfo(bench.Encoder);

            Assert.Equal("F0000012C", info.GetDeviceId());
            // The fob was built with firmware 3 and 2, read back as 302; likewise the lock's 3 and
            // 5 and the knob's 3 and 1 give 305 and 301 below.
            Assert.Equal(302, info.Configure.vid.getFWDecimal());
            // The 30 event bytes are three events of 10 bytes each.
            Assert.Equal(3, info.Status.eventCount);
            Assert.Equal(1.8, info.getBatteryVoltage(), 3);
        }

        [Fact]
        public void GetDalvoTorReadsTheLockAndItsKnob()
        {
            Bench bench = Bench.With("lock");

            IDalvoTor dalvotor = LockHelper.GetDalvoTor(bench.Encoder);

            Assert.True(dalvotor.IsDalvoTor());
            // An id is the unit number as eight hex digits behind a letter: 0x0A0B0C0D gives
            // e0A0B0C0D, and the knob's 0x77 gives E00000077.
            Assert.Equal("e0A0B0C0D", dalvotor.GetLockShortSerial());
            Assert.Equal("E00000077", dalvotor.GetKnobShortSerial());
            Assert.Equal(305, dalvotor.GetLockFirmwareDecimal());
            Assert.Equal(301, dalvotor.GetKnobFirmwareDecimal());
            Assert.False(dalvotor.IsOldLockFirmware());
            Assert.Equal(1.8, dalvotor.GetBatteryVoltage(), 3);
            // This time comes from the bytes Bench.Knob put in the knob's status.
            Assert.Equal("2024-12-25 12:34:56", dalvotor.GetTimeStrUTC());
            Assert.Equal(1, dalvotor.GetTimezoneOffset());
            // An image of cLockBootFileSize bytes passes whatever its contents, all zeros here.
            Assert.True(dalvotor.IsValidFirmware(new byte[LockHelper.cLockBootFileSize]));
        }

        [Fact]
        public void GetDalvoTorReadsAFlashBoxWithoutKnob()
        {
            Bench bench = Bench.With("box");

            IDalvoTor box = LockHelper.GetDalvoTor(bench.Encoder);

            Assert.True(box.IsFlashBox());
            Assert.Equal(LockType.FlashBox, box.GetLockType());
            // A FlashBox has no knob, so there is no knob version to read.
            Assert.Null(box.GetKnobVid());
            // Read from the box's own status words at 40 and 42.
            Assert.Equal(5.679, box.GetBatteryVoltage(), 3);
        }

        /// <summary>
        /// Probing starts with the fob command; a lock does not answer it, so the probe times out
        /// and the lock command is tried. A first probe that gets no reply at all is retried the
        /// same way.
        /// </summary>
        [Theory]
        [InlineData("fob", 0, DeviceTypes.Fob, "F0000012C", 1)]
        [InlineData("lock", 0, DeviceTypes.Lock, "e0A0B0C0D", 2)]
        [InlineData("box", 0, DeviceTypes.Lock, "e00000042", 2)]
        [InlineData("fob", 1, DeviceTypes.Fob, "F0000012C", 3)]
        [InlineData("lock", 1, DeviceTypes.Lock, "e0A0B0C0D", 2)]
        public void GetDeviceInfoFindsWhatIsOnTheEncoder(string device, int dropped, DeviceTypes type, string id, int probes)
        {
            Bench bench = Bench.With(device);
            // Dropped replies hit the first requests. With one dropped, the fob's lost first probe
            // is followed by more, three probes in all; a lock ignores the fob probe anyway, so
            // its count stays at two.
            bench.Device.DropReplies = dropped;

            DeviceInfo info = EncoderHelper.getDeviceInfo(bench.Encoder, bench);

            Assert.Equal(type, info.GetDeviceType());
            Assert.Equal(id, info.GetDeviceId());
            Assert.NotNull(info.GetStatus());
            // each probe, then the status read of firmware above 3.00
            Assert.Equal(probes + 1, bench.Device.Requests);
        }
    }
}
