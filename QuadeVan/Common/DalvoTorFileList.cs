/*
 * Groups a JSON header, a list of files and an error, where Files starts as an empty list and
 * Header and Error start as null.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace QuadeVan.Common
{
    public class DalvoTorFileList
    {
        public DalvoTorFileList()
        {
            Files = new List<DalvoTorFile>();
        }

        public JObject Header { get; set; }

        public List<DalvoTorFile> Files { get; set; }

        public DalvoTorError Error { get; set; }
    }
}
