using System;

namespace QuadeVan.Fobs.Exceptions
{
    /// <summary>
    /// Represents an error that has occurred when reading from or writing to a fob through the encoder.
    /// </summary>
    public class FobReadException : Exception
    {
        /// <summary>Creates a new <see cref="FobReadException" /></summary>
        public FobReadException() { }

        /// <summary>Creates a new <see cref="FobReadException" /> with the inherited message parameter.</summary>
        public FobReadException(string msg) : base(msg) { }

        /// <summary>Creates a new <see cref="FobReadException" /> with an inner exception.</summary>
        public FobReadException(Exception inner) : this("Problem reading fob", inner) { }
        
        /// <summary>Creates a new <see cref="FobReadException" /> with params for a message and inner exception.</summary>
        public FobReadException(string message, Exception inner) : base(message, inner) { }

    }
}
