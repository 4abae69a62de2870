/*
 * Wraps one sync reply. The status and raw bytes go to the base class, then SyncResponseHandler
 * sets JsonObject and appends one SyncFile per binary record. The properties here read from those
 * results afterwards. Scalar getters go to the JSON through GetJsonProperty on each access, hex
 * getters turn strings into bytes, and the master getters decrypt those bytes with the session and
 * token held by CawContext. Nothing is cached, so a value read twice is parsed twice, and
 * decrypted results follow whatever session is current when they are read.
 */
using QuadeVan.Context;
using QuadeVan.Models.API;
using QuadeVan.Models.Helpers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http.Headers;


namespace QuadeVan.Access
{
    public class SyncResponse : AbstractServerResponse
    {
        public SyncResponse(HttpStatusCode statusCode, byte[] content)
            : base(statusCode, content)
        {
            // Files starts empty so GetFile and ConfigFileTypesFound work on a reply with no
            // records. The handler appends to this list only for a success status, so an error
            // reply keeps it empty.
            Files = new List<SyncFile>();
        }

        /// <summary>
        /// Both the ID and the code must parse, or the result is an empty MasterMeta; they are
        /// decrypted with the current session and token.
        /// </summary>
        public MasterMeta CurrentMaster
        {
            get {
                // Session and token are read on every get, so a reply read after the session
                // changes is decrypted with the new values, not the ones in force when it arrived.
                string session = CawContext.Session;
                string token   = CawContext.Token;
                MasterMeta result = new MasterMeta();

                if ((CurrentAccessID != null) && (CurrentAccessCode != null)) {
                    result.AccessIDBytes = Util.decryptCode(CurrentAccessID, session, token);
                    result.MasterPW      = Util.decryptCode(CurrentAccessCode, session, token);
                }
                return result;
            }
        }

        /// <summary>
        /// Mirrors CurrentMaster but uses the server_access_id and server_access_code fields, with
        /// the same rule that both must parse before anything is decrypted.
        /// </summary>
        public MasterMeta ServerMaster
        {
            get {
                string session = CawContext.Session;
                string token   = CawContext.Token;
                MasterMeta result = new MasterMeta();

                if ((ServerAccessID != null) && (ServerAccessCode != null)) {
                    result.AccessIDBytes = Util.decryptCode(ServerAccessID, session, token);
                    result.MasterPW      = Util.decryptCode(ServerAccessCode, session, token);
                }
                return result;
            }
        }

        public string ServerTime
        {
            // ServerTime and ServerTimeJson read the same server_time key, one as a string and one
            // as a JObject, so a caller must pick the one that matches the form the server sends.
            get { return GetJsonProperty<string>("server_time"); }
        }

        public byte[] CurrentAccessID
        {
            get
            {
                string hex = GetJsonProperty<string>("current_access_id");
                byte[] result = null;

                // Any missing or malformed hex becomes null rather than throwing, and the master
                // getters rely on that.
                try
                {
                    result = Util.parseHex(hex);
                }
                catch (Exception)
                {
                    result = null;
                }

                return result;
            }
        }

        public byte[] CurrentAccessCode
        {
            get
            {
                string hex = GetJsonProperty<string>("current_access_code");
                byte[] result = null;

                try
                {
                    result = Util.parseHex(hex);
                }
                catch (Exception)
                {
                    result = null;
                }

                return result;
            }
        }

        public byte[] ServerAccessID
        {
            get
            {
                // The server pair below follows the same parse-or-null pattern as the current pair
                // above and feeds ServerMaster instead of CurrentMaster.
                string hex = GetJsonProperty<string>("server_access_id");
                byte[] result = null;

                try
                {
                    result = Util.parseHex(hex);
                }
                catch (Exception)
                {
                    result = null;
                }

                return result;
            }
        }

        public byte[] ServerAccessCode
        {
            get
            {
                string hex = GetJsonProperty<string>("server_access_code");
                byte[] result = null;

                try
                {
                    result = Util.parseHex(hex);
                }
                catch (Exception)
                {
                    result = null;
                }

                return result;
            }
        }

        public string Nonce
        {
            get { return GetJsonProperty<string>("nonce"); }
        }

        public List<SyncFile> Files { get; set; }

        /// <summary>
        /// Returns the first file whose type byte matches, or null when none does, so a later file
        /// of the same type is never reached. Because firmware and config codes overlap, asking for
        /// 0x02 can return either kind.
        /// </summary>
        public SyncFile GetFile(byte fileType) {
            return Files.FirstOrDefault(file => file.FileType == fileType);
        }

