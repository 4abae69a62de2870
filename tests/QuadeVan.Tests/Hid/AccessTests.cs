/*
 * Exercises the access calls of FobHelper and LockHelper against an EncoderStandIn: setting,
 * verifying and clearing master passwords, opening a lock, storing group and config ids, and
 * clearing fob events. Each test builds its own Bench, so no device state carries from one test to
 * the next. The lock tests first set a master with VerifyLockMPW(…, true), then write the fob-ids
 * word into the lock's config so it reads as programmed before the clear or make-new call under
 * test runs. Results are checked through the helpers' return values and directly on the
 * EncoderStandIn's DeviceUnit.
 */
using System.Collections.Generic;
using System.Linq;
using EncoderDevice;
using QuadeVan.Fobs;
using QuadeVan.Locks;
using QuadeVan.Models.API;
using QuadeVan.Models.Helpers;
using Xunit;

namespace QuadeVan.Tests.Hid
{
    public class AccessTests
    {
        /// <summary>
        /// A new fob takes the master password it is sent with the set bit; after that only the
        /// same password and access id verify.
        /// </summary>
        [Fact]
        public void FobMasterPasswordIsSetThenVerified()
        {
            Bench bench = Bench.With("fob");
            // Bench.Master(10) and Bench.Master(20) give different passwords and access ids,
            // because Bytes shifts every byte by the seed modulo 251.
            MasterMeta master = Bench.Master(10);

            Assert.True(FobHelper.VerifyFobMPW(bench.Encoder, master, true));
            // Checks the device unit itself and not only the helper's answer, so a set that merely
            // reported success would fail here.
            Assert.Equal(master.MasterPW, bench.Device.Device.MasterPW);
            Assert.Equal(master.AccessIDBytes, bench.Device.Device.AccessID);
            Assert.True(FobHelper.HasFobMasterPW(bench.Encoder));

            // Once the fob holds a password, the set flag does not replace it, so a different
            // master fails to verify.
            Assert.False(FobHelper.VerifyFobMPW(bench.Encoder, Bench.Master(20), true));
            // With set false the call only verifies, and the stored master still passes.
            Assert.True(FobHelper.VerifyFobMPW(bench.Encoder, master, false));
        }

        [Fact]
        public void ClearFobMPWMakesTheFobNew()
        {
            Bench bench = Bench.With("fob");
            MasterMeta master = Bench.Master(10);
            FobHelper.VerifyFobMPW(bench.Encoder, master, true);

            // Clearing needs the master the fob holds; a wrong one returns false and leaves the
            // password in place, as the next line checks.
            Assert.False(FobHelper.ClearFobMPW(bench.Encoder, Bench.Master(30)));
            Assert.True(FobHelper.HasFobMasterPW(bench.Encoder));

            Assert.True(FobHelper.ClearFobMPW(bench.Encoder, master));
            Assert.False(FobHelper.HasFobMasterPW(bench.Encoder));
        }

        [Fact]
        public void LockMasterPasswordIsSetVerifiedAndTheLockMadeNew()
        {
            Bench bench = Bench.With("lock");
            // Kept as a local so the config word can be written after the password is set.
            DeviceUnit dalvotor = bench.Device.Device;
            MasterMeta master = Bench.Master(40);

            Assert.True(LockHelper.VerifyLockMPW(bench.Encoder, master, true));
            Assert.Equal(master.MasterPW, dalvotor.MasterPW);
            // Written after the set call so MakeLockNew has a programmed lock to undo; the last
            // assertion then sees IsProgrammed go false.
            Util.uint16_to_LE(5, dalvotor.Config, 40); // fob ids loaded: programmed

            Assert.False(LockHelper.VerifyLockMPW(bench.Encoder, Bench.Master(50), true));
            // A wrong master cannot make the lock new either, mirroring the failed clear on a fob.
            Assert.False(LockHelper.MakeLockNew(bench.Encoder, Bench.Master(50)));
            Assert.True(LockHelper.MakeLockNew(bench.Encoder, master));
            Assert.False(LockHelper.ReadLockInfo(bench.Encoder).IsProgrammed());
        }

        /// <summary>
        /// A lock holding another master is cleared with that master (not with a wrong one) and
        /// then takes the server's, as the lock sync updates its access code.
        /// </summary>
        [Fact]
        public void ClearLockMPWLetsTheLockTakeTheServerMaster()
        {
            Bench bench = Bench.With("lock");
            MasterMeta current = Bench.Master(40);
            MasterMeta server = Bench.Master(45);
            // The lock holds the current master and is marked programmed before either clear is
            // tried.
            LockHelper.VerifyLockMPW(bench.Encoder, current, true);
            Util.uint16_to_LE(5, bench.Device.Device.Config, 40); // fob ids loaded: programmed

            Assert.False(LockHelper.ClearLockMPW(bench.Encoder, server));
            Assert.True(LockHelper.ClearLockMPW(bench.Encoder, current));
            // After the clear, the set flag lets the server's master in, and the configure block
            // read back holds both its password and its access id.
            Assert.True(LockHelper.VerifyLockMPW(bench.Encoder, server, true));
            QuadeVan.Models.HW.LockConfigureType configure = LockHelper.ReadLockInfo(bench.Encoder).Configure;
            Assert.Equal(server.MasterPW, configure.masterPW);
            Assert.Equal(server.AccessIDBytes, configure.masterFobIDBytes);
        }

