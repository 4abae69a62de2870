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
            MasterMeta master = Bench.Master(10);

            Assert.True(FobHelper.VerifyFobMPW(bench.Encoder, master, true));
            Assert.Equal(master.MasterPW, bench.Device.Device.MasterPW);
            Assert.Equal(master.AccessIDBytes, bench.Device.Device.AccessID);
            Assert.True(FobHelper.HasFobMasterPW(bench.Encoder));

            Assert.False(FobHelper.VerifyFobMPW(bench.Encoder, Bench.Master(20), true));
            Assert.True(FobHelper.VerifyFobMPW(bench.Encoder, master, false));
        }

        [Fact]
        public void ClearFobMPWMakesTheFobNew()
        {
            Bench bench = Bench.With("fob");
            MasterMeta master = Bench.Master(10);
            FobHelper.VerifyFobMPW(bench.Encoder, master, true);

            Assert.False(FobHelper.ClearFobMPW(bench.Encoder, Bench.Master(30)));
            Assert.True(FobHelper.HasFobMasterPW(bench.Encoder));

            Assert.True(FobHelper.ClearFobMPW(bench.Encoder, master));
            Assert.False(FobHelper.HasFobMasterPW(bench.Encoder));
        }

        [Fact]
        public void LockMasterPasswordIsSetVerifiedAndTheLockMadeNew()
        {
            Bench bench = Bench.With("lock");
            DeviceUnit dalvotor = bench.Device.Device;
            MasterMeta master = Bench.Master(40);

            Assert.True(LockHelper.VerifyLockMPW(bench.Encoder, master, true));
            Assert.Equal(master.MasterPW, dalvotor.MasterPW);
            Util.uint16_to_LE(5, dalvotor.Config, 40); // fob ids loaded: programmed

            Assert.False(LockHelper.VerifyLockMPW(bench.Encoder, Bench.Master(50), true));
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
            LockHelper.VerifyLockMPW(bench.Encoder, current, true);
            Util.uint16_to_LE(5, bench.Device.Device.Config, 40); // fob ids loaded: programmed

            Assert.False(LockHelper.ClearLockMPW(bench.Encoder, server));
            Assert.True(LockHelper.ClearLockMPW(bench.Encoder, current));
            Assert.True(LockHelper.VerifyLockMPW(bench.Encoder, server, true));
            QuadeVan.Models.HW.LockConfigureType configure = LockHelper.ReadLockInfo(bench.Encoder).Configure;
            Assert.Equal(server.MasterPW, configure.masterPW);
            Assert.Equal(server.AccessIDBytes, configure.masterFobIDBytes);
        }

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

            Assert.True(LockHelper.SetLockGroupIDs(bench.Encoder, new List<long> { 11, 0xFFFFFFF0 }));
            Assert.True(LockHelper.SetLockConfigId(bench.Encoder, 1234));

            IDalvoTor dalvotor = LockHelper.GetDalvoTor(bench.Encoder);
            Assert.Equal(new uint[] { 11, 0xFFFFFFF0, 0, 0, 0, 0, 0, 0 }, dalvotor.GetGroupIDs());
            Assert.Equal(1234, dalvotor.GetConfigID());
        }

        [Theory]
        [InlineData(400)]
        [InlineData(1000)]
        public void ClearFobEventsRemovesEveryEvent(int events)
        {
            Bench bench = Bench.With("fob");
            bench.Device.Device.Events.AddRange(Bench.Bytes(events * 10, 1));

            Assert.True(FobHelper.ClearFobEvents(bench.Encoder));

            Assert.Equal(0, bench.Device.Device.EventCount);
        }
    }
}
