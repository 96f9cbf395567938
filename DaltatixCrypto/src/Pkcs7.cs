/*
 * Declares Pkcs7, a public class in Daltatix.Crypto with no fields or methods.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Pkcs;
using Daltatix.Crypto.DaltatixException;
using Daltatix.Crypto.Utils;
namespace Daltatix.Crypto
{
    public class Pkcs7
    {
    }
}
