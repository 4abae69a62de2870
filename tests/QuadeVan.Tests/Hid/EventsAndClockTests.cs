using EncoderDevice;
using QuadeVan.Fobs;
using QuadeVan.Fobs.Exceptions;
using QuadeVan.Knobs;
using QuadeVan.Locks;
using QuadeVan.Locks.Exceptions;
using Xunit;

namespace QuadeVan.Tests.Hid
{
    public class EventsAndClockTests
    {
        /// <summary>
        /// Events past the first 64 KB come from page 1 of the event store.
        /// </summary>
        [Theory]
        [InlineData("lock", 7000)]
        [InlineData("knob", 7000)]
        [InlineData("fob", 7000)]
        public void EventsAreReadWhole(string device, int events)
        {
            Bench bench = Bench.With(device == "fob" ? "fob" : "lock");
            DeviceUnit unit = device == "knob" ? bench.Device.Knob : bench.Device.Device;
            byte[] stored = Bench.Bytes(events * 10, 2);
            unit.Events.AddRange(stored);

            byte[] read = device == "lock" ? LockHelper.GetLockEventsBytes(bench.Encoder)
                : device == "knob" ? KnobHelper.GetKnobEventsBytes(bench.Encoder)
                : FobHelper.GetFobEventsBytes(bench.Encoder);

            Assert.Equal(stored, read);
        }

        /// <summary>
        /// A device whose status counts events that its event reads do not give ends the read:
        /// the lock and fob raise their read exception, the knob gives no events.
        /// </summary>
        [Theory]
        [InlineData("lock", 0x37)]
        [InlineData("knob", 0x27)]
        [InlineData("fob", 0x17)]
        public void AnEmptyEventReplyEndsTheRead(string device, int readEvents)
        {
            Bench bench = Bench.With(device == "fob" ? "fob" : "lock");
            DeviceUnit unit = device == "knob" ? bench.Device.Knob : bench.Device.Device;
            unit.Events.AddRange(Bench.Bytes(50, 2));
            bench.Device.EmptyRepliesTo = readEvents;

            if (device == "lock")
                Assert.Throws<LockReadException>(() => bench.Ends(() => LockHelper.GetLockEventsBytes(bench.Encoder)));
            else if (device == "knob")
                Assert.Null(bench.Ends(() => KnobHelper.GetKnobEventsBytes(bench.Encoder)));
            else
                Assert.Throws<FobReadException>(() => bench.Ends(() => FobHelper.GetFobEventsBytes(bench.Encoder)));
        }

        /// <summary>
        /// The clock goes out in BCD, seconds first, the timezone with the DST bit; a date the
        /// device cannot take is not confirmed. A FlashBox takes the knob's clock command.
        /// </summary>
        [Theory]
        [InlineData("knob", 12, true)]
        [InlineData("fob", 12, true)]
        [InlineData("knob", 13, false)]
        [InlineData("fob", 13, false)]
        [InlineData("box", 12, true)]
        public void ClockIsSet(string device, int month, bool set)
        {
            Bench bench = Bench.With(device == "knob" ? "lock" : device);
            DeviceUnit unit = device == "knob" ? bench.Device.Knob : bench.Device.Device;
            byte[] before = unit.Clock;

            bool done = device == "fob" ? FobHelper.SetFobClock(bench.Encoder, Bench.ServerTime(month))
                : KnobHelper.SetKnobClock(bench.Encoder, Bench.ServerTime(month));

            Assert.Equal(set, done);
            Assert.Equal(set ? new byte[] { 0x56, 0x34, 0x12, 0x25, 0x12, 3, 0x28, 68 | 0x80 } : before, unit.Clock);
        }
    }
}
