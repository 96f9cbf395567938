/*
 * Internal contract: sign bytes into bytes, and verify bytes to a bool.
 */
namespace Daltatix.Crypto
{
    interface ISignature
    {
        byte[] Sign(byte[] dataToSign);
        bool Verify(byte[] dataToVerify);
    }
}
