// Stand-in for the DalvoTor web service that DalvoTorWebService calls: the lock, fob,
// configuration, firmware, pointer, event-log and battery actions, on the CAW state's devices of
// the account a request works on.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Http;

namespace CawServer
{
    public static class DeviceActions
    {
        /// <summary>
        /// Runs one action and command for call.Account; null when there is no such request.
        /// </summary>
        public static IResult Run(WebCall call, string action, string command)
        {
            switch (action + " " + command)
            {
                case "fl_manage_locks GET":
                    return Results.Json(new JsonArray(Devices(call, "lock").Select(d => (JsonNode)Lock(call, d)).ToArray()));
                case "fl_manage_fobs GET":
                    return Results.Json(new JsonObject { ["fobs"] = new JsonArray(Devices(call, "fob").Select(d => (JsonNode)Fob(call, d)).ToArray()) });
                case "fl_manage_locks ADD":
                case "fl_manage_fobs ADD":
                    return Add(call, action == "fl_manage_locks" ? "lock" : "fob");
                case "fl_manage_log GET":
                    IEnumerable<AuditEvent> events = call.Web.Audit.Where(e => e.Account == call.Account.Id);
                    if (call.P("LOCK_DOWNLOAD") == "true")
                        events = events.Where(e => e.DownloadId.ToString() == call.P("downloadID"));
                    else
                        events = events.Where(e => e.Serial.Contains(call.P("search"), StringComparison.OrdinalIgnoreCase)
                            || ShortId(e.Serial).Equals(call.P("search"), StringComparison.OrdinalIgnoreCase));
                    int max;
                    return Results.Json(new JsonArray(events.OrderByDescending(e => e.AuditId)
                        .Take(int.TryParse(call.P("max"), out max) ? max : 100).Select(e => (JsonNode)Event(e)).ToArray()));
            }

            Device device;
            if (call.Has("lockID") || call.Has("fobID"))
            {
                string id = call.Has("lockID") ? call.P("lockID") : call.P("fobID");
                string kind = call.Has("lockID") ? "lock" : "fob";
                device = Devices(call, kind).FirstOrDefault(d => call.Web.Of(d).Id.ToString() == id);
                if (device != null && call.Has("serial") && !string.Equals(device.Serial, call.P("serial"), StringComparison.OrdinalIgnoreCase))
                    device = null;
            }
            else if (command == "FIRMWARE")
                return Firmware(call);
            else
                device = call.State.FindDevice(call.Caw, call.P("serial"));
            if (device == null)
                return Reply.Error("missing_device", "Device " + call.P("serial") + call.P("lockID") + call.P("fobID") + " not found.");
            WebDevice web = call.Web.Of(device);

            switch (action + " " + command)
            {
                case "fl_manage_locks DELETE":
                case "fl_manage_fobs DELETE":
                    // Stays listed as pending delete until the device itself has been cleared.
                    device.Deleted = true;
                    return Results.Json("success");
                case "fl_manage_fobs LOST":
                    web.Lost = !web.Lost;
                    foreach (Device l in Devices(call, "lock"))
                        l.ConfigId = call.Caw.NextConfigId++;
                    return Results.Json(new { lost = web.Lost });
                case "fl_manage_pointers RESET":
                    device.WantReset = true;
                    return Results.Json(new { lockID = web.Id, want_reset = true });
                case "fl_manage_conf GET":
                    return Configuration(call, device, web);
                case "fl_manage_conf UPDATE":
                    long configId;
                    if (!long.TryParse(call.P("configID"), out configId))
                        return Reply.Error("invalid_config", "Configuration id " + call.P("configID") + " is not valid.");
                    device.DeviceConfigId = configId;
                    return Results.Json(new { config_id = device.ConfigId, up_to_date = device.DeviceConfigId == device.ConfigId });
                case "fl_manage_conf FIRMWARE_UPDATE":
                    return FirmwareUpdate(call, device, web);
                case "fl_manage_locks BATTERY_REPLACED":
                    device.BatteryChanged = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                    return Results.Json(Battery(new JsonObject(), device));
                case "fl_manage_locks CHECK_BATTERY":
                    byte[] uploaded = call.FileBytes("events");
                    int size = call.State.EventSize;
                    JsonObject json = new JsonObject
                    {
                        ["total_events"] = uploaded.Length / size,
                        ["num_open_close"] = Enumerable.Range(0, uploaded.Length / size).Count(i => call.State.OpenCloseEventTypes.Contains(uploaded[i * size]))
                    };
                    return Results.Json(Battery(json, device));
            }
            return null;
        }

