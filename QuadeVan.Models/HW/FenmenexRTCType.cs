/*
 * Decodes and builds an 8-byte clock record. Bytes 0 to 6 hold second, minute, hour, day, month,
 * weekday and a year counted from 1996. Byte 7 holds a timezone index in its low seven bits and a
 * DST flag in the top bit. The formatting methods BCD-decode the fields and add 1996 to the year.
 * The getHexRTC overloads build records from UTC time with index 64, which getTimezoneOffset
 * treats as zero offset, and setToSeconds rewrites a record in place.
 */
using QuadeVan.Models.Helpers;
using System;

namespace QuadeVan.Models.HW
{
    public class FenmenexRTCType
    {
        private static byte[] numDaysInMonth = new byte[12]
        {
          31,
          28,
          31,
          30,
          31,
          30,
          31,
          31,
          30,
          31,
          30,
          31
        };
        /// <summary>
        /// data is the array passed in, not a copy, so later changes by the caller show in
        /// debugString but not in the already-parsed fields.
        /// </summary>
        public byte[] data;
        public byte second;
        public byte minute;
        public byte hour;
        public byte day;
        public byte month;
        public byte wday;
        public byte year;
        public byte tzindex;
        public bool isDST;

        public FenmenexRTCType(byte[] data)
        {
            this.data = data;
            this.second = data[0];
            this.minute = data[1];
            this.hour = data[2];
            this.day = data[3];
            this.month = data[4];
            this.wday = data[5];
            this.year = data[6];
            this.tzindex = data[7];
            // Masking drops the DST bit, leaving an index from 0 to 127.
            this.tzindex &= 127;
            this.isDST = (data[7] & 128) != 0;
        }

        public string debugString() => Util.bytes2hex(this.data, true);

        public string getTimeStrUTC()
        {
            int min = Util.fromBCD(this.minute);
            // Minutes and seconds are zero-padded to two digits, so 5 becomes "05", while year,
            // month, day and hour are not padded.
            string minStr = min < 10 ? "0" + min.ToString() : min.ToString();
            int sec = Util.fromBCD(this.second);
            string secStr = sec < 10 ? "0" + sec.ToString() : sec.ToString();
            string[] parts = new string[11];
            parts[0] = (Util.fromBCD(this.year) + 1996).ToString();
            parts[1] = "-";
            parts[2] = Util.fromBCD(this.month).ToString();
            parts[3] = "-";
            parts[4] = Util.fromBCD(this.day).ToString();
            parts[5] = " ";
            parts[6] = Util.fromBCD(this.hour).ToString();
            parts[7] = ":";
            parts[8] = minStr;
            parts[9] = ":";
            parts[10] = secStr;
            return string.Concat(parts);
        }

        public int getTimezoneOffset()
        {
            // Each index step is 15 minutes around 64, so index 60 gives -60 minutes and index 68
            // with DST gives 60 + 60 = 120 minutes, which is returned as 2.
            int offsetMinutes = (this.tzindex - 64) * 15;
            if (isDST)
                offsetMinutes += 60;
            // Integer division truncates toward zero, so index 62 (-30 minutes) returns 0 and any
            // quarter-hour part is lost.
            return offsetMinutes / 60;
        }

