// Stand-in for the CAW server: the sync service (status, disconnect, encoder, lock and fob sync,
// status reports and event uploads), the server properties and the download.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace CawServer
{
    public static class SyncRoutes
    {
        public static void Map(WebApplication app, State state)
        {
            CawCall.Map(app, "/endpoint/services/dalvotor/sync", state, Sync);
            app.MapPost("/CyberAuditWeb/services/cellnode/getServerProperties.do", () =>
            {
                lock (state)
                {
                    return Results.Json(state.Properties);
                }
            });
            app.MapGet("/CyberAuditWeb/{**path}", (string path) =>
            {
                lock (state)
                {
                    string text;
                    if (!state.Downloads.TryGetValue(path, out text))
                        return Results.NotFound();
                    return Results.Bytes(System.Text.Encoding.UTF8.GetBytes(text), "application/octet-stream");
                }
            });
        }

        private static IResult Sync(CawCall call)
        {
            string status = call.P("status");
            if (status == "connected")
                return Status(call);
            if (status == "disconnect")
            {
                call.State.Sessions.Remove(call.SessionId);
                return Reply.Body(call.Answer("DISCONNECTED"));
            }
            if (!call.Connected)
                return Reply.Error("not_authenticated", "The communicator is not authenticated.");

            bool isLock = call.Has("knob_serial");
            Device device = call.State.FindDevice(call.Account, call.P("serial"));
            if (device == null)
                return Reply.Error(isLock ? "missing_lock" : "missing_fob", (isLock ? "Lock " : "Fob ") + call.P("serial") + " not found.");
            if (device.Kind == null)
                device.Kind = isLock ? "lock" : "fob";

            if (call.Has("status][config_id"))
                return Report(call, device);
            return DeviceSync(call, device);
        }

        /// <summary>
        /// What the communicator must do next: be issued, finish the issue, authenticate with a
        /// fresh nonce, or nothing (connected).
        /// </summary>
        private static IResult Status(CawCall call)
        {
            if (call.Comm == null)
                return Reply.Body(call.Answer("ISSUE_COMMUNICATOR"));
            if (!call.Comm.Finished)
                return Reply.Body(call.Answer("FINISH_ISSUE_COMMUNICATOR"));
            if (call.Connected)
                return Reply.Body(call.Answer("CONNECTED"));
            call.Session.Authenticated = false;
            call.Session.Nonce = Reply.RandomHex(16);
            JsonObject json = call.Answer("AUTHENTICATE");
            json["nonce"] = call.Session.Nonce;
            return Reply.Body(json);
        }

        /// <summary>
        /// The first sync of a device: its pending firmware, what the server knows of it and the
        /// access codes.
        /// </summary>
        private static IResult DeviceSync(CawCall call, Device device)
        {
            List<SeedFile> firmware = device.Firmware.Select(name => call.State.Files[name]).ToList();
            JsonObject json = call.Answer(firmware.Count > 0 ? "FIRMWARE" : "SYNC");
            if (device.Kind != "encoder")
            {
                Describe(call, device, json);
            }
            return Reply.Body(json, firmware);
        }

        private static void Describe(CawCall call, Device device, JsonObject json)
        {
            json["serial"] = device.Serial;
            json["name"] = device.Name;
            json["person_name"] = device.PersonName;
            json["config_id"] = device.ConfigId;
            json["known_fob"] = device.DeviceConfigId != 0;
            json["date_added_ts"] = device.DateAdded;
            json["date_added"] = Reply.Date(device.DateAdded);
            json["last_battery_change_ts"] = device.BatteryChanged;
            json["last_battery_change"] = Reply.Date(device.BatteryChanged);
            call.AddMasters(json, device);
        }

        /// <summary>
        /// A status report (with events when uploaded): the configuration and access id the device
        /// holds and its events are kept, and it is answered with the clock and, when the device's
        /// configuration or access id differ from the server's, CONFIGURE with the configuration
        /// and its files.
        /// </summary>
        private static IResult Report(CawCall call, Device device)
        {
            device.DeviceConfigId = long.Parse(call.P("status][config_id"));
            device.DeviceAccessId = uint.Parse(call.P("status][access_id"));

            if (call.P("status][lock_download") == "true" || call.Form.Files["events"] != null)
            {
                byte[] knobEvents = call.FileBytes("knob_events");
                device.Events.Add(Convert.ToHexString(call.FileBytes("events")));
                if (knobEvents.Length > 0)
                    device.Events.Add(Convert.ToHexString(knobEvents));
                if (device.Kind == "lock")
                    return Reply.Body(call.Answer("SYNC"));
            }
            if (device.Kind == "fob" && device.ConfigId == 0)
                return Reply.Error("missing_data", "Fob configuration not found.");

            bool configure = device.WantReset || device.Deleted || device.DeviceConfigId != device.ConfigId
                || device.DeviceAccessId != call.Account.AccessId;
            JsonObject json = call.Answer(configure ? "CONFIGURE" : "SYNC");
            json["server_time"] = Reply.ServerTime(DateTime.UtcNow);
            json["tz"] = call.Account.Timezone;
            json["dst"] = call.Account.Dst;
            json["dst_reversed"] = call.Account.DstReversed;
            json["expires"] = device.Expires;
            if (!configure)
                return Reply.Body(json);

            Describe(call, device, json);
            json["group_ids"] = new JsonArray(device.GroupIds.Select(id => (JsonNode)id).ToArray());
            json["flash_access_beep"] = device.FlashAccessBeep;
            json["flbox_led_flash"] = device.FlboxLedFlash;
            json["want_reset"] = device.WantReset;
            json["deleted"] = device.Deleted;
            return Reply.Body(json, device.ConfigFiles.Select(name => call.State.Files[name]));
        }
    }
}
