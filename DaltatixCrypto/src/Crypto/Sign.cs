/*
 * Produces and checks RSA signatures over SHA-1 digests using an X.509 certificate. A caller first
 * fills x509Cert2 through a loadCertificate overload or the property. It then either hashes text
 * with ComputeSHA1 and passes the digest to signHash, or passes raw bytes to signData, which
 * hashes them itself; both return Base64 text. VerifyHash checks such Base64 text against a digest
 * with the certificate's public key.
 */
using System;
using System.Text;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Security.Cryptography;
using Daltatix.Crypto.Utils;

namespace Daltatix.Crypto.Crypto
{
    public class Sign
    {
        public System.Security.Cryptography.X509Certificates.X509Certificate2 x509Cert2;
        public System.Security.Cryptography.X509Certificates.X509Certificate2 X509Cert2
        {
            get { return x509Cert2; }
            set { x509Cert2 = value; }
        }
        public void loadCertificate()
        {
            x509Cert2 = CertUtils.LoadCertificate(System.Security.Cryptography.X509Certificates.StoreName.My);
        }

        public void loadCertificate(string serialNumber)
        {
            x509Cert2 = CertUtils.LoadCertBySerialnumber(serialNumber);
        }


        /// <summary>
        /// Text becomes bytes through Encoding.Default, so verification must hash the same string
        /// with the same encoding or the digest will differ.
        /// </summary>
        public byte[] ComputeSHA1(string data)
        {
            SHA1CryptoServiceProvider sha1 = new SHA1CryptoServiceProvider();
            return sha1.ComputeHash(Encoding.Default.GetBytes(data));
        }
        /// <summary>
        /// hashdata must already be a SHA-1 digest. For a string s, signHash(ComputeSHA1(s)) and
        /// signData(Encoding.Default.GetBytes(s)) give the same Base64 text, because PKCS#1 v1.5
        /// RSA signing is deterministic.
        /// </summary>
        public string signHash(byte[] hashdata)
        {
            try
            {
                // A certificate without a private key yields null here, and an unloaded
                // certificate fails on this line too; both end as the NullReferenceException
                // below. A key of another type fails the cast and reaches the general handler.
                RSACryptoServiceProvider rsa = (RSACryptoServiceProvider)x509Cert2.PrivateKey;
                return Convert.ToBase64String(rsa.SignHash(hashdata, CryptoConfig.MapNameToOID("SHA1")));
            }
            catch (NullReferenceException)
            {
                throw new NullReferenceException("Certificate not has private key.");
            }
            catch (CryptographicException ex)
            {
                throw new DaltatixException.BaseException("Can't sign the document.", ex);
            }
            catch (Exception ex)
            {
                throw new DaltatixException.BaseException("Sign document error.", ex);
            }
        }
         /// <summary>
         /// Whatever the parameter name says, SignData hashes these bytes with SHA-1 itself before
         /// signing, so pass the original data, not a digest.
         /// </summary>
         public string signData(byte[] hashdata)
        {
            try
            {
                RSACryptoServiceProvider rsa = (RSACryptoServiceProvider)x509Cert2.PrivateKey;
                return Convert.ToBase64String(rsa.SignData(hashdata, CryptoConfig.MapNameToOID("SHA1")));
            }
            catch (NullReferenceException)
            {
                throw new NullReferenceException("Certificate not has private key.");
            }
            catch (CryptographicException ex)
            {
                throw new DaltatixException.BaseException("Can't sign the document.", ex);
            }
            catch (Exception ex)
            {
                throw new DaltatixException.BaseException("Sign document error.", ex);
            }
        }
        /// <summary>
        /// Returns 0 when the signature matches and -1 when it does not. baData must be the SHA-1
        /// digest, not the original data, or every check returns -1.
        /// </summary>
        public int VerifyHash(byte[] baData, string signdata,X509Certificate2 x509Cert)
        {
            if (baData == null || baData.Length == 0)
                throw new ArgumentNullException("baData null");
            if(signdata == null || !(signdata.Length >0))
                throw new ArgumentNullException("strXMLSign null");
            if (x509Cert == null)
                throw new ArgumentNullException("x509Cert null");
            try
            {
                RSACryptoServiceProvider rsa = (RSACryptoServiceProvider)x509Cert.PublicKey.Key;
                if (rsa.VerifyHash(baData, CryptoConfig.MapNameToOID("SHA1"), Convert.FromBase64String(signdata)))
                {
                    return 0;
                }
                return -1;
            }
            catch (CryptographicException)
            {
                throw new CryptographicException("Can't verify the document.");
            }
            catch (Exception ex)
            {
                // Invalid Base64 in signdata (FormatException) and a non-RSA public key (failed
                // cast) both end up here.
                throw new DaltatixException.BaseException("Can not Verify because some fatal error.", ex);
            }
        }
    }
}
