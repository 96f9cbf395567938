/*
 * Internal contract pairing byte-array encryption with the matching decryption.
 */
namespace Daltatix.Crypto
{
    interface ICrypto
    {
        byte[] Encrypt(byte[] dataToEncrypt);
        byte[] Decrypt(byte[] dataToDecrypt);
    }
}
