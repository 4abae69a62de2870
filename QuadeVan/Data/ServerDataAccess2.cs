using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace QuadeVan.Data
{
    /// <summary>
    /// The system will only allow one record per URI/Account Name combo. It should never be empty.
    /// </summary>
    public class ServerDataAccess2 : IServerDataStore
    {
        private string FilePath
        {
            get
            {
                // Every read and write goes to this one file in the user's app data folder.
                return Util.GetUserAppDataPath() + @"\appdata.json";
            }
        }

        /// <summary>
        /// No dups. 
        /// </summary>
        public void Add(string uri, string accountName = "", string accountGuid = "", string token = "", bool isDefault = false)
        {
            // Any existing match, including the first record for the URI when no name or GUID is
            // given, blocks the insert; the existing record is not modified.
            var server = Get(uri, accountName, accountGuid);
            if (server == null)
            {
                server = new ServerData()
                {
                    Uri = uri,
                    AccountName = accountName.ToLower(),
                    AccountGuid = accountGuid,
                    Token = token,
                    IsDefault = isDefault
                };
                // Reads the file again after Get wrote its cleanup, so the new record is appended
                // to the cleaned list.
                var serverDataList = Get();
                serverDataList.Servers.Add(server);
                WriteDataFile(serverDataList);
            }
        }
        public int Count()
        {
            return ReadDataFile().Servers.Count;
        }
        public ServerDataList Get()
        {
            return ReadDataFile();

        }

        /// <summary>
        /// server data access function to get server data by uri and account name 
        /// </summary>
        /// <param name="uri"> server uri </param>
        /// <param name="accountName"> account name </param>
        /// <returns> ServerData Object </returns>
        public ServerData Get(string uri, string accountName = "", string accountGuid = "")
        {
            // Names are stored lowercase and compared after ToLower on both sides, so lookups
            // ignore case. A null accountName throws here.
            accountName = accountName.ToLower();
            var serverDataList = ReadDataFile();
            // Data Clean up - remove ones without a token where the same account has one with a token
            serverDataList.Servers.RemoveAll(s => s.Token == string.Empty && serverDataList.Servers.Any(a => a.Uri == s.Uri && a.AccountName.ToLower() == s.AccountName.ToLower() && a.Token != string.Empty));
            WriteDataFile(serverDataList);

            // use LINQ to get the data
            // Filter by server
            var serverGroup = serverDataList.Servers.Where(server => server.Uri == uri);
            ServerData foundItem = null;
            // get account name
            if (!string.IsNullOrEmpty(accountName))
            {
                foundItem = serverGroup.FirstOrDefault(server => server.AccountName.ToLower() == accountName);
            }
            else if (!string.IsNullOrEmpty(accountGuid))
            {
                foundItem = serverGroup.FirstOrDefault(server => server.AccountGuid == accountGuid);
            }
            // get the first item for the server
            if (foundItem == null && string.IsNullOrEmpty(accountName) && string.IsNullOrEmpty(accountGuid))
            {
                foundItem = serverGroup.FirstOrDefault();
            }
            return foundItem;
        }
        public void Update(string uri, string accountName = "", string accountGuid = "", string token = "", bool isDefault = false)
        {
            accountName = accountName.ToLower();
            var serverDataList = ReadDataFile();
            // use LINQ to get the data
            // Filter by server
            var serverGroup = serverDataList.Servers.Where(server => server.Uri == uri);
            ServerData foundItem = null;
            // get account name
            if (!string.IsNullOrEmpty(accountName))
            {
                foundItem = serverGroup.FirstOrDefault(server => server.AccountName.ToLower() == accountName);
            }
            else if (!string.IsNullOrEmpty(accountGuid))
            {
                foundItem = serverGroup.FirstOrDefault(server => server.AccountGuid == accountGuid);
            }
            // get the first item for the server
            if (foundItem == null && string.IsNullOrEmpty(accountName) && string.IsNullOrEmpty(accountGuid))
            {
                foundItem = serverGroup.FirstOrDefault();
            }

            if (foundItem == null)
            {
                // accountName is already lowercased here, and Add repeats the lookup and its
                // cleanup before writing.
                Add(uri, accountName, accountGuid, token, isDefault);
            }
            else
            {
                // Empty arguments leave the stored token, GUID and name unchanged, but IsDefault
                // is always overwritten.
                if (!string.IsNullOrEmpty(token))
                {
                    foundItem.Token = token;
                }
                if (!string.IsNullOrEmpty(accountGuid))
                {
                    foundItem.AccountGuid = accountGuid;
                }
                if (!string.IsNullOrEmpty(accountName))
                {
                    foundItem.AccountName = accountName;
                }
                // this one might need to set back to false, regardless. 
                foundItem.IsDefault = isDefault;
                WriteDataFile(serverDataList);
            }
        }
        private ServerDataList ReadDataFile()
        {
            var json = File.ReadAllText(FilePath);
            // An empty file is turned into an empty list and written back; a missing file makes
            // ReadAllText throw.
            if (string.IsNullOrEmpty(json))
            {
                var serverData = new ServerDataList();
                WriteDataFile(serverData);
                return serverData;
            }
            // Content such as "null" deserializes to null, which callers then dereference.
            return JsonConvert.DeserializeObject<ServerDataList>(json);
        }

        private void WriteDataFile(ServerDataList serverData)
        {
            string json = JsonConvert.SerializeObject(serverData);
            // Replaces the whole file each time; nothing merges concurrent writers.
            File.WriteAllText(FilePath, json);
        }
    }
}
