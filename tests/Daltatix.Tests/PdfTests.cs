using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using Daltatix.Crypto;
using Daltatix.Crypto.Utils;
using iTextSharp.text;
using iTextSharp.text.pdf;
using Xunit;

namespace Daltatix.Tests
{
    [Collection("signer")]
    public class PdfTests
    {
        private readonly SignerFixture pki;
        public PdfTests(SignerFixture pki) { this.pki = pki; }

        /// <summary>
        /// ToArray still works after Close has closed the stream.
        /// </summary>
        private static byte[] NewPdf()
        {
            using (MemoryStream ms = new MemoryStream())
            {
                Document doc = new Document();
                PdfWriter.GetInstance(doc, ms);
                doc.Open();
                doc.Add(new Paragraph("Invoice 42"));
                doc.Close();
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Signs while the flag is on and verifies with a fresh Pdf.
        /// </summary>
        private byte[] SignAndVerify(Pdf pdf)
        {
            using (new LicenceFlag("rulePDF"))
            {
                byte[] signed = pdf.Sign(NewPdf(), pki.Signer.WithKey);
                Assert.True(new Pdf().Verify(signed));
                return signed;
            }
        }

        [Fact]
        public void InvisibleSignatureVerifiesAndNamesItsSigner()
        {
            byte[] signed = SignAndVerify(new Pdf { Visible = false, Reason = "Approval", Location = "Ha Noi" });

            AcroFields fields = new PdfReader(signed).AcroFields;
            PdfDictionary sig = fields.GetSignatureDictionary(fields.GetSignatureNames()[0]);
            Assert.Equal("Approval", sig.GetAsString(PdfName.Reason).ToUnicodeString());
            Assert.Equal("Ha Noi", sig.GetAsString(PdfName.Location).ToUnicodeString());
            Assert.Equal(pki.Signer.Public.Thumbprint, PdfUtils.GetCertFromPDFSignature(signed)[0].Thumbprint);
            // The signing time has to fall between five minutes before and one minute after now.
            Assert.InRange(PdfUtils.GetDataSignedFromPDFSignature(signed), DateTime.Now.AddMinutes(-5), DateTime.Now.AddMinutes(1));

            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".pdf");
            try
            {
                Assert.True(PdfUtils.WritePdfByteToFile(signed, file));
                byte[] read = PdfUtils.ReadPdfFromFile(file);
                Assert.Equal(signed, read);
                // One bit in the middle of the file. Verify may throw, which SafeVerify turns into
                // false.
                read[read.Length / 2] ^= 0x20;
                using (new LicenceFlag("rulePDF"))
                    Assert.False(SafeVerify(read));
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public void EverySignatureOfACountersignedPdfMustVerify()
        {
            byte[] intact = SignAndVerify(new Pdf { Visible = false });
            byte[] altered = SignAndVerify(new Pdf { Visible = false });
            // One byte of the creation date, inside the first signature's range; the file's layout stays.
            altered[System.Text.Encoding.GetEncoding("ISO-8859-1").GetString(altered).IndexOf("(D:") + 3] ^= 0x01;
            // Issued by the same CA as the first signer, so only the altered first signature can
            // fail.
            X509Certificate2 second = Pki.Leaf("Daltatix Countersigner", pki.Ca).WithKey;
            using (new LicenceFlag("rulePDF"))
            {
                Pdf pdf = new Pdf { Visible = false };
                Assert.True(pdf.Verify(pdf.Sign(intact, second)));
                // The countersignature is intact, yet the broken first one makes the whole check
                // false.
                Assert.False(pdf.Verify(pdf.Sign(altered, second)));
                // An intact signature by a certificate that no trusted root issued.
                Assert.False(pdf.Verify(pdf.Sign(NewPdf(), Pki.Leaf("Stranger", Pki.Root("Unknown CA")).WithKey)));
            }
        }

        /// <summary>
        /// Turns any exception from a damaged file into false.
        /// </summary>
        private static bool SafeVerify(byte[] data)
        {
            try
            {
                return new Pdf().Verify(data);
            }
            catch (Exception)
            {
                return false;
            }
        }

        [Fact]
        public void VisibleTextSignatureWithReasonLocationContactAndColour()
        {
            // Certify with no changes allowed adds a certification level to the same signing path.
            Pdf pdf = new Pdf { Reason = "Approval", Location = "Ha Noi", Contact = "sign@example.test", Certify = Certify.Certified_No_Changes_Allowed };
            Daltatix.Crypto.Utils.Color colour = new Daltatix.Crypto.Utils.Color();
            colour.SetColor(Daltatix.Crypto.Utils.BaseColor.DarkRed);
            pdf.SigFontColor = colour;
            byte[] signed = SignAndVerify(pdf);

            AcroFields fields = new PdfReader(signed).AcroFields;
            PdfDictionary sig = fields.GetSignatureDictionary(fields.GetSignatureNames()[0]);
            Assert.Equal("Approval", sig.GetAsString(PdfName.Reason).ToUnicodeString());
            Assert.Equal("Ha Noi", sig.GetAsString(PdfName.Location).ToUnicodeString());
        }

        [Fact]
        public void VisibleImageSignatureWithTheFontStandIn()
        {
            // Pdf asks for C:/WINDOWS/Fonts/times.ttf, a path relative to the working folder here.
            string fonts = Path.Combine(Directory.GetCurrentDirectory(), "C:", "WINDOWS", "Fonts");
            Directory.CreateDirectory(fonts);
            // Overwriting lets repeated runs reuse the folder.
            File.Copy("/usr/share/fonts/truetype/dejavu/DejaVuSerif.ttf", Path.Combine(fonts, "times.ttf"), true);
            string image = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".png");
            // A blank 60 by 30 image is enough to feed the signature's image path.
            using (System.Drawing.Bitmap bmp = new System.Drawing.Bitmap(60, 30))
                bmp.Save(image, System.Drawing.Imaging.ImageFormat.Png);
            try
            {
                SignAndVerify(new Pdf { ImagePath = image, Reason = "Approval" });
            }
            finally
            {
                File.Delete(image);
            }
        }

        [Fact]
        public void SignWithTheStoreCertificate()
        {
            // No certificate is given, so the signer is taken from the store.
            byte[] signed = new Pdf { Visible = false }.Sign(NewPdf());
            using (new LicenceFlag("rulePDF"))
                Assert.True(new Pdf().Verify(signed));
        }
    }
}
