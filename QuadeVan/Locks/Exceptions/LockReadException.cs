/*
 * Exception for a failed lock read, able to wrap the underlying cause.
 */
using System;


namespace QuadeVan.Locks.Exceptions
{
    public class LockReadException : Exception {
        public LockReadException() { }
        public LockReadException(string msg) : base(msg) { }
        /// <summary>
        /// Wrapping a cause alone supplies a fixed default message.
        /// </summary>
        public LockReadException(Exception inner) : this("Problem reading lock", inner) { }
        public LockReadException(string message, Exception inner) : base(message, inner) { }
    }
}
