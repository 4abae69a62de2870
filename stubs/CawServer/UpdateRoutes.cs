// Stand-in for the CAW server: the update service, one command a request (issue, finish and
// token of a communicator, authenticate, add a device, firmware and configuration reports,
// battery replaced, battery check and battery change).
using System;
using System.Linq;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace CawServer
{
    public static class UpdateRoutes
    {
        public static void Map(WebApplication app, State state)
        {
            CawCall.Map(app, "/endpoint/services/dalvotor/update", state, call => Update(call, call.Form["command"].ToString()));
        }

        private static IResult Update(CawCall call, string command)
        {
            Account account = call.Account;
            Communicator comm = call.Comm;
            switch (command)
            {
                case "ISSUE_COMMUNICATOR":
                    Communicator issue = call.State.Communicators.FirstOrDefault(c => c.Account == account.Name
                        && c.CommSerial == null && c.IssueNumber == call.P("issue_number"));
                    if (issue == null || string.IsNullOrEmpty(call.CommSerial))
                        return Reply.Error("invalid_issue_number", "Issue number " + call.P("issue_number") + " is not valid.");
                    issue.CommSerial = call.CommSerial;
                    issue.Token = Reply.RandomHex(32);
                    return Reply.Body(Token(call, issue));
                case "GET_COMMUNICATOR_TOKEN":
                    if (comm == null || comm.Finished)
                        return Reply.Error("invalid_communicator", "No issue is waiting for this communicator.");
                    return Reply.Body(Token(call, comm));
                case "FINISH_ISSUE_COMMUNICATOR":
                    if (comm == null || call.P("hash") != Reply.Proof(comm.Token, call.CommSerial))
                        return Reply.Error("invalid_token", "The communicator token does not match.");
                    comm.Finished = true;
                    return Reply.Body(call.Answer("AUTHENTICATE"));
                case "AUTHENTICATE":
                    if (comm == null || !comm.Finished || string.IsNullOrEmpty(call.Session.Nonce)
                        || call.P("nonce") != call.Session.Nonce || call.P("hash") != Reply.Proof(comm.Token, call.Session.Nonce))
                        return Reply.Error("authentication_failed", "The communicator could not be authenticated.");
                    call.Session.Nonce = null;
                    call.Session.Authenticated = true;
                    call.Session.CommSerial = comm.CommSerial;
                    JsonObject connected = call.Answer("CONNECTED");
                    connected["account_name"] = account.Name;
                    connected["account_guid"] = account.Guid;
                    connected["is_default"] = account.IsDefault;
                    return Reply.Body(connected);
            }

            if (!call.Connected)
                return Reply.Error("not_authenticated", "The communicator is not authenticated.");
            if (command == "ADD_DEVICE")
                return AddDevice(call);
            Device device = call.State.FindDevice(account, call.P("serial"));
            if (device == null)
                return Reply.Error("missing_device", "Device " + call.P("serial") + " not found.");
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            JsonObject json = call.Answer("SYNC");
            switch (command)
            {
                case "FIRMWARE":
                    // Lock firmware (lock or box) and knob firmware are reported loaded apart.
                    device.Firmware.RemoveAll(name =>
                    {
                        byte type = call.State.Files[name].Type;
                        if (device.Kind != "lock")
                            return call.P("success") == "true";
                        return type == 2 ? call.P("knob_loaded") == "true" : call.P("lock_loaded") == "true";
                    });
                    return Reply.Body(json);
                case "CONFIGURE":
                    if (call.P("success") != "true")
                        return Reply.Body(json);
                    if (call.P("deleted") == "true")
                    {
                        call.State.Devices.Remove(device);
                        return Reply.Body(json);
                    }
                    device.DeviceConfigId = long.Parse(call.P("config_id"));
                    device.DeviceAccessId = account.AccessId;
                    if (call.P("reset") == "true")
                        device.WantReset = false;
                    return Reply.Body(json);
                case "BATTERY_REPLACED":
                    device.BatteryChanged = now;
                    return Reply.Body(Battery(json, device));
                case "CHECK_BATTERY":
                    byte[] events = call.FileBytes("events");
                    int size = call.State.EventSize;
                    json["total_events"] = events.Length / size;
                    json["num_open_close"] = Enumerable.Range(0, events.Length / size)
                        .Count(i => call.State.OpenCloseEventTypes.Contains(events[i * size]));
                    return Reply.Body(Battery(json, device));
                case "CHANGE_BATTERY":
                    string code;
                    if (!account.AccessCodes.TryGetValue(device.DeviceAccessId.ToString(), out code))
                        return Reply.Error("missing_data", "No access code is known for " + device.Serial + ".");
                    json["general_access_code"] = Reply.Encrypt(Convert.FromHexString(code), call.SessionId, comm.Token);
                    json["server_time"] = Reply.ServerTime(DateTime.UtcNow);
                    return Reply.Body(json);
            }
            return Reply.Error("unknown_command", "Unknown command " + command + ".");
        }

        private static JsonObject Token(CawCall call, Communicator comm)
        {
            JsonObject json = call.Answer("FINISH_ISSUE_COMMUNICATOR");
            json["token"] = comm.Token;
            json["account_name"] = call.Account.Name;
            json["account_guid"] = call.Account.Guid;
            return json;
        }

        private static JsonObject Battery(JsonObject json, Device device)
        {
            json["last_battery_change_ts"] = device.BatteryChanged;
            json["last_battery_change"] = Reply.Date(device.BatteryChanged);
            return json;
        }

        /// <summary>
        /// Adds an unknown device for the user with this login number; the message starts with
        /// the code the client reads (555 no such login number, 434 not allowed).
        /// </summary>
        private static IResult AddDevice(CawCall call)
        {
            User user = call.Account.Users.FirstOrDefault(u => u.LoginNumber == call.P("login_number"));
            if (user == null)
                return Reply.Error("add_failed", "555 Login number " + call.P("login_number") + " does not exist.");
            if (!user.CanAddDevices)
                return Reply.Error("add_failed", "434 User " + user.Name + " may not add devices.");
            if (call.State.FindDevice(call.Account, call.P("serial")) != null)
                return Reply.Error("add_failed", "409 Device " + call.P("serial") + " is already added.");
            Device device = new Device
            {
                Serial = call.P("serial"), Account = call.Account.Name, PersonName = user.Name,
                Name = call.P("serial"), DateAdded = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                ConfigId = call.Account.NextConfigId++
            };
            call.State.Devices.Add(device);
            return Reply.Body(call.Answer("SYNC"));
        }
    }
}
