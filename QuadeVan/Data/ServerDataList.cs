/*
 * Root object of appdata.json; Servers starts as an empty list.
 */
using System.Collections.Generic;

namespace QuadeVan.Data
{
    public class ServerDataList
    {
        public List<ServerData> Servers { get; set; } = new List<ServerData>();
    }
}
