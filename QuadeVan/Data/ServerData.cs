/*
 * Holds one server entry: its URI, account name and GUID, token, and default flag.
 */
namespace QuadeVan.Data
{
    public class ServerData
    {
        public string Uri { get; set; }
        public string AccountName { get; set; }
        public string AccountGuid { get; set; }
        public string Token { get; set; }
        public bool IsDefault { get; set; }
    }
}
