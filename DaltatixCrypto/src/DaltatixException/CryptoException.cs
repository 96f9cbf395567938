/*
 * Exception for cryptographic errors. It derives from Exception directly, not from BaseException,
 * so a catch for BaseException does not stop it.
 */
using System;
using System.Runtime.Serialization;

namespace Daltatix.Crypto.DaltatixException
{
    public class CryptoException : Exception
    {
        public CryptoException() { }

        public CryptoException(string message) : base(message) { }

        public CryptoException(string message, Exception inner) : base(message, inner) { }

        protected CryptoException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }
}
