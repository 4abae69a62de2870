/*
 * Drives the lock sync and update calls of SyncAccess and UpdateAccess against a server seeded for
 * each test, then checks the parsed replies and their effect on a simulated box from Bench. Each
 * test opens the server in a using block and connects. It then seeds a lock from the box's
 * hardware serial and passes the returned serial to the calls. The first test follows one lock
 * through its cycle in order: sync, firmware report, status report, clock set and configuration
 * report.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using QuadeVan.Access;
using QuadeVan.Context;
using QuadeVan.Knobs;
using QuadeVan.Locks;
using QuadeVan.Models;
using QuadeVan.Models.API;
using QuadeVan.Models.Helpers;
using QuadeVan.Tests.Hid;
using Xunit;

namespace QuadeVan.Tests.Server
{
    /// <summary>
    /// Shares the CawServer xUnit collection with the web-service tests, so xUnit runs these
    /// classes one at a time rather than in parallel against the shared server and the static
    /// CawContext state.
    /// </summary>
    [Collection("CawServer")]
    public class LockSyncTests
    {
        [Fact]
        public async Task LockSyncSendsFirmwareFilesAndAccessCodes()
        {
            using (var server = new StandInServer())
            {
                await server.Connect();
                var sync = new SyncAccess();
                Bench bench = Bench.With("box");
                IDalvoTor box = LockHelper.GetDalvoTor(bench.Encoder);
                // Seed registers a lock under the hex of the box's hardware serial and returns the
                // serial string the server knows it by. Every later call uses that string, not the
                // raw bytes.
                string serial = server.Seed("lock", Util.bytes2hex(box.GetLockHwSerialBytes()));

                SyncResponse first = await sync.SyncLock(StandInServer.None, serial, "");
                Assert.Equal("FIRMWARE", first.Action);
                // A FlashBox takes the box firmware, whose size LockActionHandler checks before sending it.
                Assert.True(box.IsValidFirmware(first.GetFile(SyncFile.BOX_FIRMWARE).GetFile()));
                // Access codes come encrypted for this session and token; decrypted they are the stored bytes.
                Assert.Equal(Util.parseHex("1122334455667788"), first.ServerMaster.MasterPW);
                Assert.Equal(BitConverter.GetBytes(42u), first.ServerMaster.AccessIDBytes);
                Assert.Equal(Util.parseHex("A1A2A3A4A5A6A7A8"), first.CurrentMaster.MasterPW);
                Assert.Equal("Front door", first.Name);
                Assert.Equal("2026-03-01", first.DateBatteryReplaced);

                var firmware = new LockFirmwareResult();
                firmware.setLockFWLoaded(true);
                Assert.True((await new UpdateAccess().ReportLockFirmware(StandInServer.None, box, firmware)).IsSuccessful);

                // The lock reports the old configuration and access id: the server asks to configure.
                var meta = new LockMeta { LockConfigId = 11, AccessID = 7 };
                SyncResponse report = await sync.ReportLockStatus(StandInServer.None, box, meta);
                // The server holds configuration 12 while the lock reports 11, so the reply asks
                // for configuration and carries the new id and the file types to send.
                Assert.True(report.NeedsConfigure);
                Assert.Equal(12, report.ConfigID);
                Assert.Equal(new List<byte> { SyncFile.FLASHCODES, SyncFile.SCHEDULES }, report.ConfigFileTypesFound);
                // Group ids come as eight entries: the two seeded groups first, then zeros filling
                // the rest.
                Assert.Equal(new List<long> { 5, 9, 0, 0, 0, 0, 0, 0 }, report.GroupIDs);
                Assert.Equal(DateTime.UtcNow.Year, report.ServerTimeJson.Value<int>("Year"));
                // The clock as LockActionHandler.SetClock writes it: the account's UTC-5 with DST reads back as UTC-4.
                var clock = report.ServerTimeJson;
                // clock is the same JObject as report.ServerTimeJson, so these Add calls change
                // the reply's JSON too. JObject.Add throws if a key already exists, so the server
                // sent neither key.
                clock.Add("UserTimezone", report.Timezone);
                clock.Add("IsDST", report.DST);
                Assert.True(KnobHelper.SetKnobClock(bench.Encoder, clock));
                // Reads the offset back through a new IDalvoTor on the same encoder, so the check
                // covers what reached the device rather than the object that wrote it.
                Assert.Equal(-4, LockHelper.GetDalvoTor(bench.Encoder).GetTimezoneOffset());

                var configured = new LockConfigurationResult(serial, report.ConfigID);
                configured.setSuccess(true);
                Assert.True((await new UpdateAccess().ReportLockConfig(StandInServer.None, configured)).IsSuccessful);
            }
        }

        [Fact]
        public async Task UnknownLockIsAddedWithALoginNumber()
        {
            using (var server = new StandInServer())
            {
                await server.Connect();
                // The serial is not seeded, so the sync returns the server's missing_lock error in
                // the response instead of throwing.
                SyncResponse missing = await new SyncAccess().SyncLock(StandInServer.None, "4203010000000001", "");
                Assert.Equal("missing_lock", missing.Error.Code);

                Assert.True((await new UpdateAccess().AddFobOrLock(StandInServer.None, "12345678", "4203010000000001")).IsSuccessful);
                Assert.True((await new SyncAccess().SyncLock(StandInServer.None, "4203010000000001", "")).IsSuccessful);
            }
        }

        [Fact]
        public async Task LockEventsAreUploadedWithTheStatus()
        {
            using (var server = new StandInServer())
            {
                await server.Connect();
                IDalvoTor box = LockHelper.GetDalvoTor(Bench.With("box").Encoder);
                string serial = server.Seed("lock", Util.bytes2hex(box.GetLockHwSerialBytes()));
                byte[] events = new byte[30];
                byte[] knobEvents = { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10 };
                var meta = new LockMeta { LockConfigId = 12, AccessID = 42 };

                SyncResponse result = await new SyncAccess().DownloadLockEvents(StandInServer.None, events, knobEvents, box, meta);
                Assert.True(result.IsSuccessful);
                // The server keeps both blobs as upper-case hex strings from Convert.ToHexString,
                // lock events first, on the first device that has the seeded serial.
                Assert.Equal(new[] { Convert.ToHexString(events), Convert.ToHexString(knobEvents) },
                    server.State.Devices.Find(d => d.Serial == serial).Events);
            }
        }

        [Fact]
        public async Task BatteryReplacedCheckedAndChanged()
        {
            using (var server = new StandInServer())
            {
                await server.Connect();
                var update = new UpdateAccess();
                Bench bench = Bench.With("box");
                // Gives the simulated device the bytes the first test reads back as the seeded
                // lock's CurrentMaster password, so the open below succeeds only with that code.
                bench.Device.Device.OpenCode = Util.parseHex("A1A2A3A4A5A6A7A8");
                string serial = server.Seed("lock", Util.bytes2hex(LockHelper.GetDalvoTor(bench.Encoder).GetLockHwSerialBytes()));

                UpdateResponse replaced = await update.UpdateBatteryReplacedDate(StandInServer.None, serial, "", 3.1);
                Assert.Equal(DateTime.UtcNow.ToString("yyyy-MM-dd"), replaced.DateBatteryReplaced);
                Assert.True(replaced.DateBatteryReplacedTs > 0);

                // Three 10-byte events, two of them opening or closing (types 1 and 2).
                byte[] events = new byte[30];
                events[0] = 1;
                events[10] = 9;
                events[20] = 2;
                UpdateResponse check = await update.CheckBatteryOpenCloseEvents(StandInServer.None, serial, events);
                // TotalEvents is the byte count divided by ten: 30 / 10 = 3. The type-9 record
                // counts there but not among the open or close events.
                Assert.Equal(3, check.TotalEvents);
                Assert.Equal(2, check.NumOpenCloseEvents);
                Assert.Equal(replaced.DateBatteryReplacedTs, check.DateBatteryReplacedTs);

                UpdateResponse change = await update.ChangeBattery(StandInServer.None, serial);
                // As LockActionHandler.ChangeBattery opens the lock with the decrypted code.
                byte[] code = Util.decryptCode(change.GeneralAccessCode, CawContext.Session, CawContext.Token);
                // The access code arrives encrypted and is decrypted with the session and token
                // held in CawContext. The first character of CommSerial is dropped before hex
                // parsing.
                byte[] commSerial = Util.parseHex(CawContext.CommSerial.Substring(1));
                Assert.True(LockHelper.OpenLock(bench.Encoder, commSerial, code, change.ServerTime));
                Assert.Equal(1, bench.Device.Device.OpenCount);
            }
        }
    }
}
