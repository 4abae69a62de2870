using QuadeVan.Models.Helpers;
using System;

namespace QuadeVan.Models.HW
{
    /// <summary>
    /// Eight RTC bytes: second, minute, hour, day, month, weekday, year since 1996, then timezone
    /// index in bits 0-6 with the DST flag in bit 7.
    /// </summary>
    public class FenmenexRTCType
    {
        private static byte[] numDaysInMonth = new byte[12]
        {
          (byte) 31,
          (byte) 28,
          (byte) 31,
          (byte) 30,
          (byte) 31,
          (byte) 30,
          (byte) 31,
          (byte) 31,
          (byte) 30,
          (byte) 31,
          (byte) 30,
          (byte) 31
        };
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
            // Keeps the caller's array, not a copy, so debugString shows the bytes as passed in.
            this.data = data;
            this.second = data[0];
            this.minute = data[1];
            this.hour = data[2];
            this.day = data[3];
            this.month = data[4];
            this.wday = data[5];
            this.year = data[6];
            this.tzindex = data[7];
            // Clears bit 7 so tzindex holds only the index; bit 7 is read into isDST below.
            this.tzindex &= (byte)127;
            this.isDST = ((int)data[7] & 128) != 0;
        }

        public string debugString() => Util.bytes2hex(this.data, true, -1, -1);

        public string getTimeStrUTC()
        {
            // Fields are BCD here, and only minutes and seconds are zero-padded to two digits.
            int num1 = Util.fromBCD(this.minute);
            string str1 = num1 < 10 ? "0" + num1.ToString() : num1.ToString() ?? "";
            int num2 = Util.fromBCD(this.second);
            string str2 = num2 < 10 ? "0" + num2.ToString() : num2.ToString() ?? "";
            string[] strArray = new string[11];
            int num3 = Util.fromBCD(this.year);
            strArray[0] = (num3 + 1996).ToString();
            strArray[1] = "-";
            int index1 = 2;
            int num4 = Util.fromBCD(this.month);
            string str3 = num4.ToString();
            strArray[index1] = str3;
            strArray[3] = "-";
            int index2 = 4;
            num4 = Util.fromBCD(this.day);
            string str4 = num4.ToString();
            strArray[index2] = str4;
            strArray[5] = " ";
            int index3 = 6;
            num4 = Util.fromBCD(this.hour);
            string str5 = num4.ToString();
            strArray[index3] = str5;
            strArray[7] = ":";
            strArray[8] = str1;
            strArray[9] = ":";
            strArray[10] = str2;
            return string.Concat(strArray);
        }

        public int getTimezoneOffset()
        {
            // Index 64 means UTC and each step is 15 minutes, so 68 gives +60 minutes; DST adds
            // another 60.
            int i = ((int)this.tzindex - 64) * 15;
            if ((bool)isDST)
                i += 60;
            // Integer division truncates toward zero, so a -30 minute offset gives 0 hours.
            return i / 60;
        }

