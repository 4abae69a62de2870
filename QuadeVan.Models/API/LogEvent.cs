/*
 * Holds one log entry as plain settable properties: message texts, a timestamp with offset and DST
 * flag, and audit, account, category, icon and level details; it defines no behaviour.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace QuadeVan.Models.API
{
    public class LogEvent
    {
        public string Description { get; set; }
        public bool ClockStopped { get; set; }
        public string LocalTime { get; set; }
        public long Timestamp { get; set; }
        public int Offset { get; set; }
        public bool DST { get; set; }
        public int AuditID { get; set; }
        public int Account { get; set; }
        public string Category { get; set; }
        public string Icon { get; set; }
        public string Level { get; set; }
        public string Message { get; set; }

    }
}
