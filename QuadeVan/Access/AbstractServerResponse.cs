using System.Net;
using Newtonsoft.Json.Linq;
using QuadeVan.Common;

namespace QuadeVan.Access
{
    /// <summary>
    /// A server reply: its status and raw bytes, the JSON part the handler parsed and, for a 526
    /// reply, the server's error.
    /// </summary>
    public abstract class AbstractServerResponse
    {
        protected AbstractServerResponse(HttpStatusCode statusCode, byte[] content)
        {
            StatusCode = statusCode;
            Content = content;
        }

        public HttpStatusCode StatusCode { get; private set; }

        public byte[] Content { get; private set; }

        public JObject JsonObject { get; set; }

        public DalvoTorError Error { get; set; }

        /// <summary>
        /// A 2xx reply whose JSON part was read.
        /// </summary>
        public bool IsSuccessful
        {
            get { return ((int)StatusCode >= 200) && ((int)StatusCode < 300) && (JsonObject != null); }
        }

        /// <summary>
        /// What the server asks for next (AUTHENTICATE, CONNECTED, FIRMWARE, CONFIGURE, ...).
        /// </summary>
        public string Action
        {
            get { return GetJsonProperty<string>("action"); }
        }

        /// <summary>
        /// The named JSON value as T, or default(T) when there is no JSON, no such name or a null.
        /// </summary>
        public T GetJsonProperty<T>(string name)
        {
            JToken value;
            if ((JsonObject == null) || !JsonObject.TryGetValue(name, out value) || (value.Type == JTokenType.Null))
            {
                return default(T);
            }
            return value.ToObject<T>();
        }
    }
}
