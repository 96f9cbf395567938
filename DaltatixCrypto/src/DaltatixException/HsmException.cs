/*
 * Exception for HSM errors, with the standard constructors. It derives straight from Exception, so
 * callers must catch it by its own type.
 */
using System;
using System.Runtime.Serialization;

namespace Daltatix.Crypto.DaltatixException
{
    public class HsmException : Exception
    {
        public HsmException() { }

        public HsmException(string message) : base(message) { }

        public HsmException(string message, Exception inner) : base(message, inner) { }

        protected HsmException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }
}
