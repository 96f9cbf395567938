/*
 * Checks a certificate's revocation with an OCSP responder and judges the answer at a given
 * moment. CheckCertificate finds the issuer through CertUtils, builds a SHA-1 certificate ID from
 * issuer and serial, posts the encoded request with IoUtils.PostData and parses the reply.
 * VerifyResponse accepts the reply only if the issuer's key signed it, or a certificate in the
 * reply that the issuer's key verifies.
 */
using System;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Ocsp;
using Daltatix.Crypto.DaltatixException;

namespace Daltatix.Crypto.Utils
{
    /// <summary>
    /// Asks an OCSP responder for the revocation status of a certificate.
    /// </summary>
    public class OCSP
    {
        public CertificateStatus CheckCertificate(X509Certificate2 x509Cert, DateTime timeCheck, string url)
        {
            if (x509Cert == null)
                throw new ArgumentNullException("x509Cert");
            if (string.IsNullOrEmpty(url))
                throw new ArgumentException("No OCSP url for this certificate.", "url");

            X509Certificate2 issuer = CertUtils.GetParentCertificate(x509Cert);
            if (issuer == null)
                throw new BaseException("Issuer certificate not found.");
            Org.BouncyCastle.X509.X509Certificate bcIssuer = CertUtils.ToX509BouncyCastleCertificate(issuer);
            Org.BouncyCastle.X509.X509Certificate bcCert = CertUtils.ToX509BouncyCastleCertificate(x509Cert);

            // The ID holds SHA-1 hashes of the issuer's name and key plus the serial; the same
            // object is matched against each answer below, so entries for other certificates are
            // skipped.
            CertificateID id = new CertificateID(CertificateID.DigestSha1, bcIssuer, bcCert.SerialNumber);
            OcspReqGenerator generator = new OcspReqGenerator();
            generator.AddRequest(id);

            OcspResp response;
            try
            {
                // Only WebException and IOException are wrapped in BaseException; any other
                // exception from the post or the parser reaches the caller as it is.
                byte[] answer = IoUtils.PostData(url, generator.Generate().GetEncoded(), "application/ocsp-request", "application/ocsp-response");
                response = new OcspResp(answer);
            }
            catch (WebException ex)
            {
                throw new BaseException("Cannot connect to the OCSP server.", ex);
            }
            catch (System.IO.IOException ex)
            {
                throw new BaseException("Invalid OCSP response.", ex);
            }

            if (response.Status != OcspRespStatus.Successful)
                throw new BaseException("OCSP server answered status " + response.Status + ".");

            // A successful reply of another response type gives null here and is rejected like a
            // bad signature.
            BasicOcspResp basic = response.GetResponseObject() as BasicOcspResp;
            if (basic == null || !VerifyResponse(basic, bcIssuer))
                throw new BaseException("OCSP response signature is not valid.");

            foreach (SingleResp single in basic.Responses)
            {
                if (!single.GetCertID().Equals(id))
                    continue;
                object status = single.GetCertStatus();
                if (status == Org.BouncyCastle.Ocsp.CertificateStatus.Good)
                    return CertificateStatus.Good;
                RevokedStatus revoked = status as RevokedStatus;
                if (revoked != null)
                    return revoked.RevocationTime <= timeCheck.ToUniversalTime() ? CertificateStatus.Revoked : CertificateStatus.Good;
                return CertificateStatus.Unknown;
            }
            return CertificateStatus.Unknown;
        }

        // The response is signed by the issuer itself or by a responder certificate the issuer signed.
        private static bool VerifyResponse(BasicOcspResp basic, Org.BouncyCastle.X509.X509Certificate issuer)
        {
            if (basic.Verify(issuer.GetPublicKey()))
                return true;
            foreach (Org.BouncyCastle.X509.X509Certificate responder in basic.GetCerts())
            {
                try
                {
                    // Verify throws when this certificate is not signed by the issuer, and such a
                    // certificate is skipped.
                    responder.Verify(issuer.GetPublicKey());
                }
                catch (Exception)
                {
                    continue;
                }
                if (basic.Verify(responder.GetPublicKey()))
                    return true;
            }
            return false;
        }
    }
}
