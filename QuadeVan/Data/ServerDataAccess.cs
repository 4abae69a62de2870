/*
 * Keeps the known servers, with their account, token and default flag, as JSON in appdata.json in
 * the user's app data folder. Every method deserializes the whole file afresh and every change
 * writes the whole list back, so nothing is cached between calls. Entries are matched on Uri
 * first, then on account guid, account name or the default flag.
 */
using System;
using System.IO;

using Newtonsoft.Json;
using System.Linq;

namespace QuadeVan.Data
{
    public class ServerDataAccess : IServerDataStore
    {
        private string FilePath { get { return Util.GetUserAppDataPath() + "\\appdata.json"; } }

        public void Add(string uri, string accountName ="", string accountGuid="", string token ="", bool isDefault = false)
        {
            // Add appends without looking for an existing entry, so the same uri and account can
            // be stored twice, and lookups then return the first of them.
            ServerDataList serverList = JsonConvert.DeserializeObject<ServerDataList>(ReadDataFile());
            serverList.Servers.Add(new ServerData() {
                Uri = uri,
                AccountName = accountName,
                AccountGuid = accountGuid,
                Token = token,
                IsDefault = isDefault
            });

            WriteDataFile(JsonConvert.SerializeObject(serverList));
        }

        public int Count() { return JsonConvert.DeserializeObject<ServerDataList>(ReadDataFile()).Servers.Count; }

        public ServerDataList Get() { return JsonConvert.DeserializeObject<ServerDataList>(ReadDataFile()); }

        public ServerData Get(string uri, string accountName = "", string accountGuid = "")
        {
            // The lookup order is guid, then name, then the default entry; a guid or name that
            // matches nothing gives null, with no fallback to the default.
            var servs = JsonConvert.DeserializeObject<ServerDataList>(ReadDataFile()).Servers.Where(s => s.Uri == uri);

            if (!string.IsNullOrEmpty(accountGuid))
                return servs.Where(s => s.AccountGuid == accountGuid).FirstOrDefault();
            else if(!string.IsNullOrEmpty(accountName))
                return servs.Where(s => s.AccountName == accountName).FirstOrDefault();

            return servs.Where(s => s.IsDefault).FirstOrDefault();
        }

        public void Update(string uri, string accountName = "", string accountGuid = "", string token = "", bool isDefault = false)
        {
            ServerDataList servs = JsonConvert.DeserializeObject<ServerDataList>(ReadDataFile());
            var servList = servs.Servers.Where(s => s.Uri == uri);
            ServerData data = null;

            // Unlike Get, this falls back step by step: a guid that matches nothing is retried by
            // account name, which is compared even when empty, then by the default flag, and a new
            // entry is added only when all three miss.
            if (!string.IsNullOrEmpty(accountGuid))
                data = servList.Where(s => s.AccountGuid == accountGuid).FirstOrDefault();
            if(data == null)
                data = servList.Where(s => s.AccountName == accountName).FirstOrDefault();
            if(data == null)
                data = servList.Where(s => s.IsDefault).FirstOrDefault();
            if(data == null) {
                Add(uri, accountName, accountGuid, token, isDefault);
                return;
            }

            // Empty arguments keep the stored token, guid and name, but IsDefault is always
            // overwritten, so leaving out isDefault clears it.
            if (!string.IsNullOrEmpty(token))
                data.Token = token;

            if(!string.IsNullOrEmpty(accountGuid))
                data.AccountGuid = accountGuid;

            if(!string.IsNullOrEmpty(accountName))
                data.AccountName = accountName;

            data.IsDefault = isDefault;

            WriteDataFile(JsonConvert.SerializeObject(servs));
        }

        private string ReadDataFile() {
            // The file must already exist, since File.ReadAllText throws when it does not; an
            // empty file is seeded with an empty server list, which is also written back.
            string contents = File.ReadAllText(FilePath);
            if (string.IsNullOrEmpty(contents))
            {
                contents = JsonConvert.SerializeObject(new ServerDataList());
                WriteDataFile(contents);
            }

            return contents;
        }

        private void WriteDataFile(string contents) {
            File.WriteAllText(FilePath, contents);
        }
    }

}