        private static IEnumerable<Device> Devices(WebCall call, string kind)
        {
            return call.State.Devices.Where(d => d.Account == call.Caw.Name && d.Kind == kind);
        }

        private static string ShortId(string serial)
        {
            return serial.Length < 14 ? serial : (serial.StartsWith("46") ? "F" : "e") + serial.Substring(6, 8);
        }

        private static JsonObject Lock(WebCall call, Device d)
        {
            WebDevice w = call.Web.Of(d);
            return new JsonObject
            {
                ["account"] = call.Account.Id, ["lockID"] = w.Id, ["name"] = d.Name, ["serial"] = d.Serial, ["img"] = w.Img,
                ["pendingDelete"] = d.Deleted ? 1 : 0, ["lockConfigID"] = d.DeviceConfigId, ["serverConfigID"] = d.ConfigId,
                ["battery_last_replaced"] = Reply.Date(d.BatteryChanged), ["dateLastReplacedTs"] = d.BatteryChanged,
                ["dateAdded"] = Reply.Date(d.DateAdded), ["dateAddedTs"] = d.DateAdded,
                ["lock_fw_swv"] = w.Swv, ["lock_fw_build"] = w.Build, ["knob_fw_swv"] = w.KnobSwv, ["knob_fw_build"] = w.KnobBuild
            };
        }

        private static JsonObject Fob(WebCall call, Device d)
        {
            WebDevice w = call.Web.Of(d);
            return new JsonObject
            {
                ["fobID"] = w.Id, ["name"] = d.Name, ["serial"] = d.Serial, ["contactID"] = w.Contact,
                ["fobConfigID"] = d.DeviceConfigId, ["serverConfigID"] = d.ConfigId, ["pendingDelete"] = d.Deleted ? 1 : 0,
                ["expires"] = d.Expires, ["fw_swv"] = w.Swv, ["fw_build"] = w.Build
            };
        }

        private static JsonObject Event(AuditEvent e)
        {
            return new JsonObject
            {
                ["auditID"] = e.AuditId, ["category"] = e.Category, ["clock_stopped"] = e.ClockStopped, ["description"] = e.Description,
                ["account"] = e.Account, ["dst"] = e.Dst, ["icon"] = e.Icon, ["local_time"] = e.LocalTime, ["message"] = e.Message,
                ["offset"] = e.Offset, ["timestamp"] = e.Timestamp, ["level"] = e.Level
            };
        }

        private static JsonObject Battery(JsonObject json, Device device)
        {
            json["last_battery_change"] = Reply.Date(device.BatteryChanged);
            json["last_battery_change_ts"] = device.BatteryChanged;
            return json;
        }

        /// <summary>
        /// A new lock (answered with its id) or fob (answered with the fob) of the user's account;
        /// a serial already known anywhere is refused.
        /// </summary>
        private static IResult Add(WebCall call, string kind)
        {
            string serial = call.P("serial");
            if (serial.Length != 16 || !serial.All(Uri.IsHexDigit))
                return Reply.Error("invalid_serial", "Serial " + serial + " is not valid.");
            if (call.State.Devices.Any(d => string.Equals(d.Serial, serial, StringComparison.OrdinalIgnoreCase)))
                return Reply.Error("device_exists", "Device " + serial + " is already added.");
            Device device = new Device
            {
                Serial = serial.ToUpperInvariant(), Kind = kind, Account = call.Caw.Name, Name = call.P("name"),
                DateAdded = DateTimeOffset.UtcNow.ToUnixTimeSeconds(), ConfigId = call.Caw.NextConfigId++
            };
            call.State.Devices.Add(device);
            WebDevice web = call.Web.Of(device);
            if (kind == "lock")
                return Results.Text(web.Id.ToString());
            return Results.Json(new JsonObject { ["fob"] = Fob(call, device) });
        }

