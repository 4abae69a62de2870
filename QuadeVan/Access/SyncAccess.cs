/*
 * Wraps the sync server's HTTP endpoints. Each public method builds an https URL from the
 * configured server host (one Disconnect overload takes the host as an argument), packs its
 * parameters into a form dictionary or a multipart body, and sends it through HttpRequest. The
 * nine calls to the endpoint/services/dalvotor/sync path pass the request to the base class's
 * MakeRequest, whose base was given a SyncResponseHandler in the constructor; the properties and
 * file-download calls read the HTTP response themselves. GetStatus and the Disconnect overloads
 * share state through the stored session_key setting and CawContext: a successful GetStatus stores
 * the session cookie and a completed Disconnect clears it. Exceptions are logged through
 * SupportLog and rethrown, except in DownloadFileToLocation, which has no catch, and
 * Disconnect(CancellationToken), which returns null.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using QuadeVan.Common;
using QuadeVan.Context;
using QuadeVan.Helpers;
using QuadeVan.Locks;
using QuadeVan.Models.API;
using QuadeVan.Models.Helpers;
using QuadeVan.Models.HW;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace QuadeVan.Access
{
    /// <summary>
    /// Lock HW Access to communicate at the HTTP Level
    /// </summary>
    public class SyncAccess : APIAccess<SyncResponse>
    {
        /// <summary>
        /// The base class is typed on SyncResponse and receives a SyncResponseHandler here; each
        /// sync-path method below gets its SyncResponse back from the base's MakeRequest.
        /// </summary>
        public SyncAccess() : base(new SyncResponseHandler()) { }

        /// <summary>
        /// Request the properties of the server
        /// </summary>
        /// <param name="token">Cancellation Token for HTTP operation</param>
        /// <returns>ServerProperties parsed from the response</returns>
        public async Task<ServerProperties> GetServerProperties(CancellationToken token)
        {
            string URI = "https://" + CawContext.ServerUrl + "/CyberAuditWeb/services/cellnode/getServerProperties.do";

            try {
                Dictionary<string, object> payload = new Dictionary<string, object>
                {
                };

                // HttpRequest
                HttpRequest request = HttpRequest.BuildRequest(URI, payload);

                HttpResponseMessage response = await request.SendAsync(token);

                // A non-success status is only logged. The body is still read and passed to the
                // ServerProperties constructor, so an error body reaches it as well.
                if (!response.IsSuccessStatusCode) {
                    await LogResponse(response);
                }

                string responseFromServer = await response.Content.ReadAsStringAsync();

                return new ServerProperties(responseFromServer);

            } catch (Exception e) {
                SupportLog.log("SyncAccess.GetServerProperties()", true);
                SupportLog.log(e);
                // Logs the method name and then the exception before passing the exception on to
                // the caller; the other methods in this class follow the same pattern.
                throw e;
            }
        }

        /// <summary>
        /// Request the properties of the endpoint service
        /// </summary>
        /// <param name="token">Cancellation Token for HTTP operation</param>
        /// <returns>The endpoint properties as JSON</returns>
        public async Task<JObject> GetEndpointProperties(CancellationToken token)
        {
            string URI = "https://" + CawContext.ServerUrl + "/endpoint/services/dalvotor/";

            try {
                Dictionary<string, object> payload = new Dictionary<string, object>
                {
                };

                // HttpRequest
                HttpRequest request = HttpRequest.BuildRequest(URI, payload);

                HttpResponseMessage response = await request.SendAsync(token);

                // As above, an error status does not stop the parse; JObject.Parse throws if the
                // body is not a JSON object, and the catch below logs and rethrows that.
                if (!response.IsSuccessStatusCode) {
                    await LogResponse(response);
                }

                string responseFromServer = await response.Content.ReadAsStringAsync();

                return JObject.Parse(responseFromServer);

            } catch (Exception e) {
                SupportLog.log("SyncAccess.GetEndpointProperties()", true);
                SupportLog.log(e);
                throw e;
            }
        }

        /// <summary>
        /// Download a file given a URL and place it locally. Saves time/space by writing content out to stream.
        /// </summary>
        /// <param name="urlPath">The Path on the DalvoTor server to locate the file.</param>
        /// <param name="destPath">The path locally to save the file on disk.</param>
        public async Task DownloadFileToLocation(CancellationToken token, string urlPath, string destPath)
        {
            // File.Create creates or truncates destPath before any request is made, so a failed
            // request or a non-200 status leaves an empty or partial file behind.
            FileStream outputFileStream = File.Create(destPath);
            try {
                if (urlPath.StartsWith("/")) {
                    urlPath = urlPath.Substring(1);
                }

                var requestURL = "https://" + CawContext.ServerUrl + "/CyberAuditWeb/" + urlPath;
                SupportLog.log(requestURL, true);

                HttpResponseMessage response =
                    await HttpRequest.Builder().Url(requestURL).Method(HttpMethod.Get).Build().SendAsync(token);

                var status = (int) response.StatusCode;
                
                // Only exactly 200 counts as success, so another 2xx status such as 204 also
                // throws; the message carries both the URL and the status.
                if (status != 200 ) {
                    SupportLog.log("HTTP " + status, true);
                    throw new Exception(requestURL + " HTTP " + status);
                }

                // The body is streamed into the file and not buffered as a byte array; the finally
                // block closes the output file whether or not the copy succeeds.
                var inputStream = await response.Content.ReadAsStreamAsync();

                inputStream.CopyTo(outputFileStream);
                inputStream.Close();
            } finally {
                outputFileStream.Close();
            }
        }


        /// <summary>
        /// Download the current status, which will sync/pair endpoint with a landeren. Can be used to check if server is alive.
        /// </summary>
        /// <param name="token">Cancellation Token for HTTP operation</param>
        public async Task<SyncResponse> GetStatus(CancellationToken token)
        {
            string URI = "https://" + CawContext.ServerUrl + "/endpoint/services/dalvotor/sync";

            // The URI above is built before this check. Only the empty string is caught, and it
            // returns null without sending a request, so callers must handle a null result.
            if (CawContext.ServerUrl == "") {
                SupportLog.log("Invalid Server URL.", true);
                return null;
            }

            try {
                // The status value "connected" is what separates this call from the Disconnect
                // overloads, which post the same key with "disconnect" to the same path.
                Dictionary<string, object> payload = new Dictionary<string, object>
                {
                    { "param[status]", "connected"}
                };

                // HttpRequest
                HttpRequest req = HttpRequest.BuildRequest(URI, payload);
                SyncResponse response = await MakeRequest(req, token);

                // If we are successful, save the session token, which we will use to make future requests.
                if (response.IsSuccessful) {
                    // The last cookie on the request is taken as the session key. If there are no
                    // cookies, the stored session key is left as it is.
                    var sessionCookie = req.GetCookies().Cast<Cookie>().LastOrDefault();
                    if (sessionCookie != null)
                        ConfigReader.SaveSetting("session_key", sessionCookie.Value);
                }

                return response;
            } catch (Exception e) {
                SupportLog.log("SyncAccess.GetStatus()", true);
                SupportLog.log(e);
                throw e;
            }
        }

        /// <summary>
        /// Targets the host passed in instead of CawContext.ServerUrl. Once MakeRequest returns,
        /// the session key is cleared and Connected is set to false, whatever the response status.
        /// If MakeRequest throws, the exception is rethrown and neither value is cleared.
        /// </summary>
        public async Task<SyncResponse> Disconnect(string uri, CancellationToken token)
        {
            string URI = "https://" + uri + "/endpoint/services/dalvotor/sync";

            try
            {

                Dictionary<string, object> payload = new Dictionary<string, object>
                {
                    { "param[status]", "disconnect"}
                };

                // HttpRequest
                HttpRequest req = HttpRequest.BuildRequest(URI, payload);

                SyncResponse response = await MakeRequest(req, token);
                
                // Clear the session token.
                ConfigReader.SaveSetting("session_key", string.Empty);
                CawContext.Instance.Connected = false;
                
                return response;
            }
            catch (Exception e)
            {
                SupportLog.log("SyncAccess.Disconnect()", true);
                SupportLog.log(e);
                throw e;
            }
        }
        
        /// <summary>
        /// Sends the same request as the other overload, but to CawContext.ServerUrl. On an
        /// exception it logs and returns null instead of rethrowing, and the session key and
        /// Connected flag stay unchanged in that case.
        /// </summary>
        public async Task<SyncResponse> Disconnect(CancellationToken token)
        {
            string URI = "https://" + CawContext.ServerUrl + "/endpoint/services/dalvotor/sync";

            try
            {

                Dictionary<string, object> payload = new Dictionary<string, object>
                {
                    { "param[status]", "disconnect"}
                };

                // HttpRequest
                HttpRequest req = HttpRequest.BuildRequest(URI, payload);

                SyncResponse response = await MakeRequest(req, token);
                
                // Clear the session token.
                ConfigReader.SaveSetting("session_key", string.Empty);
                CawContext.Instance.Connected = false;
                
                return response;
            }
            catch (Exception e)
            {
                SupportLog.log("SyncAccess.Disconnect()", true);
                SupportLog.log(e);
                return null;
            }
        }
        /// <summary>
        /// Given a specified LandeRen assigned to this object, report on status information
        /// </summary>
        public async Task<SyncResponse> ReportLockStatus(CancellationToken token, IDalvoTor dalvotor, LockMeta lockMeta)
        {
            string URI = "https://" + CawContext.ServerUrl + "/endpoint/services/dalvotor/sync";

            // These values are computed before the try block, so an exception from the lock object
            // or lockMeta here is not logged by the catch below; DownloadLockEvents computes the
            // same values inside its try.
            string lockHwSerial = Util.bytes2hex(dalvotor.GetLockHwSerialBytes());
            string knobHwSerial = Util.bytes2hex(dalvotor.GetKnobHwSerialBytes());

            // Masking with the long constant 0xFFFFFFFF gives the unsigned 32-bit value as a
            // non-negative long. If a field holds a signed 32-bit -1, it is sent as "4294967295"
            // instead of "-1".
            string access_id = (lockMeta.AccessID & 0xFFFFFFFFL).ToString();
            string config_id = (lockMeta.LockConfigId & 0xFFFFFFFFL).ToString();
            string pointer = (lockMeta.KeycodePointer & 0xFFFFFFFFL).ToString();
            string fcFile = (lockMeta.FlashcodeFileID & 0xFFFFFFFFL).ToString();
            // Booleans are sent as lowercase "true"/"false" strings, unlike bool.ToString(), which
            // gives "True"/"False".
            String beep = lockMeta.FlashAccessBeep ? "true" : "false";
            String prog = lockMeta.Programmed ? "true" : "false";
            String lowBat = dalvotor.IsLowBattery() ? "true" : "false";
            string numLost = dalvotor.GetNumberLostFobs().ToString();
            string kcrMode = dalvotor.GetKCRMode().ToString();

            // Voltage is formatted with the en-US culture so the decimal separator is always a
            // period. For example, 3.1 is sent as "3.1", not the "3,1" some system cultures would
            // produce.
            try
            {
                // Build request
                Dictionary<string, object> payload = new Dictionary<string, object>
                {
                    {"param[serial]", lockHwSerial},
                    {"param[knob_serial]", knobHwSerial},

                    {"param[status][access_id]", access_id},
                    {"param[status][config_id]", config_id},
                    {"param[status][programmed]", prog},
                    {"param[status][keycode_pointer]", pointer},
                    {"param[status][flashcode_file_id]", fcFile},
                    {"param[status][flash_access_beep]", beep},

                    {"param[status][num_lost_fobs]", numLost},
                    {"param[status][kcrmode]", kcrMode},
                    {"param[status][device_time]", dalvotor.GetTimeStrUTC()},
                    {"param[status][voltage]", dalvotor.GetBatteryVoltage().ToString(CultureInfo.CreateSpecificCulture("en-US"))},
                    {"param[status][low_battery]", lowBat},
                    {"param[status][utc_offset]", dalvotor.GetTimezoneOffset().ToString()}
                };

                // Each group ID becomes its own indexed key. For example, IDs [7, 9] add
                // param[status][group_ids][0]=7 and param[status][group_ids][1]=9, and an empty
                // list adds no key at all.
                for (int i = 0; i < lockMeta.GroupIds.Count; i++)
                {
                    uint groupID = lockMeta.GroupIds[i];
                    payload.Add("param[status][group_ids][" + i + "]",(groupID & 0xFFFFFFFFL).ToString());
                }
                
                // BuildRequest gets a dictionary here, while DownloadLockEvents and
                // ReportFobStatus pass a MultipartFormDataContent to the same builder so binary
                // event data can be attached.
                HttpRequest request = HttpRequest.BuildRequest(URI, payload);
                return await MakeRequest(request, token);

            }
            catch (Exception e)
            {
                SupportLog.log("SyncAccess.ReportLockStatus()", true);
                SupportLog.log(e);
                throw e;
            }
        }

        /// <summary>
        /// When we are unhappy with our configure end-state, submit a sync status and check for SYNC/CONFIGURE with config files
        /// </summary>
        /// <param name="token">Cancellation Token for HTTP operation</param>
        /// <returns>SyncResponse with its config file types found</returns>
        public async Task<SyncResponse> SyncLock(CancellationToken token, string lockSerial, string knobSerial)
        {
            string URI = "https://" + CawContext.ServerUrl + "/endpoint/services/dalvotor/sync";

            try
            {
                // Build request
                Dictionary<string, object> payload = new Dictionary<string, object>
                {
                    {"param[serial]", lockSerial},
                    {"param[knob_serial]", knobSerial}
                };

                // The serials are sent exactly as the caller gives them, with no hex conversion,
                // unlike ReportLockStatus, which hex-encodes bytes read from the lock object.
                HttpRequest request = HttpRequest.BuildRequest(URI, payload);
                return await MakeRequest(request, token);

            }
            catch (Exception e)
            {
                SupportLog.log("SyncAccess.SyncLock()", true);
                SupportLog.log(e);
                throw e;
            }
        }

        /// <summary>
        /// Add in the events to the sync page to fulfill asking for lock events
        /// </summary>
        public async Task<SyncResponse> DownloadLockEvents(CancellationToken token, byte[] eventBytes, byte[] knobEventBytes, IDalvoTor dalvotor, LockMeta lockMeta)
        {
            string URI = "https://" + CawContext.ServerUrl + "/endpoint/services/dalvotor/sync";

            // Computed inside the try, so a failure in any getter is logged by the catch below
            // before being rethrown.
            try 
            {
                // Build request
                string lockHwSerial = Util.bytes2hex(dalvotor.GetLockHwSerialBytes());
                string knobHwSerial = Util.bytes2hex(dalvotor.GetKnobHwSerialBytes());

                string access_id = (lockMeta.AccessID & 0xFFFFFFFFL).ToString();
                string config_id = (lockMeta.LockConfigId & 0xFFFFFFFFL).ToString();
                string pointer = (lockMeta.KeycodePointer & 0xFFFFFFFFL).ToString();
                string fcFile = (lockMeta.FlashcodeFileID & 0xFFFFFFFFL).ToString();
                String beep = lockMeta.FlashAccessBeep ? "true" : "false";
                String prog = lockMeta.Programmed ? "true" : "false";
                String lowBat = dalvotor.IsLowBattery() ? "true" : "false";
                string numLost = dalvotor.GetNumberLostFobs().ToString();
                string kcrMode = dalvotor.GetKCRMode().ToString();

                // Build request
                MultipartFormDataContent builder = new MultipartFormDataContent()
                {
                    {new StringContent(lockHwSerial), "param[serial]"},
                    {new StringContent(knobHwSerial), "param[knob_serial]"},

                    {new StringContent("true"), "param[status][lock_download]"},

                    {new StringContent(access_id), "param[status][access_id]"},
                    {new StringContent(config_id), "param[status][config_id]"},

                    {new ByteArrayContent(eventBytes), "events", "lockEvents"},
                };

                // Lock events are always attached as a file part named "events" with file name
                // "lockEvents", and a null eventBytes makes the ByteArrayContent constructor
                // throw. Knob events are added as a second file part only when they are non-null
                // and non-empty, so a lock without knob data sends no knob_events part.
                if ((knobEventBytes != null) && (knobEventBytes.Length != 0))
                {
                    builder.Add(new ByteArrayContent(knobEventBytes), "knob_events", "knobEvents");
                }

                // The remaining status fields match ReportLockStatus, except that group IDs are
                // not sent and the "lock_download" flag set above is included.
                builder.Add(new StringContent(prog), "param[status][programmed]");
                builder.Add(new StringContent(pointer), "param[status][keycode_pointer]");
                builder.Add(new StringContent(fcFile), "param[status][flashcode_file_id]");
                builder.Add(new StringContent(beep), "param[status][flash_access_beep]");
                builder.Add(new StringContent(numLost), "param[status][num_lost_fobs]");
                builder.Add(new StringContent(kcrMode), "param[status][kcrmode]");
                builder.Add(new StringContent(dalvotor.GetTimeStrUTC()), "param[status][device_time]");
                builder.Add(new StringContent(dalvotor.GetBatteryVoltage().ToString(CultureInfo.CreateSpecificCulture("en-US"))), "param[status][voltage]");
                builder.Add(new StringContent(lowBat), "param[status][low_battery]");
                builder.Add(new StringContent(dalvotor.GetTimezoneOffset().ToString()), "param[status][utc_offset]");

                HttpRequest request = HttpRequest.BuildRequest(URI, builder);

                return await MakeRequest(request, token);

            }
            catch (Exception e)
            {
                SupportLog.log("SyncAccess.DownloadLockEvents()", true);
                SupportLog.log(e);
                throw e;
            }

        }

        /// <summary>
        /// Sends only the fob serial, unchanged; any JSON and file records in the reply are decoded
        /// by the response handler into the returned SyncResponse.
        /// </summary>
        public async Task<SyncResponse> SyncFob(CancellationToken token, string fobSerial)
        {
            string URI = "https://" + CawContext.ServerUrl + "/endpoint/services/dalvotor/sync";

            try
            {
                // Build request
                Dictionary<string, object> payload = new Dictionary<string, object>
                {
                    {"param[serial]", fobSerial}
                };

                HttpRequest request = HttpRequest.BuildRequest(URI, payload);
                return await MakeRequest(request, token);

            }
            catch (Exception e)
            {
                SupportLog.log("SyncAccess.SyncFob()", true);
                SupportLog.log(e);
                throw e;
            }
        }

        public async Task<SyncResponse> ReportFobStatus(CancellationToken token, byte[] eventBytes, FobInfo fobInfo, FobMeta fobMeta)
        {
            string URI = "https://" + CawContext.ServerUrl + "/endpoint/services/dalvotor/sync";

            try
            {
                // Build request
                if (eventBytes == null) {
                    // A null event array returns null before any request is built, so callers must
                    // handle a null result; an empty array is still uploaded as an empty file
                    // part.
                    SupportLog.log("Fob Events being returned was null.", true);
                    return null;
                }

                // The serial is the hex form of the fob's configured vid from getEight(), not a
                // separate serial argument as in SyncFob.
                string vIdBytes = Util.bytes2hex(fobInfo.Configure.vid.getEight());
                string access_id = (fobMeta.AccessId & 0xFFFFFFFFL).ToString();
                string fob_config_id = (fobMeta.FobConfigId & 0xFFFFFFFFL).ToString();
                String lowBat = fobInfo.Status.statusBits.lowBattery ? "true" : "false";
                
                // Uses the same multipart layout as DownloadLockEvents, with the event file part
                // named "events" and file name "fobEvents". Device time and UTC offset come from
                // the fob's status RTC, and voltage uses the en-US culture.
                MultipartFormDataContent builder = new MultipartFormDataContent()
                {
                    {new StringContent(vIdBytes), "param[serial]" },

                    {new StringContent(access_id), "param[status][access_id]"},
                    {new StringContent(fob_config_id), "param[status][config_id]"},

                    {new ByteArrayContent(eventBytes), "events", "fobEvents"},

                    {new StringContent(fobInfo.Status.RTC.getTimeStrUTC()), "param[status][device_time]"},
                    {new StringContent(fobInfo.getBatteryVoltage().ToString(CultureInfo.CreateSpecificCulture("en-US"))), "param[status][voltage]"},
                    {new StringContent(lowBat), "param[status][low_battery]"},
                    {new StringContent(fobInfo.Status.RTC.getTimezoneOffset().ToString()), "param[status][utc_offset]"}
                };

                HttpRequest request = HttpRequest.BuildRequest(URI, builder);
                return await MakeRequest(request, token);

            }
            catch (Exception e)
            {
                SupportLog.log("SyncAccess.ReportFobStatus()", true);
                SupportLog.log(e);
                throw e;
            }

        }


        /// <summary>
        /// Sends the same single-serial sync request as SyncFob, passing the serial string
        /// unchanged.
        /// </summary>
        public async Task<SyncResponse> SyncEncoder(CancellationToken token, string hwSerial)
        {
            string URI = "https://" + CawContext.ServerUrl + "/endpoint/services/dalvotor/sync";

            try
            {
                // Build request
                Dictionary<string, object> payload = new Dictionary<string, object>
                {
                    {"param[serial]", hwSerial}
                };

                HttpRequest request = HttpRequest.BuildRequest(URI, payload);
                return await MakeRequest(request, token);
            }
            catch (Exception e)
            {
                SupportLog.log("SyncAccess.SyncEncoder()", true);
                SupportLog.log(e);
                throw e;
            }
        }

    }
}
