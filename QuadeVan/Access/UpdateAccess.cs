using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using QuadeVan.Common;
using QuadeVan.Context;
using QuadeVan.Helpers;
using QuadeVan.Locks;
using QuadeVan.Models;
using QuadeVan.Models.Helpers;
using QuadeVan.Models.HW;

namespace QuadeVan.Access
{
    /// <summary>
    /// Update commands to the CAW server: each posts one command name from Constants to the update
    /// service, with the communicator and account that every request carries.
    /// </summary>
    public class UpdateAccess : APIAccess<UpdateResponse>
    {
        /// <summary>
        /// Every request made through this class has its response handled by the
        /// UpdateResponseHandler given to APIAccess here.
        /// </summary>
        public UpdateAccess() : base(new UpdateResponseHandler()) { }

        /// <summary>
        /// Answers the nonce of the last status with proof that this communicator holds the token.
        /// </summary>
        public async Task<UpdateResponse> Authenticate(CancellationToken token, string nonce)
        {
            // The nonce is sent in clear and is also the HMAC message, keyed with
            // CawContext.Token, so that token must be the one kept by IssueCommunicator or
            // GetAuthToken.
            return await Update(token, new Dictionary<string, object>
            {
                {"command", Constants.CawAuthenticate},
                {"param[nonce]", nonce},
                {"param[hash]", Proof(CawContext.Token, nonce)}
            });
        }

        /// <summary>
        /// Issues this communicator with the issue number given on the server; the server's
        /// token is kept in CawContext.Token.
        /// </summary>
        public async Task<UpdateResponse> IssueCommunicator(CancellationToken token, string issueNumber)
        {
            UpdateResponse response = await Update(token, new Dictionary<string, object>
            {
                {"command", Constants.IssueCommunicator},
                {"param[issue_number]", issueNumber}
            });
            // KeepToken changes CawContext.Token only on a successful reply that carries a
            // non-empty token, so a rejected issue number leaves any earlier token in place.
            KeepToken(response);
            return response;
        }

        public async Task<UpdateResponse> FinishIssueCommunicator(CancellationToken token)
        {
            // The hash proves the kept token over CawContext.CommSerial rather than over a nonce,
            // so both must be set before this call.
            return await Update(token, new Dictionary<string, object>
            {
                {"command", Constants.FinishIssueCommunicator},
                {"param[hash]", Proof(CawContext.Token, CawContext.CommSerial)}
            });
        }

        /// <summary>
        /// Fetches the token of an issued communicator that does not hold it yet.
        /// </summary>
        public async Task<UpdateResponse> GetAuthToken(CancellationToken token)
        {
            UpdateResponse response = await Update(token, new Dictionary<string, object>
            {
                {"command", Constants.GetCommunicatorToken}
            });
            // As in IssueCommunicator, only a successful reply that carries a token replaces
            // CawContext.Token.
            KeepToken(response);
            return response;
        }

        public async Task<UpdateResponse> AddFobOrLock(CancellationToken token, string loginNumber, string serial)
        {
            return await Update(token, new Dictionary<string, object>
            {
                {"command", Constants.CawAddDevice},
                {"param[login_number]", loginNumber},
                {"param[serial]", serial}
            });
        }

        public async Task<UpdateResponse> ReportLockConfig(CancellationToken token, LockConfigurationResult result)
        {
            // Lock and fob configuration results both end in ReportConfig, and their string
            // getters go to the server unchanged.
            return await ReportConfig(token, result.getHWSerial(), result.getConfigID(), result.getSuccess(),
                result.getCanceled(), result.getReset(), result.getDelete());
        }

        public async Task<UpdateResponse> ReportFobConfig(CancellationToken token, FobConfigurationResult result)
        {
            return await ReportConfig(token, result.getHWSerial(), result.getConfigID(), result.getSuccess(),
                result.getCanceled(), result.getReset(), result.getDelete());
        }

        /// <summary>
        /// Lock and knob firmware are reported loaded apart.
        /// </summary>
        public async Task<UpdateResponse> ReportLockFirmware(CancellationToken token, IDalvoTor dalvotor, LockFirmwareResult result)
        {
            // success is the OR of the two flags: if the lock image was not loaded but the knob
            // image was, this sends lock_loaded "false", knob_loaded "true" and success "true".
            bool loaded = result.isLockFWLoaded() || result.isKnobFWLoaded();
            return await Update(token, new Dictionary<string, object>
            {
                {"command", Constants.CawFirmware},
                {"param[serial]", Util.bytes2hex(dalvotor.GetLockHwSerialBytes())},
                {"param[knob_serial]", Util.bytes2hex(dalvotor.GetKnobHwSerialBytes())},
                {"param[lock_loaded]", result.isLockFWLoaded() ? "true" : "false"},
                {"param[knob_loaded]", result.isKnobFWLoaded() ? "true" : "false"},
                {"param[success]", loaded ? "true" : "false"}
            });
        }