        /// <summary>
        /// Keeps the uploaded events, and answers with the binary body: the
        /// server's configuration id, and its files when the device holds another one (for a lock,
        /// with the account's lost fobs as a LOSTFOBS file); a device being disabled gets none.
        /// </summary>
        private static IResult Configuration(WebCall call, Device device, WebDevice web)
        {
            byte[] events = call.FileBytes("events");
            JsonObject json = new JsonObject
            {
                ["serial"] = device.Serial, ["config_id"] = device.ConfigId,
                ["events_received"] = events.Length / call.State.EventSize, ["disabling"] = call.P("disabling") == "true"
            };
            if (events.Length >= call.State.EventSize)
                json["download_id"] = call.Web.AddEvents(call.State, call.Account, call.Caw, device, events);
            List<SeedFile> files = new List<SeedFile>();
            if (call.P("configID") != device.ConfigId.ToString() && call.P("disabling") != "true")
            {
                files.AddRange(device.ConfigFiles.Select(name => call.State.Files[name]));
                string lost = string.Concat(Devices(call, "fob").Where(f => call.Web.Of(f).Lost).Select(f => f.Serial));
                if (device.Kind == "lock" && lost.Length > 0)
                    files.Add(new SeedFile { Type = 8, Hex = lost });
            }
            return Reply.Body(json, files);
        }

        /// <summary>
        /// The firmware for each serial: what is waiting for the device, or on a forced upgrade the
        /// newest firmware of its kind.
        /// </summary>
        private static IResult Firmware(WebCall call)
        {
            List<SeedFile> files = new List<SeedFile>();
            JsonArray serials = new JsonArray();
            for (int i = 0; call.Has("serial][" + i); i++)
            {
                Device device = call.State.FindDevice(call.Caw, call.P("serial][" + i));
                if (device == null)
                    return Reply.Error("missing_device", "Device " + call.P("serial][" + i) + " not found.");
                // A FlashBox (product byte 'B') is a lock with box firmware.
                string kind = device.Kind == "lock" && device.Serial.StartsWith("42") ? "box" : device.Kind;
                List<string> names = call.P("FORCE_UPGRADE") == "true" ? call.Web.Firmware.GetValueOrDefault(kind) ?? new List<string>() : device.Firmware;
                files.AddRange(names.Select(name => call.State.Files[name]));
                serials.Add(new JsonObject { ["serial"] = device.Serial, ["files"] = names.Count });
            }
            return Reply.Body(new JsonObject { ["action"] = "FIRMWARE", ["master"] = call.P("MASTER") == "true", ["serials"] = serials }, files);
        }

        /// <summary>
        /// A successful upgrade: the versions now on the device (the lock's and the knob's, or
        /// only the knob's when the knob serial comes without knob versions), and that part's
        /// waiting firmware (knob firmware is file type 2) is no longer sent.
        /// </summary>
        private static IResult FirmwareUpdate(WebCall call, Device device, WebDevice web)
        {
            if (call.P("success") != "true" || call.P("canceled") == "true")
                return Results.Json(new { firmware_pending = device.Firmware.Count });
            bool knobOnly = call.Has("knob_serial") && !call.Has("knob_swv");
            if (call.Has("knob_serial"))
            {
                web.KnobSwv = int.Parse(knobOnly ? call.P("swv") : call.P("knob_swv"));
                web.KnobBuild = int.Parse(knobOnly ? call.P("build") : call.P("knob_build"));
                device.Firmware.RemoveAll(name => call.State.Files[name].Type == 2);
            }
            if (!knobOnly)
            {
                web.Swv = int.Parse(call.P("swv"));
                web.Build = int.Parse(call.P("build"));
                device.Firmware.RemoveAll(name => device.Kind != "lock" || call.State.Files[name].Type != 2);
            }
            return Results.Json(new { firmware_pending = device.Firmware.Count });
        }
    }
}
