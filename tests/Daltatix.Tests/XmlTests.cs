/*
 * Tests XML signing, verification and encryption through the Xml class, plus the hex, time-zone
 * and XML-reading helpers. Certificates come from the shared SignerFixture. Signing with an
 * explicit certificate runs inside a LicenceFlag("ruleXML") scope, and one test checks the result
 * when that scope is absent. Signatures are checked for the enveloped, enveloping and detached
 * types, after tampering, under another text encoding, and with an untrusted issuer.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using Daltatix.Crypto;
using Daltatix.Crypto.Utils;
using Xunit;

namespace Daltatix.Tests
{
    /// <summary>
    /// Tests in the xUnit collection named signer share its SignerFixture and do not run in
    /// parallel with each other.
    /// </summary>
    [Collection("signer")]
    public class XmlTests
    {
        private readonly SignerFixture pki;
        public XmlTests(SignerFixture pki) { this.pki = pki; }

        /// <summary>
        /// The empty NBan element is where the enveloped signature is stored; DLHDon carries the Id
        /// that the signature's reference points to.
        /// </summary>
        public static string Invoice(string id)
        {
            return "<HDon><DLHDon Id=\"" + id + "\"><TTChung><THDon>Hoa don GTGT</THDon><SHDon>42</SHDon></TTChung>"
                 + "<NDHDon><TgTTTBSo>1000000</TgTTTBSo></NDHDon></DLHDon><DSCKS><NBan /></DSCKS></HDon>";
        }

        private static Xml InvoiceSigner(string id)
        {
            return new Xml { tagSigning = "DLHDon", idTagSigning = id, tagSaveResult = "HDon/DSCKS/NBan" };
        }

        [Fact]
        public void EnvelopedInvoiceSignatureVerifiesAndTamperingFails()
        {
            // A fresh GUID gives each run a unique Id for the reference to match.
            string id = Guid.NewGuid().ToString();
            byte[] signed;
            using (new LicenceFlag("ruleXML"))
                signed = InvoiceSigner(id).Sign(Encoding.UTF8.GetBytes(Invoice(id)), pki.Signer.WithKey);

            XmlDocument doc = new XmlDocument();
            doc.LoadXml(Encoding.UTF8.GetString(signed));
            // local-name() matches Signature without mapping the XML-DSig namespace to a prefix.
            XmlElement signature = (XmlElement)doc.SelectSingleNode("HDon/DSCKS/NBan/*[local-name()='Signature']");
            Assert.NotNull(signature);
            Assert.Contains("#" + id, signature.OuterXml);
            Assert.Contains(pki.Signer.Public.Subject, signature.InnerText);
            Assert.True(new Xml().Verify(signed));

            // Changing the amount inside the signed DLHDon makes its digest stop matching, so
            // Verify must fail.
            byte[] tampered = Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(signed).Replace("1000000", "9000000"));
            Assert.False(new Xml().Verify(tampered));

            // A signer whose certificate no trusted root issued.
            using (new LicenceFlag("ruleXML"))
                signed = InvoiceSigner(id).Sign(Encoding.UTF8.GetBytes(Invoice(id)), Pki.Leaf("Stranger", Pki.Root("Unknown CA")).WithKey);
            // The signature is intact, but its certificate chains to a root that is not trusted,
            // and Verify is expected to return false.
            Assert.False(new Xml().Verify(signed));
        }

        [Fact]
        public void VerifyReadsTheTextInTheGivenEncoding()
        {
            byte[] signed;
            using (new LicenceFlag("ruleXML"))
                signed = new Xml().Sign(Encoding.UTF8.GetBytes("<Data><Item>Hóa đơn</Item></Data>"), pki.Signer.WithKey);
            // The same signed text re-encoded as UTF-16; Verify must decode it with the encoding
            // it is given.
            byte[] utf16 = Encoding.Unicode.GetBytes(Encoding.UTF8.GetString(signed));

            Assert.True(new Xml().Verify(utf16, Encoding.Unicode));
            // Changes the first letter of the item text, so the tampered UTF-16 document must not
            // verify.
            Assert.False(new Xml().Verify(Encoding.Unicode.GetBytes(Encoding.UTF8.GetString(signed).Replace("Item>H", "Item>X")), Encoding.Unicode));
        }

        [Fact]
        public void EnvelopingSignatureHoldsTheDocument()
        {
            Xml xml = new Xml { SignatureType = Xml.XmlSignatureType.Enveloping };
            byte[] signed;
            using (new LicenceFlag("ruleXML"))
                signed = xml.Sign(Encoding.UTF8.GetBytes("<Data><Item>42</Item></Data>"), pki.Signer.WithKey);

            string text = Encoding.UTF8.GetString(signed);
            // In an enveloping signature the Signature element is the root and holds the document,
            // which is why the output starts with it.
            Assert.StartsWith("<Signature", text);
            Assert.Contains("<Item>42</Item>", text);
            Assert.True(new Xml().Verify(signed));
        }

        [Fact]
        public void DetachedSignatureReferencesTheUri()
        {
            // Mono's SignedXml resolves no external reference, so the detached signature stops there.
            Xml xml = new Xml { SignatureType = Xml.XmlSignatureType.Detached, UriString = "http://127.0.0.1:9/data.xml" };
            using (new LicenceFlag("ruleXML"))
            {
                CryptographicException e = Assert.Throws<CryptographicException>(() => xml.Sign(Encoding.UTF8.GetBytes("<Data />"), pki.Signer.WithKey));
                Assert.Contains("http://127.0.0.1:9/data.xml", e.Message);
            }
        }

        [Fact]
        public void SignWithTheStoreCertificate()
        {
            // Picks the signing certificate from the store by serial number; the calls to Sign
            // below take no certificate and run outside any licence scope.
            Xml bySerial = new Xml();
            bySerial.loadCertificate(pki.Signer.Serial);
            byte[] signed = bySerial.Sign(Encoding.UTF8.GetBytes("<Data><Item>1</Item></Data>"));
            Assert.True(new Xml().Verify(signed));

            Xml fromStore = new Xml();
            fromStore.loadCertificate();
            Assert.True(new Xml().Verify(fromStore.Sign(Encoding.UTF8.GetBytes("<Data><Item>2</Item></Data>"))));

            bySerial.SignatureType = Xml.XmlSignatureType.Enveloping;
            Assert.StartsWith("<Signature", Encoding.UTF8.GetString(bySerial.Sign(Encoding.UTF8.GetBytes("<Data />"))));
            // Malformed input surfaces as an XmlException from the parser.
            Assert.Throws<XmlException>(() => bySerial.Sign(Encoding.UTF8.GetBytes("<Data>")));
        }

        [Fact]
        public void SignByteGivesAnSha256RsaSignature()
        {
            Xml xml = new Xml();
            xml.loadCertificate(pki.Signer.Serial);
            byte[] data = Encoding.UTF8.GetBytes("bytes to sign");

            byte[] signature = xml.SignByte(data);

            // VerifyData with the SHA-256 OID checks a PKCS#1 v1.5 RSA signature over SHA-256, so
            // SignByte must produce that format.
            RSACryptoServiceProvider rsa = (RSACryptoServiceProvider)pki.Signer.Public.PublicKey.Key;
            Assert.True(rsa.VerifyData(data, CryptoConfig.MapNameToOID("SHA256"), signature));
        }

        [Fact]
        public void EncryptReplacesTheNamedElement()
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml("<Message><Data>public</Data><Secret>hidden</Secret></Message>");

            // Encrypts the Secret element for the certificate's public key and returns the
            // document text; the untouched Data element stays readable.
            string encrypted = Xml.Encrypt(doc, "Secret", pki.Signer.Public);

            Assert.DoesNotContain("hidden", encrypted);
            Assert.Contains("<Data>public</Data>", encrypted);
            Assert.Contains("EncryptedData", encrypted);
            // Naming an element the document lacks raises an XmlException.
            Assert.Throws<XmlException>(() => Xml.Encrypt(doc, "Missing", pki.Signer.Public));
        }

        [Fact]
        public void SignWithCertificateIsGatedByTheXmlLicence()
        {
            // Without the licence scope, Sign returns the bytes of "-1" instead of a signed
            // document.
            Assert.Equal("-1", Encoding.Default.GetString(new Xml().Sign(Encoding.UTF8.GetBytes("<Data />"), pki.Signer.WithKey)));
            // With the licence scope, empty input is rejected with an ArgumentException.
            Assert.Throws<ArgumentException>(() => { using (new LicenceFlag("ruleXML")) new Xml().Sign(new byte[0], pki.Signer.WithKey); });
        }
    }

    public class UtilsTests
    {
        [Fact]
        public void HexRoundTrip()
        {
            byte[] data = { 0x00, 0x3C, 0xAB, 0xFF };
            // Output is uppercase hex, two digits per byte, and lowercase input is accepted when
            // parsing back.
            Assert.Equal("003CABFF", DataUtils.ByteArrayToHexString(data));
            Assert.Equal(data, DataUtils.HexStringToByteArray("003cabff"));
            Assert.Throws<NullReferenceException>(() => DataUtils.ByteArrayToHexString(new byte[0]));
        }

        [Fact]
        public void LocalTimeZoneNameOfAZoneOutsideWindowsNames()
        {
            // Runs under a zone whose ID is not a Windows zone name and expects the helper to
            // return the local zone's display name.
            Tools.InZone("Asia/Ho_Chi_Minh", () => Assert.Equal(TimeZoneInfo.Local.DisplayName, XmlUtils.GetLocalTimeZoneName(false)));
        }

        [Fact]
        public void XmlGettersByTagNameAndXPath()
        {
            string xml = "<HDon><TTChung><SHDon>42</SHDon></TTChung><Item>a</Item><Item>b</Item></HDon>";
            Assert.Equal("42", XmlUtils.GetDataFromXmlByTagName(xml, "SHDon"));
            // Item occurs twice, and the expected result is an empty string.
            Assert.Equal("", XmlUtils.GetDataFromXmlByTagName(xml, "Item"));
            // XPath positions start at 1, so Item[2] selects the second element, "b".
            Assert.Equal("b", XmlUtils.GetDataFromXmlByXPath(xml, "/HDon/Item[2]"));
            // Malformed XML surfaces as an XmlException.
            Assert.Throws<XmlException>(() => XmlUtils.GetDataFromXmlByXPath("<broken", "/a"));
        }
    }
}
