/*
 * Integration tests of the CertUtils, CRL and OCSP helpers against a small live PKI on 127.0.0.1.
 * CertificateFixture issues a CA with one valid and one revoked leaf, writes an openssl CA
 * database for them, has openssl sign a CRL and run an OCSP responder, serves that CRL and a
 * forged one over an HttpListener, and keeps the CA in the current user's Root store until
 * Dispose. SignerFixture, shared through the signer collection, supplies a certificate without
 * OCSP data and the key-holding certificate for store lookups.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using Daltatix.Crypto.DaltatixException;
using Daltatix.Crypto.Utils;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.X509.Extension;
using Xunit;

namespace Daltatix.Tests
{
    /// <summary>
    /// A CA (in the run's Root store) with one valid and one revoked certificate, an openssl OCSP responder
    /// and an HTTP listener serving the CRL that openssl made, all on 127.0.0.1.
    /// </summary>
    public class CertificateFixture : IDisposable
    {
        public readonly TestCert Ca = Pki.Root("Daltatix Path CA");
        public readonly TestCert Valid, Revoked;
        public readonly string OcspUrl, CrlUrl;
        /// <summary>
        /// Field initialisers run before the constructor body, so the CA and the temporary folder
        /// already exist when the constructor writes there.
        /// </summary>
        private readonly string folder = Tools.TempFolder();
        private readonly Process responder;
        private readonly HttpListener crlServer = new HttpListener();

        public CertificateFixture()
        {
            // Both addresses are fixed before the leaves are issued because each leaf carries
            // them, and the URL tests read them back from the certificates.
            OcspUrl = "http://127.0.0.1:" + Tools.FreePort();
            int crlPort = Tools.FreePort();
            CrlUrl = "http://127.0.0.1:" + crlPort + "/Daltatix-CA.crl";
            Valid = Pki.Leaf("Valid Holder", Ca, CrlUrl, OcspUrl);
            Revoked = Pki.Leaf("Revoked Holder", Ca, CrlUrl, OcspUrl);
            Ca.WritePem(folder, "ca");
            string expiry = DateTime.UtcNow.AddYears(1).ToString("yyMMddHHmmss") + "Z";
            // Each index.txt row is tab-separated: status (V valid, R revoked), expiry, revocation
            // time (empty for V), serial, file name and subject, with times as yyMMddHHmmssZ in
            // UTC. The revocation is dated one hour ago, which the time-check tests depend on.
            File.WriteAllText(Path.Combine(folder, "index.txt"),
                "V\t" + expiry + "\t\t" + Valid.Serial + "\tunknown\t/CN=Valid Holder\n" +
                "R\t" + expiry + "\t" + DateTime.UtcNow.AddHours(-1).ToString("yyMMddHHmmss") + "Z\t" + Revoked.Serial + "\tunknown\t/CN=Revoked Holder\n");
            File.WriteAllText(Path.Combine(folder, "ca.cnf"), "[ca]\ndefault_ca=ca\n[ca]\ndatabase=index.txt\ndefault_md=sha256\ndefault_crl_days=1\n");
            // The relative file names resolve inside the folder; the CA key and certificate files
            // are expected from the WritePem call above.
            Tools.Run("openssl", "ca -gencrl -config ca.cnf -keyfile ca.key -cert ca.pem -out ca.crl", folder);
            byte[] crl = File.ReadAllBytes(Path.Combine(folder, "ca.crl"));
            // An empty list under the CA's name, signed by another key.
            byte[] forged = Pki.Root("Daltatix Path CA").Crl();

            crlServer.Prefixes.Add("http://127.0.0.1:" + crlPort + "/");
            crlServer.Start();
            // The thread answers the exact CRL address, the path /forged.crl or 404; once Dispose
            // stops the listener, GetContext throws and the catch ends the thread, and
            // IsBackground keeps it from holding the process open.
            new Thread(() =>
            {
                while (crlServer.IsListening)
                {
                    try
                    {
                        HttpListenerContext context = crlServer.GetContext();
                        if (context.Request.Url.AbsoluteUri == CrlUrl)
                            context.Response.OutputStream.Write(crl, 0, crl.Length);
                        else if (context.Request.Url.AbsolutePath == "/forged.crl")
                            context.Response.OutputStream.Write(forged, 0, forged.Length);
                        else
                            context.Response.StatusCode = 404;
                        context.Response.Close();
                    }
                    catch (Exception)
                    {
                        return;
                    }
                }
            }) { IsBackground = true }.Start();

            int ocspPort = new Uri(OcspUrl).Port;
            // The responder signs with the CA key itself, so its answers pass the issuer-key check
            // in OCSP.VerifyResponse.
            responder = Tools.Start("openssl", "ocsp -index index.txt -CA ca.pem -rsigner ca.pem -rkey ca.key -host 127.0.0.1 -port " + ocspPort, folder);
            // A connection that sends nothing stalls the responder, so wait for its own word instead.
            while (!responder.StandardError.ReadLine().Contains("waiting for OCSP client connections")) { }
            Stores.Add(StoreName.Root, StoreLocation.CurrentUser, Ca.Public);
        }

        public void Dispose()
        {
            Stores.Remove(StoreName.Root, StoreLocation.CurrentUser, Ca.Public);
            // WaitForExit after Kill lets the process release the folder's files before the folder
            // is deleted.
            responder.Kill();
            responder.WaitForExit();
            crlServer.Stop();
            Directory.Delete(folder, true);
        }
    }

    /// <summary>
    /// Classes in the xUnit signer collection share one SignerFixture and do not run in parallel
    /// with each other.
    /// </summary>
    [Collection("signer")]
    public class CertificateTests : IClassFixture<CertificateFixture>
    {
        private readonly CertificateFixture ca;
        private readonly SignerFixture pki;

        public CertificateTests(CertificateFixture ca, SignerFixture pki)
        {
            this.ca = ca;
            this.pki = pki;
        }

        [Fact]
        public void OcspAnswersGoodAndRevokedFromTheResponder()
        {
            Assert.Equal(CertificateStatus.Good, CertUtils.CheckOcsp(ca.Valid.Public, DateTime.Now, ca.OcspUrl));
            // With a null URL the responder address is taken from the certificate itself.
            Assert.Equal(CertificateStatus.Revoked, CertUtils.CheckOcsp(ca.Revoked.Public, DateTime.Now, null));
            // A day back lies before the revocation an hour ago, so the answer is Good.
            Assert.Equal(CertificateStatus.Good, CertUtils.CheckOcsp(ca.Revoked.Public, DateTime.Now.AddDays(-1), ca.OcspUrl));
        }

        [Fact]
        public void OcspWithoutResponderOrIssuerFails()
        {
            // Nothing listens on a fresh free port, so the connection failure must surface as
            // BaseException; the stranger's CA is in no store, so its issuer is not found.
            Assert.Throws<BaseException>(() => CertUtils.CheckOcsp(ca.Valid.Public, DateTime.Now, "http://127.0.0.1:" + Tools.FreePort()));
            TestCert stranger = Pki.Leaf("Stranger", Pki.Root("Unknown CA"), null, ca.OcspUrl);
            Assert.Throws<BaseException>(() => CertUtils.CheckOcsp(stranger.Public, DateTime.Now, null));
            Assert.Throws<ArgumentNullException>(() => CertUtils.CheckOcsp(null, DateTime.Now, ca.OcspUrl));
            // Without the Authority Information Access extension there is no url to ask.
            Assert.Null(CertUtils.GetOcspUrl(pki.Signer.Public));
            Assert.Null(CertUtils.GetOcspUrl(pki.Signer.Cert));
            // With no URL given and none in the certificate, an ArgumentException is expected
            // rather than a BaseException.
            Assert.Throws<ArgumentException>(() => CertUtils.CheckOcsp(pki.Signer.Public, DateTime.Now, null));
        }

        [Fact]
        public void CrlOverHttpListsTheRevokedCertificate()
        {
            Assert.Equal(ca.CrlUrl, CRL.GetCRLUrl(ca.Revoked.Public));
            Assert.Equal(ca.CrlUrl, CertUtils.GetCrlUrl(ca.Revoked.Public));
            // A null URL reads the distribution point from the certificate; true means revoked at
            // the given time.
            Assert.True(new CRL().GetCertificateRevokedStatusFromCRL(ca.Revoked.Public, DateTime.Now, null));
            Assert.False(new CRL().GetCertificateRevokedStatusFromCRL(ca.Revoked.Public, DateTime.Now.AddDays(-1), ca.CrlUrl));
            Assert.False(new CRL().GetCertificateRevokedStatusFromCRL(ca.Valid.Public, DateTime.Now, null));
            // The forged list carries the CA's name but another key's signature, so the check must
            // fail with InvalidKeyException rather than return false.
            Assert.Throws<Org.BouncyCastle.Security.InvalidKeyException>(() =>
                new CRL().GetCertificateRevokedStatusFromCRL(ca.Revoked.Public, DateTime.Now, ca.CrlUrl.Replace("Daltatix-CA.crl", "forged.crl")));

            // A distribution point with a directory address only gives no url.
            X509Certificate2 ldapOnly = Pki.Leaf("Directory Holder", ca.Ca, "ldap://127.0.0.1/cn=Daltatix%20Path%20CA?certificateRevocationList").Public;
            // For a missing URL both CRL helpers give an empty string, whereas GetOcspUrl gives
            // null.
            Assert.Equal("", CRL.GetCRLUrl(ldapOnly));
            Assert.Equal("", CertUtils.GetCrlUrl(ldapOnly));
        }

        [Fact]
        public void CrlTimeCheckInALocalZoneAheadOfUtc()
        {
            // The revocation was an hour ago; two hours ago, in local time seven hours ahead of UTC, it was not yet revoked.
            Tools.InZone("Asia/Ho_Chi_Minh", () =>
            {
                // Ho Chi Minh City is UTC+7 without daylight saving, so this assertion shows
                // Tools.InZone took effect.
                Assert.Equal(TimeSpan.FromHours(7), TimeZoneInfo.Local.BaseUtcOffset);
                // DateTime.Now.AddHours(-2) reads five hours later than the UTC clock; only once
                // turned into UTC (two hours ago) does it fall before the revocation an hour ago
                // and give false.
                Assert.False(new CRL().GetCertificateRevokedStatusFromCRL(ca.Revoked.Public, DateTime.Now.AddHours(-2), ca.CrlUrl));
                Assert.True(new CRL().GetCertificateRevokedStatusFromCRL(ca.Revoked.Public, DateTime.Now, null));
            });
        }

        [Fact]
        public void ChainParentAndUrlsComeFromTheCertificate()
        {
            X509Certificate2 cert = ca.Valid.Public;
            Assert.Equal(ca.Ca.Public.Thumbprint, CertUtils.GetParentCertificate(cert).Thumbprint);
            // A certificate without a Subject Key Identifier of its own.
            X509V3CertificateGenerator gen = new X509V3CertificateGenerator();
            gen.SetSerialNumber(Org.BouncyCastle.Math.BigInteger.ValueOf(DateTime.UtcNow.Ticks));
            gen.SetSubjectDN(new X509Name("CN=No Key Identifier"));
            gen.SetIssuerDN(ca.Ca.Cert.SubjectDN);
            gen.SetNotBefore(DateTime.UtcNow.AddDays(-1));
            gen.SetNotAfter(DateTime.UtcNow.AddDays(1));
            gen.SetPublicKey(ca.Valid.Key.Public);
            // Only this Authority Key Identifier, computed from the CA's public key, and the
            // issuer name link the certificate to the CA.
            gen.AddExtension(X509Extensions.AuthorityKeyIdentifier, false,
                new AuthorityKeyIdentifier(X509ExtensionUtilities.CreateSubjectKeyIdentifier(ca.Ca.Key.Public).GetKeyIdentifier()));
            X509Certificate2 noKeyId = new X509Certificate2(gen.Generate(new Asn1SignatureFactory("SHA256WITHRSA", ca.Ca.Key.Private)).GetEncoded());
            Assert.Equal(ca.Ca.Public.Thumbprint, CertUtils.GetParentCertificate(noKeyId).Thumbprint);
            X509Certificate2[] chain = CertUtils.GetChainCertificate(cert);
            Assert.Equal(new[] { cert.Thumbprint, ca.Ca.Public.Thumbprint }, Array.ConvertAll(chain, c => c.Thumbprint));
            Org.BouncyCastle.X509.X509Certificate[] bcChain = CertUtils.GetChainBouncyCastleCertificate(cert);
            Assert.Equal(ca.Ca.Cert, bcChain[1]);
            Assert.Equal(new List<string> { ca.OcspUrl }, CertUtils.GetOcspUrl(cert));
            Assert.Equal(new List<string> { ca.OcspUrl }, CertUtils.GetOcspUrl(ca.Valid.Cert));
            Assert.Equal(cert.Thumbprint, CertUtils.ToX509Certificate2(CertUtils.ToX509BouncyCastleCertificate(cert)).Thumbprint);
            Assert.Equal(cert.Thumbprint, CertUtils.GetX509CertificateFromB64String(Convert.ToBase64String(cert.RawData)).Thumbprint);
            // An empty base64 string is expected to give ArgumentNullException, not a format
            // error.
            Assert.Throws<ArgumentNullException>(() => CertUtils.GetX509CertificateFromB64String(""));
        }

        [Fact]
        public void PathIsTrustedOnlyWithTheCaInTheMachineRootStore()
        {
            // The fixture's CA in the current user's Root store is not enough; the path is trusted
            // only once the CA is also in the machine Root store.
            Assert.False(CertUtils.CheckCertificatePath(ca.Valid.Public, DateTime.Now));
            Stores.Add(StoreName.Root, StoreLocation.LocalMachine, ca.Ca.Public);
            try
            {
                Assert.True(CertUtils.CheckCertificatePath(ca.Valid.Public, DateTime.Now));
                // Two years on the leaf has expired, so the path fails at that time even with a
                // trusted CA.
                Assert.False(CertUtils.CheckCertificatePath(ca.Valid.Public, DateTime.Now.AddYears(2)));
                TestCert expired = Pki.Issue("Expired Holder", Pki.NewKey(), ca.Ca, KeyUsage.DigitalSignature,
                    DateTime.UtcNow.AddDays(-10), DateTime.UtcNow.AddDays(-1), null, null);
                Assert.False(CertUtils.CheckCertificatePath(expired.Public, DateTime.Now));
            }
            finally
            {
                Stores.Remove(StoreName.Root, StoreLocation.LocalMachine, ca.Ca.Public);
            }
        }

        [Fact]
        public void ExpiryAndKeyUsageGiveBothAnswers()
        {
            X509Certificate2 cert = ca.Valid.Public;
            // True means the certificate is within its validity at the given time; a null
            // certificate throws BaseException.
            Assert.True(CertUtils.CheckExpiredCertificate(cert, DateTime.Now));
            Assert.False(CertUtils.CheckExpiredCertificate(cert, DateTime.Now.AddYears(2)));
            Assert.True(CertUtils.CheckKeyUsage(cert, X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment));
            Assert.False(CertUtils.CheckKeyUsage(cert, X509KeyUsageFlags.KeyCertSign));
            Assert.Throws<BaseException>(() => CertUtils.CheckExpiredCertificate(null, DateTime.Now));
        }

        [Fact]
        public void StoreLookupsFindTheSignerWithItsKey()
        {
            // The signer is found by serial with its private key, and by LoadCertificate with or
            // without a store name; an unknown serial gives null, not an exception.
            Assert.True(CertUtils.LoadCertBySerialnumber(pki.Signer.Serial).HasPrivateKey);
            Assert.Equal(pki.Signer.Public.Thumbprint, CertUtils.GetCertificate2BySerialToken(pki.Signer.Serial).Thumbprint);
            Assert.Equal(pki.Signer.Public.Thumbprint, CertUtils.LoadCertificate().Thumbprint);
            Assert.Equal(pki.Signer.Public.Thumbprint, CertUtils.LoadCertificate(StoreName.My).Thumbprint);
            Assert.Null(CertUtils.LoadCertBySerialnumber("0123456789ABCDEF"));
        }
    }
}