        /// <summary>
        /// This is the UTC Year but BCD encoded.To get the computed Time in UTC, the Year
        /// should be BCD-decoded and Year 1996 added on top
        /// </summary>
        public string getTimeStr()
        {
            string str = "";
            int num1 = 0;
            int num2 = 0;
            try
            {
                string[] strArray = new string[12];
                int num3 = Util.fromBCD(this.year);
                strArray[0] = (num3 + 1996).ToString();
                strArray[1] = "-";
                int index1 = 2;
                int num4 = Util.fromBCD(this.month);
                string str1 = num4.ToString();
                strArray[index1] = str1;
                strArray[3] = "-";
                int index2 = 4;
                num4 = Util.fromBCD(this.day);
                string str2 = num4.ToString();
                strArray[index2] = str2;
                strArray[5] = " ";
                int index3 = 6;
                num4 = Util.fromBCD(this.hour);
                string str3 = num4.ToString();
                strArray[index3] = str3;
                strArray[7] = ":";
                int index4 = 8;
                num4 = Util.fromBCD(this.minute);
                string str4 = num4.ToString();
                strArray[index4] = str4;
                strArray[9] = ":";
                int index5 = 10;
                num4 = Util.fromBCD(this.second);
                string str5 = num4.ToString();
                strArray[index5] = str5;
                strArray[11] = "\n";
                str = string.Concat(strArray);
                num3 = Util.fromBCD(this.year);
                int year = num3 + 1996;
                num3 = (int)Util.fromBCD(this.month);
                int month = num3;
                num3 = (int)Util.fromBCD(this.day);
                int day = num3;
                num3 = (int)Util.fromBCD(this.hour);
                int hour = num3;
                num3 = (int)Util.fromBCD(this.minute);
                int minute = num3;
                num3 = (int)Util.fromBCD(this.second);
                int second = num3;
                // Invalid BCD values make the DateTime constructor throw; the catch below appends
                // the exception text instead of rethrowing.
                DateTime dateTime = DateTime.SpecifyKind(new DateTime(year, month, day, hour, minute, second), DateTimeKind.Utc);
                // Replaces the plain date text built above, so only this UTC line and what follows
                // are returned.
                str = "UTC: " + dateTime.ToString() + "\n";
                str += "LOC: ";
                // Outside 16-115 the index is not applied, and "-1" is written in place of an
                // offset.
                if (this.tzindex >= 16 && this.tzindex <= 115)
                {
                        int num5 = this.tzindex - 64;
                        num1 = (int)(this.isDST ? num5 * 15 + 60 : num5 * 15);
                        // Minutes left over after whole hours keep the sign of num1, e.g. -90
                        // gives -1 hour and -30 minutes.
                        num2 = num1 - num1 / 60 * 60;
                        dateTime = dateTime.Add(new TimeSpan(num1 / 60, num2, 0));
                        str = str + dateTime.ToString() + " ";
                        str = num1 >= 0 ? str + "+" : str + "-";
                        // Zero-pads, then keeps the last two digits.
                        string str6 = ("0" + Convert.ToString(Math.Abs(num1 / 60)));
                        if (str6.Length >= 2)
                            str6 = str6.Substring(str6.Length - 2, 2);
                        string str7 = ("0" + Convert.ToString(Math.Abs(num2)));
                        if (str7.Length >= 2)
                            str7 = str7.Substring(str7.Length - 2, 2);
                        str = str + str6 + ":" + str7;
                }
                else
                {
                        str = str + dateTime.ToString() + "-1";
                }
                str = !this.isDST ? str + " DST=0" : str + " DST=1";
                str = str + " TZ=" + Convert.ToString((uint)this.tzindex) + "\n";
            }
            catch (Exception ex)
            {
                str += ex.ToString();
            }

            return str;
        }

        /// <summary>
        /// This takes the the windows current time in UTC (local ignored) and creates an
        /// RTCType from that with the timezone offset byte set
        /// </summary>
        public static FenmenexRTCType getHexRTC()
        {
            DateTime utcNow = DateTime.UtcNow;

            // The year is offset from 1996.
            // This just makes it so the value tracks across real years
            byte year1996 = (byte)(utcNow.Year - 1996);
            // These values are stored as plain binary, not BCD, unlike what getTimeStr and
            // getTimeStrUTC decode.
            byte month = (byte)utcNow.Month;
            byte day = (byte)utcNow.Day;
            byte hour = (byte)utcNow.Hour;
            byte min = (byte)utcNow.Minute;
            byte sec = (byte)utcNow.Second;
            // DayOfWeek counts Sunday as 0.
            byte dayOfWeek = (byte)(int)utcNow.DayOfWeek;
            // 64 is the zero-offset index, so the clock carries UTC with DST off.
            byte tzOffset = (byte)64;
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
            // The server object must contain every key read here; all values are cast to byte
            // without range checks.
            byte month = (byte)serverTime.Value<int>("Month");
            byte day = (byte)serverTime.Value<int>("Day");
            byte hour = (byte)serverTime.Value<int>("Hour");
            byte min = (byte)serverTime.Value<int>("Minute");
            byte sec = (byte)serverTime.Value<int>("Second");
            byte dayOfWeek = (byte)serverTime.Value<int>("DayOfWeek");
            byte tzOffset = (byte)64;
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
            // Seconds since midnight are halved so the day fits in 16 bits: 23:59:59 gives 86399,
            // which halves to 43199.
            uint num = (uint)((rtc.hour * 60u + rtc.minute) * 60u + rtc.second) >> 1 & (uint)ushort.MaxValue;
            // The low byte goes into second and the high byte into minute; hour keeps its old
            // value.
            rtc.second = (byte)(num & (uint)byte.MaxValue);
            rtc.minute = (byte)(num >> 8);
        }
    }
}
