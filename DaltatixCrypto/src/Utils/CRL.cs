/*
 * Decides whether a certificate was revoked at a given time: it downloads a revocation list,
 * verifies it against the issuer from CertUtils.GetParentCertificate, and looks up the
 * certificate's serial number. Without a URL, GetCRLUrl takes the first http link ending in .crl
 * from the CRL distribution points extension.
 */
using System;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Org.BouncyCastle.X509;
using Daltatix.Crypto.DaltatixException;

namespace Daltatix.Crypto.Utils
{
    public class CRL
    {
        public bool GetCertificateRevokedStatusFromCRL(X509Certificate2 x509Cert2, DateTime timeCheck, string urlCRL)
        {
            if (x509Cert2 == null)
                throw new ArgumentException("Certificate is not initialized.");
            bool flag = false;

            if (string.IsNullOrEmpty(urlCRL))
                urlCRL = GetCRLUrl(x509Cert2);

            // No URL from either source counts as not revoked, with no download.
            if (urlCRL == string.Empty)
            {
                return false;
            }

            WebClient wc = new WebClient();
            byte[] crlBytes;
            try
            {
                crlBytes = wc.DownloadData(new Uri(urlCRL));
            }
            catch (Exception)
            {
                // Every download failure surfaces as this same generic exception.
                throw new Exception("Internet disconnect.");
            }

            X509CrlParser parser = new X509CrlParser();
            X509Crl crl = parser.ReadCrl(crlBytes);
            // Only a list that the certificate's issuer signed, and that is not past its next update, is read.
            X509Certificate2 issuer = CertUtils.GetParentCertificate(x509Cert2);
            if (issuer == null)
                throw new BaseException("Issuer certificate not found.");
            crl.Verify(CertUtils.ToX509BouncyCastleCertificate(issuer).GetPublicKey());
            if (crl.NextUpdate.HasValue && crl.NextUpdate.Value < DateTime.UtcNow)
                throw new BaseException("The CRL is out of date.");

            // SerialNumber is a big-endian hex string, so "0A1F" parses to 2591, the integer the
            // list stores.
            Org.BouncyCastle.Math.BigInteger serial = new Org.BouncyCastle.Math.BigInteger(x509Cert2.SerialNumber, 16);

            X509CrlEntry crlEntry = crl.GetRevokedCertificate(serial);

            // A certificate revoked after timeCheck, compared in UTC, is still reported as not
            // revoked.
            if (crlEntry != null && crlEntry.RevocationDate <= timeCheck.ToUniversalTime())
            {
                flag = true;
            }
            else
            {
                flag = false;
            }

            return flag;
        }

        public static string GetCRLUrl(X509Certificate2 certificate)
        {
            if (certificate == null)
                throw new ArgumentNullException("Certificate");

            try
            {
                X509ExtensionCollection colExtensions = certificate.Extensions;
                string sData = string.Empty;
                int ind = 0;
                int ind1 = 0;

                X509ExtensionEnumerator enumerator = colExtensions.GetEnumerator();
                while(enumerator.MoveNext())
                {
                    X509Extension extCurrent = enumerator.Current;
                    if(extCurrent.Oid.Value == "2.5.29.31")
                    {
                        sData = System.Text.Encoding.UTF8.GetString(extCurrent.RawData);
                        ind = sData.ToLower().IndexOf("http://");
                        ind1 = sData.ToLower().IndexOf(".crl");
                        if (ind < 0 || ind1 < ind)
                            return string.Empty;
                        // The length ind1 + 4 - ind takes in ".crl" itself: ind 10 and ind1 30
                        // give 24 characters, indexes 10 through 33.
                        sData = sData.Substring(ind, ind1 + 4 - ind);

                        return sData;
                    }
                }

                // Reached when no extension has the distribution points OID.
                return sData;
            }
            catch (Exception e)
            {
                throw e;
            }
        }
    }
}
