/*
 * Checks identifiers, clock and battery figures: the FenmenexLongId check byte and short-ID text,
 * product tests on LockInfo, FenmenexRTCType zone offsets and time text, and the day and average
 * figures of BatteryTestResult. Inputs are built with the Layout helpers or given as raw bytes,
 * and each expected value is worked from those bytes.
 */
using System;
using System.Globalization;
using QuadeVan.Models.HW;
using Xunit;

namespace QuadeVan.Tests.Models
{
    public class IdClockBatteryTests
    {
        [Theory]
        [InlineData(new byte[] { 0x02, 0x1C, 0xB8, 0x01, 0x00, 0x00, 0x00, 0xA2 }, true)]
        [InlineData(new byte[] { 0x02, 0x1C, 0xB8, 0x01, 0x00, 0x00, 0x00, 0xA3 }, false)]
        [InlineData(new byte[] { 0x03, 0x1C, 0xB8, 0x01, 0x00, 0x00, 0x00, 0xA2 }, false)]
        public void LongId_CrcCoversBytes0To6(byte[] eight, bool ok)
        {
            // The second row changes only the last byte and the third only the first, and both
            // must fail, so the last byte holds the check value and the first byte is covered by
            // it.
            Assert.Equal(ok, new FenmenexLongId(eight, 0).IsCrcOK());
        }

        [Fact]
        public void ChangeProductId_KeepsTheCrcValid()
        {
            // Offset 1 skips the leading 0xFF, so the eight bytes read are the valid ID from the
            // first CRC row.
            FenmenexLongId id = new FenmenexLongId(new byte[] { 0xFF, 0x02, 0x1C, 0xB8, 0x01, 0x00, 0x00, 0x00, 0xA2 }, 1)
                .ChangeProductID('e');

            Assert.True(id.IsCrcOK());
            Assert.True(id.IsDalvoTorId());
            // getFour is expected to equal bytes 3 to 6 of the eight read, so the product change
            // leaves them as they were.
            Assert.Equal(new byte[] { 0x01, 0x00, 0x00, 0x00 }, id.getFour());
        }

        [Theory]
        [InlineData('e', 0x2000012Cu, "e2000012C", true, true)]      // padlock: short ID starts "e20"
        [InlineData('e', 0x0000012Cu, "e0000012C", false, false)]
        [InlineData('B', 0x3600ABCDu, "e3600ABCD", false, false)]    // FlashBox IDs take the lock prefix
        [InlineData('F', 0x1000012Cu, "F1000012C", false, true)]
        public void ShortId_AndProductChecks(char product, uint id, string shortId, bool padlock, bool scriptable)
        {
            // The status is null because only the configure block is read.
            LockInfo info = new LockInfo(new LockConfigureType(Layout.Block(116, product, 2, 0, id)), null);
            FenmenexLongId vid = info.Configure.getLockID();

            // The short ID is a prefix letter followed by the ID in eight hex digits; for example,
            // 0x3600ABCD gives 3600ABCD.
            Assert.Equal(shortId, vid.ToShortId());
            Assert.Equal(id, vid.getID());
            Assert.Equal(scriptable, vid.isScriptable());
            Assert.Equal(product == 'e', info.IsDalvoTor());
            Assert.Equal(product == 'B', info.IsFlashBox());
            Assert.Equal(product == 'F', vid.IsFobId());
            // Rows for 'F' skip the padlock and device-ID checks.
            if (product != 'F')
            {
                Assert.Equal(padlock, info.IsPadlock());
                Assert.Equal(shortId, info.GetDeviceId());
            }
        }

        [Fact]
        public void ShortId_OfAnUnknownProductThrowsUnlessAPrefixIsGiven()
        {
            FenmenexLongId vid = new FenmenexLongId(Layout.Block(8, 'X', 1, 0), 0);

            Assert.Throws<InvalidOperationException>(() => vid.ToShortId());
            // A space as the prefix keeps the product letter, while any other letter replaces it.
            Assert.Equal("X0000012C", vid.ToShortId(' '));
            Assert.Equal("E0000012C", vid.ToShortId('E'));
        }

