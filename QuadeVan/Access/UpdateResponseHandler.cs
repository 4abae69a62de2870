using System.Net.Http;
using System.Threading.Tasks;

namespace QuadeVan.Access
{
    /// <summary>
    /// Update replies are read like sync replies (JSON part, files, 526 error); the files are not
    /// used.
    /// </summary>
    public class UpdateResponseHandler : IServerResponseHandler<UpdateResponse>
    {
        public async Task<UpdateResponse> ParseResponse(HttpResponseMessage response)
        {
            SyncResponse syncResponse = await new SyncResponseHandler().ParseResponse(response);
            return new UpdateResponse(syncResponse.StatusCode, syncResponse.Content)
            {
                JsonObject = syncResponse.JsonObject,
                Error = syncResponse.Error
            };
        }
    }
}
