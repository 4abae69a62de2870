/*
 * Sends every request the application makes to a WordPress-based server and turns each reply into
 * a model object, a bool, an int or raw bytes. Every request posts a form body on a newly created
 * HttpClient, and all of them go to /wp-admin/admin-ajax.php except Login, which posts to
 * /wp-login.php. Login stores the session cookies as one string through CookieHelper,
 * GetHttpClient rebuilds a cookie container from that string for each later request, and Logout
 * blanks it, so Login has to succeed before the other calls act as a signed-in user. The account
 * ID given to SetAdminId is shared state that many methods, but not all, add as param[account].
 * Most failures come back as null, false or -1. Network errors, cancellation, unparsable JSON, and
 * a 526 status in the four methods that call ThrowIfDalvoTorError come back as exceptions instead.
 */
using QuadeVan.Common;
using QuadeVan.Context;
using QuadeVan.Helpers;
using QuadeVan.Locks;
using QuadeVan.Models.API;
using QuadeVan.Models.Helpers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;


namespace QuadeVan.Access
{
    /// <summary>
    /// Keeps no connection between calls: every request goes out on a newly created HttpClient, so
    /// the only state carried from one call to the next is mAdminID here and the cookie string held
    /// by CookieHelper.
    /// </summary>
    public class DalvoTorWebService
    {
        /// <summary>
        /// Account ID sent as param[account]. Urlencoded bodies get it through GetAdminIdParam, and
        /// multipart forms get it through HasAdminId and GetAdminId. Several methods never send it
        /// (for example AddFob, AddLock, GetFobs and GetEvents), so changing it affects only the
        /// rest.
        /// </summary>
        private int mAdminID;
        /// <summary>
        /// Put in front of MyContext.ServerURL to build every request URL and every cookie URI, so
        /// ServerURL has to hold a bare host with no scheme of its own. Changing this value changes
        /// both the endpoint and the URI that cookies are matched against.
        /// </summary>
        private String mProtocol = "https://";

        public DalvoTorWebService()
        {
            // These are process-wide ServicePointManager settings, so they affect every HTTP
            // connection in the application, not only this service. Turning off Expect100Continue
            // sends POST bodies at once instead of waiting for a 100 Continue reply.
            ServicePointManager.Expect100Continue = false;
            // SystemDefault lets the operating system choose the TLS version instead of this code
            // fixing one.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.SystemDefault;
        }

        /// <summary>
        /// Stores the ID without checking it. Passing -1 is the only way to stop later requests
        /// from carrying an account field.
        /// </summary>
        public void SetAdminId(int adminId)
        {
            this.mAdminID = adminId;
        }

        /// <summary>
        /// -1 means no account is selected. The field starts at 0 until SetAdminId is called, and 0
        /// counts as having an ID.
        /// </summary>
        public Boolean HasAdminId()
        {
            return mAdminID != -1;
        }

        /// <summary>
        /// Returns a fragment to append to a urlencoded body, e.g. "&amp;param[account]=42" for
        /// account 42, or an empty string when the ID is -1.
        /// </summary>
        protected String GetAdminIdParam()
        {
            if (HasAdminId())
            {
                // The brackets in the key go out unescaped, matching the hand-written param[...]
                // keys elsewhere in this class. With ID 0 the fragment is "&param[account]=0".
                return "&param[account]=" + mAdminID.ToString();
            }
            return "";
        }

        /// <summary>
        /// Returns the raw field, -1 included. The multipart builders call HasAdminId first, so -1
        /// is never sent from them.
        /// </summary>
        public int GetAdminId()
        {
            return mAdminID;
        }

        /// <summary>
        /// Status 526 is the service's own error signal: its body is JSON with "code" and
        /// "message", rethrown as DalvoTorException. Any other status returns without reading the
        /// body, so callers still check success themselves.
        /// </summary>
        private async Task ThrowIfDalvoTorError(HttpResponseMessage response)
        {
            // HttpStatusCode has no named member for 526, so the raw number is cast to compare
            // against it.
            if (response.StatusCode == (HttpStatusCode)526)
            {
                // A body that is not JSON makes JObject.Parse throw, and a missing code or message
                // key makes the Value call on the null token throw. In those cases the caller gets
                // that exception instead of a DalvoTorException.
                JObject errorJson = JObject.Parse(await response.Content.ReadAsStringAsync());
                var error = new DalvoTorError()
                {
                    Code = errorJson.GetValue("code").Value<String>(),
                    Message = errorJson.GetValue("message").Value<String>()
                };
                // The exception is thrown inside the async method, so it reaches the caller when
                // the returned Task is awaited.
                throw new DalvoTorException(error);
            }
        }

        /// <summary>
        /// Every call builds a new client from the stored cookie string, so a login or logout takes
        /// effect on the next request. Redirects are not followed, so a redirect to a login page
        /// comes back as its own 3xx status.
        /// </summary>
        public HttpClient GetHttpClient()
        {
            CookieContainer cookieContainer = CookieHelper.BuildCookieContainer(mProtocol + MyContext.ServerURL);
            // Cookies the server sets in its replies land only in this short-lived container and
            // are not written back to CookieHelper. Only Login and Logout change the stored
            // string.
            var client = new HttpClient(new HttpClientHandler
            {
                CookieContainer = cookieContainer,
                Proxy = null,
                AllowAutoRedirect = false
            });
            return client;
        }

        /// <summary>
        /// Sends the STATUS command and reports whether the reply was 2xx. Because redirects are
        /// off, a 3xx such as a redirect to a login page gives false. A 526 throws
        /// DalvoTorException, and a network failure or cancellation throws from PostAsync.
        /// </summary>
        public async Task<Boolean> CheckStatus(CancellationTokenSource tokenSource)
        {
            // Every method except Login posts to this same path. The requests differ only in the
            // fields of their bodies.
            String query = "/wp-admin/admin-ajax.php";
            String url = mProtocol + MyContext.ServerURL;


            HttpClient client = GetHttpClient();
            HttpContent content = new StringContent(
            "action=fl_manage_conf&command=STATUS",
                Encoding.UTF8,
                "application/x-www-form-urlencoded");
            // Cancelling tokenSource ends the post with an OperationCanceledException-derived
            // exception instead of a false result.
            HttpResponseMessage statusResponse = await client.PostAsync(new Uri(url + query), content, tokenSource.Token);
            await ThrowIfDalvoTorError(statusResponse);
            return statusResponse.IsSuccessStatusCode;
        }

        /// <summary>
        /// The network check is only made when a cookie is stored; otherwise the result is false
        /// without a request.
        /// </summary>
        public async Task<Boolean> IsLoggedIn(CancellationTokenSource tokenSource)
        {
            String url = mProtocol + MyContext.ServerURL;
            return CookieHelper.HasCookie() && await this.IsAuthenticated(url, CookieHelper.BuildCookieContainer(url), tokenSource);
        }

        /// <summary>
        /// Unlike GetHttpClient, this handler keeps its default settings, so redirects are followed
        /// and the status checked below is that of the final page. The container passed in is built
        /// from the stored cookie string.
        /// </summary>
        private async Task<Boolean> IsAuthenticated(String url, CookieContainer cookieContainer, CancellationTokenSource tokenSource)
        {
            String query = "/wp-admin/admin-ajax.php";

            // Ask whether the stored cookies are still signed in
            HttpClient client = new HttpClient(new HttpClientHandler
            {
                CookieContainer = cookieContainer
            });
            HttpContent content = new StringContent(
            "action=fl_login_check",
            Encoding.UTF8,
            "application/x-www-form-urlencoded");
            HttpResponseMessage loginCheckResponse = await client.PostAsync(new Uri(url + query), content, tokenSource.Token);
            // The body is read before the status is checked, so a failed check can be logged.
            string loginCheckContent = await loginCheckResponse.Content.ReadAsStringAsync();
            // A 200 reply counts as logged in unless the body is exactly the JSON string "false";
            // any other body, including an empty one, passes.
            if (loginCheckResponse.StatusCode == HttpStatusCode.OK)
            {
                return loginCheckContent != "\"false\"";
            }
            else
            {
                // Any status other than 200 lands here, including another 2xx such as 204. The
                // body is logged and the result is false.
                SupportLog.log(loginCheckContent);
                return false;
            }
        }

