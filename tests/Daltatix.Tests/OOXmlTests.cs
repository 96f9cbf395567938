using System;
using System.IO;
using System.IO.Packaging;
using System.Reflection;
using System.Security.Cryptography.Xml;
using System.Text;
using Daltatix.Crypto;
using Xunit;

namespace Daltatix.Tests
{
    public class OOXmlTests
    {
        /// <summary>
        /// A minimal package: one main part and the relationship that points to it.
        /// </summary>
        private static byte[] NewDocx()
        {
            using (MemoryStream ms = new MemoryStream())
            {
                // The package is disposed before ToArray so everything it writes is flushed into
                // the stream.
                using (Package package = Package.Open(ms, FileMode.Create))
                {
                    Uri uri = new Uri("/word/document.xml", UriKind.Relative);
                    PackagePart part = package.CreatePart(uri, "application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml");
                    byte[] body = Encoding.UTF8.GetBytes("<w:document xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\" />");
                    part.GetStream().Write(body, 0, body.Length);
                    package.CreateRelationship(uri, TargetMode.Internal, "http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument");
                }
                return ms.ToArray();
            }
        }

        [Fact]
        public void OfficeObjectIsFilledFromTheResource()
        {
            // Mono's PackageDigitalSignatureManager signs and verifies nothing, so OOXml.Sign and Verify stop there;
            // the ds:Object that the signature's reference "#idOfficeObject" points at is made before that.
            MethodInfo create = typeof(OOXml).GetMethod("CreateOfficeObject", BindingFlags.NonPublic | BindingFlags.Static);
            // The arguments are the signature id and the digest URI.
            DataObject office = (DataObject)create.Invoke(null, new object[] { "idPackageSignature", "http://www.w3.org/2000/09/xmldsig#sha1" });
            string xml = office.GetXml().OuterXml;
            Assert.Equal("idOfficeObject", office.Id);
            Assert.Contains("Target=\"#idPackageSignature\"", xml);
            // The SetupID comes fixed from the resource.
            Assert.Contains("<SetupID>{3CF6B91E-C5F6-46A4-B036-72597274FCC0}</SetupID>", xml);
            Assert.Contains("<SignatureText>User text</SignatureText>", xml);
            Assert.Contains("<ManifestHashAlgorithm>http://www.w3.org/2000/09/xmldsig#sha1</ManifestHashAlgorithm>", xml);
        }

        [Fact]
        public void FileHelpersRoundTrip()
        {
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".docx");
            try
            {
                byte[] docx = NewDocx();
                // The second write must replace the first file, not append to it, for the
                // comparison below to hold.
                Assert.True(Daltatix.Crypto.Utils.OOXmlUtils.WriteToFile(Encoding.UTF8.GetBytes("an older file"), file));
                Assert.True(Daltatix.Crypto.Utils.OOXmlUtils.WriteToFile(docx, file));
                Assert.Equal(docx, Daltatix.Crypto.Utils.OOXmlUtils.ReadByteFromFile(file));
                // A missing file ends in NullReferenceException, not FileNotFoundException.
                Assert.Throws<NullReferenceException>(() => Daltatix.Crypto.Utils.OOXmlUtils.ReadByteFromFile(file + ".missing"));
            }
            finally
            {
                File.Delete(file);
            }
        }
    }
}
