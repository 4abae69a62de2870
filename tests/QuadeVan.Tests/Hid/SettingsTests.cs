/*
 * Replays the device calls of a lock sync and a fob sync against the EncoderStandIn, and checks
 * each change by reading the device back. Before the calls, the test writes the operation bits on
 * the unit, or on the knob where there is one, so each setting starts opposite to what the sync
 * sets. That way, the helpers' return values alone cannot pass the test. The IDalvoTor from
 * GetDalvoTor is fetched again after each group of calls before its state is checked.
 */
using System.Collections.Generic;
using EncoderDevice;
using QuadeVan.Fobs;
using QuadeVan.Knobs;
using QuadeVan.Locks;
using QuadeVan.Models.API;
using QuadeVan.Models.Helpers;
using QuadeVan.Models.HW;
using Xunit;

namespace QuadeVan.Tests.Hid
{
    public class SettingsTests
    {
        /// <summary>
        /// The device calls of a lock sync in the program's order (settings check, clock, then
        /// configuration), each switch starting the other way; a re-read shows every change. A
        /// padlock is put in padlock mode and another lock taken out of it; a FlashBox takes the
        /// knob's switches itself and has the LED flash.
        /// </summary>
        [Theory]
        [InlineData("padlock", true, false)]
        [InlineData("lock", false, true)]
        [InlineData("box", true, false)]
        public void LockSyncSettingsAreReadBack(string device, bool dstReversed, bool beep)
        {
            // The two DalvoTors differ only in unit id; the assertions below need IsPadLock true
            // for 0x20000101 and false for 0x0A0B0C0D.
            Bench bench = device == "box" ? Bench.With("box")
                : new Bench(new DeviceUnit(UnitKind.DalvoTor, device == "padlock" ? 0x20000101u : 0x0A0B0C0Du, 3, 5), Bench.Knob());
            DeviceUnit unit = bench.Device.Device;
            // A FlashBox has no knob, so the knob switches are written on the box itself.
            DeviceUnit knob = bench.Device.Knob ?? unit;
            MasterMeta master = Bench.Master(70);
            LockHelper.VerifyLockMPW(bench.Encoder, master, true);
            Util.uint16_to_LE(3, unit.Config, 40); // fob ids loaded: programmed
            // Padlock mode is set only on the plain lock, so the padlock starts out of it and the
            // lock starts in it; the box starts out of it and stays there.
            unit.SetOperationBits((uint)LockOperationBitPosition.lPadlockMode, device == "lock");
            // Spring backward starts as the opposite of dstReversed, so SetDstReversed must flip
            // it.
            knob.SetOperationBits(device == "box" ? (uint)FlashBoxOperationBitPosition.lSpringBWard
                : (uint)KnobOperationBitPosition.kSpringBWard, !dstReversed);
            // The disable bit starts equal to beep, so SetKnobBeep(beep) must flip it for the
            // check further down.
            knob.SetOperationBits(device == "box" ? (uint)FlashBoxOperationBitPosition.lDisFOBeep
                : (uint)KnobOperationBitPosition.kDisFOBeep, beep);

            // VerifyLockSettings
            IDalvoTor dalvotor = LockHelper.GetDalvoTor(bench.Encoder);
            Assert.True(LockHelper.VerifyLockMPW(bench.Encoder, master, false));
            // The box is not a padlock and starts out of padlock mode, so only the DalvoTors need
            // setPadLockMode.
            Assert.Equal(device != "box", dalvotor.IsPadLock() != dalvotor.IsInPadLockMode());
            if (dalvotor.IsPadLock() != dalvotor.IsInPadLockMode())
                Assert.True(LockHelper.setPadLockMode(bench.Encoder, dalvotor.IsPadLock()));
            Assert.False(dalvotor.IsSaveLockCloseEvent());
            Assert.True(LockHelper.SetSaveLockClosedEvent(bench.Encoder, true));
            Assert.False(dalvotor.NeedsMPWToBootload());
            Assert.True(LockHelper.setLockBLoadMPW(bench.Encoder, true));
            Assert.False(dalvotor.GetDisableBeep());
            Assert.True(KnobHelper.SetKnobMasterBeep(bench.Encoder, false));

            // Fetched again, since the checks need the device's state after the calls above.
            dalvotor = LockHelper.GetDalvoTor(bench.Encoder);
            Assert.Equal(dalvotor.IsPadLock(), dalvotor.IsInPadLockMode());
            Assert.True(dalvotor.IsSaveLockCloseEvent());
            Assert.True(dalvotor.NeedsMPWToBootload());
            Assert.True(dalvotor.GetDisableBeep());
            Assert.True(dalvotor.IsVerified());

            // SetClock, then UpdateLockConfig
            Assert.True(KnobHelper.SetKnobClock(bench.Encoder, Bench.ServerTime()));
            Assert.True(KnobHelper.SetDstReversed(bench.Encoder, dstReversed));
            Assert.True(LockHelper.SetLockConfigId(bench.Encoder, 4321));
            Assert.True(LockHelper.SetLockGroupIDs(bench.Encoder, new List<long> { 8, 9 }));
            Assert.True(KnobHelper.SetKnobBeep(bench.Encoder, beep));
            // Only a FlashBox gets the LED flash call; the last assertions expect LedFlashOff on
            // the box alone.
            if (dalvotor.IsFlashBox())
                Assert.True(LockHelper.setFlashBoxLEDFlash(bench.Encoder, false));
            Assert.True(LockHelper.ProcessConfigFile(bench.Encoder, Bench.Bytes(300, 5), bench).Success);

            dalvotor = LockHelper.GetDalvoTor(bench.Encoder);
            Assert.Equal(beep, !dalvotor.GetDisableFOBeep()); // the status report's flash access beep
            // The box keeps the spring flag in its own configure block, while a DalvoTor keeps it
            // in its knob's.
            Assert.Equal(dstReversed, dalvotor.IsFlashBox() ? dalvotor.GetLockInfo().Configure.opMode.springBackward
                : dalvotor.GetKnobInfo().Configure.opMode.kSpringBWard);
            Assert.Equal(4321, dalvotor.GetConfigID());
            Assert.Equal(new uint[] { 8, 9, 0, 0, 0, 0, 0, 0 }, dalvotor.GetGroupIDs());
            Assert.Equal(Bench.Bytes(300, 5), unit.Files[0]);
            Assert.Equal(dalvotor.IsFlashBox(), unit.LedFlashOff);
            // The clock lands on the knob, or on the box itself, with the DST bit added to the
            // last byte.
            Assert.Equal(new byte[] { 0x56, 0x34, 0x12, 0x25, 0x12, 3, 0x28, 68 | 0x80 }, knob.Clock);
        }

