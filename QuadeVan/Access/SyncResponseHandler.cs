/*
 * Decodes a sync response body into a SyncResponse. On a 2xx status the body is a 2-byte
 * little-endian JSON length, that many bytes of UTF-8 JSON, then zero or more file records. Each
 * record has one type byte, a 4-byte little-endian length and the payload, and becomes a SyncFile.
 * On status 526 the whole body is read as a DalvoTorError JSON object; any other status keeps only
 * the status code and raw bytes. Malformed lengths throw InvalidDataException.
 */
using QuadeVan.Common;
using QuadeVan.Models.Helpers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;


namespace QuadeVan.Access
{
    public class SyncResponseHandler : IServerResponseHandler<SyncResponse>
    {
        public async Task<SyncResponse> ParseResponse(HttpResponseMessage response)
        {
            var status = response.StatusCode;
            byte[] result = await response.Content.ReadAsByteArrayAsync();
            SyncResponse syncResponse = new SyncResponse(status, result);

            if (response.IsSuccessStatusCode)
            {
                if (result.Length < 2)
                {
                    throw new InvalidDataException("Sync response is too short to contain a header.");
                }

                // These bytes are encoded in LE - extract it
                int jsonMetaLen = Util.uint16_from_LE(result, 0);

                // For example, header 02 00 gives jsonMetaLen 2, which needs at least 4 bytes in
                // total, so a 3-byte body throws here.
                if (jsonMetaLen > result.Length - 2)
                {
                    throw new InvalidDataException("Sync response JSON length exceeds the response size.");
                }

                // JSON is stuffed right after that first header
                var jsonResult = Encoding.UTF8.GetString(result, 2, jsonMetaLen);
                syncResponse.JsonObject = JObject.Parse(jsonResult);

                // Skip ahead (2 byte json msg len plus the json meta length)
                int offset = 2 + jsonMetaLen;

                // Process each remaining file
                while (offset < result.Length)
                {
                    byte fileType = result[offset++];

                    if (result.Length - offset < 4)
                    {
                        throw new InvalidDataException("Sync response file header is truncated.");
                    }

                    // Bytes are LE encoded
                    uint fileLen = Util.uint32_from_LE(result, offset);
                    offset += 4;

                    // The length is compared as uint so a value of 2^31 or more cannot wrap to a
                    // negative int; once checked, the int casts below are in range. For example,
                    // after JSON "{}" and the record 07 03 00 00 00 AA BB CC, fileLen is 3 and one
                    // SyncFile of type 0x07 holding AA BB CC is added.
                    if (fileLen > (uint)(result.Length - offset))
                    {
                        throw new InvalidDataException("Sync response file length exceeds the remaining response size.");
                    }

                    byte[] payload = new byte[fileLen];
                    Buffer.BlockCopy(result, offset, payload, 0, (int) fileLen);

                    SyncFile syncFile = new SyncFile(fileType, payload);
                    syncResponse.Files.Add(syncFile);

                    offset += (int) fileLen;
                }
            } else {

                if (status == (System.Net.HttpStatusCode)526) {
                    var jsonResult = Encoding.UTF8.GetString(result);
                    syncResponse.Error = JsonConvert.DeserializeObject<DalvoTorError>(jsonResult);
                }

            }
            return syncResponse;
        }
    }
}
