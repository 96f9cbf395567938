/*
 * Exception that Sign uses to wrap cryptographic and general failures, with the standard message,
 * inner-exception and serialization constructors.
 */
using System;
using System.Runtime.Serialization;

namespace Daltatix.Crypto.DaltatixException
{
    public class BaseException : Exception
    {
        public BaseException() { }

        public BaseException(string message) : base(message) { }

        public BaseException(string message, Exception inner) : base(message, inner) { }

        protected BaseException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }
}