        public JObject ServerTimeJson
        {
            get { return GetJsonProperty<JObject>("server_time"); }
        }

        public int Timezone
        {
            // Timezone and DST are handed back as the raw ints from tz and dst; no conversion to
            // hours or offsets happens here.
            get { return GetJsonProperty<int>("tz"); }
        }

        public int DST
        {
            get { return GetJsonProperty<int>("dst"); }
        }

        public string Serial
        {
            get { return GetJsonProperty<string>("serial"); }
        }

        public long ConfigID
        {
            // Read as a long, which is wide enough for the unsigned 32-bit config_id the status
            // reports send, for example 4294967295.
            get { return GetJsonProperty<long>("config_id"); }
        }

        public bool FlashAccessBeep
        {
            get { return GetJsonProperty<bool>("flash_access_beep"); }
        }

        public bool EnableFlashBoxLED
        {
            get { 
                // A missing flag defaults to true; with no JSON object at all it falls through to
                // GetJsonProperty.
                if ((JsonObject != null) && !JsonObject.ContainsKey("flbox_led_flash"))
                {
                    return true;
                }
                return GetJsonProperty<bool>("flbox_led_flash");
            }
        }

        public bool WantReset
        {
            get { return GetJsonProperty<bool>("want_reset"); }
        }

        public bool DstReversed
        {
            get { return GetJsonProperty<bool>("dst_reversed"); }
        }

        public bool Delete
        {
            get { return GetJsonProperty<bool>("deleted"); }
        }

        public bool KnownFob
        {
            get { return GetJsonProperty<bool>("known_fob"); }
        }

        public string Expires
        {
            get { return GetJsonProperty<string>("expires"); }
        }

        public string Owner
        {
            get { return GetJsonProperty<string>("person_name"); }
        }

        public string Name
        {
            get { return GetJsonProperty<string>("name"); }
        }

        /// <summary>
        /// The timestamp and text forms come from separate keys, date_added_ts and date_added, and
        /// nothing here checks that they agree; the battery pair below works the same way.
        /// </summary>
        public long DateAddedTs
        {
            get { return GetJsonProperty<long>("date_added_ts"); }
        }

        public string DateAdded
        {
            get { return GetJsonProperty<string>("date_added"); }
        }

        public long DateBatteryReplacedTs
        {
            get { return GetJsonProperty<long>("last_battery_change_ts"); }
        }

        public string DateBatteryReplaced
        {
            get { return GetJsonProperty<string>("last_battery_change"); }
        }

        public List<long> GroupIDs
        {
            get
            {
                List<long> results = new List<long>();

                JArray jsonList = GetJsonProperty<JArray>("group_ids");

                // The list is always exactly 8 entries: missing ones are 0 and extras past index 7
                // are dropped, for example [5,9] gives 5,9,0,0,0,0,0,0.
                for (int i = 0; i < 8; i++)
                {
                    long groupID = 0;
                    
                    if (i < jsonList.Count)
                    {
                        // Each present entry is converted to long by Json.NET, so an entry it
                        // cannot convert throws out of the getter instead of becoming 0.
                        groupID = jsonList[i].Value<long>();
                    }

                    results.Add(groupID);
                }
                return results;
            }
        }

        /// <summary>
        /// Call this when server returned SYNC and put in a list of config files we received.
        /// </summary>
        public List<byte> ConfigFileTypesFound
        {
            get
            {
                var result = new List<byte>();

                // Only config types are collected; firmware files and unknown types are skipped.
                if (Files != null) {
                    // Types come out in file order, and a repeated type is added once per file.
                    // For example, files typed 0x07, 0x01, 0x07 give [0x07, 0x07], since 0x01 is
                    // not a config type.
                    foreach (SyncFile file in Files) {
                        switch (file.FileType) {
                            case SyncFile.FLASHCODES:
                            case SyncFile.HOLIDAYS:
                            case SyncFile.SCHEDULES:
                            case SyncFile.INVS:
                            case SyncFile.ACCESSLIST:
                            case SyncFile.LOSTFOBS:
                            case SyncFile.MANUALFOBS:
                            case SyncFile.BATTERY_LOCKS:
                                result.Add(file.FileType);
                                break;
                        }
                    }
                }
                return result;
            }
        }

        public bool NeedsConfigure
        {
            // The match is exact and case-sensitive, so only the string CONFIGURE sets this. Any
            // other action, or none at all, gives false.
            get { return Action == "CONFIGURE"; }
        }
    }
}
