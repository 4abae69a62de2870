/*
 * Exception type that wraps a caught exception under a new message.
 */
using System;

namespace QuadeVan.Common
{
    public class NetworkException : Exception
    {
        public NetworkException()
        {
        }

        /// <summary>
        /// Both values go to the base, so the inner cause stays attached.
        /// </summary>
        public NetworkException(string msg, Exception inner)
            : base(msg, inner)
        {
        }
    }
}
