// Stand-in for the CAW server: one request to the sync or update service, with the account,
// session (FLSESSID cookie) and communicator it names.
using System;
using System.Linq;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace CawServer
{
    public class CawCall : FormCall
    {
        public Account Account;
        public string SessionId;
        public Session Session;
        public Communicator Comm;
        public string CommSerial;

        /// <summary>
        /// Maps a sync or update route: each request is resolved to its account and session first.
        /// </summary>
        public static void Map(WebApplication app, string path, State state, Func<CawCall, IResult> handle)
        {
            MapPost(app, path, state, (http, form) =>
            {
                CawCall call;
                return Begin(http, state, form, out call) ?? handle(call);
            });
        }

        /// <summary>
        /// Resolves the account and session of a request (a new session when the cookie names
        /// none that is known); an error reply when the account is unknown or has no DalvoTor module.
        /// </summary>
        public static IResult Begin(HttpContext http, State state, IFormCollection form, out CawCall call)
        {
            call = new CawCall { State = state, Form = form, CommSerial = form["comm_serial"].ToString() };
            call.Account = state.FindAccount(form["account_guid"].ToString(), form["account_name"].ToString());
            if (call.Account == null)
                return Reply.Error("invalid_account", "Account not found.");
            if (!call.Account.Dalvotor)
                return Reply.Error("dalvotor_unsupported", "The DalvoTor module is not enabled for account " + call.Account.Name + ".");

            call.SessionId = http.Request.Cookies["FLSESSID"];
            if (string.IsNullOrEmpty(call.SessionId) || !state.Sessions.ContainsKey(call.SessionId))
            {
                call.SessionId = Reply.RandomHex(16);
                state.Sessions[call.SessionId] = new Session();
            }
            http.Response.Cookies.Append("FLSESSID", call.SessionId);
            call.Session = state.Sessions[call.SessionId];
            string account = call.Account.Name, serial = call.CommSerial;
            call.Comm = string.IsNullOrEmpty(serial) ? null
                : state.Communicators.FirstOrDefault(c => c.Account == account && c.CommSerial == serial);
            return null;
        }

        public bool Connected
        {
            get { return Session.Authenticated && Comm != null && Session.CommSerial == CommSerial; }
        }

        /// <summary>
        /// The account's access id and code, and the ones the device holds, encrypted for this
        /// session and communicator token.
        /// </summary>
        public void AddMasters(JsonObject json, Device device)
        {
            AddMaster(json, "server", Account.AccessId);
            if (device.DeviceAccessId != 0)
                AddMaster(json, "current", device.DeviceAccessId);
        }

        private void AddMaster(JsonObject json, string prefix, uint accessId)
        {
            string code;
            if (!Account.AccessCodes.TryGetValue(accessId.ToString(), out code))
                return;
            json[prefix + "_access_id"] = Reply.Encrypt(BitConverter.GetBytes(accessId), SessionId, Comm.Token);
            json[prefix + "_access_code"] = Reply.Encrypt(Convert.FromHexString(code), SessionId, Comm.Token);
        }

        public JsonObject Answer(string action)
        {
            return new JsonObject { ["action"] = action };
        }
    }
}