        /// <summary>
        /// A fob sync: a blocked fob is unblocked and takes the DST switch; clearing a fob's
        /// configuration makes it new, so the server's master password can be set on it.
        /// </summary>
        [Fact]
        public void FobIsUnblockedAndClearedForTheServerMaster()
        {
            Bench bench = Bench.With("fob");
            MasterMeta current = Bench.Master(80);
            FobHelper.VerifyFobMPW(bench.Encoder, current, true);
            // Set directly on the device after the master, so the fob reads as blocked while still
            // holding its password.
            bench.Device.Device.SetOperationBits((uint)FobOperationBitPosition.fBlocked, true);

            // A blocked fob still verifies its master.
            Assert.True(FobHelper.VerifyFobMPW(bench.Encoder, current, false));
            Assert.True(FobHelper.ReadFobInfo(bench.Encoder).Configure.opMode.isBlocked);
            Assert.True(FobHelper.ClearBlockedFob(bench.Encoder));
            Assert.True(FobHelper.SetDstReversed(bench.Encoder, true));
            FobInfo fob = FobHelper.ReadFobInfo(bench.Encoder);
            Assert.False(fob.Configure.opMode.isBlocked);
            Assert.True(fob.Configure.opMode.fSpringBWard);
            // Unblocking and the DST switch leave the fob programmed.
            Assert.True(fob.IsProgrammed());

            MasterMeta server = Bench.Master(90);
            // The server's master fails while the fob still holds the current one.
            Assert.False(FobHelper.VerifyFobMPW(bench.Encoder, server, true));
            // Unlike ClearFobMPW, this clear takes no master, and it leaves the fob unprogrammed
            // so the set flag can take the server's master.
            Assert.True(FobHelper.ClearFobConfig(bench.Encoder));
            Assert.False(FobHelper.ReadFobInfo(bench.Encoder).IsProgrammed());
            Assert.True(FobHelper.VerifyFobMPW(bench.Encoder, server, true));
            Assert.Equal(server.MasterPW, FobHelper.ReadFobInfo(bench.Encoder).Configure.masterPW);
        }
    }
}
