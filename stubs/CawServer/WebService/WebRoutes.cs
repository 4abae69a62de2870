// Stand-in for the DalvoTor web service that DalvoTorWebService calls: sign-in at /wp-login.php
// (a wordpress_logged_in_ session cookie), and /wp-admin/admin-ajax.php, one action and command a
// request, over the same State as the CAW routes; errors are status 526 JSON (code, message).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace CawServer
{
    public static class WebRoutes
    {
        public static void Map(WebApplication app, State state)
        {
            FormCall.MapPost(app, "/wp-login.php", state, (http, form) => Login(http, state.Web, form));
            FormCall.MapPost(app, "/wp-admin/admin-ajax.php", state, (http, form) =>
            {
                WebCall call = new WebCall { State = state, Web = state.Web, Form = form, Http = http };
                call.SessionCookie = http.Request.Cookies.FirstOrDefault(c => c.Key.StartsWith("wordpress_logged_in_")
                    && state.Web.Sessions.ContainsKey(c.Value));
                string login = call.SessionCookie.Key == null ? null : state.Web.Sessions[call.SessionCookie.Value];
                call.User = state.Web.Users.FirstOrDefault(u => u.Login == login);
                return Ajax(call, form["action"].ToString(), form["command"].ToString());
            });
        }

        /// <summary>
        /// A right login and password set the session cookie and redirect to the dashboard; a
        /// wrong one shows the login page again, with no cookie.
        /// </summary>
        private static IResult Login(HttpContext http, WebState web, IFormCollection form)
        {
            WebUser user = web.Users.FirstOrDefault(u => u.Login == form["log"].ToString() && u.Password == form["pwd"].ToString());
            if (user == null)
                return Results.Content("<html><body><div id=\"login_error\">The username or password you entered is incorrect.</div></body></html>", "text/html");
            string session = Reply.RandomHex(16);
            web.Sessions[session] = user.Login;
            http.Response.Cookies.Append(CookieName(http), session, new CookieOptions { Path = "/", HttpOnly = true, Secure = true });
            return Results.Redirect("/wp-admin/");
        }

        private static string CookieName(HttpContext http)
        {
            // The cookie name hashes only the request's host, while WordPress hashes the full site
            // URL, scheme included, so the name can differ from the one WordPress would set for
            // the same site. The value is a random hex key looked up in Sessions, not WordPress's
            // username, expiry, token and HMAC fields.
            return "wordpress_logged_in_" + Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(http.Request.Host.Value))).ToLowerInvariant();
        }

        private static IResult Ajax(WebCall call, string action, string command)
        {
            switch (action)
            {
                case "fl_login_check":
                    return Results.Json(call.User == null ? "false" : "true");
                case "fl_logout":
                    if (call.User == null)
                        return Results.Json("no login");
                    call.Web.Sessions.Remove(call.SessionCookie.Value);
                    call.Http.Response.Cookies.Delete(call.SessionCookie.Key);
                    return Results.Json("success");
            }
            if (action == "fl_manage_conf" && command == "STATUS")
                return Results.Json(new { status = "ok", version = call.Web.Versions.GetValueOrDefault("server_api_version") });
            if (call.User == null)
                return Reply.Error("not_logged_in", "Please sign in.");

            switch (action + " " + command)
            {
                case "fl_manage_user_data GET_USER":
                    return UserData(call);
                case "fl_update_user_data ":
                    call.User.ModuleProgram = call.Form["module_program"].ToString();
                    return Results.Json("success");
                case "fl_manage_versions GET":
                    return Results.Json(call.Web.Versions);
                case "fl_download ":
                    return Download(call);
                case "fl_manage_contacts GET":
                    return call.Scope() ?? Results.Json(call.Web.Contacts.Where(c => c.Account == call.Account.Id).Select(c => new
                    {
                        id = c.Id, contactID = c.ContactId, account = c.Account, name = c.Name, email = c.Email,
                        phone = c.Phone, color = c.Color, contact_group = c.ContactGroup, img = c.Img
                    }));
                case "fl_manage_conf MASTER":
                case "fl_register_master_fob ":
                case "fl_manage_conf DEVICE_MASTER":
                case "fl_manage_conf LOCK_ACCESS":
                    return call.Scope() ?? Master(call, action + " " + command);
                case "fl_manage_reseller_data GET_CUSTOMER_LOCKS":
                case "fl_manage_reseller_data GET_CUSTOMER_FOBS":
                case "fl_manage_reseller_data GET_CUSTOMERS":
                    return Customers(call, command);
            }
            return call.Scope() ?? DeviceActions.Run(call, action, command)
                ?? Reply.Error("unknown_command", "Unknown action " + action + " " + command + ".");
        }

        private static IResult UserData(WebCall call)
        {
            WebUser user = call.User;
            if (user.Reseller)
                return Results.Json(new JsonObject { ["isReseller"] = true, ["reseller"] = new JsonObject { ["name"] = user.FirstName } });
            if (user.Assistant)
                return Results.Json(new JsonObject { ["isResellerAssistant"] = true, ["assistant"] = new JsonObject { ["name"] = user.FirstName } });
            WebAccount account = call.Web.Accounts.First(a => a.Id == user.Account);
            return Results.Json(new JsonObject
            {
                ["first_name"] = user.FirstName, ["fl_has_master_fob"] = string.IsNullOrEmpty(account.MasterSerial) ? 0 : 1,
                ["fl_account"] = account.Id, ["fl_timezone"] = user.Timezone, ["fl_master_service_agreement"] = user.MasterServiceAgreement,
                ["fl_program_type"] = user.ProgramType, ["fl_module_program"] = user.ModuleProgram
            });
        }

        private static IResult Download(WebCall call)
        {
            WebDownload download;
            string text;
            if (!call.Web.Downloads.TryGetValue(call.P("file"), out download) || !call.State.Downloads.TryGetValue(download.Path, out text))
                return Reply.Error("missing_file", "No file " + call.P("file") + ".");
            byte[] data = Encoding.UTF8.GetBytes(text);
            return Results.Json(new { name = download.Name, mime_type = download.MimeType, data = Convert.ToBase64String(data), size = data.Length });
        }

        /// <summary>
        /// The account's master fob (its id and password are the CAW account's access id and
        /// code), registering one, and the master and access passwords a device holds.
        /// </summary>
        private static IResult Master(WebCall call, string request)
        {
            WebAccount account = call.Account;
            Account caw = call.Caw;
            string code;
            if (request == "fl_register_master_fob ")
            {
                uint accessId;
                if (!string.IsNullOrEmpty(account.MasterSerial))
                    return Reply.Error("master_exists", "Account " + account.Id + " already has a master fob.");
                if (!uint.TryParse(call.P("accessid"), out accessId) || call.P("pwd").Length != 16 || !call.P("pwd").All(Uri.IsHexDigit))
                    return Reply.Error("invalid_master", "The access id or password is not valid.");
                account.MasterSerial = call.P("serial");
                caw.AccessId = accessId;
                caw.AccessCodes[accessId.ToString()] = call.P("pwd").ToUpperInvariant();
                return Results.Json(new { serial = account.MasterSerial, mid = accessId });
            }
            JsonObject json = new JsonObject { ["servertime"] = Reply.ServerTime(DateTime.UtcNow) };
            if (request == "fl_manage_conf MASTER")
            {
                if (string.IsNullOrEmpty(account.MasterSerial) || !caw.AccessCodes.TryGetValue(caw.AccessId.ToString(), out code))
                    return Reply.Error("no_master", "Account " + account.Id + " has no master fob.");
                json["serial"] = account.MasterSerial;
                json["mpw"] = code;
                json["mid"] = caw.AccessId;
                return Results.Json(json);
            }
            Device device = call.State.FindDevice(caw, call.P("serial"));
            if (device == null)
                return Reply.Error("missing_device", "Device " + call.P("serial") + " not found.");
            json["serial"] = device.Serial;
            if (request == "fl_manage_conf DEVICE_MASTER")
            {
                uint accessId = device.DeviceAccessId != 0 ? device.DeviceAccessId : caw.AccessId;
                if (!caw.AccessCodes.TryGetValue(accessId.ToString(), out code))
                    return Reply.Error("missing_data", "No master password is known for " + device.Serial + ".");
                json["mpw"] = code;
                json["mid"] = accessId;
                json["isGlobalConfig"] = accessId == caw.AccessId;
                return Results.Json(json);
            }
            string own = call.Web.Of(device).AccessPassword;
            if (string.IsNullOrEmpty(own ?? account.AccessPassword))
                return Reply.Error("missing_data", "No access password is known for " + device.Serial + ".");
            json["apw"] = own ?? account.AccessPassword;
            json["isGlobalConfig"] = string.IsNullOrEmpty(own);
            return Results.Json(json);
        }

        /// <summary>
        /// Searches the accounts the user may see (a reseller's customers, else the user's own)
        /// for locks or fobs whose serial contains the search text, or for the customer whose
        /// master fob it is.
        /// </summary>
        private static IResult Customers(WebCall call, string command)
        {
            string search = call.P("search");
            WebUser user = call.User;
            var accounts = call.Web.Accounts.Where(a => a.Id == user.Account || user.Customers.Contains(a.Id)).ToList();
            JsonArray data = new JsonArray();
            if (command == "GET_CUSTOMERS")
            {
                foreach (WebAccount a in accounts.Where(a => string.Equals(a.MasterSerial, search, StringComparison.OrdinalIgnoreCase)))
                    data.Add(new JsonObject { ["ID"] = a.Id, ["customerName"] = a.Name, ["allowLogin"] = a.AllowLogin });
                return Results.Json(new JsonObject { ["data"] = data });
            }
            string kind = command == "GET_CUSTOMER_LOCKS" ? "lock" : "fob";
            foreach (WebAccount a in accounts)
            {
                foreach (Device d in call.State.Devices.Where(d => d.Account == a.Name && d.Kind == kind
                    && d.Serial.Contains(search, StringComparison.OrdinalIgnoreCase)))
                {
                    WebDevice w = call.Web.Of(d);
                    bool needsUpdate = d.DeviceConfigId != d.ConfigId;
                    if (kind == "lock")
                    {
                        data.Add(new JsonObject
                        {
                            ["lockAdminID"] = a.Id, ["lockOwner"] = a.Name, ["isPadlock"] = w.Padlock ? 1 : 0, ["lockID"] = w.Id,
                            ["lockName"] = d.Name, ["lockSerial"] = d.Serial, ["pendingDelete"] = d.Deleted ? 1 : 0,
                            ["serverConfigID"] = d.ConfigId, ["lockConfigID"] = d.DeviceConfigId, ["lockNeedsUpdate"] = needsUpdate,
                            ["lockImage"] = w.Img, ["battery_last_replaced"] = Reply.Date(d.BatteryChanged)
                        });
                        continue;
                    }
                    WebContact owner = call.Web.Contacts.FirstOrDefault(c => c.Id == w.Contact && c.Account == a.Id);
                    string[] expires = (d.Expires ?? "").Split(' ');
                    JsonObject fob = new JsonObject
                    {
                        ["fobAdminID"] = a.Id, ["fobAdmin"] = a.Name, ["fobID"] = w.Id, ["fobName"] = d.Name, ["fobSerial"] = d.Serial,
                        ["fobExpires"] = string.IsNullOrEmpty(d.Expires) ? 0 : 1, ["fobExpireDate"] = expires[0],
                        ["fobExpireTime"] = expires.Length > 1 ? expires[1] : "", ["hasOwner"] = owner != null,
                        ["fobOwner"] = owner?.Name ?? "", ["pendingDelete"] = d.Deleted ? 1 : 0, ["serverConfigID"] = d.ConfigId,
                        ["fobConfigID"] = d.DeviceConfigId, ["fobNeedsUpdate"] = needsUpdate
                    };
                    if (owner != null)
                        fob["fobOwnerID"] = owner.Id;
                    data.Add(fob);
                }
            }
            return Results.Json(new JsonObject { ["data"] = data });
        }
    }

    /// <summary>
    /// One admin-ajax request: the signed-in user and the account it works on.
    /// </summary>
    public class WebCall : FormCall
    {
        public WebState Web;
        public HttpContext Http;
        public KeyValuePair<string, string> SessionCookie;
        public WebUser User;
        public WebAccount Account;
        public Account Caw;

        /// <summary>
        /// The account the request works on: param[account] when it names one above 0, else the
        /// user's own; a 526 error when the user may not work on it.
        /// </summary>
        public IResult Scope()
        {
            int id;
            if (!int.TryParse(P("account"), out id) || id <= 0)
                id = User.Account;
            if (id != User.Account && !User.Customers.Contains(id))
                return Reply.Error("forbidden", "You may not work on account " + id + ".");
            Account = Web.Accounts.FirstOrDefault(a => a.Id == id);
            Caw = Account == null ? null : State.Accounts.FirstOrDefault(a => a.Name == Account.Name);
            if (Caw == null)
                return Reply.Error("invalid_account", "Account " + id + " not found.");
            return null;
        }
    }
}
