// Stand-in for the DalvoTor web service (/wp-login.php, /wp-admin/admin-ajax.php) that
// DalvoTorWebService calls: what the web service keeps beside the CAW state (web accounts and
// users, sign-in sessions, contacts, per-device web data, firmware by kind, audit events,
// versions, the desktop download), loaded from the "web" part of seed.json. Locks and fobs are
// the CAW state's devices.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace CawServer
{
    public class WebState
    {
        public Dictionary<string, string> Versions { get; set; } = new Dictionary<string, string>();
        // File name the client asks for (param[file]) -> name, mime type and State.Downloads path.
        public Dictionary<string, WebDownload> Downloads { get; set; } = new Dictionary<string, WebDownload>();
        public List<WebAccount> Accounts { get; set; } = new List<WebAccount>();
        public List<WebUser> Users { get; set; } = new List<WebUser>();
        public List<WebContact> Contacts { get; set; } = new List<WebContact>();
        // Device serial -> what the web service shows of it beside the CAW device.
        public Dictionary<string, WebDevice> Devices { get; set; } = new Dictionary<string, WebDevice>();
        // Device kind ("box" for a FlashBox) -> names of the State.Files of its newest firmware
        // (sent on a forced upgrade).
        public Dictionary<string, List<string>> Firmware { get; set; } = new Dictionary<string, List<string>>();
        public List<AuditEvent> Audit { get; set; } = new List<AuditEvent>();
        public int NextId { get; set; } = 1;
        // Sign-in cookie value -> user login.
        [JsonIgnore]
        public Dictionary<string, string> Sessions { get; } = new Dictionary<string, string>();

        /// <summary>
        /// The web data of a CAW device, made with a new id the first time a device is shown.
        /// </summary>
        public WebDevice Of(Device device)
        {
            WebDevice web;
            if (!Devices.TryGetValue(device.Serial, out web))
            {
                web = new WebDevice { Id = NextId++ };
                Devices[device.Serial] = web;
            }
            return web;
        }

        /// <summary>
        /// Keeps uploaded event records (State.EventSize bytes, the first byte the event type) as
        /// audit events of one download; returns the download id.
        /// </summary>
        public int AddEvents(State state, WebAccount account, Account caw, Device device, byte[] events)
        {
            int downloadId = NextId++;
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            int offset = (caw.Timezone - 64) * 900;
            for (int i = 0; i + state.EventSize <= events.Length; i += state.EventSize)
            {
                bool openClose = state.OpenCloseEventTypes.Contains(events[i]);
                Audit.Add(new AuditEvent
                {
                    AuditId = NextId++, DownloadId = downloadId, Serial = device.Serial, Account = account.Id,
                    Category = openClose ? "access" : "lock", Icon = openClose ? "door" : "lock", Level = "info",
                    Description = (openClose ? "Open/close event " : "Lock event ") + events[i],
                    Message = Convert.ToHexString(events, i, state.EventSize), Timestamp = now,
                    Offset = offset, Dst = caw.Dst != 0,
                    LocalTime = DateTimeOffset.FromUnixTimeSeconds(now + offset).UtcDateTime.ToString("yyyy-MM-dd HH:mm:ss")
                });
            }
            return downloadId;
        }
    }

    public class WebDownload
    {
        public string Name { get; set; }
        public string MimeType { get; set; }
        public string Path { get; set; }
    }

    /// <summary>
    /// A web account: its number, the CAW account it is, its master fob and the access password
    /// its locks share.
    /// </summary>
    public class WebAccount
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string MasterSerial { get; set; }
        public string AccessPassword { get; set; }
        public bool AllowLogin { get; set; } = true;
    }

    /// <summary>
    /// A user who signs in; a reseller or a reseller's assistant works on its customers' accounts.
    /// </summary>
    public class WebUser
    {
        public string Login { get; set; }
        public string Password { get; set; }
        public string FirstName { get; set; }
        public int Account { get; set; }
        public string Timezone { get; set; }
        public bool MasterServiceAgreement { get; set; }
        public int ProgramType { get; set; }
        public string ModuleProgram { get; set; }
        public bool Reseller { get; set; }
        public bool Assistant { get; set; }
        public List<int> Customers { get; set; } = new List<int>();
    }

    public class WebContact
    {
        public int Id { get; set; }
        public int ContactId { get; set; }
        public int Account { get; set; }
        public string Name { get; set; }
        public string Email { get; set; }
        public string Phone { get; set; }
        public string Color { get; set; }
        public string ContactGroup { get; set; }
        public string Img { get; set; }
    }

    public class WebDevice
    {
        public int Id { get; set; }
        public string Img { get; set; }
        public int Contact { get; set; }
        public bool Padlock { get; set; }
        public bool Lost { get; set; }
        // The lock's own access password (hex); none means the account's is used.
        public string AccessPassword { get; set; }
        public int Swv { get; set; }
        public int Build { get; set; }
        public int KnobSwv { get; set; }
        public int KnobBuild { get; set; }
    }

    public class AuditEvent
    {
        public int AuditId { get; set; }
        public int DownloadId { get; set; }
        public string Serial { get; set; }
        public int Account { get; set; }
        public string Category { get; set; }
        public string Description { get; set; }
        public string Icon { get; set; }
        public string Level { get; set; }
        public string Message { get; set; }
        public long Timestamp { get; set; }
        public int Offset { get; set; }
        public bool Dst { get; set; }
        public bool ClockStopped { get; set; }
        public string LocalTime { get; set; }
    }
}
