/*
 * Checks how LockConfigureType and LockStatusType read a lock's bytes, which depend on the product
 * letter and firmware. The same offsets mean different fields for 'e' and 'B' locks, configure
 * blocks from 'e' firmware below 300 end at 60 bytes, and status blocks come in a 26-byte and a
 * 46-byte layout. LockConfig writes a distinct value into each field, so any field read from the
 * wrong offset or for the wrong product shows as a mismatch. LockInfo combines a configure block
 * and a status block for the product and verification checks, and the last theory traces
 * currentKCPointer over the key-code sectors.
 */
using QuadeVan.Models.HW;
using Xunit;

namespace QuadeVan.Tests.Models
{
    public class LockDecodingTests
    {
        private static byte[] LockConfig(int length, char product, int major, int minor, int opBits)
        {
            // Layout.Block sets the product letter and firmware, which decide the layout
            // LockConfigureType reads.
            byte[] b = Layout.Block(length, product, major, minor);
            Layout.U32(b, 8, 0x11223344);                   // accessID
            Layout.U32(b, 16, opBits);
            for (int i = 0; i < 8; i++) b[20 + i] = (byte)(0xA0 + i);   // masterPW
            Layout.U32(b, 32, 4242);                        // keycodeFileID
            Layout.U16(b, 40, 3);                           // numFobIDs
            Layout.U16(b, 44, 0x0123);                      // knobHall or doorHall
            b[50] = 6;                                      // kcRollingSize
            // These bytes are read as the little-endian 0x04030201, while masterFobIDBytes keeps
            // them in order.
            b[56] = 0x01; b[57] = 0x02; b[58] = 0x03; b[59] = 0x04;    // masterFobID
            // Returning at 60 leaves every later field zero, which is what the short-block asserts
            // expect.
            if (length <= 60) return b;
            for (int i = 0; i < 8; i++) Layout.U32(b, 60 + 4 * i, 100 + i);   // groupIDs
            Layout.U16(b, 96, 2);                           // numLostFobIDs
            Layout.U32(b, 104, 777);                        // configID
            b[111] = 5;                                     // kcrMode
            // For 'e' locks, this word and the next join into knobAccessID, with 0x0456 as the low
            // half and 0x0789 as the high half, giving 0x07890456; for 'B' locks they are openTime
            // and doorHallR.
            Layout.U16(b, 112, 0x0456);                     // knobAccessID or openTime
            Layout.U16(b, 114, 0x0789);                     // doorHallR
            // kcParam is written only into blocks of 118 bytes or more, so the 116-byte 'B' block
            // leaves it zero.
            if (length >= 118) Layout.U16(b, 116, 0x0ABC);  // kcParam
            return b;
        }

