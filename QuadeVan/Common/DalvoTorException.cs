/*
 * An exception that carries a DalvoTorError, with Message reading Error.Message live, so a null
 * Error makes Message throw.
 */
using System;

namespace QuadeVan.Common
{
    public class DalvoTorException : Exception
    {
        public DalvoTorException(DalvoTorError flError) : base() { Error = flError; }

        public DalvoTorError Error { get; set; }

        public override string Message
        {
            get
            {
                return Error.Message;
            }
        }
    }
}
