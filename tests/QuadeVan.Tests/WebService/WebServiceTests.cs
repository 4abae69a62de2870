/*
 * Signs in through DalvoTorWebService and runs each group of routes end to end against a freshly
 * started server: session, locks, fobs, events, master data, firmware, battery, contacts and
 * customers, account settings and versions. SignIn stores the server URL through ConfigReader and
 * logs in. It fails the test at once if login fails, so later asserts concern only the call under
 * test. Configuration requests return a raw binary body, which the Configuration helper splits
 * into its JSON header and typed files. Events builds the 10-byte event records those requests
 * upload.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using QuadeVan.Access;
using QuadeVan.Common;
using QuadeVan.Context;
using QuadeVan.Helpers;
using QuadeVan.Locks;
using QuadeVan.Models.API;
using QuadeVan.Models.Helpers;
using QuadeVan.Tests.Hid;
using QuadeVan.Tests.Server;
using Xunit;

namespace QuadeVan.Tests.WebService
{
    /// <summary>
    /// DalvoTorWebService against the web-service routes of the CAW server stand-in, signed in
    /// as a user of the seed (the session cookie kept through ConfigReader, as the program does).
    /// </summary>
    [Collection("CawServer")]
    public class WebServiceTests
    {
        /// <summary>
        /// Serials of the lock and fob that the server seeds on account 1; the tests read and
        /// change these records.
        /// </summary>
        private const string LockSerial = "4203010000A1B2C3";
        private const string FobSerial = "4603010000D4E5F6";
        /// <summary>
        /// One source serves every call in every test. Nothing cancels it, so it only fills the
        /// methods' token parameter.
        /// </summary>
        private static readonly CancellationTokenSource Cts = new CancellationTokenSource();

        private static async Task<DalvoTorWebService> SignIn(string login, string password)
        {
            // Saved before the service is created and used, so its requests go to the server URL
            // held in CawContext.
            ConfigReader.SaveSetting(Constants.ServerKey, CawContext.ServerUrl);
            var ws = new DalvoTorWebService();
            // A failed login stops the test here rather than in a later assertion.
            Assert.True((await ws.Login(login, password, Cts)).Success);
            return ws;
        }

        /// <summary>
        /// The configuration body: 2-byte LE header length, JSON header, then type, 4-byte LE
        /// length and bytes per file.
        /// </summary>
        private static JObject Configuration(byte[] raw, List<(int Type, byte[] File)> files)
        {
            // Bytes 0 and 1 hold the JSON header length, and the files begin right after the
            // header, at size + 2.
            int size = Util.uint16_from_LE(raw, 0);
            // Each pass reads one file record, and the loop stops once i reaches or passes
            // raw.Length. With a 2-byte header the first record starts at 4: type at 4, length at
            // 5 to 8, data from 9. An 8-byte file then moves i to 17.
            for (int i = size + 2; i < raw.Length;)
            {
                // The length starts one byte after the type, and its unsigned value is cast to
                // int. If a file is shorter than its declared length, Take returns fewer bytes.
                int length = (int)Util.uint32_from_LE(raw, i + 1);
                files.Add((raw[i], raw.Skip(i + 5).Take(length).ToArray()));
                i += 5 + length;
            }
            // The caller gets the files through the list it passed in and the header as the return
            // value.
            return JObject.Parse(Encoding.UTF8.GetString(raw, 2, size));
        }

        private static byte[] Events(params byte[] types)
        {
            // Ten bytes per record, with only the first byte, the type, set. Events(1, 2, 9) gives
            // 30 bytes with 1 at 0, 2 at 10 and 9 at 20.
            byte[] events = new byte[types.Length * 10];
            for (int i = 0; i < types.Length; i++)
                events[i * 10] = types[i];
            return events;
        }

        [Fact]
        public async Task SignInKeepsTheSessionUntilSignOut()
        {
            using (var server = new StandInServer())
            {
                ConfigReader.SaveSetting(Constants.ServerKey, CawContext.ServerUrl);
                CookieHelper.SetCookie("");
                var ws = new DalvoTorWebService();

                // A wrong password returns Success false and leaves no cookie, and IsLoggedIn
                // reports false.
                Response wrong = await ws.Login("pat", "wrong", Cts);
                Assert.False(wrong.Success);
                Assert.False(CookieHelper.HasCookie());
                Assert.False(await ws.IsLoggedIn(Cts));

                // A correct login stores a cookie, and IsLoggedIn turns true.
                Assert.True((await ws.Login("pat", "pat-secret", Cts)).Success);
                Assert.True(CookieHelper.HasCookie());
                Assert.True(await ws.IsLoggedIn(Cts));

                // After Logout, IsLoggedIn is false again.
                Assert.True((await ws.Logout(Cts)).Success);
                Assert.False(await ws.IsLoggedIn(Cts));
            }
        }

        [Fact]
        public async Task LocksAreListedAddedResetConfiguredAndDeleted()
        {
            using (var server = new StandInServer())
            {
                DalvoTorWebService ws = await SignIn("pat", "pat-secret");
                // GetLock maps the seeded record's fields, including both the lock's and the
                // server's configuration ids.
                LockMeta front = await ws.GetLock(LockSerial, Cts);
                Assert.Equal("Front door", front.Name);
                Assert.Equal(1, front.Account);
                Assert.Equal(11, front.LockConfigId);
                Assert.Equal(12, front.ServerConfigId);
                Assert.Equal(310, front.LockSwv);

                // AddLock returns the new lock's id, which matches LockId when the lock is looked
                // up by serial.
                int id = await ws.AddLock(new LockMeta { Name = "Back door", Serial = "4203010000C0FFEE" }, Cts);
                LockMeta back = await ws.GetLock("4203010000C0FFEE", Cts);
                Assert.Equal(id, back.LockId);
                Assert.Equal("Back door", back.Name);

                // ResetFlashPointer sets the WantReset flag on the server's device record, which
                // the test reads directly from server.State.
                Assert.True(await ws.ResetFlashPointer(front, Cts));
                Assert.True(server.State.Devices.Single(d => d.Serial == LockSerial).WantReset);

                // The lock holds configuration 11: the server sends 12 with its files.
                var files = new List<(int Type, byte[] File)>();
                // The events argument is empty. The reply is the raw configuration body that the
                // Configuration helper parses.
                JObject header = Configuration(await ws.GetLockConfiguration(Cts, new byte[0], LockSerial, "11", "3.1"), files);
                Assert.Equal(12, header.Value<int>("config_id"));
                // Two files, of types 2 and 5, arrive in that order, and the first holds the
                // seeded bytes.
                Assert.Equal(new[] { 2, 5 }, files.Select(f => f.Type));
                Assert.Equal(Util.parseHex("0102030405060708"), files[0].File);
                // Reporting 12 as loaded moves the lock's LockConfigId to 12.
                Assert.True(await ws.UpdateLockConfiguration(LockSerial, "12", "3.1", Cts));
                Assert.Equal(12, (await ws.GetLock(LockSerial, Cts)).LockConfigId);

                // Deleting marks the lock PendingDelete = 1, and GetLock still finds it
                // afterwards.
                Assert.True(await ws.DeleteLock(id, "4203010000C0FFEE", Cts));
                Assert.Equal(1, (await ws.GetLock("4203010000C0FFEE", Cts)).PendingDelete);
            }
        }

        [Fact]
        public async Task FobsAreListedAddedLostConfiguredAndDeleted()
        {
            using (var server = new StandInServer())
            {
                DalvoTorWebService ws = await SignIn("pat", "pat-secret");
                FobMeta fob = await ws.GetFob(FobSerial, Cts);
                Assert.Equal("Fob 1", fob.Name);
                Assert.Equal(1, fob.ContactId);
                Assert.Equal("2027-12-31", fob.Expires);
                Assert.Equal(120, fob.Swv);

                // AddFob returns the created record, with its id and a server configuration id
                // already set.
                FobMeta added = await ws.AddFob(new FobMeta { Name = "Fob 2", Serial = "460301000000BEEF" }, Cts);
                Assert.Equal("Fob 2", added.Name);
                Assert.Equal(added.FobId, (await ws.GetFob("460301000000BEEF", Cts)).FobId);
                Assert.True(added.ServerConfigId > 0);
                // ToggleLostFob takes the whole FobMeta from GetFob; only its success is checked.
                Assert.True(await ws.ToggleLostFob(fob, Cts));

                var files = new List<(int Type, byte[] File)>();
                // A fob reporting configuration "0" gets configuration 21 with a single access
                // list file.
                JObject header = Configuration(await ws.GetFobConfiguration(Cts, new byte[0], FobSerial, "0", "3.0"), files);
                Assert.Equal(21, header.Value<int>("config_id"));
                Assert.Equal(new[] { (int)FileTypes.ACCESSLIST }, files.Select(f => f.Type));
                Assert.True(await ws.UpdateFobConfiguration(FobSerial, "21", "3.0", Cts));
                Assert.Equal(21, (await ws.GetFob(FobSerial, Cts)).FobConfigId);

                // As with locks, deletion leaves the record in place with PendingDelete = 1.
                Assert.True(await ws.DeleteFob(fob.FobId, FobSerial, Cts));
                Assert.Equal(1, (await ws.GetFob(FobSerial, Cts)).PendingDelete);
            }
        }

        [Fact]
        public async Task UploadedEventsComeBackAsAuditEvents()
        {
            using (var server = new StandInServer())
            {
                DalvoTorWebService ws = await SignIn("pat", "pat-secret");
                // Seeded events come back with AuditID 6 before 5, and the first is the battery
                // warning.
                List<LogEvent> seeded = await ws.GetEvents("e0000A1B2", 10, Cts);
                Assert.Equal(new[] { 6, 5 }, seeded.Select(e => e.AuditID));
                Assert.Equal("Battery low", seeded[0].Description);

                // Three event records ride on a configuration request. The header's download_id
                // names that upload, so this call must come before GetAuditEvents.
                JObject header = Configuration(await ws.GetLockConfiguration(Cts, Events(1, 2, 9), LockSerial, "12", "3.1"), new List<(int, byte[])>());
                List<LogEvent> download = await ws.GetAuditEvents(header.Value<int>("download_id"), 10, Cts);
                // One audit event comes back per uploaded record.
                Assert.Equal(new[] { "lock", "access", "access" }, download.Select(e => e.Category));
            }
        }

        [Fact]
        public async Task MasterDataAndAccessPasswords()
        {
            using (var server = new StandInServer())
            {
                DalvoTorWebService ws = await SignIn("pat", "pat-secret");
                // Account-wide master data returns the serial, password and access id as stored,
                // plus the server time as a JSON string.
                MasterMeta master = await ws.GetMasterData(Cts);
                Assert.Equal("4D0102000000019A", master.MasterSerial);
                Assert.Equal(Util.parseHex("1122334455667788"), master.MasterPW);
                Assert.Equal(BitConverter.GetBytes(42u), master.AccessIDBytes);
                Assert.Equal(DateTime.UtcNow.Year, JObject.Parse(master.ServerTimeStr).Value<int>("Year"));

                // The lock still holds access id 7; the account's is 42.
                MasterMeta device = await ws.GetDeviceMasterPassword(Cts, LockSerial);
                Assert.Equal(BitConverter.GetBytes(7u), device.AccessIDBytes);
                // The per-device password is the lock's own, with IsGlobalConfig false. The access
                // password below is account-wide, with IsGlobalConfig true.
                Assert.Equal(Util.parseHex("A1A2A3A4A5A6A7A8"), device.MasterPW);
                Assert.False(device.IsGlobalConfig);
                AccessMeta access = await ws.GetLockAccessPassword(Cts, LockSerial);
                Assert.Equal(Util.parseHex("0A0B0C0D0E0F1011"), access.AccessPW);
                Assert.True(access.IsGlobalConfig);
            }
        }

        [Fact]
        public async Task AccountWithoutMasterGets526UntilOneIsRegistered()
        {
            using (var server = new StandInServer())
            {
                DalvoTorWebService ws = await SignIn("nora", "nora-secret");
                // With no master stored, the service raises DalvoTorException carrying the
                // server's error code and message.
                var error = await Assert.ThrowsAsync<DalvoTorException>(() => ws.GetMasterData(Cts));
                Assert.Equal("no_master", error.Error.Code);
                Assert.Equal("Account 2 has no master fob.", error.Message);

                // Registers access id 77, a master serial and a password as hex. The next
                // GetMasterData returns them.
                Assert.True((await ws.SetMasterData("77", "4D0102000000ABCD", "0102030405060708", Cts)).Success);
                MasterMeta master = await ws.GetMasterData(Cts);
                Assert.Equal(BitConverter.GetBytes(77u), master.AccessIDBytes);
                Assert.Equal(Util.parseHex("0102030405060708"), master.MasterPW);
            }
        }

        [Fact]
        public async Task FirmwareIsSentUntilReported()
        {
            using (var server = new StandInServer())
            {
                DalvoTorWebService ws = await SignIn("pat", "pat-secret");
                var serials = new List<string> { LockSerial };
                // The firmware request takes a list of serials. For the seeded lock it returns a
                // FIRMWARE header and one file, the stored box firmware.
                DalvoTorFileList pending = await ws.GetFirmwareFiles(Cts, serials);
                Assert.Equal("FIRMWARE", pending.Header.Value<string>("action"));
                Assert.Equal(server.State.Files["box_fw"].Bytes(), pending.Files.Single().File);
                // Reporting version 320, build 7 updates the lock's LockSwv.
                Assert.True((await ws.ReportFirmwareUpgrade(Cts, LockSerial, 320, 7)).Success);
                Assert.Equal(320, (await ws.GetLock(LockSerial, Cts)).LockSwv);

                // A DalvoTor: its knob alone, then the lock with its knob.
                const string dalvotor = "6503010000ABCDEF";
                await ws.AddLock(new LockMeta { Name = "Side door", Serial = dalvotor }, Cts);
                // This overload takes the lock serial, knob serial, knob version and knob build.
                // The lock's own version stays 0.
                Assert.True((await ws.ReportFirmwareUpgrade(Cts, dalvotor, "6B01020000000A11", 206, 3)).Success);
                LockMeta side = await ws.GetLock(dalvotor, Cts);
                Assert.Equal(new[] { 0, 206, 3 }, new[] { side.LockSwv, side.KnobSwv, side.KnobBuild });
                // This overload takes the lock version and build, then the knob serial, version
                // and build. All four fields are replaced.
                Assert.True((await ws.ReportFirmwareUpgrade(Cts, dalvotor, 320, 7, "6B01020000000A11", 210, 1)).Success);
                side = await ws.GetLock(dalvotor, Cts);
                Assert.Equal(new[] { 320, 7, 210, 1 }, new[] { side.LockSwv, side.LockBuild, side.KnobSwv, side.KnobBuild });
            }
        }

        [Fact]
        public async Task BatteryReplacedAndOpenCloseEvents()
        {
            using (var server = new StandInServer())
            {
                DalvoTorWebService ws = await SignIn("pat", "pat-secret");
                IDalvoTor box = LockHelper.GetDalvoTor(Bench.With("box").Encoder);
                string serial = server.Seed("lock", Util.bytes2hex(box.GetLockHwSerialBytes()));
                // Taken before the report, so the stored timestamp can be checked to fall within a
                // minute after it.
                long before = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                // The reply is a JSON string whose last_battery_change is today's UTC date.
                string replaced = await ws.ReportBatteryReplaced(box, Cts);
                Assert.Equal(DateTime.UtcNow.ToString("yyyy-MM-dd"), JObject.Parse(replaced).Value<string>("last_battery_change"));
                Assert.InRange((await ws.GetLock(serial, Cts)).DateLastReplacedTs, before, before + 60);

                // Four records of types 1, 9, 2 and 2: all four count, and three of them are open
                // or close events.
                CheckBatteryResponse check = await ws.GetOpenCloseEvents(box, Events(1, 9, 2, 2), Cts);
                Assert.Equal(4, check.TotalEvents);
                Assert.Equal(3, check.NumOpenCloseEvents);
                // The check returns the timestamp set by the report above.
                Assert.InRange(check.DateBatteryReplacedTs, before, before + 60);
            }
        }

        [Fact]
        public async Task ContactsAndCustomerLookups()
        {
            using (var server = new StandInServer())
            {
                DalvoTorWebService ws = await SignIn("pat", "pat-secret");
                // Contacts come back in the seeded order.
                Assert.Equal(new[] { "Sam Keyholder", "Lee Cleaner" }, (await ws.GetContacts(Cts)).Select(c => c.Name));
                ContactMeta lee = await ws.GetContact(2, Cts);
                // GetContact takes the record id, while ContactId holds a separate string value.
                Assert.Equal("1002", lee.ContactId);
                Assert.Equal("Service", lee.ContactGroup);

                // Called with a short string, GetCustomerLock returns the seeded lock, its owner
                // and a pending-update flag.
                CustomerLockMeta customerLock = await ws.GetCustomerLock("A1B2", Cts);
                Assert.Equal(LockSerial, customerLock.LockSerial);
                Assert.Equal("acme", customerLock.LockOwner);
                Assert.True(customerLock.LockNeedsUpdate);
                // The customer fob lookup returns its owner's id, its owner's name and its expiry.
                CustomerFobMeta customerFob = await ws.GetCustomerFob(FobSerial, Cts);
                Assert.True(customerFob.HasOwner);
                Assert.Equal(1, customerFob.FobOwnerID);
                Assert.Equal("Sam Keyholder", customerFob.FobOwner);
                Assert.Equal("2027-12-31", customerFob.FobExpireDate);
                // The master fob serial leads to its customer record.
                CustomerMeta customer = await ws.GetCustomerForMasterFob("4D0102000000019A", Cts);
                Assert.Equal(1, customer.ID);
                Assert.Equal("acme", customer.CustomerName);

                // A reseller works on a customer's account, and only on its customers'.
                ws = await SignIn("rita", "rita-secret");
                // After signing in again, ws and the stored session belong to a reseller account.
                UserMeta rita = await ws.GetUserData(Cts);
                Assert.True(rita.isReseller);
                Assert.Equal("Rita Resale", rita.FirstName);
                // SetAdminId(2) makes the following calls work on account 2, and that account's
                // only contact is returned.
                ws.SetAdminId(2);
                Assert.Equal("Kim Other", (await ws.GetContacts(Cts)).Single().Name);
            }
        }

        [Fact]
        public async Task AccountUpdateChangesTheModuleProgram()
        {
            using (var server = new StandInServer())
            {
                DalvoTorWebService ws = await SignIn("pat", "pat-secret");
                UserMeta user = await ws.GetUserData(Cts);
                Assert.Equal(1, user.Account);
                Assert.Equal("America/New_York", user.Timezone);
                Assert.Equal("standard", user.ModuleProgram);
                // The new value holds spaces and an ampersand, so the round trip shows they reach
                // the server intact.
                user.ModuleProgram = "advanced & more";
                Assert.True(await ws.UpdateAccount(user, Cts));
                Assert.Equal("advanced & more", (await ws.GetUserData(Cts)).ModuleProgram);
            }
        }

        [Fact]
        public async Task VersionsAndDesktopDownload()
        {
            using (var server = new StandInServer())
            {
                DalvoTorWebService ws = await SignIn("pat", "pat-secret");
                // The status check succeeds for a signed-in session.
                Assert.True(await ws.CheckStatus(Cts));
                VersionMeta versions = await ws.GetVersionData(Cts);
                Assert.Equal("3.4", versions.ServerApiVersion);
                Assert.Equal("9.1.0", versions.ServerDesktopVersion);

                // The download arrives as base64 text. Its decoded length must equal Size, and the
                // bytes read as UTF-8 must match the stored download entry.
                DownloadMeta download = await ws.DownloadNewVersion(Cts);
                Assert.Equal("DalvoTorAssistant-9.1.0.zip", download.Name);
                Assert.Equal("application/zip", download.MimeType);
                byte[] data = Convert.FromBase64String(download.Data);
                Assert.Equal(download.Size, data.Length);
                Assert.Equal(server.State.Downloads["downloads/DalvoTorAssistant-9.1.0.zip"], Encoding.UTF8.GetString(data));
            }
        }
    }
}
