using System;
using System.Linq;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Daltatix.Crypto;
using Org.BouncyCastle.Cms;
using Xunit;

namespace Daltatix.Tests
{
    [Collection("signer")]
    public class CmsTests
    {
        private readonly SignerFixture pki;
        public CmsTests(SignerFixture pki) { this.pki = pki; }

        [Fact]
        public void SignedMessageGivesBackContentAndSigner()
        {
            byte[] message = Encoding.UTF8.GetBytes("CMS message");
            // WithKey carries the private key the signature needs.
            byte[] signed = new Cms().Sign(message, pki.Signer.WithKey);

            byte[] content;
            X509Certificate2 signer;
            Assert.True(new Cms().Verify(signed, out content, out signer));
            Assert.Equal(message, content);
            Assert.Equal(pki.Signer.Public.Thumbprint, signer.Thumbprint);
        }

        [Fact]
        public void StoreSignerAndTamperedMessage()
        {
            // With no certificate given, Sign takes the signer from the store.
            byte[] signed = new Cms().Sign(Encoding.UTF8.GetBytes("CMS message"));
            Assert.True(new Cms().Verify(signed));

            // The content is embedded, so its text appears in the encoding. One flipped bit there
            // has to break verification.
            int at = IndexOf(signed, Encoding.UTF8.GetBytes("message"));
            signed[at] ^= 1;
            Assert.False(new Cms().Verify(signed));
        }

        [Fact]
        public void SymmetricRoundTripWithStrKeyAndWithKeyAndIv()
        {
            // Twenty bytes are padded up to two 16-byte blocks, which is the 32 checked below.
            byte[] plain = Encoding.UTF8.GetBytes("twenty bytes of text");
            // The flag enables the CMS rule only inside this scope; without it the gates answer
            // "-1".
            using (new LicenceFlag("ruleCMS"))
            {
                Cms cms = new Cms();
                cms.StrKey = cms.GenerateSysmetricKey();
                byte[] cipher = cms.Encrypt(plain);
                Assert.Equal(32, cipher.Length);
                Assert.Equal(plain, cms.Decrypt(cipher));
                Assert.Equal("twenty bytes of text", cms.DecryptToString(cipher));

                Daltatix.Crypto.Common.SysmetricKey key = cms.LoadKeyFromStrKey(cms.StrKey);
                Assert.Equal(128, key.KeyLenght);
                byte[] cipher2 = cms.Encrypt(plain, key.Key, key.IV);
                // The same key and IV give the same cipher, so StrKey carries the IV as well.
                Assert.Equal(cipher, cipher2);
                Assert.Equal(plain, cms.Decrypt(cipher2, key.Key, key.IV));
                Assert.Equal("twenty bytes of text", cms.DecryptToString(cipher2, key.Key, key.IV));

                // A new Cms has no StrKey.
                Assert.Throws<ArgumentNullException>(() => new Cms().Encrypt(plain));
                Assert.Throws<ArgumentException>(() => cms.LoadKeyFromStrKey(""));
            }
        }

        [Fact]
        public void EnvelopeIsForTheRecipient()
        {
            byte[] envelope;
            using (new LicenceFlag("ruleCMS"))
                envelope = new Cms().EncryptAsymmetric(Encoding.UTF8.GetBytes("for one reader"), pki.Signer.Public);

            EnvelopedCms decoded = new EnvelopedCms();
            decoded.Decode(envelope);
            // The recipient is named by issuer and serial number.
            System.Security.Cryptography.Xml.X509IssuerSerial id = (System.Security.Cryptography.Xml.X509IssuerSerial)decoded.RecipientInfos[0].RecipientIdentifier.Value;
            Assert.Equal(pki.Signer.Public.SerialNumber, id.SerialNumber);

            // Mono's EnvelopedCms.Decrypt finds no key in the stores; BouncyCastle opens it with the recipient's key.
            RecipientInformation recipient = new CmsEnvelopedData(envelope).GetRecipientInfos().GetRecipients().Cast<RecipientInformation>().Single();
            Assert.EndsWith("for one reader", Encoding.UTF8.GetString(recipient.GetContent(pki.Signer.Key.Private)));
        }

        /// <summary>
        /// Returns the first match, or -1 if there is none.
        /// </summary>
        private static int IndexOf(byte[] data, byte[] part)
        {
            for (int i = 0; i + part.Length <= data.Length; i++)
                if (data.Skip(i).Take(part.Length).SequenceEqual(part))
                    return i;
            return -1;
        }
    }

    [Collection("signer")]
    public class HashSignTests
    {
        private readonly SignerFixture pki;
        public HashSignTests(SignerFixture pki) { this.pki = pki; }

        [Fact]
        public void SignHashAndDataVerifyOnlyForTheirHash()
        {
            Daltatix.Crypto.Crypto.Sign sign = new Daltatix.Crypto.Crypto.Sign();
            sign.loadCertificate(pki.Signer.Serial);
            byte[] hash = sign.ComputeSHA1("invoice 42");

            // VerifyHash answers 0 for a match and -1 for a mismatch.
            Assert.Equal(0, sign.VerifyHash(hash, sign.signHash(hash), pki.Signer.Public));
            // signData over the same text verifies against the same hash.
            Assert.Equal(0, sign.VerifyHash(hash, sign.signData(Encoding.Default.GetBytes("invoice 42")), pki.Signer.Public));
            Assert.Equal(-1, sign.VerifyHash(sign.ComputeSHA1("invoice 43"), sign.signHash(hash), pki.Signer.Public));
            Assert.Throws<ArgumentNullException>(() => sign.VerifyHash(hash, "", pki.Signer.Public));
            // No certificate was loaded, so signHash throws.
            Assert.Throws<NullReferenceException>(() => new Daltatix.Crypto.Crypto.Sign().signHash(hash));
        }
    }
}
