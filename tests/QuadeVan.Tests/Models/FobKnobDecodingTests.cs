/*
 * Builds fob and knob configure and status blocks byte by byte with the Layout helpers, wraps them
 * in FobInfo and KnobInfo, and checks that each field and flag is read from the offset it was
 * written to. Fob and Knob take the operation word, the status word and the two voltage readings
 * as arguments, so each test varies only those and keeps the other fields fixed. The two status
 * layouts differ: the fob keeps its battery and reference readings at offsets 30 and 36, the knob
 * at 36 and 40.
 */
using QuadeVan.Models.HW;
using Xunit;

namespace QuadeVan.Tests.Models
{
    public class FobKnobDecodingTests
    {
        private static FobInfo Fob(int opBits, int statusBits, int battVolt, int refVolt)
        {
            // Each field gets a distinct value, such as an accessID with four different bytes and
            // eight rising password bytes, so a wrong offset or byte order shows up as a mismatch.
            byte[] c = Layout.Block(85, 'F', 2, 7);
            Layout.U32(c, 8, 0x0A0B0C0D);                   // accessID
            Layout.U32(c, 16, opBits);
            for (int i = 0; i < 8; i++) c[20 + i] = (byte)(0xB0 + i);   // masterPW
            Layout.U16(c, 30, 5);                           // numLockIDs
            c[36] = 3; c[37] = 9;                           // lockSWV, lockBuild
            Layout.U16(c, 40, 0x0222);                      // eventPtr
            c[47] = 70;                                     // TZ
            for (int i = 0; i < 8; i++) Layout.U32(c, 48 + 4 * i, 500 + i);  // groupIDs
            Layout.U32(c, 80, 31337);                       // configID
            c[84] = 4;                                      // numDSTDates

            byte[] s = new byte[42];
            Layout.U16(s, 0, 0x0440);                       // eventAddr
            Layout.U16(s, 2, 21);                           // eventCount
            s[4] = 17;                                      // eventSector
            Layout.U32(s, 8, statusBits);
            // The high bit of the zone byte is set here, and the fob test expects an offset of -1
            // hour from it; the knob block below uses 64, which gives 0.
            Layout.Rtc(s, 12, 0x80 | 56);
            Layout.U16(s, 30, battVolt);
            Layout.U16(s, 34, 900);                         // maxFobEvents
            Layout.U16(s, 36, refVolt);
            s[41] = 2;                                      // deadBattCount
            return new FobInfo(new FobConfigureType(c), new FobStatusType(s));
        }

        private static KnobInfo Knob(int opBits, int statusBits, int battVolt, int refVolt)
        {
            // Firmware 3 and 4 here is read back as 304 by getFWDecimal, that is major times 100
            // plus minor.
            byte[] c = Layout.Block(12, 'E', 3, 4);
            Layout.U32(c, 8, opBits);

            byte[] s = new byte[42];
            Layout.U16(s, 2, 13);                           // eventCount
            Layout.U32(s, 8, statusBits);
            Layout.Rtc(s, 12, 64);
            Layout.U16(s, 36, battVolt);
            Layout.U16(s, 40, refVolt);
            return new KnobInfo(new KnobConfigureType(c), new KnobStatusType(s));
        }

