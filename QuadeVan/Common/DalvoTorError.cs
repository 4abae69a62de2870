/*
 * Pairs an error code with a message, and both start null until set.
 */
namespace QuadeVan.Common
{
    public class DalvoTorError
    {
        public string Code { get; set; }
        public string Message { get; set; }
    }
}