        /// <summary>
        /// This is the UTC Year but BCD encoded.To get the computed Time in UTC, the Year
        /// should be BCD-decoded and Year 1996 added on top
        /// </summary>
        public string getTimeStr()
        {
            string result = "";
            int offsetMinutes = 0;
            int restMinutes = 0;
            try
            {
                // The UTC line replaces this plain string once the DateTime is built, so it only
                // reaches the output when the DateTime constructor throws, for example on a month
                // of 13.
                string[] parts = new string[12];
                parts[0] = (Util.fromBCD(this.year) + 1996).ToString();
                parts[1] = "-";
                parts[2] = Util.fromBCD(this.month).ToString();
                parts[3] = "-";
                parts[4] = Util.fromBCD(this.day).ToString();
                parts[5] = " ";
                parts[6] = Util.fromBCD(this.hour).ToString();
                parts[7] = ":";
                parts[8] = Util.fromBCD(this.minute).ToString();
                parts[9] = ":";
                parts[10] = Util.fromBCD(this.second).ToString();
                parts[11] = "\n";
                result = string.Concat(parts);
                int year = Util.fromBCD(this.year) + 1996;
                int month = Util.fromBCD(this.month);
                int day = Util.fromBCD(this.day);
                int hour = Util.fromBCD(this.hour);
                int minute = Util.fromBCD(this.minute);
                int second = Util.fromBCD(this.second);
                DateTime dateTime = DateTime.SpecifyKind(new DateTime(year, month, day, hour, minute, second), DateTimeKind.Utc);
                result = "UTC: " + dateTime.ToString() + "\n";
                result += "LOC: ";
                // Only indexes 16 to 115 count as valid, which means offsets from (16 - 64) * 15 =
                // -720 to (115 - 64) * 15 = 765 minutes before DST.
                if (this.tzindex >= 16 && this.tzindex <= 115)
                {
                        int tzSteps = this.tzindex - 64;
                        offsetMinutes = this.isDST ? tzSteps * 15 + 60 : tzSteps * 15;
                        // Minutes left over after whole hours keep the sign of offsetMinutes,
                        // e.g. -90 gives -1 hour and -30 minutes.
                        restMinutes = offsetMinutes - offsetMinutes / 60 * 60;
                        // Hours and minutes carry the same sign, so the TimeSpan equals
                        // offsetMinutes exactly.
                        dateTime = dateTime.Add(new TimeSpan(offsetMinutes / 60, restMinutes, 0));
                        result = result + dateTime.ToString() + " ";
                        result = offsetMinutes >= 0 ? result + "+" : result + "-";
                        // Prefixing "0" and keeping the last two characters pads to two digits, so
                        // index 70 with DST gives 150 minutes and the suffix "+02:30".
                        string hoursStr = "0" + Convert.ToString(Math.Abs(offsetMinutes / 60));
                        if (hoursStr.Length >= 2)
                            hoursStr = hoursStr.Substring(hoursStr.Length - 2, 2);
                        string minutesStr = "0" + Convert.ToString(Math.Abs(restMinutes));
                        if (minutesStr.Length >= 2)
                            minutesStr = minutesStr.Substring(minutesStr.Length - 2, 2);
                        result = result + hoursStr + ":" + minutesStr;
                }
                else
                {
                        // An index out of range prints the unshifted UTC time followed by "-1"
                        // instead of an offset.
                        result = result + dateTime.ToString() + "-1";
                }
                result = !this.isDST ? result + " DST=0" : result + " DST=1";
                result = result + " TZ=" + Convert.ToString(this.tzindex) + "\n";
            }
            catch (Exception ex)
            {
                // Exception text is appended to whatever was built so far rather than thrown, so
                // callers still get a string.
                result += ex.ToString();
            }

            return result;
        }

        /// <summary>
        /// This takes the windows current time in UTC (local ignored) and creates an
        /// RTCType from that with the timezone offset byte set
        /// </summary>
        public static FenmenexRTCType getHexRTC()
        {
            DateTime utcNow = DateTime.UtcNow;

            // The year is offset from 1996.
            // This just makes it so the value tracks across real years
            byte year1996 = (byte)(utcNow.Year - 1996);
            byte month = (byte)utcNow.Month;
            byte day = (byte)utcNow.Day;
            byte hour = (byte)utcNow.Hour;
            byte min = (byte)utcNow.Minute;
            byte sec = (byte)utcNow.Second;
            byte dayOfWeek = (byte)utcNow.DayOfWeek;
            // 64 is the zero-offset index, since getTimezoneOffset computes (64 - 64) * 15 = 0.
            byte tzOffset = 64;
            return new FenmenexRTCType(new byte[8]
            {
              sec,
              min,
              hour,
              day,
              month,
              dayOfWeek,
              year1996,
              tzOffset
            });
        }

        /// <summary>
        /// This takes the UTC time from the web server and creates an
        /// RTCType from that with the timezone offset byte set
        /// </summary>
        public static FenmenexRTCType getHexRTC(Newtonsoft.Json.Linq.JObject serverTime)
        {
            // The year is offset from 1996.
            // This just makes it so the value tracks across real years
            byte year1996 = (byte)(serverTime.Value<int>("Year") - 1996);
            // Each key is read as an int and cast to a byte, so values above 255 wrap.
            byte month = (byte)serverTime.Value<int>("Month");
            byte day = (byte)serverTime.Value<int>("Day");
            byte hour = (byte)serverTime.Value<int>("Hour");
            byte min = (byte)serverTime.Value<int>("Minute");
            byte sec = (byte)serverTime.Value<int>("Second");
            byte dayOfWeek = (byte)serverTime.Value<int>("DayOfWeek");
            byte tzOffset = 64;
            return new FenmenexRTCType(new byte[8]
            {
              sec,
              min,
              hour,
              day,
              month,
              dayOfWeek,
              year1996,
              tzOffset
            });
        }

        /// <summary>
        /// The keypad format is different so this converts it
        /// </summary>
        public static void setToSeconds(FenmenexRTCType rtc)
        {
            // The shift binds tighter than the &, so seconds since midnight from the raw bytes are
            // halved and kept to 16 bits; for 12, 0, 0 that gives 43200 / 2 = 21600 = 0x5460.
            uint halfSeconds = ((rtc.hour * 60u + rtc.minute) * 60u + rtc.second) >> 1 & ushort.MaxValue;
            // The low byte goes into second and the high byte into minute, so the example stores
            // 0x60 and 0x54, and hour and the other fields stay unchanged.
            rtc.second = (byte)(halfSeconds & byte.MaxValue);
            rtc.minute = (byte)(halfSeconds >> 8);
        }
    }
}
