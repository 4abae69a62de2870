/*
 * Declares a store of server entries identified by URI and an optional account name and GUID, with
 * add, update, lookup, full listing and count operations.
 */
using QuadeVan.Common;

namespace QuadeVan.Data {
    internal interface IServerDataStore {
        void Add(string uri, string accountName = "", string accountGuid = "", string token = "", bool isDefault = false);

        void Update(string uri, string accountName = "", string accountGuid = "", string token = "", bool isDefault = false);

        ServerDataList Get();

        ServerData Get(string uri, string accountName = "", string accountGuid = "");

        int Count();
    }
}
