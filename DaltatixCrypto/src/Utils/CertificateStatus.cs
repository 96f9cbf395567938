/*
 * Certificate status outcomes. Good is the zero value and therefore the default.
 */
namespace Daltatix.Crypto.Utils
{
    public enum CertificateStatus 
    {
        Good,
        Revoked,
        Unknown,
    }
}