        /// <summary>
        /// Only the serials list is needed; every serial is sent as an indexed field
        /// param[serial][i] in list order. The optional flags are sent only when true.
        /// </summary>
        public async Task<DalvoTorFileList> GetFirmwareFiles(CancellationTokenSource tokenSource, List<String> serials, bool forceUpgrade = false, bool isMaster = false)
        {
            String query = "/wp-admin/admin-ajax.php";
            String url = mProtocol + MyContext.ServerURL;
            // An empty list, with no header and no files, is returned when the request fails or
            // the body cannot be parsed.
            DalvoTorFileList fileList = new DalvoTorFileList();

            // The request is multipart rather than urlencoded. Fields go in a fixed order, and
            // each optional field is added only when its condition holds.
            MultipartFormDataContent form = new MultipartFormDataContent();
            form.Add(new StringContent("fl_manage_conf"), "action");
            form.Add(new StringContent("FIRMWARE"), "command");
            if (forceUpgrade) form.Add(new StringContent("true"), "param[FORCE_UPGRADE]");
            if (isMaster) form.Add(new StringContent("true"), "param[MASTER]");
            // Concatenating with "" turns the int into its decimal text, so 42 becomes "42". The
            // other multipart builders in this class use the same pattern.
            if (HasAdminId()) form.Add(new StringContent("" + GetAdminId()), "param[account]");
            // A null serials list throws here, before any request is sent. An empty list sends no
            // serial fields at all.
            for (int i = 0; i < serials.Count; i++)
            {
                String serial = serials[i];
                form.Add(new StringContent(serial), "param[serial][" + i + "]");
            }

            HttpClient client = GetHttpClient();

            if (client != null)
            {
                // This method does not call ThrowIfDalvoTorError, so any non-200 status, 526
                // included, leaves the empty list.
                var downloadResponse = await client.PostAsync(new Uri(url + query), form, tokenSource.Token);
                // Only exactly 200 is parsed. Another 2xx status is treated the same as a failure.
                if (downloadResponse.StatusCode == HttpStatusCode.OK)
                {
                    // get the header data
                    byte[] rawData;
                    using (Stream incomingDataStream = await downloadResponse.Content.ReadAsStreamAsync())
                    {
                        // PostAsync buffers the whole reply by default, so the stream is in memory
                        // and its Length is known before reading.
                        Int64 length = incomingDataStream.Length;
                        rawData = new byte[length];
                        incomingDataStream.Read(rawData, 0, (int)length);
                    }
                    // parse it
                    if (rawData.Length >= 2)
                    {
                        // Response layout: a 2-byte little-endian header length, that many bytes
                        // of JSON header, then records of 1 type byte, a 4-byte little-endian
                        // length and the payload. For example, a header length of 5 puts the first
                        // record at offset 7; a record there with length 10 moves the index to 7 +
                        // 1 + 4 + 10 = 22.
                        int jsonSize = Util.uint16_from_LE(rawData, 0);
                        // The index stays 0 unless the header parses, and the loop below only runs
                        // while the index is positive, so a missing or unparsable header also
                        // skips every file record.
                        int index = 0;
                        // Header lengths outside 0..1024 are treated as no header at all.
                        if (jsonSize < 0 || jsonSize > 1024)
                        {
                            jsonSize = 0;
                        }
                        // The header has to fit inside the body. With jsonSize 5 the body needs at
                        // least 7 bytes, so a 6-byte body skips the header, and because index is
                        // still 0, it also skips every record.
                        if (jsonSize > 0 && jsonSize + 2 <= rawData.Length)
                        {
                            // valid header
                            byte[] jsonData = new byte[jsonSize];
                            // The copy starts at offset 2, just past the two length bytes.
                            Array.Copy(rawData, 2, jsonData, 0, jsonSize);
                            // The header bytes are decoded as UTF-8 before the JSON parse.
                            string jsonStr = new string(Encoding.UTF8.GetChars(jsonData), 0, jsonData.Length);
                            try
                            {
                                // A header that is valid JSON but not an object, such as an array,
                                // fails the cast. The catch swallows that failure the same way as
                                // a syntax error.
                                fileList.Header = (JObject)JsonConvert.DeserializeObject(jsonStr);
                                // The index moves past the header only after a successful parse.
                                // That is why the catch below leaves it at 0.
                                index = jsonSize + 2;
                            }
                            catch (Exception)
                            {
                            }
                        }

                        // parse the file list
                        while (index > 0 && index < rawData.Length)
                        {
                            int fileType = 0;
                            // At least two bytes must remain for a record to begin; a lone
                            // trailing byte ends parsing.
                            if (rawData.Length - index > 1)
                            {
                                // The type byte is stored as it is, so it can be any value from 0
                                // to 255.
                                fileType = rawData[index];
                                index++;
                                // Four more bytes are needed for the length. With fewer, parsing
                                // stops and the files already read are kept.
                                if (rawData.Length - index >= 4)
                                {
                                    // The unsigned length is cast to int, so values above
                                    // int.MaxValue turn negative and fail the fileLength > 0 check
                                    // below.
                                    int fileLength = (int)Util.uint32_from_LE(rawData, index);
                                    index += 4;
                                    // A zero length is rejected here too, and so is a payload that
                                    // would run past the end. With index 20 in a 30-byte body, a
                                    // length of 11 gives 31 > 30, so index is set to 0 and the
                                    // loop ends.
                                    if (fileLength > 0 && index + fileLength <= rawData.Length)
                                    {
                                        // get file
                                        byte[] file = new byte[fileLength];
                                        // Each payload is copied into its own array, so the
                                        // returned files do not share memory with rawData.
                                        Array.Copy(rawData, index, file, 0, fileLength);
                                        DalvoTorFile dalvoTorFile = new DalvoTorFile();
                                        dalvoTorFile.Type = fileType;
                                        dalvoTorFile.File = file;
                                        fileList.Files.Add(dalvoTorFile);
                                        // Skipping the payload leaves the index on the next
                                        // record's type byte. Landing exactly on the end of the
                                        // body ends the loop normally.
                                        index += fileLength;
                                    }
                                    else
                                    {
                                        // invalid data
                                        index = 0;
                                    }
                                }
                                else
                                {
                                    // When fewer than four length bytes follow a type byte,
                                    // parsing stops and that type byte produces no file.
                                    break;
                                }
                            }
                            else
                            {
                                break;
                            }
                        }
                    }
                }
            }

            // Records read before an invalid one stay in the list, so a body damaged part way
            // through still returns its earlier files.
            return fileList;
        }

        /// <summary>
        /// IntResponse stays -1; only Success changes, and only for a 200 status.
        /// </summary>
        public async Task<Response> ReportFirmwareUpgrade(CancellationTokenSource tokenSource, String serialLong, int swv, int build, bool isMaster = false)
        {
            String query = "/wp-admin/admin-ajax.php";
            String url = mProtocol + MyContext.ServerURL;

            Response ackResp = new Response()
            {
                IntResponse = -1,
                Success = false,
            };

            HttpClient client = GetHttpClient();

            if (client != null)
            {
                // The form carries the new version plus fixed outcome flags. Because success is
                // always "true" and canceled always "false", this call can only report a completed
                // upgrade.
                MultipartFormDataContent form = new MultipartFormDataContent();
                form.Add(new StringContent("fl_manage_conf"), "action");
                form.Add(new StringContent("FIRMWARE_UPDATE"), "command");
                form.Add(new StringContent(serialLong), "param[serial]");
                form.Add(new StringContent(swv.ToString()), "param[swv]");
                form.Add(new StringContent(build.ToString()), "param[build]");
                // MASTER is always sent here, as "true" or "false", while GetFirmwareFiles adds it
                // only when it is true.
                form.Add(new StringContent(isMaster ? "true" : "false"), "param[MASTER]");
                form.Add(new StringContent("true"), "param[success]");
                form.Add(new StringContent("false"), "param[canceled]");
                if (HasAdminId()) form.Add(new StringContent("" + GetAdminId()), "param[account]");
                // A non-200 reply leaves Success false without throwing. Network errors and
                // cancellation still throw from PostAsync.
                var firmwareReportResponse = await client.PostAsync(new Uri(url + query), form, tokenSource.Token);
                if (firmwareReportResponse.StatusCode == HttpStatusCode.OK)
                {
                    ackResp.Success = true;
                }

            }
            return ackResp;
        }

        /// <summary>
        /// This overload sends the lock's and the knob's versions side by side, in separate knob_*
        /// fields.
        /// </summary>
        public async Task<Response> ReportFirmwareUpgrade(CancellationTokenSource tokenSource, String serialLong, int swv, int build, String knobSerial, int knobSwv, int knobBuild)
        {
            String query = "/wp-admin/admin-ajax.php";
            String url = mProtocol + MyContext.ServerURL;

            Response ackResp = new Response()
            {
                IntResponse = -1,
                Success = false,
            };

            HttpClient client = GetHttpClient();

            if (client != null)
            {
                // Same form as the first overload plus the knob's serial, swv and build. It sends
                // no MASTER field.
                MultipartFormDataContent form = new MultipartFormDataContent();
                form.Add(new StringContent("fl_manage_conf"), "action");
                form.Add(new StringContent("FIRMWARE_UPDATE"), "command");
                form.Add(new StringContent(serialLong), "param[serial]");
                form.Add(new StringContent(swv.ToString()), "param[swv]");
                form.Add(new StringContent(build.ToString()), "param[build]");
                form.Add(new StringContent(knobSwv.ToString()), "param[knob_swv]");
                form.Add(new StringContent(knobBuild.ToString()), "param[knob_build]");
                form.Add(new StringContent(knobSerial), "param[knob_serial]");
                form.Add(new StringContent("true"), "param[success]");
                form.Add(new StringContent("false"), "param[canceled]");
                if (HasAdminId()) form.Add(new StringContent("" + GetAdminId()), "param[account]");
                // As in the other overloads, only a 200 status sets Success, and the reply body is
                // never read.
                var firmwareReportResponse = await client.PostAsync(new Uri(url + query), form, tokenSource.Token);
                if (firmwareReportResponse.StatusCode == HttpStatusCode.OK)
                {
                    ackResp.Success = true;
                }

            }
            return ackResp;
        }

        /// <summary>
        /// This overload sends the knob's version in the plain swv and build fields, next to the
        /// knob serial, and adds no account field.
        /// </summary>
        public async Task<Response> ReportFirmwareUpgrade(CancellationTokenSource tokenSource, String serialLong, String knobSerial, int knobSwv, int knobBuild)
        {
            String query = "/wp-admin/admin-ajax.php";
            String url = mProtocol + MyContext.ServerURL;

            Response ackResp = new Response()
            {
                IntResponse = -1,
                Success = false,
            };

            HttpClient client = GetHttpClient();

            if (client != null)
            {
                // serialLong still fills param[serial] as in the other overloads. Nothing in the
                // field names shows that swv and build here hold the knob's values.
                MultipartFormDataContent form = new MultipartFormDataContent();
                form.Add(new StringContent("fl_manage_conf"), "action");
                form.Add(new StringContent("FIRMWARE_UPDATE"), "command");
                form.Add(new StringContent(serialLong), "param[serial]");
                form.Add(new StringContent(knobSwv.ToString()), "param[swv]");
                form.Add(new StringContent(knobBuild.ToString()), "param[build]");
                form.Add(new StringContent(knobSerial), "param[knob_serial]");
                form.Add(new StringContent("true"), "param[success]");
                form.Add(new StringContent("false"), "param[canceled]");
                var firmwareReportResponse = await client.PostAsync(new Uri(url + query), form, tokenSource.Token);
                if (firmwareReportResponse.StatusCode == HttpStatusCode.OK)
                {
                    ackResp.Success = true;
                }

            }
            return ackResp;
        }




