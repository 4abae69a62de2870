/*
 * Exception for a failed knob read, able to wrap the underlying cause.
 */
using System;


namespace QuadeVan.Knobs.Exceptions
{
    public class KnobReadException : Exception {
        public KnobReadException() { }
        public KnobReadException(string msg) : base(msg) { }
        /// <summary>
        /// Wrapping a cause alone supplies a fixed default message.
        /// </summary>
        public KnobReadException(Exception inner) : this("Problem reading knob", inner) { }
        public KnobReadException(string message, Exception inner) : base(message, inner) { }
    }
}
