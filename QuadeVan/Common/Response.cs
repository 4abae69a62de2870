/*
 * A result record whose constructor defaults to success, an empty title and message, and zero, so
 * callers set only what differs.
 */
namespace QuadeVan.Common
{
    public class Response
    {
        public Response()
        {
            Success = true;
            Title = string.Empty;
            Message = string.Empty;
            IntResponse = 0;
        }

        public bool Success { get; set; }
        public string Title { get; set; }
        public string Message { get; set; }
        public int IntResponse { get; set; }
    }
}
