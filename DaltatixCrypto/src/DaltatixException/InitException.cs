/*
 * Exception for initialisation errors, with the standard constructors. It shares no base type with
 * BaseException other than Exception.
 */
using System;
using System.Runtime.Serialization;

namespace Daltatix.Crypto.DaltatixException
{
    public class InitException : Exception
    {
        public InitException() { }

        public InitException(string message) : base(message) { }

        public InitException(string message, Exception inner) : base(message, inner) { }

        protected InitException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }
}
