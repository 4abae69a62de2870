/*
 * Defines how a raw HTTP response is turned into a typed result asynchronously.
 */
using System.Threading.Tasks;
using System.Net.Http;

namespace QuadeVan.Access
{
    public interface IServerResponseHandler<TResponse>
    {
        Task<TResponse> ParseResponse(HttpResponseMessage response);
    }
}