        public async Task<UpdateResponse> ReportFobFirmware(CancellationToken token, FobInfo fobInfo, FobFirmwareResult result)
        {
            return await Update(token, new Dictionary<string, object>
            {
                {"command", Constants.CawFirmware},
                {"param[serial]", Util.bytes2hex(fobInfo.Configure.vid.getEight(), false)},
                {"param[success]", result.IsLoaded ? "true" : "false"}
            });
        }

        public async Task<UpdateResponse> ReportEncoderFirmware(CancellationToken token, EncoderFirmwareResult result, HID.Encoder encoder)
        {
            // serialNumber is read on the thread pool and awaited, so the caller's thread is not
            // held while the property is read.
            string serial = await Task.Run(() => encoder.serialNumber);
            return await Update(token, new Dictionary<string, object>
            {
                {"command", Constants.CawFirmware},
                {"param[serial]", serial},
                {"param[success]", result.isLoaded() ? "true" : "false"}
            });
        }

        public async Task<UpdateResponse> UpdateBatteryReplacedDate(CancellationToken token, string lockSerial, string knobSerial, double voltage)
        {
            return await Update(token, new Dictionary<string, object>
            {
                {"command", Constants.CawBatteryReplaced},
                {"param[serial]", lockSerial},
                {"param[knob_serial]", knobSerial},
                {"param[voltage]", voltage.ToString(CultureInfo.CreateSpecificCulture("en-US"))}
            });
        }

        /// <summary>
        /// Sends the lock's events; the server counts them and the open/close events among them.
        /// </summary>
        public async Task<UpdateResponse> CheckBatteryOpenCloseEvents(CancellationToken token, string serial, byte[] events)
        {
            // The URI is built as in Update, but the body is multipart form data because the
            // events go up as a raw byte part named "events" with the file name "lockEvents".
            string URI = "https://" + CawContext.ServerUrl + Constants.CawUpdate;

            try
            {
                MultipartFormDataContent builder = new MultipartFormDataContent()
                {
                    {new StringContent(Constants.CawCheckBattery), "command"},
                    {new StringContent(serial), "param[serial]"},
                    {new ByteArrayContent(events), "events", "lockEvents"}
                };

                HttpRequest request = HttpRequest.BuildRequest(URI, builder);
                return await MakeRequest(request, token);
            }
            catch (Exception e)
            {
                // This is logged under the method name because there is no payload dictionary to
                // take the command from; the exception is then rethrown unchanged.
                SupportLog.log("UpdateAccess.CheckBatteryOpenCloseEvents()", true);
                SupportLog.log(e);
                throw;
            }
        }

        /// <summary>
        /// Asks for the access code that opens the lock, encrypted like the sync access codes.
        /// </summary>
        public async Task<UpdateResponse> ChangeBattery(CancellationToken token, string serial)
        {
            return await Update(token, new Dictionary<string, object>
            {
                {"command", Constants.CawChangeBattery},
                {"param[serial]", serial}
            });
        }

        private async Task<UpdateResponse> ReportConfig(CancellationToken token, string serial, string configId,
            string success, string canceled, string reset, string delete)
        {
            // The delete flag is sent under the name "param[deleted]".
            return await Update(token, new Dictionary<string, object>
            {
                {"command", Constants.CawConfigure},
                {"param[serial]", serial},
                {"param[config_id]", configId},
                {"param[success]", success},
                {"param[canceled]", canceled},
                {"param[reset]", reset},
                {"param[deleted]", delete}
            });
        }

        private async Task<UpdateResponse> Update(CancellationToken token, Dictionary<string, object> payload)
        {
            // The server address is read from CawContext on every call, so a change of server
            // takes effect with the next request.
            string URI = "https://" + CawContext.ServerUrl + Constants.CawUpdate;

            try
            {
                HttpRequest request = HttpRequest.BuildRequest(URI, payload);
                return await MakeRequest(request, token);
            }
            catch (Exception e)
            {
                // Every payload built in this class has a "command" entry, so this lookup does not
                // throw inside the handler; throw; then rethrows with the original stack trace.
                SupportLog.log("UpdateAccess " + payload["command"], true);
                SupportLog.log(e);
                throw;
            }
        }

        private static void KeepToken(UpdateResponse response)
        {
            if (response.IsSuccessful && !string.IsNullOrEmpty(response.Token))
            {
                CawContext.Token = response.Token;
            }
        }

        /// <summary>
        /// Upper-case hex of HMAC-SHA256 of the message keyed with the communicator token.
        /// </summary>
        private static string Proof(string key, string message)
        {
            // A null key or message is hashed as empty text, and the digest is turned into text by
            // Util.bytes2hex, the same helper used for the hardware serials.
            return Util.bytes2hex(HMACSHA256.HashData(Encoding.UTF8.GetBytes(key ?? ""), Encoding.UTF8.GetBytes(message ?? "")));
        }
    }
}
