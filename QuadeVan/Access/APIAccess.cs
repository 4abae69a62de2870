using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using QuadeVan.Helpers;

namespace QuadeVan.Access
{
    /// <summary>
    /// Base of the server access classes: sends a request and hands the reply to the response
    /// handler given at construction, which turns it into TResponse.
    /// </summary>
    public abstract class APIAccess<TResponse>
    {
        private IServerResponseHandler<TResponse> mResponseHandler;

        protected APIAccess(IServerResponseHandler<TResponse> responseHandler)
        {
            mResponseHandler = responseHandler;
        }

        /// <summary>
        /// A failed status is logged and still parsed, so the caller gets the server's error.
        /// </summary>
        protected async Task<TResponse> MakeRequest(HttpRequest request, CancellationToken token)
        {
            HttpResponseMessage response = await request.SendAsync(token);
            if (!response.IsSuccessStatusCode)
            {
                await LogResponse(response);
            }
            return await mResponseHandler.ParseResponse(response);
        }

        protected async Task LogResponse(HttpResponseMessage response)
        {
            string content = await response.Content.ReadAsStringAsync();
            SupportLog.log(response.RequestMessage?.RequestUri + " HTTP " + (int)response.StatusCode + " " + content, true);
        }
    }
}