        /// <summary>
        /// The rows fit (zone &amp; 0x7F − 64) × 15 minutes, plus 60 when 0x80 is set, truncated
        /// toward zero to whole hours; for example, 0x80 | 56 gives −120 + 60 = −60 minutes, which
        /// is −1.
        /// </summary>
        [Theory]
        [InlineData(64, 0)]
        [InlineData(68, 1)]
        [InlineData(0x80 | 68, 2)]
        [InlineData(62, 0)]             // -30 minutes truncates to 0 hours
        [InlineData(56, -2)]
        [InlineData(0x80 | 56, -1)]
        public void TimezoneOffset_InHoursFrom15MinuteStepsAndDst(int tz, int hours)
        {
            byte[] rtc = new byte[8];
            Layout.Rtc(rtc, 0, (byte)tz);

            Assert.Equal(hours, new FenmenexRTCType(rtc).getTimezoneOffset());
        }

        [Theory]
        [InlineData(0x80 | 66, 90, " +01:30 DST=1 TZ=66\n")]
        [InlineData(58, -90, " -01:30 DST=0 TZ=58\n")]
        [InlineData(10, 0, "-1 DST=0 TZ=10\n")]     // index out of range: no local offset
        public void TimeText_GivesUtcAndLocalTimeWithTheOffset(int tz, int minutes, string suffix)
        {
            byte[] rtc = new byte[8];
            Layout.Rtc(rtc, 0, (byte)tz);
            DateTime utc = new DateTime(2024, 11, 3, 9, 7, 5, DateTimeKind.Utc);

            // The local line moves UTC by the full offset in minutes, not by the truncated hours:
            // 0x80 | 66 gives 2 × 15 + 60 = 90. TZ= shows the zone without its DST bit.
            string text = new FenmenexRTCType(rtc).getTimeStr();

            Assert.StartsWith("UTC: " + utc + "\nLOC: " + utc.AddMinutes(minutes), text);
            Assert.EndsWith(suffix, text);
        }

        [Fact]
        public void TimeText_OfAnInvalidDateCarriesTheError()
        {
            byte[] rtc = new byte[8];
            Layout.Rtc(rtc, 0, 64);
            rtc[4] = 0x13;                  // month 13

            // The decode error is written into the returned text rather than thrown out of
            // getTimeStr.
            Assert.Contains("ArgumentOutOfRangeException", new FenmenexRTCType(rtc).getTimeStr());
        }

        [Theory]
        [InlineData(2.5, 10.5, 30, 2, 10.0)]
        [InlineData(0, 4.5, 50, 4, 10.0)]           // never replaced: counted from the date added
        [InlineData(0.5, 10.5, 7, 0, 7.0)]          // under one day
        public void BatteryTest_DaysSinceChangeAndEventsPerDay(double replacedDaysAgo, double addedDaysAgo,
            int openClose, int days, double perDay)
        {
            // Timestamps are counted back from now in whole seconds, and the half days in the rows
            // keep each case clear of a whole-day boundary.
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            BatteryTestResult result = new BatteryTestResult
            {
                NumOpenCloseEvents = openClose,
                DateLastReplacedTs = replacedDaysAgo > 0 ? now - (long)(replacedDaysAgo * 86400) : 0,
                DateAddedTs = now - (long)(addedDaysAgo * 86400)
            };

            // Days are whole days, rounded down, and the rows fit NumOpenCloseEvents / (days + 1):
            // 30 / 3 = 10, 50 / 5 = 10 and 7 / 1 = 7.
            Assert.Equal(days, result.GetDaysSinceLastChange());
            Assert.Equal(perDay, result.GetAverageOpenCloseEvents(), 9);
        }

        [Theory]
        [InlineData(3.5, "3.5")]
        [InlineData(3.0, "3")]
        [InlineData(1.123456789, "1.12345679")]
        public void BatteryTest_VoltageText(double volts, string text)
        {
            // Setting the invariant culture fixes the decimal point, so the text does not depend
            // on the machine's culture.
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;

            // Trailing zeros are dropped and at most eight decimals are kept, so 1.123456789
            // rounds to 1.12345679.
            Assert.Equal(text, new BatteryTestResult { Voltage = volts }.GetFormattedVoltage());
        }
    }
}
