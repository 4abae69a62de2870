// Stand-in for the CAW server: the in-memory state (accounts, communicators, devices, access
// codes, files, events, battery dates, server properties, downloads), loaded from seed.json.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace CawServer
{
    public class State
    {
        public Dictionary<string, string> Properties { get; set; } = new Dictionary<string, string>();
        // Download path (as the properties name it) -> file text.
        public Dictionary<string, string> Downloads { get; set; } = new Dictionary<string, string>();
        public List<Account> Accounts { get; set; } = new List<Account>();
        public List<Communicator> Communicators { get; set; } = new List<Communicator>();
        // File name -> type byte and hex content.
        public Dictionary<string, SeedFile> Files { get; set; } = new Dictionary<string, SeedFile>();
        public List<Device> Devices { get; set; } = new List<Device>();
        // Event records are EventSize bytes; the first byte is the event type.
        public int EventSize { get; set; } = 10;
        public List<int> OpenCloseEventTypes { get; set; } = new List<int>();
        public Dictionary<string, Session> Sessions { get; } = new Dictionary<string, Session>();
        // The web service's own part (WebService/WebState.cs).
        public WebState Web { get; set; } = new WebState();

        public static readonly JsonSerializerOptions Json = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
            WriteIndented = true
        };

        public static State Load(string path)
        {
            return JsonSerializer.Deserialize<State>(File.ReadAllText(path), Json);
        }

        /// <summary>
        /// The account a request names by guid or name; with neither, the default account.
        /// </summary>
        public Account FindAccount(string guid, string name)
        {
            if (!string.IsNullOrEmpty(guid))
                return Accounts.FirstOrDefault(a => a.Guid == guid);
            if (!string.IsNullOrEmpty(name))
                return Accounts.FirstOrDefault(a => string.Equals(a.Name, name, StringComparison.OrdinalIgnoreCase));
            return Accounts.FirstOrDefault(a => a.IsDefault);
        }

        public Device FindDevice(Account account, string serial)
        {
            return Devices.FirstOrDefault(d => d.Account == account.Name
                && string.Equals(d.Serial, serial, StringComparison.OrdinalIgnoreCase));
        }
    }

    public class Account
    {
        public string Name { get; set; }
        public string Guid { get; set; }
        public bool IsDefault { get; set; }
        public bool Dalvotor { get; set; } = true;
        // The access id every device of the account should hold, and the codes by access id (hex).
        public uint AccessId { get; set; }
        public Dictionary<string, string> AccessCodes { get; set; } = new Dictionary<string, string>();
        public List<User> Users { get; set; } = new List<User>();
        // The RTC zone index the devices take: 64 is UTC, a step 15 minutes (44 is UTC-5).
        public int Timezone { get; set; }
        public int Dst { get; set; }
        public bool DstReversed { get; set; }
        public long NextConfigId { get; set; } = 1;
    }

    public class User
    {
        public string Name { get; set; }
        public string LoginNumber { get; set; }
        public bool CanAddDevices { get; set; }
    }

    /// <summary>
    /// An issue number waiting for a communicator, or a communicator issued to an account.
    /// </summary>
    public class Communicator
    {
        public string Account { get; set; }
        public string IssueNumber { get; set; }
        public string CommSerial { get; set; }
        public string Token { get; set; }
        public bool Finished { get; set; }
    }

    public class SeedFile
    {
        public byte Type { get; set; }
        public string Hex { get; set; }
        // When set, the file is Hex padded with 0xFF to this many bytes (firmware images have a fixed size).
        public int Length { get; set; }

        public byte[] Bytes()
        {
            byte[] head = Convert.FromHexString(Hex);
            byte[] file = Enumerable.Repeat((byte)0xFF, Math.Max(Length, head.Length)).ToArray();
            head.CopyTo(file, 0);
            return file;
        }
    }

    public class Device
    {
        public string Serial { get; set; }
        public string Kind { get; set; }
        public string Account { get; set; }
        public string Name { get; set; }
        public string PersonName { get; set; }
        public long DateAdded { get; set; }
        public long BatteryChanged { get; set; }
        // The configuration the server wants and the one the device last reported.
        public long ConfigId { get; set; }
        public long DeviceConfigId { get; set; }
        public uint DeviceAccessId { get; set; }
        public List<long> GroupIds { get; set; } = new List<long>();
        public bool FlashAccessBeep { get; set; }
        public bool FlboxLedFlash { get; set; } = true;
        public bool WantReset { get; set; }
        public bool Deleted { get; set; }
        public string Expires { get; set; }
        // Names of files in State.Files still to be sent.
        public List<string> Firmware { get; set; } = new List<string>();
        public List<string> ConfigFiles { get; set; } = new List<string>();
        public List<string> Events { get; set; } = new List<string>();
    }

    public class Session
    {
        public string CommSerial { get; set; }
        public string Nonce { get; set; }
        public bool Authenticated { get; set; }
    }
}