        /// <summary>
        /// Taking major times 100 plus minor, 2 and 50 give 250, below 300, while 3 and 0 give
        /// exactly 300.
        /// </summary>
        [Theory]
        [InlineData('e', 2, 50, 60, true, false)]      // DalvoTor below 300: the first 60 bytes only
        [InlineData('e', 3, 0, 118, true, true)]       // DalvoTor from 300 on
        [InlineData('B', 1, 2, 116, false, true)]      // FlashBox
        public void LockConfiguration_ReadsTheLayoutOfItsIdAndFirmware(char product, int major, int minor, int length, bool dalvoTor, bool full)
        {
            LockConfigureType c = new LockConfigureType(LockConfig(length, product, major, minor, 0));

            Assert.Equal(0x11223344u, c.accessID);
            Assert.Equal(new byte[] { 0xA0, 0xA1, 0xA2, 0xA3, 0xA4, 0xA5, 0xA6, 0xA7 }, c.masterPW);
            Assert.Equal(4242u, c.keycodeFileID);
            Assert.Equal(3, c.numFobIDs);
            // Offset 44 is knobHall on 'e' locks and doorHall on 'B' locks; the field not in use
            // reads 0.
            Assert.Equal(dalvoTor ? 0x0123 : 0, c.knobHall);
            Assert.Equal(dalvoTor ? 0 : 0x0123, c.doorHall);
            Assert.Equal(6, c.kcRollingSize);
            Assert.Equal(0x04030201u, c.masterFobID);
            Assert.Equal(new byte[] { 1, 2, 3, 4 }, c.masterFobIDBytes);
            // groupIDs[7] is read from 60 + 4 × 7 = 88, where 100 + 7 was written.
            Assert.Equal(full ? 107u : 0u, c.groupIDs[7]);
            Assert.Equal(full ? 2 : 0, c.numLostFobIDs);
            Assert.Equal(full ? 777 : 0, c.configID);
            Assert.Equal(full && dalvoTor ? 5 : 0, c.kcrMode);
            Assert.Equal(full && dalvoTor ? 0x07890456 : 0, c.knobAccessID);
            Assert.Equal(full && dalvoTor ? 0x0ABC : 0, c.kcParam);
            Assert.Equal(full && !dalvoTor ? 0x0456 : 0, c.openTime);
            Assert.Equal(full && !dalvoTor ? 0x0789 : 0, c.doorHallR);
        }

        [Fact]
        public void DalvoTorOperationWord_ReadsTheDalvoTorMasks()
        {
            // lMaster shows as masterPWBLoad and lSaveCloseEvent as saveLockCloseEvent, while
            // powerUpSecure and disableBeep stay false because their bits are not set.
            int bits = (int)(LockOperationBitPosition.lPadlockMode | LockOperationBitPosition.lMaster
                | LockOperationBitPosition.lSaveCloseEvent);
            LockInfo info = new LockInfo(new LockConfigureType(LockConfig(118, 'e', 3, 1, bits)), null);

            Assert.True(info.InPadlockMode());
            Assert.True(info.Configure.opMode.masterPWBLoad);
            Assert.True(info.Configure.opMode.saveLockCloseEvent);
            Assert.False(info.Configure.opMode.powerUpSecure);
            Assert.False(info.Configure.opMode.disableBeep);
        }

        [Fact]
        public void FlashBoxOperationWord_ReadsTheFlashBoxMasks()
        {
            // The same operation word is read with the FlashBox masks for a 'B' lock: lBLProtect
            // shows as powerUpSecure, lMaster as masterPWBLoad, and the BLEntryBitPosition bit as
            // bMasterPW.
            int bits = (int)(FlashBoxOperationBitPosition.lBLProtect | FlashBoxOperationBitPosition.lDisableBeep
                | FlashBoxOperationBitPosition.lDisFOBeep | FlashBoxOperationBitPosition.lMaster)
                | (int)BLEntryBitPosition.bMasterPW;
            LockOperationBits op = new LockConfigureType(LockConfig(116, 'B', 1, 2, bits)).opMode;

            Assert.True(op.powerUpSecure);
            Assert.True(op.disableBeep);
            Assert.True(op.disableFOBeep);
            Assert.True(op.masterPWBLoad);
            Assert.True(op.bMasterPW);
            Assert.False(op.isPadlockMode);
        }

        [Fact]
        public void DalvoTorStatus_ReadsTheShortLayout()
        {
            // The one-argument constructor reads the 26-byte layout, which has no clock, so RTC
            // stays null.
            byte[] s = new byte[26];
            Layout.U16(s, 4, 12);                                        // eventCount
            s[6] = 9;                                                    // KC sector
            // lMPWVerified is what IsVerified reports, and lRollKC shows as keycodeRollover.
            Layout.U32(s, 8, (int)(LockStatusBitPosition.lMPWVerified | LockStatusBitPosition.lRollKC));
            Layout.U16(s, 20, 0x0102);                                   // lastFobID
            s[25] = 0x33;                                                // BV
            LockInfo info = new LockInfo(new LockConfigureType(LockConfig(118, 'e', 3, 1, 0)), new LockStatusType(s));

            Assert.True(info.IsVerified());
            Assert.True(info.Status.statusBits.keycodeRollover);
            Assert.False(info.Status.statusBits.lowBatt);
            Assert.Equal(12, info.Status.eventCount);
            Assert.Equal(9, info.Status.currentKCSector);
            Assert.Equal(0x0102, info.Status.lastFobID);
            Assert.Equal(0x33, info.Status.BV);
            Assert.Null(info.Status.RTC);
            // The short layout holds no voltage readings, and the FlashBox battery voltage is
            // expected to be 0 for it.
            Assert.Equal(0.0, info.GetFlashBoxBatteryVoltage());
        }

