using Newtonsoft.Json.Linq;

namespace QuadeVan.Access
{
    /// <summary>
    /// The server's properties: its CAW version and the newest DalvoTor Assistant with the path
    /// it is downloaded from.
    /// </summary>
    public class ServerProperties
    {
        public ServerProperties(string json)
        {
            JObject properties = JObject.Parse(json);
            caw_version = properties.Value<string>("caw_version");
            dalvotorAssistantVer = properties.Value<string>("dalvotorAssistantVer");
            dalvotorAssistantPath = properties.Value<string>("dalvotorAssistantPath");
        }

        public string caw_version { get; private set; }

        public string dalvotorAssistantVer { get; private set; }

        public string dalvotorAssistantPath { get; private set; }
    }
}