        /// <summary>
        /// Returns null on a non-2xx status. A reply without a "fobs" array throws.
        /// </summary>
        public async Task<IEnumerable<FobMeta>> GetFobs(CancellationTokenSource tokenSource)
        {
            String query = "/wp-admin/admin-ajax.php";
            String url = mProtocol + MyContext.ServerURL;

            HttpClient client = GetHttpClient();

            if (client != null)
            {
                // The body has no account field, unlike GetContacts, so SetAdminId has no effect
                // on this request.
                HttpContent content = new StringContent("action=fl_manage_fobs&command=GET",
                    Encoding.UTF8,
                    "application/x-www-form-urlencoded");
                var getFobsResponse = await client.PostAsync(new Uri(url + query), content, tokenSource.Token);
                if (getFobsResponse.IsSuccessStatusCode)
                {
                    var responseContent = await getFobsResponse.Content.ReadAsStringAsync();
                    // The reply has to be a JSON object. A bare array or a body that is not JSON
                    // makes Parse throw.
                    var o = JObject.Parse(responseContent);
                    var fobs = o.Value<JArray>("fobs");
                    var fobMetaList = new List<FobMeta>();
                    foreach (var fob in fobs)
                    {
                        var fobMeta = new FobMeta();
                        fobMeta.FobId = fob.Value<int>("fobID");
                        fobMeta.Name = fob.Value<string>("name");
                        fobMeta.Serial = fob.Value<String>("serial");
                        fobMeta.ContactId = fob.Value<int>("contactID");
                        fobMeta.FobConfigId = fob.Value<int>("fobConfigID");
                        fobMeta.ServerConfigId = fob.Value<int>("serverConfigID");
                        fobMeta.PendingDelete = fob.Value<int>("pendingDelete");
                        fobMeta.Expires = fob.Value<String>("expires");
                        // The firmware fields are read separately: when they cannot be read, the
                        // fob is still added, without version data, and the exception is logged.
                        try
                        {
                            // If fw_swv reads but fw_build throws, Swv keeps its value and Build
                            // stays at its default, because each assignment finishes before the
                            // next read starts.
                            fobMeta.Swv = fob.Value<int>("fw_swv");
                            fobMeta.Build = fob.Value<int>("fw_build");
                        }
                        catch (Exception e)
                        {
                            // this must be an old version
                            SupportLog.log(e);
                        }
                        fobMetaList.Add(fobMeta);
                    }
                    // An empty fobs array gives an empty list, not null.
                    return fobMetaList;
                }
            }
            // Null covers every non-2xx status, including 3xx redirects, which are not followed.
            return null;
        }

        /// <summary>
        /// Returns the fob the server created, or null for any status other than 200. The account
        /// is not sent.
        /// </summary>
        public async Task<FobMeta> AddFob(FobMeta fob, CancellationTokenSource tokenSource)
        {
            String query = "/wp-admin/admin-ajax.php";
            String url = mProtocol + MyContext.ServerURL;

            HttpClient client = GetHttpClient();

            if (client != null)
            {
                // Only the name and serial are taken from the argument. The other FobMeta fields
                // are ignored.
                var postData = QueryStringBuilder.BuildQueryString(new
                {
                    action = "fl_manage_fobs",
                    command = "ADD",
                    param = new Dictionary<string, string>
                    {
                        { "name", fob.Name },
                        { "serial", fob.Serial },
                    }
                }, "&");

                HttpContent content = new StringContent(
                postData,
                    Encoding.UTF8,
                    "application/x-www-form-urlencoded");

                HttpResponseMessage resp = await client.PostAsync(new Uri(url + query), content, tokenSource.Token);
                // Only exactly 200 counts. The fob in the reply is mapped into a new FobMeta
                // rather than updating the one passed in.
                if (resp.StatusCode == HttpStatusCode.OK)
                {
                    var txt = await resp.Content.ReadAsStringAsync();
                    var o = JObject.Parse(txt);
                    // A reply without a fob key gives null here, and the first Value read on it
                    // throws.
                    var jfob = o.GetValue("fob");
                    // The firmware fields are not read here, so Swv and Build keep their defaults,
                    // unlike in GetFobs.
                    return new FobMeta()
                    {
                        FobId = jfob.Value<int>("fobID"),
                        Name = jfob.Value<string>("name"),
                        Serial = jfob.Value<String>("serial"),
                        ContactId = jfob.Value<int>("contactID"),
                        FobConfigId = jfob.Value<int>("fobConfigID"),
                        ServerConfigId = jfob.Value<int>("serverConfigID"),
                        PendingDelete = jfob.Value<int>("pendingDelete"),
                        Expires = jfob.Value<String>("expires"),
                    };
                }

            }

            return null;
        }

