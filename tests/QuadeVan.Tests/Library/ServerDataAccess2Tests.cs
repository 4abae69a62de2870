/*
 * Tests for how ServerDataAccess2, and in one case ServerDataAccess, add, update and read server
 * and account records kept in the JSON store file. xUnit builds a new instance for each test, so
 * the constructor empties the store before every test. Some tests write a ServerDataList straight
 * into the file to set up records that Add would not create.
 */
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using QuadeVan.Data;
using Xunit;

namespace QuadeVan.Tests.Library
{
    [Collection("Library")]
    public class ServerDataAccess2Tests
    {
        // The store file as App creates it at start.
        private static readonly string StorePath = Util.GetUserAppDataPath() + @"\appdata.json";

        private readonly ServerDataAccess2 store = new ServerDataAccess2();

        public ServerDataAccess2Tests()
        {
            // Emptying the file keeps records from one test out of the next.
            File.WriteAllText(StorePath, "");
        }

        [Fact]
        public void AddKeepsOneRecordPerServerAndAccount()
        {
            // The three calls share a server, and "Acme" and "ACME" count as one account. The
            // second call leaves the first record's token and default flag as they were, so the
            // store ends with two records.
            store.Add("caw.example", "Acme", "g-1", "tok", true);
            store.Add("caw.example", "ACME", "", "other");
            store.Add("caw.example", "Beta", "g-2");

            Assert.Equal(2, store.Count());
            ServerData acme = store.Get("caw.example", "acme");
            Assert.Equal("tok", acme.Token);
            Assert.True(acme.IsDefault);
            // Account names come back lowercased, and a record can be found by its GUID alone.
            Assert.Equal("beta", store.Get("caw.example", "", "g-2").AccountName);
            Assert.Equal("acme", store.Get("caw.example").AccountName);
            Assert.Null(store.Get("other.example"));
            Assert.Null(store.Get("caw.example", "", "g-3"));
        }

        [Fact]
        public void UpdateChangesTheFoundRecordOrAddsOne()
        {
            store.Add("caw.example", "Acme", "", "", true);

            // Update without a default flag turns IsDefault off. A call with no account name and
            // an unknown GUID adds a second record.
            store.Update("caw.example", "Acme", "g-1", "tok");
            store.Update("caw.example", "", "g-2", "tok2");

            ServerData acme = store.Get("caw.example", "acme");
            Assert.Equal("g-1", acme.AccountGuid);
            Assert.Equal("tok", acme.Token);
            Assert.False(acme.IsDefault);
            Assert.Equal("tok2", store.Get("caw.example", "", "g-2").Token);
            Assert.Equal(2, store.Count());
        }

        [Fact]
        public void GetRemovesTokenlessDuplicates()
        {
            var list = new ServerDataList();
            // The file holds two acme records, only one of which has a token.
            list.Servers.Add(new ServerData { Uri = "caw.example", AccountName = "acme", AccountGuid = "", Token = "" });
            list.Servers.Add(new ServerData { Uri = "caw.example", AccountName = "Acme", AccountGuid = "g-1", Token = "tok" });
            list.Servers.Add(new ServerData { Uri = "caw.example", AccountName = "beta", AccountGuid = "", Token = "" });
            File.WriteAllText(StorePath, JsonConvert.SerializeObject(list));

            Assert.Equal("tok", store.Get("caw.example", "acme").Token);

            // Reading drops the tokenless acme duplicate but keeps the tokenless beta record.
            Assert.Equal(new[] { "tok", "" }, store.Get().Servers.Select(s => s.Token));
        }

        [Fact]
        public void GetKeepsAnAccountWhoseRecordsAllLackAToken()
        {
            // Both acme records lack a token, yet one of them must still be found.
            store.Add("caw.example", "Acme");
            var list = store.Get();
            list.Servers.Add(new ServerData { Uri = "caw.example", AccountName = "acme", AccountGuid = "", Token = "" });
            File.WriteAllText(StorePath, JsonConvert.SerializeObject(list));

            Assert.NotNull(store.Get("caw.example", "acme"));
        }

        [Fact]
        public void ServerDataAccessUpdateStoresEachFieldOrAddsARecord()
        {
            var first = new ServerDataAccess();
            first.Add("caw.example", "acme", "", "", true);

            // Updating an unknown server adds it.
            first.Update("caw.example", "acme", "g-1", "tok");
            first.Update("other.example", "beta", "g-2", "tok2");

            ServerData acme = first.Get("caw.example", "acme");
            Assert.Equal("tok", acme.Token);
            Assert.Equal("g-1", acme.AccountGuid);
            Assert.Equal("tok2", first.Get("other.example", "beta").Token);
        }
    }
}