        [Fact]
        public void FobBlocks_AreDecodedAtTheirOffsets()
        {
            FobInfo fob = Fob((int)(FobOperationBitPosition.fMaster | FobOperationBitPosition.fMasterPW),
                (int)(FobStatusBitPosition.flBattLow | FobStatusBitPosition.flMasterOK), 900, 576);

            // fMaster together with fMasterPW makes the fob both master and programmed, and
            // flMasterOK in the status word is what isVerified reports.
            Assert.True(fob.IsMaster);
            Assert.True(fob.IsProgrammed());
            Assert.True(fob.isVerified());
            Assert.True(fob.Status.statusBits.lowBattery);
            Assert.False(fob.Configure.opMode.isBlocked);
            Assert.Equal(0x0A0B0C0Du, fob.Configure.accessID);
            Assert.Equal(new byte[] { 0xB0, 0xB1, 0xB2, 0xB3, 0xB4, 0xB5, 0xB6, 0xB7 }, fob.Configure.masterPW);
            Assert.Equal(5, fob.Configure.numLockIDs);
            Assert.Equal(9, fob.Configure.lockBuild);
            Assert.Equal(0x0222, fob.Configure.eventPtr);
            Assert.Equal(70, fob.Configure.TZ);
            Assert.Equal(507, fob.Configure.groupIDs[7]);
            Assert.Equal(31337, fob.Configure.configID);
            Assert.Equal(4, fob.Configure.numDSTDates);
            Assert.Equal(0x0440, fob.Status.eventAddr);
            Assert.Equal(21, fob.Status.eventCount);
            Assert.Equal(17, fob.Status.eventSector);
            Assert.Equal(900, fob.Status.maxFobEvents);
            Assert.Equal(2, fob.Status.deadBattCount);
            // Layout.Rtc is expected to give the same UTC time in every block, so only the zone
            // byte differs between these tests.
            Assert.Equal("2024-11-3 9:07:05", fob.Status.RTC.getTimeStrUTC());
            Assert.Equal(-1, fob.Status.RTC.getTimezoneOffset());
        }

        [Fact]
        public void UnprogrammedFob_IsNeitherMasterNorProgrammed()
        {
            // With only fBlocked set, none of the master, programmed or verified checks hold.
            FobInfo fob = Fob((int)FobOperationBitPosition.fBlocked, 0, 900, 576);

            Assert.False(fob.IsMaster);
            Assert.False(fob.IsProgrammed());
            Assert.False(fob.isVerified());
            Assert.True(fob.Configure.opMode.isBlocked);
        }

        [Fact]
        public void KnobBlocks_AreDecodedAtTheirOffsets()
        {
            // Mixing the two enums in one word shows that kMasterPW is read with the
            // BLEntryBitPosition mask while the beep flags use the knob masks.
            int op = (int)(KnobOperationBitPosition.kDisableBeep | KnobOperationBitPosition.kDisFOBeep)
                | (int)BLEntryBitPosition.bMasterPW;
            KnobInfo knob = Knob(op, (int)(KnobStatusBitPosition.kBattLow | KnobStatusBitPosition.kHoldOpen), 900, 576);

            Assert.True(knob.Configure.opMode.disableBeep);
            Assert.True(knob.Configure.opMode.disableFOBeep);
            Assert.True(knob.Configure.opMode.kMasterPW);
            Assert.False(knob.Configure.opMode.keepLockOn);
            Assert.True(knob.Status.statusBits.battLow);
            Assert.True(knob.Status.statusBits.holdOpen);
            Assert.False(knob.Status.statusBits.deadBatt);
            Assert.Equal(13, knob.Status.eventCount);
            Assert.Equal("2024-11-3 9:07:05", knob.Status.RTC.getTimeStrUTC());
            Assert.Equal(0, knob.Status.RTC.getTimezoneOffset());
            Assert.Equal(304, knob.Configure.getKnobID().getFWDecimal());
        }

        [Theory]
        [InlineData(900, 576, 1.8)]
        [InlineData(512, 576, 1.024)]
        [InlineData(900, 64, 0.0)]      // no reference reading: 0 instead of Infinity
        [InlineData(0, 64, 0.0)]        // 0 / 0 gives NaN, also reported as 0
        public void FobAndKnobBatteryVoltage_UseTheReferenceReading(int battVolt, int refVolt, double volts)
        {
            // The first two rows fit battVolt / refVolt × 1.152, for example 900 / 576 = 1.5625
            // and 1.5625 × 1.152 = 1.8. The fob's getBatteryVoltage and the knob's
            // GetBatteryVoltage must agree, compared to 9 decimal places.
            Assert.Equal(volts, Fob(0, 0, battVolt, refVolt).getBatteryVoltage(), 9);
            Assert.Equal(volts, Knob(0, 0, battVolt, refVolt).GetBatteryVoltage(), 9);
        }
    }
}