        [Fact]
        public void FlashBoxStatus_ReadsTheLongLayoutWithClockAndBattery()
        {
            byte[] s = new byte[46];
            Layout.U16(s, 4, 7);                                         // eventCount
            Layout.U32(s, 8, 1234);                                      // motorCount
            Layout.U32(s, 12, (int)(FlashBoxStatusBitPosition.isBatteryLow | FlashBoxStatusBitPosition.isMasterPWVerified));
            Layout.Rtc(s, 16, 68);
            Layout.U16(s, 32, 0x0102);                                   // lastFobID
            s[37] = 0x33;                                                // BV
            Layout.U16(s, 40, 145);                                      // refVolt
            Layout.U16(s, 42, 100);                                      // battVolt
            s[45] = 4;                                                   // deadBCount
            // Passing true selects the 46-byte layout, which adds motorCount, a clock at 16, a
            // reference reading at 40, a battery reading at 42 and deadBCount at 45.
            LockInfo info = new LockInfo(new LockConfigureType(LockConfig(116, 'B', 1, 2, 0)), new LockStatusType(s, true));

            Assert.True(info.IsVerified());
            Assert.True(info.Status.statusBits.lowBatt);
            Assert.Equal(7, info.Status.eventCount);
            Assert.Equal(1234, info.Status.motorCount);
            Assert.Equal("2024-11-3 9:07:05", info.Status.RTC.getTimeStrUTC());
            Assert.Equal(1, info.Status.RTC.getTimezoneOffset());
            Assert.Equal(0x0102, info.Status.lastFobID);
            Assert.Equal(0x33, info.Status.BV);
            Assert.Equal(4, info.Status.deadBCount);
            Assert.Equal(5.678545454545455, info.GetFlashBoxBatteryVoltage(), 9);
        }

        /// <summary>
        /// The rows fit (sector − 8) × ⌊4096 / size⌋ + address / size, with no code crossing a
        /// sector: sector 10, address 24 and size 6 give 2 × 682 + 4 = 1368. A size outside 3 to 8,
        /// a sector outside 8 to 39 or an address that is not a whole number of codes gives -1.
        /// </summary>
        [Theory]
        [InlineData(10, 24, 6, 1368)]
        [InlineData(8, 0, 3, 0)]
        [InlineData(39, 4088, 8, 31 * 512 + 511)]
        [InlineData(10, 24, 2, -1)]     // key-code size below 3
        [InlineData(10, 24, 9, -1)]     // key-code size above 8
        [InlineData(7, 0, 6, -1)]       // sector before the key-code area
        [InlineData(40, 0, 6, -1)]      // sector after it
        [InlineData(10, 25, 6, -1)]     // address off a key-code boundary
        public void KeyCodePointer_CountsWholeCodesFromSector8(int sector, int address, int size, long expected)
        {
            byte[] s = new byte[26];
            // Only the address at offset 0 and the sector at offset 6 feed the pointer; the rest
            // of the 26-byte status stays zero.
            Layout.U16(s, 0, address);
            s[6] = (byte)sector;

            Assert.Equal(expected, new LockStatusType(s).currentKCPointer(size));
        }
    }
}