        /// <summary>
        /// Only a 200 status counts as deleted; the reply body is read but not inspected.
        /// </summary>
        public async Task<Boolean> DeleteFob(int fobId, string serialLong, CancellationTokenSource tokenSource)
        {
            String query = "/wp-admin/admin-ajax.php";
            String url = mProtocol + MyContext.ServerURL;

            HttpClient client = GetHttpClient();

            if (client != null)
            {
                // The account fragment begins with '&' and is appended after the builder's output,
                // so it becomes the last field of the body.
                HttpContent content = new StringContent(QueryStringBuilder.BuildQueryString(new
                {
                    action = "fl_manage_fobs",
                    command = "DELETE",
                    param = new Dictionary<string, string>
                    {
                        { "fobID", fobId.ToString() },
                        { "serial", serialLong },
                    }
                }, "&") + GetAdminIdParam(),
                    Encoding.UTF8,
                    "application/x-www-form-urlencoded");

                HttpResponseMessage resp = await client.PostAsync(new Uri(url + query), content, tokenSource.Token);
                await resp.Content.ReadAsStringAsync();
                // Only exactly 200 counts here, while DeleteLock accepts any 2xx status.
                if (resp.StatusCode == HttpStatusCode.OK)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Sends only the fob ID. Success means a 200 status; the new state is not read back.
        /// </summary>
        public async Task<Boolean> ToggleLostFob(IFobMeta fob, CancellationTokenSource tokenSource)
        {
            String query = "/wp-admin/admin-ajax.php";
            String url = mProtocol + MyContext.ServerURL;

            HttpClient client = GetHttpClient();

            if (client != null)
            {
                HttpContent content = new StringContent(QueryStringBuilder.BuildQueryString(new
                {
                    action = "fl_manage_fobs",
                    command = "LOST",
                    param = new Dictionary<string, string>
                    {
                        { "fobID", fob.GetFobId().ToString() },
                    }
                }, "&") + GetAdminIdParam(),
                    Encoding.UTF8,
                    "application/x-www-form-urlencoded");

                HttpResponseMessage resp = await client.PostAsync(new Uri(url + query), content, tokenSource.Token);
                await resp.Content.ReadAsStringAsync();
                // The reply body was read above, but nothing in it affects the result.
                if (resp.StatusCode == HttpStatusCode.OK)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Downloads the whole fob list and matches the serial exactly, case included. Null means
        /// the request failed or no fob matched.
        /// </summary>
        public async Task<FobMeta> GetFob(String serial, CancellationTokenSource tokenSource)
        {
            // Each call downloads the full list again, so looking up several serials costs one
            // request per serial.
            IEnumerable<FobMeta> fobs = await GetFobs(tokenSource);
            if (fobs != null)
            {
                // If several fobs share a serial, the first one in the server's order is returned.
                return fobs.FirstOrDefault(f => f.Serial == serial);
            }
            return null;
        }

        /// <summary>
        /// A null eventBytes returns null without a request. An empty array is still attached as
        /// the events part, unlike in GetLockConfiguration.
        /// </summary>
        public async Task<byte[]> GetFobConfiguration(CancellationTokenSource tokenSource, byte[] eventBytes, String serialLong, String configId, String batteryVoltage, bool isDisabling = false)
        {
            String query = "/wp-admin/admin-ajax.php";
            String url = mProtocol + MyContext.ServerURL;

            if (eventBytes != null)
            {
                HttpClient client = GetHttpClient();

                if (client != null)
                {
                    // The serial, config ID and battery values are sent as text parts, and the
                    // events follow as a file part after the optional account field.
                    MultipartFormDataContent form = new MultipartFormDataContent();
                    form.Add(new StringContent("fl_manage_conf"), "action");
                    form.Add(new StringContent("GET"), "command");
                    form.Add(new StringContent(serialLong), "param[serial]");
                    form.Add(new StringContent(configId), "param[configID]");
                    form.Add(new StringContent(batteryVoltage), "param[battery]");
                    if (HasAdminId()) form.Add(new StringContent("" + GetAdminId()), "param[account]");
                    ByteArrayContent bytes = new ByteArrayContent(eventBytes, 0, eventBytes.Length);
                    // The file part is named events with the file name fob_events.bin.
                    // GetLockConfiguration uses lock_events.bin for the same field.
                    form.Add(bytes, "events", "fob_events.bin");
                    // The disabling field is added only when the flag is true. Otherwise it is
                    // left out rather than sent as false.
                    if (isDisabling) form.Add(new StringContent("true"), "param[disabling]");

                    HttpResponseMessage downloadResponse = await client.PostAsync(new Uri(url + query), form, tokenSource.Token);

                    // The raw bytes are returned as received; the caller interprets them.
                    if (downloadResponse.IsSuccessStatusCode)
                    {
                        // get the incoming stream into a byte array
                        byte[] rawData;
                        using (Stream incomingDataStream = await downloadResponse.Content.ReadAsStreamAsync())
                        {
                            // PostAsync has already buffered the reply, so its Length is known, as
                            // in GetFirmwareFiles.
                            Int64 length = incomingDataStream.Length;
                            rawData = new byte[length];
                            incomingDataStream.Read(rawData, 0, (int)length);
                        }

                        return rawData;
                    }
                }
            }
            // Null covers both a null eventBytes and a non-2xx reply, so the caller cannot tell
            // the two apart from the result.
            return null;
        }

        public async Task<Boolean> UpdateFobConfiguration(String serialLong, String configId, String batteryVoltage, CancellationTokenSource tokenSource)
        {
            String query = "/wp-admin/admin-ajax.php";
            String url = mProtocol + MyContext.ServerURL;

            HttpClient client = GetHttpClient();

            if (client != null)
            {
                // Uses the UPDATE command with the same serial, config and battery fields as GET,
                // but with no events part. Any 2xx status counts as success.
                MultipartFormDataContent form = new MultipartFormDataContent();
                form.Add(new StringContent("fl_manage_conf"), "action");
                form.Add(new StringContent("UPDATE"), "command");
                form.Add(new StringContent(serialLong), "param[serial]");
                form.Add(new StringContent(configId), "param[configID]");
                form.Add(new StringContent(batteryVoltage), "param[battery]");
                if (HasAdminId()) form.Add(new StringContent("" + GetAdminId()), "param[account]");

                HttpResponseMessage resp = await client.PostAsync(new Uri(url + query), form, tokenSource.Token);
                if (resp.IsSuccessStatusCode)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The short serial is sent as a search term, and numEvents as the most events to return.
        /// Null means a non-2xx status.
        /// </summary>
        public async Task<List<LogEvent>> GetEvents(String serialShort, Int32 numEvents, CancellationTokenSource tokenSource)
        {
            String query = "/wp-admin/admin-ajax.php";
            String url = mProtocol + MyContext.ServerURL;

            HttpClient client = GetHttpClient();

            if (client != null)
            {
                // Log queries use a different action from the configuration calls. No account
                // field is sent.
                MultipartFormDataContent form = new MultipartFormDataContent();
                form.Add(new StringContent("fl_manage_log"), "action");
                form.Add(new StringContent("GET"), "command");
                form.Add(new StringContent(serialShort), "param[search]");
                form.Add(new StringContent(numEvents.ToString()), "param[max]");

                HttpResponseMessage resp = await client.PostAsync(new Uri(url + query), form, tokenSource.Token);

                // The body is read before the status is checked, but it is used only on success.
                String txt = await resp.Content.ReadAsStringAsync();

                if (resp.IsSuccessStatusCode)
                {
                    // The reply has to be a bare JSON array of event objects. A JSON object makes
                    // JArray.Parse throw.
                    var events = JArray.Parse(txt);

                    List<LogEvent> lEvents = new List<LogEvent>();
                    foreach (var logEvent in events)
                    {
                        LogEvent lEvent = new LogEvent();
                        // Each field is read by its exact JSON key. GetAuditEvents repeats this
                        // mapping, so a change to LogEvent has to be made in both places.
                        lEvent.AuditID = logEvent.Value<int>("auditID");
                        lEvent.Category = logEvent.Value<string>("category");
                        lEvent.ClockStopped = logEvent.Value<bool>("clock_stopped");
                        lEvent.Description = logEvent.Value<string>("description");
                        lEvent.Account = logEvent.Value<int>("account");
                        lEvent.DST = logEvent.Value<bool>("dst");
                        lEvent.Icon = logEvent.Value<string>("icon");
                        lEvent.LocalTime = logEvent.Value<string>("local_time");
                        lEvent.Message = logEvent.Value<string>("message");
                        lEvent.Offset = logEvent.Value<int>("offset");
                        // The timestamp is read as a 64-bit value.
                        lEvent.Timestamp = logEvent.Value<Int64>("timestamp");
                        lEvent.Level = logEvent.Value<string>("level");

                        lEvents.Add(lEvent);
                    }

                    // An empty array gives an empty list. Null is returned only for non-2xx
                    // replies.
                    return lEvents;

                }
            }
            return null;
        }

        /// <summary>
        /// The reply is a bare JSON array here, while the fob list is wrapped in a "fobs" object.
        /// </summary>
        public async Task<IEnumerable<LockMeta>> GetLocks(CancellationTokenSource tokenSource)
        {
            String query = "/wp-admin/admin-ajax.php";
            String url = mProtocol + MyContext.ServerURL;

            HttpClient client = GetHttpClient();

            if (client != null)
            {
                // No account field is sent with this request.
                HttpContent content = new StringContent("action=fl_manage_locks&command=GET",
                    Encoding.UTF8,
                    "application/x-www-form-urlencoded");
                var getLocksResponse = await client.PostAsync(new Uri(url + query), content, tokenSource.Token);
                if (getLocksResponse.IsSuccessStatusCode)
                {
                    var responseContent = await getLocksResponse.Content.ReadAsStringAsync();
                    JArray locks = JArray.Parse(responseContent);
                    var lockMetaList = new List<LockMeta>();
                    foreach (var @lock in locks)
                    {
                        var lockMeta = new LockMeta();
                        lockMeta.Account = @lock.Value<int>("account");
                        lockMeta.LockId = @lock.Value<int>("lockID");
                        lockMeta.Name = @lock.Value<String>("name");
                        lockMeta.Serial = @lock.Value<String>("serial");
                        lockMeta.Image = @lock.Value<String>("img");
                        lockMeta.PendingDelete = @lock.Value<int>("pendingDelete");
                        lockMeta.LockConfigId = @lock.Value<int>("lockConfigID");
                        lockMeta.ServerConfigId = @lock.Value<int>("serverConfigID");
                        // The date text and its timestamp come from differently named keys:
                        // battery_last_replaced for the text and dateLastReplacedTs for the
                        // number.
                        lockMeta.DateLastReplaced = @lock.Value<String>("battery_last_replaced");
                        lockMeta.DateLastReplacedTs = @lock.Value<Int64>("dateLastReplacedTs");
                        lockMeta.DateAdded = @lock.Value<String>("dateAdded");
                        lockMeta.DateAddedTs = @lock.Value<Int64>("dateAddedTs");
                        // The firmware fields are read separately, so a lock with no version data
                        // is still listed, and the exception is logged.
                        try
                        {
                            // The four firmware reads run in order. When a later one throws, the
                            // earlier ones keep their values and the rest stay at their defaults.
                            lockMeta.LockSwv = @lock.Value<int>("lock_fw_swv");
                            lockMeta.LockBuild = @lock.Value<int>("lock_fw_build");
                            lockMeta.KnobSwv = @lock.Value<int>("knob_fw_swv");
                            lockMeta.KnobBuild = @lock.Value<int>("knob_fw_build");
                        }
                        catch (Exception e)
                        {
                            // this must be an old version
                            SupportLog.log(e);
                        }
                        lockMetaList.Add(lockMeta);
                    }
                    return lockMetaList;
                }
            }
            // Null covers every non-2xx status.
            return null;
        }

        /// <summary>
        /// Downloads every lock and matches the serial exactly, case included.
        /// </summary>
        public async Task<LockMeta> GetLock(String serial, CancellationTokenSource tokenSource)
        {
            IEnumerable<LockMeta> locks = await GetLocks(tokenSource);
            if (locks != null)
            {
                // If several locks share a serial, the first one in the server's order is
                // returned.
                return locks.FirstOrDefault(l => l.Serial == serial);
            }
            return null;
        }

        /// <summary>
        /// A 200 reply body must be the new lock ID as a plain integer, or int.Parse throws. -1
        /// means any other status.
        /// </summary>
        public async Task<int> AddLock(LockMeta lockMeta, CancellationTokenSource tokenSource)
        {
            String query = "/wp-admin/admin-ajax.php";
            String url = mProtocol + MyContext.ServerURL;

            HttpClient client = GetHttpClient();

            if (client != null)
            {
                // Only the name and serial are taken from lockMeta, and no account field is added.
                var postData = QueryStringBuilder.BuildQueryString(new
                {
                    action = "fl_manage_locks",
                    command = "ADD",
                    param = new Dictionary<string, string>
                    {
                        { "name", lockMeta.Name },
                        { "serial", lockMeta.Serial },
                    }
                }, "&");

                HttpContent content = new StringContent(
                    postData,
                    Encoding.UTF8,
                    "application/x-www-form-urlencoded");

                HttpResponseMessage resp = await client.PostAsync(new Uri(url + query), content, tokenSource.Token);
                // The body is read before the status check, because a 200 reply is the new ID
                // itself.
                var txt = await resp.Content.ReadAsStringAsync();
                if (resp.StatusCode == HttpStatusCode.OK)
                {
                    // int.Parse allows surrounding whitespace, so a body of 42 followed by a
                    // newline gives 42. The same number wrapped in JSON quotes throws
                    // FormatException.
                    return int.Parse(txt);
                }
            }
            // A 2xx status other than 200 also gives -1.
            return -1;
        }

        public async Task<Boolean> DeleteLock(int lockId, String serialLong, CancellationTokenSource tokenSource)
        {
            String query = "/wp-admin/admin-ajax.php";
            String url = mProtocol + MyContext.ServerURL;

            HttpClient client = GetHttpClient();

            if (client != null)
            {
                // The param fields go serial first, then lockID, which is the reverse of
                // DeleteFob's order. The account fragment comes last.
                HttpContent content = new StringContent(QueryStringBuilder.BuildQueryString(new
                {
                    action = "fl_manage_locks",
                    command = "DELETE",
                    param = new Dictionary<string, string>
                    {
                        { "serial", serialLong },
                        { "lockID", lockId.ToString() }
                    }
                }, "&") + GetAdminIdParam(),
                    Encoding.UTF8,
                    "application/x-www-form-urlencoded");

                HttpResponseMessage resp = await client.PostAsync(new Uri(url + query), content, tokenSource.Token);
                await resp.Content.ReadAsStringAsync();
                // Any 2xx status counts here, while DeleteFob accepts only exactly 200.
                if (resp.IsSuccessStatusCode)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The lock ID is built into the body by hand, with no encoding; the account fragment
        /// follows it.
        /// </summary>
        public async Task<bool> ResetFlashPointer(ILockMeta lockMeta, CancellationTokenSource tokenSource)
        {
            String query = "/wp-admin/admin-ajax.php";
            String url = mProtocol + MyContext.ServerURL;

            HttpClient client = GetHttpClient();

            if (client != null)
            {
                HttpContent content = new StringContent(
                    "action=fl_manage_pointers&command=RESET&param[lockID]=" + lockMeta.GetLockId() + GetAdminIdParam(),
                    Encoding.UTF8,
                    "application/x-www-form-urlencoded");

                HttpResponseMessage resp = await client.PostAsync(new Uri(url + query), content, tokenSource.Token);
                // Any 2xx status counts as success, and the reply body is not read.
                if (resp.IsSuccessStatusCode)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// A null eventBytes returns null without a request. An empty array leaves out the events
        /// part, which the fob version still sends.
        /// </summary>
        public async Task<byte[]> GetLockConfiguration(CancellationTokenSource tokenSource, byte[] eventBytes, String serialLong, String configId, String batteryVoltage, bool isDisabling = false)
        {
            String query = "/wp-admin/admin-ajax.php";
            String url = mProtocol + MyContext.ServerURL;

            if (eventBytes != null)
            {
                HttpClient client = GetHttpClient();

                if (client != null)
                {
                    // Same form as GetFobConfiguration, except that the events part is optional.
                    MultipartFormDataContent form = new MultipartFormDataContent();
                    form.Add(new StringContent("fl_manage_conf"), "action");
                    form.Add(new StringContent("GET"), "command");
                    form.Add(new StringContent(serialLong), "param[serial]");
                    form.Add(new StringContent(configId), "param[configID]");
                    form.Add(new StringContent(batteryVoltage), "param[battery]");
                    if (HasAdminId()) form.Add(new StringContent("" + GetAdminId()), "param[account]");

                    if (eventBytes.Length > 0)
                    {
                        ByteArrayContent bytes = new ByteArrayContent(eventBytes, 0, eventBytes.Length);
                        // The file name is lock_events.bin here, against fob_events.bin in the fob
                        // version.
                        form.Add(bytes, "events", "lock_events.bin");
                    }

                    // As in the fob version, the disabling field is left out rather than sent as
                    // false.
                    if (isDisabling) form.Add(new StringContent("true"), "param[disabling]");

                    HttpResponseMessage downloadResponse = await client.PostAsync(new Uri(url + query), form, tokenSource.Token);

                    if (downloadResponse.IsSuccessStatusCode)
                    {
                        // get the incoming stream into a byte array
                        byte[] rawData;
                        using (Stream incomingDataStream = await downloadResponse.Content.ReadAsStreamAsync())
                        {
                            Int64 length = incomingDataStream.Length;
                            rawData = new byte[length];
                            incomingDataStream.Read(rawData, 0, (int)length);
                        }

                        return rawData;
                    }
                }
            }
            // Null covers both a null eventBytes and a non-2xx reply.
            return null;
        }

        public async Task<Boolean> UpdateLockConfiguration(String serialLong, String configId, String batteryVoltage, CancellationTokenSource tokenSource)
        {
            String query = "/wp-admin/admin-ajax.php";
            String url = mProtocol + MyContext.ServerURL;

            HttpClient client = GetHttpClient();

            if (client != null)
            {
                // The form matches UpdateFobConfiguration's field for field.
                MultipartFormDataContent form = new MultipartFormDataContent();
                form.Add(new StringContent("fl_manage_conf"), "action");
                form.Add(new StringContent("UPDATE"), "command");
                form.Add(new StringContent(serialLong), "param[serial]");
                form.Add(new StringContent(configId), "param[configID]");
                form.Add(new StringContent(batteryVoltage), "param[battery]");
                if (HasAdminId()) form.Add(new StringContent("" + GetAdminId()), "param[account]");

                HttpResponseMessage resp = await client.PostAsync(new Uri(url + query), form, tokenSource.Token);
                // Any 2xx status counts as success, and the body is not read.
                if (resp.IsSuccessStatusCode)
                {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Looks up events by download ID with LOCK_DOWNLOAD set, instead of searching by serial as
        /// GetEvents does.
        /// </summary>
        public async Task<List<LogEvent>> GetAuditEvents(int downloadId, Int32 numEvents, CancellationTokenSource tokenSource)
        {
            String query = "/wp-admin/admin-ajax.php";
            String url = mProtocol + MyContext.ServerURL;

            HttpClient client = GetHttpClient();

            if (client != null)
            {
                MultipartFormDataContent form = new MultipartFormDataContent();
                form.Add(new StringContent("fl_manage_log"), "action");
                form.Add(new StringContent("GET"), "command");
                // LOCK_DOWNLOAD is sent as the text "true". No search field and no account field
                // are added.
                form.Add(new StringContent("true"), "param[LOCK_DOWNLOAD]");
                form.Add(new StringContent(downloadId.ToString()), "param[downloadID]");
                form.Add(new StringContent(numEvents.ToString()), "param[max]");

                HttpResponseMessage resp = await client.PostAsync(new Uri(url + query), form, tokenSource.Token);

                String txt = await resp.Content.ReadAsStringAsync();

                if (resp.IsSuccessStatusCode)
                {
                    // Parsing and field mapping are the same as in GetEvents, so a bare JSON array
                    // is required here too.
                    var events = JArray.Parse(txt);

                    List<LogEvent> lEvents = new List<LogEvent>();
                    foreach (var logEvent in events)
                    {
                        LogEvent lEvent = new LogEvent();
                        lEvent.AuditID = logEvent.Value<int>("auditID");
                        lEvent.Category = logEvent.Value<string>("category");
                        lEvent.ClockStopped = logEvent.Value<bool>("clock_stopped");
                        lEvent.Description = logEvent.Value<string>("description");
                        lEvent.Account = logEvent.Value<int>("account");
                        lEvent.DST = logEvent.Value<bool>("dst");
                        lEvent.Icon = logEvent.Value<string>("icon");
                        lEvent.LocalTime = logEvent.Value<string>("local_time");
                        lEvent.Message = logEvent.Value<string>("message");
                        lEvent.Offset = logEvent.Value<int>("offset");
                        lEvent.Timestamp = logEvent.Value<Int64>("timestamp");
                        lEvent.Level = logEvent.Value<string>("level");

                        lEvents.Add(lEvent);
                    }

                    return lEvents;

                }
            }
            // Null means a non-2xx status.
            return null;
        }

        /// <summary>
        /// The installer comes back inside the JSON; Data is kept as the string the server sent,
        /// and decoding it is up to the caller.
        /// </summary>
        public async Task<DownloadMeta> DownloadNewVersion(CancellationTokenSource tokenSource)
        {
            String query = "/wp-admin/admin-ajax.php";
            String url = mProtocol + MyContext.ServerURL;

            HttpClient client = GetHttpClient();

            if (client != null)
            {
                // The file to fetch is fixed in the body, and no account field is sent.
                HttpContent content = new StringContent(
                "action=fl_download&param[file]=fl_desktop",
                    Encoding.UTF8,
                    "application/x-www-form-urlencoded");
                var downloadResponse = await client.PostAsync(new Uri(url + query), content, tokenSource.Token);
                // The body is read whatever the status is, but it is parsed only on success.
                var downloadResponseContent = await downloadResponse.Content.ReadAsStringAsync();

                if (downloadResponse.IsSuccessStatusCode)
                {
                    DownloadMeta dm = new DownloadMeta();
                    var o = JObject.Parse(downloadResponseContent);
                    // Each field is read through GetValue, so a missing key gives null and the
                    // Value call on it throws. size has to be a number that fits in an int.
                    dm.Name = o.GetValue("name").Value<String>();
                    dm.MimeType = o.GetValue("mime_type").Value<String>();
                    dm.Data = o.GetValue("data").Value<String>();
                    dm.Size = o.GetValue("size").Value<int>();
                    return dm;
                }


            }

            // Null means a non-2xx status. There is no 526 handling here.
            return null;
        }
        /// <summary>
        /// The body is urlencoded by hand; the username and password are escaped, and a null in
        /// either is sent as empty. The application's product version is sent with them.
        /// </summary>
        public async Task<Response> Login(String username, String password, CancellationTokenSource tokenSource)
        {
            String query = "/wp-login.php";
            String url = mProtocol + MyContext.ServerURL;

            // The response starts as a failure. Only finding the logged-in cookie below turns it
            // into a success.
            Response loginRes = new Response()
            {
                Success = false,
                Message = "Login Failed",
            };

            // A new, empty jar is used, so the stored session cookies are not sent with the login
            // request.
            CookieContainer cookieJar = new CookieContainer();
            // With redirects off, the status and cookies checked below belong to the login reply
            // itself, not to a page it redirects to.
            HttpClientHandler handler = new HttpClientHandler
            {
                CookieContainer = cookieJar,
                Proxy = null,
                AllowAutoRedirect = false
            };
            HttpClient client = new HttpClient(handler);

            // The product version is read from the executing assembly's file each time Login runs.
            var appversion = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).ProductVersion;
            // The version is appended without escaping, after the two escaped credentials.
            HttpContent content = new StringContent(
            "log=" + Uri.EscapeDataString(username ?? "") + "&pwd=" + Uri.EscapeDataString(password ?? "") + "&version=" + appversion,
                Encoding.UTF8,
                "application/x-www-form-urlencoded");

            HttpResponseMessage response;
            // Transport failures are rethrown as HttpRequestException carrying the innermost
            // message, when there is one, for display.
            try
            {
                response = await client.PostAsync(new Uri(url + query), content, tokenSource.Token);
            }
            catch (Exception e)
            {
                // A cancelled token also ends up here, so cancellation reaches the caller as
                // HttpRequestException rather than as a cancellation exception.
                throw new HttpRequestException(e.InnerException != null ? e.InnerException.Message : e.Message);
            }
            // Redirects are not followed, so a successful WordPress login usually comes back as
            // 302 Found; that status continues, and every other non-2xx status fails.
            if (!response.IsSuccessStatusCode)
            {
                // Any other 3xx status, such as 301 or 303, fails just like a 4xx or 5xx.
                if (response.StatusCode != HttpStatusCode.Found)
                {
                    loginRes.Success = false;
                    return loginRes;
                }
            }
            // The body is drained but not used. Only the status and the cookies matter.
            await response.Content.ReadAsStringAsync();
            // GetCookies returns only the cookies that apply to the base URL, so a cookie scoped
            // to a narrower path is neither stored nor checked below.
            CookieCollection cookies = handler.CookieContainer.GetCookies(new Uri(url));

            String cookie = "";
            // Cookies are stored as one string of "domain;name;value;expires" groups joined by
            // ';'. For example, two cookies give "d;a;1;date;d;b;2;date".
            foreach (Cookie cookieInJar in cookies)
            {
                // The separator goes only between groups, so the stored string never starts with
                // ';'.
                if (!cookie.Equals(""))
                {
                    cookie += ";";
                }
                // Expires is written with DateTime.ToString in the current culture. A session
                // cookie carries DateTime.MinValue here.
                cookie += cookieInJar.Domain + ";" + cookieInJar.Name + ";" + cookieInJar.Value + ";" + cookieInJar.Expires.ToString();
                // Login counts as a success only when a wordpress_logged_in_ cookie was set; a 2xx
                // or 302 reply without one still fails.
                if (cookieInJar.Name.StartsWith("wordpress_logged_in_"))
                {
                    // The loop keeps going after the match, so every cookie is still added to the
                    // stored string.
                    loginRes.Success = true;
                    loginRes.Message = "logged in";

                }
            }

            // The stored cookie is replaced only on success, so a failed login leaves an earlier
            // session in place.
            if (loginRes.Success)
            {
                CookieHelper.SetCookie(cookie);
            }

            // On failure, Message stays "Login Failed" whatever the status was.
            return loginRes;
        }

        public async Task<Response> Logout(CancellationTokenSource tokenSource)
        {
            String query = "/wp-admin/admin-ajax.php";
            String url = mProtocol + MyContext.ServerURL;
            // The jar starts empty, so without a stored cookie the request is still sent, just
            // with no session.
            CookieContainer cookieJar = new CookieContainer();

            // The stored cookies are copied into the jar before they are blanked below, so the
            // server still sees the session being ended.
            if (CookieHelper.HasCookie())
            {
                cookieJar = CookieHelper.BuildCookieContainer(url);
            }

            // blank out any cookies
            CookieHelper.SetCookie("");

            Response logoutRes = new Response()
            {
                Success = false,
                Message = "Logout Failed",
                IntResponse = -1
            };

            // Redirects are off, so a 3xx status reaches the checks below as it is.
            HttpClient client = new HttpClient(new HttpClientHandler
            {
                CookieContainer = cookieJar,
                Proxy = null,
                AllowAutoRedirect = false
            });

            HttpContent content = new StringContent(
                "action=fl_logout",
                Encoding.UTF8,
                "application/x-www-form-urlencoded");

            // The stored cookie is already blank at this point, so if the network fails or the
            // token is cancelled here, the exception is thrown with the local session already
            // gone.
            HttpResponseMessage response = await client.PostAsync(new Uri(url + query), content, tokenSource.Token);

            String msg = await response.Content.ReadAsStringAsync();

            // IntResponse always holds the HTTP status, so callers can tell a server error from a
            // bad reply.
            logoutRes.IntResponse = (int)response.StatusCode;

            // Only 200 can succeed. Another 2xx such as 204 falls into the unknown response
            // branch.
            if (response.StatusCode == HttpStatusCode.OK)
            {
                // Both "success" and "no login" count as logged out; the body is compared as a
                // JSON-encoded string, quotes included.
                if (msg == "\"success\"" || msg == "\"no login\"")
                {
                    logoutRes.Success = true;
                    logoutRes.Message = msg;
                }
                else if (msg == "0")
                {
                    // A body of 0 is reported as a missing endpoint, and Success stays false.
                    logoutRes.Message = "missing endpoint";
                }
                else
                {
                    logoutRes.Message = "unknown response: " + msg;
                }
            }
            else if (logoutRes.IntResponse < 400)
            {
                // For example, a 302 gives "unknown response: " followed by the body, while a 500
                // falls through to the server error branch.
                logoutRes.Message = "unknown response: " + msg;
            }
            else
            {
                logoutRes.Message = "server error: " + msg;
            }

            return logoutRes;
        }

        /// <summary>
        /// All three version fields must be present, or reading them throws.
        /// </summary>
        public async Task<VersionMeta> GetVersionData(CancellationTokenSource tokenSource)
        {
            String query = "/wp-admin/admin-ajax.php";
            String url = mProtocol + MyContext.ServerURL;

            HttpClient client = GetHttpClient();

            if (client != null)
            {
                // Request the version data from WordPress
                HttpContent content = new StringContent("action=fl_manage_versions&command=GET",
                    Encoding.UTF8,
                    "application/x-www-form-urlencoded");
                // No account field is sent. The body is read whatever the status is.
                var versionMetaResponse = await client.PostAsync(new Uri(url + query), content, tokenSource.Token);
                var versionMetaResponseContent = await versionMetaResponse.Content.ReadAsStringAsync();

                if (versionMetaResponse.IsSuccessStatusCode)
                {
                    // Parse Response JSON   
                    var o = JObject.Parse(versionMetaResponseContent);

                    // The three versions are kept as strings. No comparison with the running
                    // version is made here.
                    return new VersionMeta()
                    {
                        ServerApiVersion = o.GetValue("server_api_version").Value<String>(),
                        ServerAndroidVersion = o.GetValue("server_android_version").Value<String>(),
                        ServerDesktopVersion = o.GetValue("server_desktop_version").Value<String>(),
                    };
                }
            }
            // Null means a non-2xx status.
            return null;
        }

        public async Task<UserMeta> GetUserData(CancellationTokenSource tokenSource)
        {
            String query = "/wp-admin/admin-ajax.php";
            String url = mProtocol + MyContext.ServerURL;

            HttpClient client = GetHttpClient();

            if (client != null)
            {
                // Request the user data from WordPress
                HttpContent content = new StringContent("action=fl_manage_user_data&command=GET_USER",
                    Encoding.UTF8,
                    "application/x-www-form-urlencoded");
                // The body is read before the status check, and no account field is sent.
                var userMetaResponse = await client.PostAsync(new Uri(url + query), content, tokenSource.Token);
                var userMetaResponseContent = await userMetaResponse.Content.ReadAsStringAsync();

                if (userMetaResponse.IsSuccessStatusCode)
                {
                    // Parse Response JSON   
                    var o = JObject.Parse(userMetaResponseContent);
                    var user = new UserMeta();


                    // Resellers and assistants get only a flag and a name, taken from a nested
                    // object; the account fields are filled only for plain users. The checks run
                    // in this order, so a reply with both keys is read as a reseller.
                    if (o.ContainsKey("isReseller"))
                    {
                        // The as cast gives null when reseller is not an object, and the GetValue
                        // call on that null then throws NullReferenceException. The assistant
                        // branch below works the same way.
                        user.isReseller = o.GetValue("isReseller").Value<bool>();
                        user.FirstName = (o.GetValue("reseller") as JObject).GetValue("name").Value<string>();
                    }
                    else if (o.ContainsKey("isResellerAssistant"))
                    {
                        user.isResellerAssistant = o.GetValue("isResellerAssistant").Value<bool>();
                        user.FirstName = (o.GetValue("assistant") as JObject).GetValue("name").Value<string>();
                    }
                    else
                    {
                        // Each of these reads throws when its key is missing, so a plain-user
                        // reply has to carry all seven keys.
                        user.FirstName = o.GetValue("first_name").Value<String>();
                        user.HasMasterFob = o.GetValue("fl_has_master_fob").Value<int>();
                        user.Account = o.GetValue("fl_account").Value<int>();
                        user.Timezone = o.GetValue("fl_timezone").Value<String>();
                        user.MasterServiceAgreement = o.GetValue("fl_master_service_agreement").Value<bool>();
                        user.ProgramType = o.GetValue("fl_program_type").Value<Int32>();
                        user.ModuleProgram = o.GetValue("fl_module_program").Value<String>();
                    }

                    // For resellers and assistants, Account and the other plain-user fields keep
                    // their defaults.
                    return user;

                }
            }

            // Null means a non-2xx status.
            return null;
        }

        /// <summary>
        /// On a 2xx status, error checking is skipped. Only failures reach ThrowIfDalvoTorError,
        /// which throws for status 526 and otherwise returns, letting the method return null.
        /// </summary>
        public async Task<MasterMeta> GetMasterData(CancellationTokenSource tokenSource)
        {
            String query = "/wp-admin/admin-ajax.php";
            String url = mProtocol + MyContext.ServerURL;

            HttpClient client = GetHttpClient();

            if (client != null)
            {
                // Besides the action and command, the account fragment, when set, is the only
                // parameter.
                HttpContent content = new StringContent(
                    "action=fl_manage_conf&command=MASTER" + GetAdminIdParam(),
                    Encoding.UTF8,
                    "application/x-www-form-urlencoded");

                var masterMetaResponse = await client.PostAsync(new Uri(url + query), content, tokenSource.Token);
                var serverRes = await masterMetaResponse.Content.ReadAsStringAsync();

                if (masterMetaResponse.IsSuccessStatusCode)
                {
                    var o = JObject.Parse(serverRes);
                    // BitConverter uses the machine's byte order, little-endian on usual Windows
                    // hardware, so a mid of 1 becomes the bytes 01 00 00 00. The "mpw" hex string
                    // goes through Util.parseHex.
                    return new MasterMeta()
                    {
                        MasterSerial = o.Value<String>("serial"),
                        MasterPW = Util.parseHex(o.Value<String>("mpw")),
                        AccessIDBytes = BitConverter.GetBytes(o.Value<UInt32>("mid")),
                        ServerTimeStr = o.Value<JObject>("servertime").ToString(Formatting.None),
                    };
                }
                await ThrowIfDalvoTorError(masterMetaResponse);
            }
            // Null means a non-2xx status other than 526.
            return null;
        }

        public async Task<Response> SetMasterData(String accessId, String masterSerial, String masterPwd, CancellationTokenSource tokenSource)
        {
            String query = "/wp-admin/admin-ajax.php";
            String url = mProtocol + MyContext.ServerURL;

            HttpClient client = GetHttpClient();

            Response setRes = new Response()
            {
                Success = false,
                Message = "",
            };
            if (client != null)
            {
                // This action takes no command field. The access ID, serial and password go as
                // param fields, and no account field is sent.
                var postData = QueryStringBuilder.BuildQueryString(new
                {
                    action = "fl_register_master_fob",
                    param = new Dictionary<string, string>
                    {
                        { "accessid", accessId },
                        { "serial", masterSerial },
                        { "pwd", masterPwd },
                    }
                }, "&");
                HttpContent content = new StringContent(
                    postData,
                    Encoding.UTF8,
                    "application/x-www-form-urlencoded");

                // Any HTTP status, 4xx and 5xx included, returns normally. Only network errors and
                // cancellation throw.
                HttpResponseMessage resp = await client.PostAsync(new Uri(url + query), content, tokenSource.Token);
                var txt = await resp.Content.ReadAsStringAsync();
                setRes.Success = resp.IsSuccessStatusCode;
                // Message joins the posted form and the server's reply, separated by a blank line.
                // Success follows the HTTP status alone.
                setRes.Message = postData + "\n\n" + txt; 
                // The same Response object is returned whether the status was 2xx or not.
                return setRes;
            }

            return setRes;
        }

        public async Task<MasterMeta> GetDeviceMasterPassword(CancellationTokenSource tokenSource, String serial)
        {
            String query = "/wp-admin/admin-ajax.php";
            String url = mProtocol + MyContext.ServerURL;

            HttpClient client = GetHttpClient();

            if (client != null)
            {
                // The serial is put into the body unescaped, so it must not contain '&' or '='.
                HttpContent content = new StringContent(
                    "action=fl_manage_conf&command=DEVICE_MASTER&param[serial]=" + serial + GetAdminIdParam(),
                    Encoding.UTF8,
                    "application/x-www-form-urlencoded");

                var masterMetaResponse = await client.PostAsync(new Uri(url + query), content, tokenSource.Token);
                var serverRes = await masterMetaResponse.Content.ReadAsStringAsync();

                if (masterMetaResponse.IsSuccessStatusCode)
                {
                    // Parsing matches GetMasterData, except that isGlobalConfig is also read.
                    var o = JObject.Parse(serverRes);
                    var master = new MasterMeta();
                    master.MasterSerial = o.Value<String>("serial");
                    master.MasterPW = Util.parseHex(o.Value<String>("mpw"));
                    master.AccessIDBytes = BitConverter.GetBytes(o.Value<UInt32>("mid"));
                    // When the server sends no isGlobalConfig, the configuration counts as global.
                    if (o.ContainsKey("isGlobalConfig"))
                    {
                        master.IsGlobalConfig = o.Value<bool>("isGlobalConfig");
                    }
                    else
                    {
                        master.IsGlobalConfig = true;
                    }
                    // A missing servertime object gives null and the ToString call throws, so the
                    // reply has to carry it.
                    master.ServerTimeStr = o.Value<JObject>("servertime").ToString(Formatting.None);
                    return master;
                }
                // Null follows for any non-2xx status other than 526.
                await ThrowIfDalvoTorError(masterMetaResponse);
            }
            return null;
        }

        public async Task<AccessMeta> GetLockAccessPassword(CancellationTokenSource tokenSource, string serial)
        {
            String query = "/wp-admin/admin-ajax.php";
            String url = mProtocol + MyContext.ServerURL;

            HttpClient client = GetHttpClient();

            if (client != null)
            {
                // The serial is placed in the body unescaped, as in GetDeviceMasterPassword.
                HttpContent content = new StringContent(
                    "action=fl_manage_conf&command=LOCK_ACCESS&param[serial]=" + serial + GetAdminIdParam(),
                    Encoding.UTF8,
                    "application/x-www-form-urlencoded");

                var accessMetaResponse = await client.PostAsync(new Uri(url + query), content, tokenSource.Token);
                var serverRes = await accessMetaResponse.Content.ReadAsStringAsync();

                if (accessMetaResponse.IsSuccessStatusCode)
                {
                    var o = JObject.Parse(serverRes);
                    var access = new AccessMeta();
                    access.AccessSerial = o.Value<String>("serial");
                    // Unlike the master replies, no mid is read, so no access ID bytes are set
                    // here.
                    access.AccessPW = Util.parseHex(o.Value<String>("apw"));
                    // As with the master password, a missing isGlobalConfig counts as global.
                    if (o.ContainsKey("isGlobalConfig"))
                    {
                        access.IsGlobalConfig = o.Value<bool>("isGlobalConfig");
                    }
                    else
                    {
                        access.IsGlobalConfig = true;
                    }
                    // As in the master methods, servertime is kept as compact JSON text, and a
                    // missing servertime throws.
                    access.ServerTimeStr = o.Value<JObject>("servertime").ToString(Formatting.None);
                    return access;
                }
                await ThrowIfDalvoTorError(accessMetaResponse);
            }
            // Null follows for any non-2xx status other than 526.
            return null;
        }

        public async Task<IEnumerable<ContactMeta>> GetContacts(CancellationTokenSource tokenSource)
        {
            String query = "/wp-admin/admin-ajax.php";
            String url = mProtocol + MyContext.ServerURL;

            HttpClient client = GetHttpClient();

            if (client != null)
            {
                // Request contacts from WordPress   
                HttpContent content = new StringContent("action=fl_manage_contacts&command=GET" + GetAdminIdParam(),
                    Encoding.UTF8,
                    "application/x-www-form-urlencoded");
                // The body is read before the status is checked.
                var resContacts = await client.PostAsync(new Uri(url + query), content, tokenSource.Token);
                var serverRes = await resContacts.Content.ReadAsStringAsync();
                // A non-2xx status gives an empty list, not null; null comes only from the
                // unreachable branch below.
                List<ContactMeta> contactList = new List<ContactMeta>();

                if (resContacts.IsSuccessStatusCode)
                {
                    // The reply has to be a bare JSON array.
                    var jcontacts = JArray.Parse(serverRes);
                    foreach (var jcontact in jcontacts)
                    {
                        ContactMeta contact = new ContactMeta();
                        // The numeric IDs are stored as strings, so GetContact compares text, e.g.
                        // 7 matches "7".
                        contact.Id = Convert.ToString(jcontact.Value<int>("id"));
                        contact.ContactId = Convert.ToString(jcontact.Value<int>("contactID"));
                        contact.Account = Convert.ToString(jcontact.Value<int>("account"));
                        contact.Color = jcontact.Value<String>("color");
                        contact.ContactGroup = jcontact.Value<String>("contact_group");
                        contact.Email = jcontact.Value<String>("email");
                        contact.Image = jcontact.Value<String>("img");
                        contact.Phone = jcontact.Value<String>("phone");
                        contact.Name = jcontact.Value<String>("name");
                        contactList.Add(contact);
                    }
                }
                // The list is returned whether the status was 2xx or not.
                return contactList;
            }
            return null;
        }

        public async Task<ContactMeta> GetContact(int id, CancellationTokenSource tokenSource)
        {
            // Matches on Id, not ContactId, and downloads the whole contact list on each call.
            IEnumerable<ContactMeta> contacts = await GetContacts(tokenSource);
            if (contacts != null)
            {
                return contacts.FirstOrDefault(c => c.Id == id.ToString());
            }
            return null;
        }
        /// <summary>
        /// Only the module program field is sent; no other UserMeta values reach the server.
        /// </summary>
        public async Task<Boolean> UpdateAccount(UserMeta userMeta, CancellationTokenSource tokenSource)
        {
            String query = "/wp-admin/admin-ajax.php";
            String url = mProtocol + MyContext.ServerURL;

            HttpClient client = GetHttpClient();

            if (client != null)
            {
                // module_program is a top-level field here, not under param as in the other calls,
                // and no account field is added.
                var content = new StringContent(QueryStringBuilder.BuildQueryString(new
                {
                    action = "fl_update_user_data",
                    module_program = userMeta.ModuleProgram
                }, "&"),
                    Encoding.UTF8,
                    "application/x-www-form-urlencoded");

                var resp = await client.PostAsync(new Uri(url + query), content, tokenSource.Token);
                // Any 2xx status counts as success, and the body is not read.
                if (resp.IsSuccessStatusCode)
                {
                    return true;
                }
            }
            return false;
        }

        public async Task<CustomerLockMeta> GetCustomerLock(String lockSerial, CancellationTokenSource tokenSource)
        {
            String query = "/wp-admin/admin-ajax.php";
            String url = mProtocol + MyContext.ServerURL;

            HttpClient client = GetHttpClient();

            if (client != null)
            {
                // The serial is concatenated unescaped, and no account field is sent.
                HttpContent content = new StringContent("action=fl_manage_reseller_data&command=GET_CUSTOMER_LOCKS&param[search]=" + lockSerial,
                    Encoding.UTF8,
                    "application/x-www-form-urlencoded");
                // The body is parsed whatever the status; a non-JSON error page throws here.
                var resp = await client.PostAsync(new Uri(url + query), content, tokenSource.Token);
                var respData = await resp.Content.ReadAsStringAsync();
                var o = JObject.Parse(respData);
                // A reply with no data array gives null here, and the Count check then throws.
                var data = o.Value<JArray>("data");
                // Only one exact match is accepted: zero results or several both return null.
                if (data.Count == 1)
                {
                    var lck = data[0];
                    // lockNeedsUpdate is read as a Boolean, while isPadlock and pendingDelete are
                    // read as ints.
                    return new CustomerLockMeta()
                    {
                        LockAdminID = lck.Value<int>("lockAdminID"),
                        IsPadlock = lck.Value<int>("isPadlock"),
                        LockID = lck.Value<int>("lockID"),
                        LockName = lck.Value<String>("lockName"),
                        PendingDelete = lck.Value<int>("pendingDelete"),
                        ServerConfigID = lck.Value<int>("serverConfigID"),
                        LockConfigID = lck.Value<int>("lockConfigID"),
                        LockNeedsUpdate = lck.Value<Boolean>("lockNeedsUpdate"),
                        LockImage = lck.Value<String>("lockImage"),
                        BatteryLastReplaced = lck.Value<String>("battery_last_replaced"),
                        LockSerial = lck.Value<String>("lockSerial"),
                        LockOwner = lck.Value<String>("lockOwner"),
                    };
                }
            }

            return null;
        }

        public async Task<CustomerFobMeta> GetCustomerFob(String fobSerial, CancellationTokenSource tokenSource)
        {
            String query = "/wp-admin/admin-ajax.php";
            String url = mProtocol + MyContext.ServerURL;

            HttpClient client = GetHttpClient();

            if (client != null)
            {
                // As in GetCustomerLock, the serial is concatenated unescaped, no account field is
                // sent, and the body is parsed whatever the status.
                HttpContent content = new StringContent("action=fl_manage_reseller_data&command=GET_CUSTOMER_FOBS&param[search]=" + fobSerial,
                    Encoding.UTF8,
                    "application/x-www-form-urlencoded");
                var resp = await client.PostAsync(new Uri(url + query), content, tokenSource.Token);
                var respData = await resp.Content.ReadAsStringAsync();
                var o = JObject.Parse(respData);
                var data = o.Value<JArray>("data");
                // As in GetCustomerLock, exactly one match is required.
                if (data.Count == 1)
                {
                    var fob = data[0];
                    // fobExpires is read as an int, separately from the fobExpireDate and
                    // fobExpireTime strings.
                    var retFob = new CustomerFobMeta()
                    {
                        FobAdminID = fob.Value<int>("fobAdminID"),
                        FobAdmin = fob.Value<String>("fobAdmin"),
                        FobExpires = fob.Value<int>("fobExpires"),
                        FobExpireDate = fob.Value<String>("fobExpireDate"),
                        FobExpireTime = fob.Value<String>("fobExpireTime"),
                        FobID = fob.Value<int>("fobID"),
                        HasOwner = fob.Value<Boolean>("hasOwner"),
                        FobName = fob.Value<String>("fobName"),
                        PendingDelete = fob.Value<int>("pendingDelete"),
                        ServerConfigID = fob.Value<int>("serverConfigID"),
                        FobConfigID = fob.Value<int>("fobConfigID"),
                        FobNeedsUpdate = fob.Value<Boolean>("fobNeedsUpdate"),
                        FobSerial = fob.Value<String>("fobSerial"),
                        FobOwner = fob.Value<String>("fobOwner"),
                    };
                    // fobOwnerID is read only when the fob has an owner.
                    if (retFob.HasOwner)
                    {
                        retFob.FobOwnerID = fob.Value<int>("fobOwnerID");
                    }
                    // When hasOwner is false, FobOwnerID keeps its default.
                    return retFob;
                }
            }

            return null;
        }

        public async Task<CustomerMeta> GetCustomerForMasterFob(String masterFobSerial, CancellationTokenSource tokenSource)
        {
            String query = "/wp-admin/admin-ajax.php";
            String url = mProtocol + MyContext.ServerURL;

            HttpClient client = GetHttpClient();

            if (client != null)
            {
                // The master fob serial is the search term, concatenated unescaped.
                HttpContent content = new StringContent("action=fl_manage_reseller_data&command=GET_CUSTOMERS&param[search]=" + masterFobSerial,
                    Encoding.UTF8,
                    "application/x-www-form-urlencoded");
                var resp = await client.PostAsync(new Uri(url + query), content, tokenSource.Token);
                var respData = await resp.Content.ReadAsStringAsync();
                var o = JObject.Parse(respData);
                var data = o.Value<JArray>("data");
                // As with the lock and fob lookups, the customer is returned only when the search
                // finds exactly one match.
                if (data.Count == 1)
                {
                    var cust = data[0];
                    // Only three fields are taken from the match.
                    return new CustomerMeta()
                    {
                        ID = cust.Value<int>("ID"),
                        CustomerName = cust.Value<String>("customerName"),
                        AllowLogin = cust.Value<Boolean>("allowLogin"),
                    };
                }

            }

            return null;
        }

        /// <summary>
        /// Success returns the raw reply body; a non-2xx status returns null.
        /// </summary>
        public async Task<String> ReportBatteryReplaced(IDalvoTor dalvotor, CancellationTokenSource tokenSource)
        {
            String query = "/wp-admin/admin-ajax.php";
            String url = mProtocol + MyContext.ServerURL;

            HttpClient client = GetHttpClient();

            if (client != null)
            {
                // The lock's hardware serial is sent as a hex string.
                HttpContent content = new StringContent(QueryStringBuilder.BuildQueryString(new
                {
                    action = "fl_manage_locks",
                    command = "BATTERY_REPLACED",
                    param = new Dictionary<string, string>
                    {
                        { "serial", Util.bytes2hex(dalvotor.GetLockHwSerialBytes()) },
                    }
                }, "&") + GetAdminIdParam(),
                    Encoding.UTF8,
                    "application/x-www-form-urlencoded");

                // This method does not call ThrowIfDalvoTorError, so a 526 also gives null.
                var resp = await client.PostAsync(new Uri(url + query), content, tokenSource.Token);
                if (resp.IsSuccessStatusCode)
                {
                    return await resp.Content.ReadAsStringAsync();
                }


            }
            return null;
        }

        /// <summary>
        /// eventBytes must not be null, since its Length is read. An empty array leaves out the
        /// events part.
        /// </summary>
        public async Task<CheckBatteryResponse> GetOpenCloseEvents(IDalvoTor dalvotor, byte[] eventBytes, CancellationTokenSource tokenSource)
        {
            String query = "/wp-admin/admin-ajax.php";
            String url = mProtocol + MyContext.ServerURL;

            HttpClient client = GetHttpClient();

            if (client != null)
            {
                // Uses the CHECK_BATTERY command. The serial is the same hex form that
                // ReportBatteryReplaced sends.
                MultipartFormDataContent form = new MultipartFormDataContent();
                form.Add(new StringContent("fl_manage_locks"), "action");
                form.Add(new StringContent("CHECK_BATTERY"), "command");
                form.Add(new StringContent(Util.bytes2hex(dalvotor.GetLockHwSerialBytes())), "param[serial]");

                if (HasAdminId()) form.Add(new StringContent("" + GetAdminId()), "param[account]");

                if (eventBytes.Length > 0)
                {
                    ByteArrayContent bytes = new ByteArrayContent(eventBytes, 0, eventBytes.Length);
                    // The file name here is events.bin, which differs from the ones used by the
                    // lock and fob configuration uploads.
                    form.Add(bytes, "events", "events.bin");
                }

                HttpResponseMessage resp = await client.PostAsync(new Uri(url + query), form, tokenSource.Token);
                if (resp.IsSuccessStatusCode)
                {
                    // The reply is parsed only on a 2xx status, and a body that is not a JSON
                    // object throws.
                    JObject o = JObject.Parse(await resp.Content.ReadAsStringAsync());
                    // The battery change date is kept as the server's text, and its timestamp is
                    // read separately as a 64-bit value.
                    return new CheckBatteryResponse()
                    {
                        TotalEvents = o.Value<int>("total_events"),
                        NumOpenCloseEvents = o.Value<int>("num_open_close"),
                        DateBatteryReplaced = o.Value<String>("last_battery_change"),
                        DateBatteryReplacedTs = o.Value<Int64>("last_battery_change_ts"),
                    };
                }
            }

            // Null means a non-2xx status.
            return null;
        }
    }
}
