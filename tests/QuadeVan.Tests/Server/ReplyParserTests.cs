/*
 * Feeds hand-built HTTP replies to SyncResponseHandler and UpdateResponseHandler. Truncated or
 * over-long sync bodies must raise InvalidDataException, and an error reply fills Error only for
 * status 526.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using QuadeVan.Access;
using Xunit;

namespace QuadeVan.Tests.Server
{
    public class ReplyParserTests
    {
        private static HttpResponseMessage Reply(int status, byte[] body)
        {
            // Any int is cast to HttpStatusCode, so non-standard codes such as 526 can be built.
            return new HttpResponseMessage((HttpStatusCode)status) { Content = new ByteArrayContent(body) };
        }

        [Theory]
        [InlineData("02")]                                  // shorter than the JSON length
        [InlineData("05007B7D")]                            // JSON length past the end
        [InlineData("02007B7D04")]                          // file header without its length
        [InlineData("02007B7D040200")]                      // file header cut short
        [InlineData("02007B7D04050000000102")]              // file length past the end
        [InlineData("02007B7D04FFFFFFFF01")]                // file length of 2^32 - 1
        public async Task MalformedBodyIsRefused(string hex)
        {
            // Every case must throw InvalidDataException. Reading past the body or returning a
            // partial response fails the test.
            await Assert.ThrowsAsync<InvalidDataException>(() => new SyncResponseHandler().ParseResponse(Reply(200, QuadeVan.Models.Helpers.Util.parseHex(hex))));
        }

        [Theory]
        [InlineData(526, "missing_lock")]
        [InlineData(500, null)]
        public async Task ErrorStatusCarriesTheServerErrorOnlyFor526(int status, string code)
        {
            // Both statuses get the same JSON error body, so only the status decides whether it is
            // parsed.
            byte[] body = Encoding.UTF8.GetBytes("{\"code\":\"missing_lock\",\"message\":\"Lock not found.\"}");
            UpdateResponse response = await new UpdateResponseHandler().ParseResponse(Reply(status, body));
            Assert.False(response.IsSuccessful);
            Assert.Equal(code, response.Error?.Code);
            Assert.Null(response.Action);
        }
    }
}
