/*
 * Holds a key, an IV and a separate length value. The setters store the caller's arrays by
 * reference, and nothing checks that KeyLenght matches Key.Length.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Daltatix.Crypto.Common
{
    public class SysmetricKey
    {
        private byte[] key;
        private byte[] iv;
        private int _KeyLenght;
        public byte[] Key
        {
            get { return key; }
            set { key = value; }
        }
        public byte[] IV
        {
            get { return iv; }
            set { iv = value; }
        }

        public int KeyLenght
        {
            get { return _KeyLenght; }
            set { _KeyLenght = value; }
        }
       
    }
}
