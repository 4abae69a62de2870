using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using QuadeVan.Models.Helpers;

namespace QuadeVan.Models.HW
{
    /// <summary>
    /// Contains the open close event counts from a battery test
    /// </summary>
    public class BatteryTestResult
    {
        /// <summary>
        /// The total number of events
        /// </summary>
        public int NumEvents { get; set; }

        /// <summary>
        /// The number of open close events
        /// </summary>
        public int NumOpenCloseEvents { get; set; }

        /// <summary>
        /// The voltage at time of testing
        /// </summary>
        public double Voltage { get; set; }

        /// <summary>
        /// The string representation of the date last replaced
        /// </summary>
        public string DateLastReplaced { get; set; }

        /// <summary>
        /// The Unix timestamp of the date the battery was last replaced
        /// </summary>
        public long DateLastReplacedTs { get; set; }

        /// <summary>
        /// The string representation of the date the device was added
        /// </summary>
        public string DateAdded { get; set; }

        /// <summary>
        /// The Unix timestamp of the day the device was added
        /// </summary>
        public long DateAddedTs { get; set; }

        /// <summary>
        /// Formats the voltage to be presented
        /// </summary>
        /// <returns>The string representation of the formatted voltage</returns>
        public string GetFormattedVoltage()
        {
            // The format prints up to eight decimal places and drops trailing zeros, so 3.5 prints
            // as "3.5" and 3.0 as "3".
            return Voltage.ToString("0.########");
        }


        /// <summary>
        /// Gets how many days since the battery was last changed
        /// </summary>
        /// <returns>The number of days since the battery was last changed</returns>
        public int GetDaysSinceLastChange()
        {
            // A replacement timestamp of zero or less falls back to the date the device was added.
            DateTime dtLastReplaced = Util.UnixTimeStampToDateTime(DateLastReplacedTs > 0 ? DateLastReplacedTs : DateAddedTs);
            TimeSpan ts = (DateTime.Now - dtLastReplaced);
            // Only whole days count, so anything under 24 hours returns 0.
            return ts.Days;
        }

        /// <summary>
        /// Gets the average open close events per day
        /// </summary>
        /// <returns>A decimal representation of the average open close events per day</returns>
        public double GetAverageOpenCloseEvents()
        {
            // This uses the same fallback as GetDaysSinceLastChange: the date added stands in when
            // no replacement time is set.
            DateTime dtLastReplaced = Util.UnixTimeStampToDateTime(DateLastReplacedTs > 0 ? DateLastReplacedTs : DateAddedTs);
            TimeSpan ts = (DateTime.Now - dtLastReplaced);
            // Adding one day to the divisor avoids dividing by zero on the first day. For example,
            // 30 events over 2 whole days gives 30 / 3 = 10 per day.
            return (double)NumOpenCloseEvents / (ts.Days + 1);
        }
    }
}
