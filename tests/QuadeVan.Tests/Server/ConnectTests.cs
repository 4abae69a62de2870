/*
 * Drives SyncAccess and UpdateAccess against a StandInServer through the steps of bringing a
 * communicator online: first status, issue with an issue number, finish, authentication with the
 * server's nonce, and disconnect. Both access classes keep the session, token and serial in the
 * static CawContext, so each step reads what the one before it stored. The tests assert on
 * CawContext as well as on the replies, and each one disposes its server when done.
 */
using System.IO;
using System.Threading.Tasks;
using QuadeVan.Access;
using QuadeVan.Context;
using Xunit;

namespace QuadeVan.Tests.Server
{
    /// <summary>
    /// Sharing one collection keeps these tests from running in parallel, since they all use the
    /// static CawContext.
    /// </summary>
    [Collection("CawServer")]
    public class ConnectTests
    {
        [Fact]
        public async Task ConnectIssuesFinishesAndAuthenticates()
        {
            using (var server = new StandInServer())
            {
                var sync = new SyncAccess();
                var update = new UpdateAccess();
                // The serial the program makes on its first start.
                CawContext.CommSerial = "C1A2B3C4D";

                // The first status call, made with the serial set, asks for the issue step and
                // leaves a session in CawContext.
                SyncResponse status = await sync.GetStatus(StandInServer.None);
                Assert.Equal("ISSUE_COMMUNICATOR", status.Action);
                Assert.False(string.IsNullOrEmpty(CawContext.Session));

                UpdateResponse wrong = await update.IssueCommunicator(StandInServer.None, "99999999");
                Assert.Equal("invalid_issue_number", wrong.Error.Code);
                // A rejected issue number stores no token, so the token is still empty.
                Assert.Equal("", CawContext.Token);

                Assert.True((await update.IssueCommunicator(StandInServer.None, "55443322")).IsSuccessful);
                string token = CawContext.Token;
                // The token is checked by length only; GetAuthToken below must bring back the same
                // value.
                Assert.Equal(64, token.Length);

                Assert.Equal("FINISH_ISSUE_COMMUNICATOR", (await sync.GetStatus(StandInServer.None)).Action);
                // A communicator that lost its token fetches it again before finishing the issue.
                CawContext.Token = "";
                Assert.True((await update.GetAuthToken(StandInServer.None)).IsSuccessful);
                Assert.Equal(token, CawContext.Token);
                Assert.True((await update.FinishIssueCommunicator(StandInServer.None)).IsSuccessful);

                status = await sync.GetStatus(StandInServer.None);
                Assert.Equal("AUTHENTICATE", status.Action);
                // Authenticate takes the nonce sent with the AUTHENTICATE status, so a fresh
                // status call must come first.
                UpdateResponse auth = await update.Authenticate(StandInServer.None, status.Nonce);
                Assert.Equal("CONNECTED", auth.Action);
                // GetJsonProperty reads account_guid from the reply, and it must match the first
                // account the server holds.
                Assert.Equal(server.State.Accounts[0].Guid, auth.GetJsonProperty<string>("account_guid"));
            }
        }

        [Fact]
        public async Task ServerPropertiesNameTheDownload()
        {
            using (var server = new StandInServer())
            {
                var sync = new SyncAccess();
                ServerProperties properties = await sync.GetServerProperties(StandInServer.None);
                Assert.Equal("2.5.0", properties.caw_version);
                Assert.Equal("9.1.0", properties.dalvotorAssistantVer);

                // A new GUID in the name keeps this file from clashing with others in the temp
                // folder.
                string file = Path.Combine(Path.GetTempPath(), "caw-download-" + System.Guid.NewGuid());
                await sync.DownloadFileToLocation(StandInServer.None, properties.dalvotorAssistantPath, file);
                Assert.Equal("DalvoTor Assistant 9.1.0 (stand-in download)\n", File.ReadAllText(file));
                File.Delete(file);
                // A path the server does not serve must throw. The second Delete is harmless if no
                // file was written, since File.Delete does nothing for a missing file.
                await Assert.ThrowsAnyAsync<System.Exception>(() => sync.DownloadFileToLocation(StandInServer.None, "/downloads/none.zip", file));
                File.Delete(file);
            }
        }

        [Fact]
        public async Task SentRequestLeavesNoProcessWideCertificateCheck()
        {
            using (var server = new StandInServer())
            {
                await new SyncAccess().GetServerProperties(StandInServer.None);
                // ServerCertificateValidationCallback is process-wide, so a callback left there
                // after the request would change certificate checks for every connection in the
                // process.
                Assert.Null(System.Net.ServicePointManager.ServerCertificateValidationCallback);
            }
        }

        [Fact]
        public async Task DisconnectEndsTheSession()
        {
            using (var server = new StandInServer())
            {
                // The client-side Connected flag is set by hand after server.Connect, so the test
                // can see Disconnect clear it.
                await server.Connect();
                CawContext.Instance.Connected = true;
                var sync = new SyncAccess();
                SyncResponse response = await sync.Disconnect(StandInServer.None);
                Assert.Equal("DISCONNECTED", response.Action);
                Assert.False(CawContext.Instance.Connected);
                Assert.Equal("", CawContext.Session);

                // A session the server no longer knows is replaced by the one the server sets.
                CawContext.Session = "5E55104E0000";
                Assert.Equal("AUTHENTICATE", (await sync.GetStatus(StandInServer.None)).Action);
                // The session now in CawContext must be one the server holds, which shows the
                // client took the session the server set.
                Assert.True(server.State.Sessions.ContainsKey(CawContext.Session));
            }
        }
    }
}
