using System.Net;
using Newtonsoft.Json.Linq;
using QuadeVan.Models.Helpers;

namespace QuadeVan.Access
{
    /// <summary>
    /// Reply to an update command; the body has the same layout as a sync reply.
    /// </summary>
    public class UpdateResponse : AbstractServerResponse
    {
        public UpdateResponse(HttpStatusCode statusCode, byte[] content)
            : base(statusCode, content)
        {
        }

        /// <summary>
        /// The communicator token, sent when a communicator is issued or its token fetched.
        /// </summary>
        public string Token
        {
            get { return GetJsonProperty<string>("token"); }
        }

        /// <summary>
        /// The encrypted access code that opens the lock for a battery change, or null.
        /// </summary>
        public byte[] GeneralAccessCode
        {
            get {
                string hex = GetJsonProperty<string>("general_access_code");
                return (hex == null) ? null : Util.parseHex(hex);
            }
        }

        public JObject ServerTime
        {
            get { return GetJsonProperty<JObject>("server_time"); }
        }

        public int TotalEvents
        {
            get { return GetJsonProperty<int>("total_events"); }
        }

        public int NumOpenCloseEvents
        {
            get { return GetJsonProperty<int>("num_open_close"); }
        }

        public string DateBatteryReplaced
        {
            get { return GetJsonProperty<string>("last_battery_change"); }
        }

        public long DateBatteryReplacedTs
        {
            get { return GetJsonProperty<long>("last_battery_change_ts"); }
        }
    }
}