        /// <summary>
        /// Each access request is scrambled with a seed of its own, so none is sent twice.
        /// </summary>
        [Fact]
        public void EachLockAccessHasItsOwnSeed()
        {
            // Built from the factory units directly so the Recorder sits between the encoder and
            // the devices.
            Recorder device = new Recorder(Bench.DalvoTor(), Bench.Knob());
            Bench bench = new Bench(device);
            MasterMeta master = Bench.Master(40);

            LockHelper.VerifyLockMPW(bench.Encoder, master, true);
            LockHelper.VerifyLockMPW(bench.Encoder, master, false);
            LockHelper.OpenLock(bench.Encoder, new byte[] { 1, 2, 3, 4 }, master.MasterPW, Bench.ServerTime());
            LockHelper.OpenLock(bench.Encoder, new byte[] { 1, 2, 3, 4 }, master.MasterPW, Bench.ServerTime());

            // the seed requests: lock status (0x31), get unit id (2); the seed is the parameter
            List<int> seeds = device.Reports.Where(r => r[0] == 0x31 && r[1] == 2).Select(r => r[4] | r[5] << 8).ToList();
            // Two verify calls and two opens give four seed requests in order; the pairs compared
            // are the first two and the last two.
            Assert.Equal(4, seeds.Count);
            Assert.NotEqual(seeds[0], seeds[1]);
            Assert.NotEqual(seeds[2], seeds[3]);
            // Both opens are given the lock's master as the code, and both are expected to count
            // on the device.
            Assert.Equal(2, device.Device.OpenCount);
        }

        /// <summary>
        /// Records each report the encoder writes, then passes it on so the device still answers.
        /// </summary>
        class Recorder : EncoderStandIn
        {
            public List<byte[]> Reports = new List<byte[]>();

            public Recorder(DeviceUnit device, DeviceUnit knob) : base(0xE0C0DE01, device, knob)
            {
            }

            public override void Write(byte[] buffer, int offset, int count)
            {
                // Drops the report's leading byte: a write of 65 bytes from offset 0 records bytes
                // 1 to 64, so r[0] in the test is the command byte named there.
                Reports.Add(buffer.Skip(offset + 1).Take(count - 1).ToArray());
                base.Write(buffer, offset, count);
            }
        }

        /// <summary>
        /// Bytes(8, 60) is 60, 67, 74, …; seed 61 shifts every byte by one, so no byte of the code
        /// matches, the box stays shut and OpenCount stays 0.
        /// </summary>
        [Theory]
        [InlineData(60, true)]
        [InlineData(61, false)]
        public void OpenLockOpensOnlyWithTheLocksCode(int codeSeed, bool opens)
        {
            Bench bench = Bench.With("box");
            bench.Device.Device.OpenCode = Bench.Bytes(8, 60);

            bool opened = LockHelper.OpenLock(bench.Encoder, new byte[] { 1, 2, 3, 4 }, Bench.Bytes(8, codeSeed), Bench.ServerTime());

            Assert.Equal(opens, opened);
            Assert.Equal(opens ? 1 : 0, bench.Device.Device.OpenCount);
        }

        [Fact]
        public void GroupAndConfigIdsAreStoredInTheLock()
        {
            Bench bench = Bench.With("lock");

            // The ids go in as longs and read back padded with zeros to eight slots; 0xFFFFFFF0
            // checks that a value above int's range comes back whole as a uint.
            Assert.True(LockHelper.SetLockGroupIDs(bench.Encoder, new List<long> { 11, 0xFFFFFFF0 }));
            Assert.True(LockHelper.SetLockConfigId(bench.Encoder, 1234));

            IDalvoTor dalvotor = LockHelper.GetDalvoTor(bench.Encoder);
            Assert.Equal(new uint[] { 11, 0xFFFFFFF0, 0, 0, 0, 0, 0, 0 }, dalvotor.GetGroupIDs());
            Assert.Equal(1234, dalvotor.GetConfigID());
        }

        /// <summary>
        /// A fob below firmware 3.00 reports no event count: one sector is cleared.
        /// </summary>
        [Theory]
        [InlineData(400, 3)]
        [InlineData(1000, 3)]
        [InlineData(400, 2)]
        public void ClearFobEventsRemovesEveryEvent(int events, int firmwareMajor)
        {
            // The fob is built here rather than by Bench.Fob so the firmware major comes from the
            // row; events take 10 bytes each, so 400 events are 4000 bytes and 1000 events are
            // 10000.
            Bench bench = new Bench(new DeviceUnit(UnitKind.Fob, 0x12C, firmwareMajor, 2));
            bench.Device.Device.Events.AddRange(Bench.Bytes(events * 10, 1));

            Assert.True(FobHelper.ClearFobEvents(bench.Encoder));

            Assert.Equal(0, bench.Device.Device.EventCount);
        }
    }
}
