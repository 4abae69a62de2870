/*
 * Runs fob and encoder syncs against a StandInServer. A device is read from the Bench, seeded on
 * the server under the hex of its eight-byte ID, synced to get firmware, and its result reported
 * back. The fob test then reports status for a fob with config id 0 and confirms the configuration
 * the server names, so each report uses the serial and ConfigID from the reply before it.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using QuadeVan.Access;
using QuadeVan.Models;
using QuadeVan.Models.API;
using QuadeVan.Models.Helpers;
using QuadeVan.Models.HW;
using QuadeVan.Fobs;
using QuadeVan.Tests.Hid;
using Xunit;

namespace QuadeVan.Tests.Server
{
    [Collection("CawServer")]
    public class FobSyncTests
    {
        [Fact]
        public async Task FobSyncReportsFirmwareStatusAndConfiguration()
        {
            using (var server = new StandInServer())
            {
                await server.Connect();
                var sync = new SyncAccess();
                var update = new UpdateAccess();
                // The fob is read through the bench encoder, and the hex of its ID is the serial
                // the server knows it by.
                FobInfo fob = FobHelper.ReadFobInfo(Bench.With("fob").Encoder);
                string serial = server.Seed("fob", Util.bytes2hex(fob.Configure.vid.getEight()));

                SyncResponse first = await sync.SyncFob(StandInServer.None, serial);
                Assert.Equal("FIRMWARE", first.Action);
                Assert.Equal(131328, first.GetFile(SyncFile.FOB_FIRMWARE).GetFile().Length);
                Assert.Equal("Sam Keyholder", first.Owner);
                // The fob's current master carries no password, while the server master carries
                // one.
                Assert.Null(first.CurrentMaster.MasterPW);
                Assert.Equal(Util.parseHex("1122334455667788"), first.ServerMaster.MasterPW);

                Assert.True((await update.ReportFobFirmware(StandInServer.None, fob, new FobFirmwareResult { IsLoaded = true })).IsSuccessful);

                // A new fob (config id 0) reports its events: the server sends its configuration.
                var meta = new FobMeta { FobConfigId = 0, AccessId = 0 };
                // The event bytes are all zero, and with FobConfigId 0 the server must ask for
                // configuration and treat the fob as unknown.
                SyncResponse report = await sync.ReportFobStatus(StandInServer.None, new byte[20], fob, meta);
                Assert.True(report.NeedsConfigure);
                Assert.False(report.KnownFob);
                Assert.Equal("2027-12-31", report.Expires);
                Assert.Equal(21, report.ConfigID);
                // Only the access list is expected among the configuration file types found.
                Assert.Equal(new List<byte> { SyncFile.ACCESSLIST }, report.ConfigFileTypesFound);

                // The result carries the serial and the ConfigID from the status reply, which ties
                // the confirmation to that configuration.
                var configured = new FobConfigurationResult(serial, report.ConfigID);
                configured.setSuccess(true);
                Assert.True((await update.ReportFobConfig(StandInServer.None, configured)).IsSuccessful);
            }
        }

        [Fact]
        public async Task EncoderSyncSendsItsFirmware()
        {
            using (var server = new StandInServer())
            {
                await server.Connect();
                Bench bench = Bench.With("fob");
                // The serial as AbstractActionHandler.UpgradeEncoder sends it.
                string serial = server.Seed("encoder", Util.bytes2hex(bench.Encoder.GetEncoderVID().getEight(), false));
                var sync = new SyncAccess();
                SyncResponse response = await sync.SyncEncoder(StandInServer.None, serial);
                Assert.Equal("FIRMWARE", response.Action);
                Assert.Equal(131586, response.GetFile(SyncFile.ENCODER_FIRMWARE).GetFile().Length);

                var firmware = new EncoderFirmwareResult();
                firmware.setLoaded(true);
                // The firmware result is reported together with the bench encoder it was loaded
                // on.
                Assert.True((await new UpdateAccess().ReportEncoderFirmware(StandInServer.None, firmware, bench.Encoder)).IsSuccessful);
            }
        }
    }
}
