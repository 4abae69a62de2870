/*
 * Puts one device on an EncoderStandIn, and for a lock its knob as well, then opens it through
 * HIDConnection as an Encoder. The same object is handed to the helpers as their cancel and
 * progress sink. That lets tests read LastPercent after an upload, and lets Ends stop a hung job
 * by setting the flag that CheckCancel throws on. The static factories give preset units, and
 * Bytes, Master and ServerTime give repeatable data.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using EncoderDevice;
using Newtonsoft.Json.Linq;
using QuadeVan.Common;
using QuadeVan.HID;
using QuadeVan.Models.API;
using QuadeVan.Models.Helpers;
using Xunit;

namespace QuadeVan.Tests.Hid
{
    /// <summary>
    /// The encoder stand-in with one device on it, opened as the program opens an encoder.
    /// </summary>
    class Bench : ICancellable, IProgress
    {
        public EncoderStandIn Device;
        public Encoder Encoder;
        /// <summary>
        /// Starts at -1 so a test can tell "no progress reported" apart from 0 percent.
        /// </summary>
        public int LastPercent = -1;
        private bool mCancelled;

        /// <summary>
        /// The knob stays null for a fob or FlashBox; only With("lock") supplies one.
        /// </summary>
        public Bench(DeviceUnit device, DeviceUnit knob = null) : this(new EncoderStandIn(0xE0C0DE01, device, knob))
        {
        }

        public Bench(EncoderStandIn device)
        {
            Device = device;
            // The Bench goes in as the Encoder's second argument, since it is both ICancellable
            // and IProgress.
            Encoder = new Encoder(new HIDConnection(Device), this);
        }

        public static DeviceUnit Fob()
        {
            DeviceUnit fob = new DeviceUnit(UnitKind.Fob, 0x12C, 3, 2);
            // Status words at 30 and 36 that ReadDeviceTests reads back as a battery voltage of
            // 1.8.
            Util.uint16_to_LE(900, fob.Status, 30);
            Util.uint16_to_LE(576, fob.Status, 36);
            return fob;
        }

        public static DeviceUnit DalvoTor()
        {
            return new DeviceUnit(UnitKind.DalvoTor, 0x0A0B0C0D, 3, 5);
        }

        public static DeviceUnit Knob()
        {
            DeviceUnit knob = new DeviceUnit(UnitKind.Knob, 0x77, 3, 1);
            Util.uint16_to_LE(900, knob.Status, 36);
            Util.uint16_to_LE(576, knob.Status, 40);
            // The same eight bytes the clock tests expect on a unit after a clock set with
            // ServerTime(); there the last byte has 0x80 added.
            new byte[] { 0x56, 0x34, 0x12, 0x25, 0x12, 3, 0x28, 68 }.CopyTo(knob.Status, 12);
            return knob;
        }

        public static DeviceUnit FlashBox()
        {
            DeviceUnit box = new DeviceUnit(UnitKind.FlashBox, 0x42, 3, 1);
            Util.uint16_to_LE(145, box.Status, 40);
            Util.uint16_to_LE(100, box.Status, 42);
            return box;
        }

        /// <summary>
        /// "fob", "lock" (a DalvoTor with its knob) or "box" (a FlashBox).
        /// </summary>
        public static Bench With(string device)
        {
            switch (device)
            {
                case "fob": return new Bench(Fob());
                case "lock": return new Bench(DalvoTor(), Knob());
                // Any other name, "box" included, gives a FlashBox; a knob alone is reached
                // through "lock".
                default: return new Bench(FlashBox());
            }
        }

        public static byte[] Bytes(int length, int seed)
        {
            // Byte i is (i*7+seed) mod 251, so Bytes(3, 60) is 60, 67, 74, and two seeds give
            // different data of the same length.
            return Enumerable.Range(0, length).Select(i => (byte)((i * 7 + seed) % 251)).ToArray();
        }

        public static MasterMeta Master(int seed)
        {
            // The access id uses seed+1 so that it does not start with the same bytes as the
            // password.
            return new MasterMeta() { MasterPW = Bytes(8, seed), AccessIDBytes = Bytes(4, seed + 1) };
        }

        public static JObject ServerTime(int month = 12)
        {
            return JObject.Parse("{\"Year\":2024,\"Month\":" + month + ",\"Day\":25,\"Hour\":12,\"Minute\":34," +
                "\"Second\":56,\"DayOfWeek\":3,\"UserTimezone\":68,\"IsDST\":1}");
        }

        /// <summary>
        /// Runs a device job that must end by itself: one still running after five seconds is
        /// cancelled at its next command, and the test fails.
        /// </summary>
        public T Ends<T>(Func<T> job)
        {
            Task<T> run = Task.Run(job);
            // The task is waited on through its wait handle for at most 5000 ms.
            bool ended = ((IAsyncResult)run).AsyncWaitHandle.WaitOne(5000);
            if (!ended)
                ForceCancel();
            Assert.True(ended, "the device job did not end");
            // GetResult rethrows the job's own exception rather than an AggregateException, so
            // Assert.Throws around Ends sees the helper's exception type.
            return run.GetAwaiter().GetResult();
        }

        public void CheckCancel(int maxWaitMillis = 0)
        {
            // maxWaitMillis is not looked at; the call throws only once ForceCancel has run.
            if (mCancelled)
                throw new OperationCanceledException();
        }

        public void ForceCancel()
        {
            mCancelled = true;
        }

        public void UpdateProgress(int progress, int total)
        {
            // Gives an integer percent: 50 of 200 gives 25, and the last packet, where progress
            // equals total, gives the 100 the upload tests check.
            LastPercent = progress * 100 / total;
        }
    }
}
