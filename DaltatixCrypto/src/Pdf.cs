/*
 * Signs PDF documents with an X.509 certificate and checks their signatures. It uses iTextSharp
 * for the PDF structure, .NET SignedCms for the CMS/PKCS #7 blob, and BouncyCastle for certificate
 * conversion and extension parsing. A caller sets the appearance and metadata properties and then
 * calls Sign, which loads or takes a certificate into the shared x509Cert2 field. PdfSigner then
 * appends a signature revision, reserves space for the signature, signs the covered byte ranges
 * through GetMsgToSign and SignMsg, and fills the reserved space. The certificate field is cleared
 * after a completed Sign. Verify checks every signature in a PDF against the current user's
 * trusted root store.
 */
using System;
using System.Text;
using iTextSharp.text;
using iTextSharp.text.pdf;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Pkcs;
using System.Collections;
using System.Collections.Generic;
using System.util;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using System.IO;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.X509;
using Daltatix.Crypto.DaltatixException;
using Daltatix.Crypto.Utils;

namespace Daltatix.Crypto
{
    public class Pdf : ISignature
    {
        /// <summary>
        /// Two-line label with the signer name in {0} and the signing time in {1} as day/month/year
        /// and 24-hour time; only SetSigText formats it.
        /// </summary>
        private const string SigTextFormat = "Người ký: {0} \r\nNgày ký: {1:dd/MM/yyyy HH:mm:ss}";
        private static DateTime _dteServer = new DateTime();
        private const string ID_TIME_STAMP_TOKEN = "1.2.840.113549.1.9.16.2.14";
        #region field
        /// <summary>
        /// Signature box geometry in PDF units. PdfSigner draws the rectangle from (sigX, sigY) to
        /// (sigX + sigW, sigY + sigH) on sigPage, so the defaults give a 300 by 50 box at the page
        /// origin of page 1.
        /// </summary>
        private int sigPage = 1;
        /// <summary>
        /// Also the line step for text drawn beside an image: each line sits sigFontSize below the
        /// previous one and sigFontSize to the right of the image.
        /// </summary>
        private int sigFontSize = 6;
        private int sigH = 50;
        private int sigW = 300;
        private int sigX = 0;
        private int sigY = 0;
        private bool sigMulti = false;
        private bool sigTimeStamp = false;
        private string imagePath = string.Empty;
        /// <summary>
        /// These RGB components feed both the iText font colour and the fill colour for text drawn
        /// next to an image.
        /// </summary>
        private Daltatix.Crypto.Utils.Color sigFontColor = new Utils.Color();
        /// <summary>
        /// Cast to int and written as the appearance's CertificationLevel, so its numeric value is
        /// passed straight through to iText.
        /// </summary>
        private Certify certify = Certify.Not_Certified;
        private PdfSignatureType _signatureType = PdfSignatureType.Hashed;
        /// <summary>
        /// Reason, location and contact default to empty rather than null, so PdfSigner writes them
        /// and their labels unless a caller sets them to null.
        /// </summary>
        private string reason = "";
        private bool visible = true;
        /// <summary>
        /// PdfSigner writes the inverse of this flag into Acro6Layers.
        /// </summary>
        private bool isShowImageStatus = false;
        private string location = "";
        private string contact = "";
        /// <summary>
        /// Certificate for the current signing call. It is set by loadCertificate or the
        /// two-argument Sign and reset to null by freeX509Cert2 after a completed Sign.
        /// </summary>
        private X509Certificate2 x509Cert2 = null;
        #endregion
        #region properties
        /// <summary>
        /// Thiết lập trang sẽ thiết lập chữ ký (mặc định là 1)
        /// </summary>
        public int SigPage
        {
            get { return sigPage; }
            set { sigPage = value; }
        }

        /// <summary>
        /// Thiết lập cỡ chữ cho chữ ký (mặc định là 6)
        /// </summary>
        public int SigFontSize
        {
            get { return sigFontSize; }
            set { sigFontSize = value; }
        }

        /// <summary>
        /// Thiết lập chiều cao khung chữ ký (mặc định là 50)
        /// </summary>
        public int SigH
        {
            get { return sigH; }
            set { sigH = value; }
        }

        /// <summary>
        /// Thiết lập chiều rộng khung chữ ký (mặc định là 300)
        /// </summary>
        public int SigW
        {
            get { return sigW; }
            set { sigW = value; }
        }

        /// <summary>
        /// Thiết lập vị trí của khung chữ ký trên trục X (mặc định là 0) 
        /// </summary>
        public int SigX
        {
            get { return sigX; }
            set { sigX = value; }
        }

        /// <summary>
        /// Thiết lập vị trí của khung chữ ký trên trục Y (mặc định là 0)
        /// </summary>
        public int SigY
        {
            get { return sigY; }
            set { sigY = value; }
        }

        /// <summary>
        /// Thiết lập có cho phép nhiều người cùng ký hay không (mặc định là false)
        /// </summary>
        public bool SigMulti
        {
            get { return sigMulti; }
            set { sigMulti = value; }
        }

        /// <summary>
        /// Thiết lập tạo dấu mộc thời gian trên chữ ký (mặc định là false)
        /// </summary>
        public bool SigTimeStamp
        {
            get { return sigTimeStamp; }
            set { sigTimeStamp = value; }
        }

        /// <summary>
        /// Thiết lập đường dẫn đến ảnh hiện thị trên chữ ký (mặc định là rỗng)
        /// </summary>
        public string ImagePath
        {
            get { return imagePath; }
            set { imagePath = value; }
        }

        /// <summary>
        /// Thiết lập màu sắc của chữ ký (mặc định là đen)
        /// Thiết lập giá trị RGB của màu sắc
        /// </summary>
        public Daltatix.Crypto.Utils.Color SigFontColor
        {
            get { return sigFontColor; }
            set { sigFontColor = value; }
        }

        /// <summary>
        /// Thiết lập loại chứng chỉ
        /// Ví dụ:
        /// <code>
        /// new Pdf().Certify = Certify.No_Change_Allowed;
        /// </code>
        /// </summary>
        public Certify Certify
        {
            get { return certify; }
            set { certify = value; }
        }

        #endregion
        #region Variables and Properties
        /// <summary>
        /// Gives subclasses access to the same field that the Sign methods set and clear.
        /// </summary>
        protected X509Certificate2 X509Cert2
        {
            get { return x509Cert2; }
            set { x509Cert2 = value; }
        }
        #endregion
        public PdfSignatureType SignatureType
        {
            get { return _signatureType; }
            set { _signatureType = value; }
        }

        // Reason
        public string Reason
        {
            get { return reason; }
            set { reason = value; }
        }


        /// <summary>
        /// When false, PdfSigner adds no visible box and only writes reason, location and contact
        /// into the signature dictionary.
        /// </summary>
        public bool Visible
        {
            get { return visible; }
            set { visible = value; }
        }
        /// <summary>
        /// When true, PdfSigner turns Acro6Layers off, so iText may also draw its status layers in
        /// the appearance.
        /// </summary>
        public bool IsShowImageStatus
        {
            get
            {
                return isShowImageStatus;
            }
            set
            {
                isShowImageStatus = value;
            }
        }

        // Location
        public string Location
        {
            get { return location; }
            set { location = value; }
        }

        // Contact
        public string Contact
        {
            get { return contact; }
            set { contact = value; }
        }
        #region member function Certificate
        /// <summary>
        /// Load chứng chỉ từ trong máy tính
        /// <example>
        /// Sử dụng:
        /// <code>
        /// new Pdf().loadCertificate();
        /// </code>
        /// </example>
        /// </summary>
        public void loadCertificate()
        {
            // Delegates the choice of certificate from the personal (My) store to CertUtils; Sign
            // checks the field for null afterwards.
            x509Cert2 = CertUtils.LoadCertificate(StoreName.My);
        }

        /// <summary>
        /// Load chứng chỉ dựa vào SerialNumber
        /// Ví dụ:
        /// <code>
        /// new Pdf().loadCertificate("12345A6789AF");
        /// </code>
        /// </summary>
        /// <param name="serialNumber">Serial của chứng chỉ cần tải</param>
        public void loadCertificate(string serialNumber)
        {
            // Looks the certificate up through CertUtils by serial number and replaces whatever
            // certificate was held.
            x509Cert2 = CertUtils.LoadCertBySerialnumber(serialNumber);
        }

        /// <summary>
        /// Giải phóng chứng chỉ
        /// </summary>
        private void freeX509Cert2()
        {
            // Called only after a Sign call completes, so the next parameterless Sign loads a
            // certificate again.
            x509Cert2 = null;
        }
        #endregion
        #region Signing PDF
        /// <summary>
        /// Produces the bytes handed to SignMsg from the signature's byte-range stream. With
        /// detached true, this is the whole stream copied into memory; otherwise it is its SHA-1
        /// digest, always 20 bytes. Either way, the stream is read to its end in 8 KB chunks.
        /// </summary>
        private byte[] GetMsgToSign(Stream stream, bool detached)
        {
            if (detached)
            {
                using (MemoryStream messageStream = new MemoryStream())
                {
                    int bytesAvailable = 0;

                    byte[] messageBuffer = new byte[8192];

                    while ((bytesAvailable = stream.Read(messageBuffer, 0, messageBuffer.Length)) > 0)
                    {
                        messageStream.Write(messageBuffer, 0, bytesAvailable);
                    }

                    return messageStream.ToArray();
                }
            }

            using (HashAlgorithm hash = new SHA1CryptoServiceProvider())
            {
                int bytesAvailable = 0;

                byte[] messageBuffer = new byte[8192];

                while ((bytesAvailable = stream.Read(messageBuffer, 0, messageBuffer.Length)) > 0)
                {
                    hash.TransformBlock(messageBuffer, 0, bytesAvailable, messageBuffer, 0);
                }

                // An empty final block completes the digest; Hash is only readable after this
                // call.
                hash.TransformFinalBlock(messageBuffer, 0, 0);

                return hash.Hash;
            }
        }

        /// <summary>
        /// Scales the image width to keep its aspect ratio at the box height: a 200 by 100 image in
        /// a 50-high box gives 50 * (200 / 100) = 100. Float division means a zero image height
        /// gives infinity or NaN instead of an exception.
        /// </summary>
        private float CalculateImageWidth(float imgWidth, float imgHeight, float sigHeight)
        {
            return sigHeight * (imgWidth / imgHeight);
        }
        /// <summary>
        /// Helper method voi dung an cua X509
        /// </summary>
        /// <param name="certificate"></param>
        /// <param name="oid"></param>
        /// <returns></returns>
        private static Asn1Object GetExtensionValue(X509Certificate2 certificate, string oid)
        {
            if (certificate == null)
            {
                throw new ArgumentException("Certificate is null.", "certificate.");
            }

            // Returns the extension with this OID decoded as one ASN.1 object, or null when the
            // certificate lacks it. A null certificate has already thrown above.
            byte[] raw = certificate.Extensions[oid]?.RawData;

            if (raw == null)
            {
                return null;
            }

            using (Asn1InputStream asn1Stream = new Asn1InputStream(raw))
            {
                return asn1Stream.ReadObject();
            }
        }
        /// <summary>
        /// Wraps msg in CMS/PKCS #7 SignedData signed with the certificate's private key. When
        /// detached is true, the content is left out of the encoding, so a verifier must supply it;
        /// when false, the content travels inside the blob.
        /// </summary>
        private static byte[] SignMsg(byte[] msg, X509Certificate2 signerCert, bool detached)
        {
            /*
                        // Place message in a ContentInfo object.
                        // This is required to build a SignedCms object.
                    */
            ContentInfo contentInfo = new ContentInfo(msg);
            // Instantiate SignedCms object with the ContentInfo above.
            // Has default SubjectIdentifierType IssuerAndSerialNumber.
            SignedCms signedCms = new SignedCms(contentInfo, detached);
            contentInfo = null;
            GC.Collect();
            // Formulate a CmsSigner object for the signer.
            CmsSigner cmsSigner = new CmsSigner(signerCert);
            // Embeds only the signer's own certificate and no issuers, which keeps the blob small
            // for the 8000-byte slot that PdfSigner reserves.
            cmsSigner.IncludeOption = X509IncludeOption.EndCertOnly;
            // Sign the CMS/PKCS #7 message.
            signedCms.ComputeSignature(cmsSigner, false);

            // Encode the CMS/PKCS #7 message.
            return signedCms.Encode();
        }
        /// <summary>
        /// Runs iText's external-signing sequence: create an appending stamper, configure the
        /// appearance and signature dictionary, PreClose to reserve the /Contents space, sign the
        /// remaining byte ranges outside iText, then Close with the signature. The order is fixed:
        /// CryptoDictionary must be set before PreClose, RangeStream is only available after it,
        /// and Close comes last. Returns the whole signed PDF as bytes.
        /// </summary>
        private byte[] PdfSigner(PdfReader reader, bool visible, bool isShowImageStatus, string reason, string location, string contact, bool detached)
        {
            using (MemoryStream memoryStream = new MemoryStream())
            {
                // Append mode writes the signature as an incremental update, so earlier revisions
                // and signatures stay byte-identical; '\0' keeps the original PDF version.
                PdfStamper stamper = PdfStamper.CreateSignature(reader, memoryStream, '\0', null, true);

                // Index 0 of this chain is treated as the signer: its CN fills the labels and the
                // dictionary Name.
                Org.BouncyCastle.X509.X509Certificate[] chain = CertUtils.GetChainBouncyCastleCertificate(x509Cert2);

                PdfSignatureAppearance signatureAppearance = stamper.SignatureAppearance;
                // Identity-H encoding with embedding lets the Times TrueType font render the
                // Vietnamese diacritics in the labels; the font file is read from a fixed Windows
                // path.
                iTextSharp.text.Font font = FontFactory.GetFont("C:/WINDOWS/Fonts/times.ttf",BaseFont.IDENTITY_H, true);
                font.Size = sigFontSize;
                font.Color = new iTextSharp.text.BaseColor(sigFontColor.Red, sigFontColor.Green, sigFontColor.Blue);
                signatureAppearance.Layer2Font = font;
                signatureAppearance.Acro6Layers = !isShowImageStatus;
                // This timestamp feeds the dictionary's Date. The drawn labels call DateTime.Now
                // again, so they can differ by the time signing takes.
                signatureAppearance.SignDate = System.DateTime.Now;
                if (reason != null)
                {
                    signatureAppearance.Reason = reason;
                }
                if (location != null)
                {
                    signatureAppearance.Location = location;
                }
                if (contact != null)
                {
                    signatureAppearance.Contact = contact;
                }
                
                // No private key goes to iText: the chain only informs the appearance, and the
                // signature bytes come from SignMsg later.
                signatureAppearance.SetCrypto(null, chain, null, null);
                signatureAppearance.CertificationLevel = (int)certify;   
                detached = false;

                PdfSignature dic;
                // With detached false, the dictionary uses the adbe.pkcs7.sha1 sub-filter, whose
                // CMS blob carries the SHA-1 digest of the byte ranges as its content.
                if(detached)
                    dic = new PdfSignature(PdfName.AdobePpklite, PdfName.AdbePkcs7Detached);
                else
                    dic = new PdfSignature(PdfName.AdobePpkms, PdfName.AdbePkcs7Sha1);
                // Reason, location and contact reach the dictionary in all three branches; the
                // visible branches also draw them as labels.
                if (visible)
                {
                    signatureAppearance.SetVisibleSignature(new Rectangle(sigX, sigY, sigX + sigW, sigY + sigH), sigPage, null);

                    // With an image, text is drawn by hand into layer 2 next to the picture;
                    // without one, iText lays out Layer2Text itself.
                    if (imagePath != null && imagePath != string.Empty)
                    {
                        iTextSharp.text.Image img = iTextSharp.text.Image.GetInstance(imagePath);

                        float imgWidth = CalculateImageWidth(img.Width, img.Height, sigH);

                        img.SetAbsolutePosition(0, 0);
                        // ScaleToFit keeps the aspect ratio within imgWidth by sigH, so
                        // ScaledHeight is at most sigH and serves as the top from which the text
                        // lines step down.
                        img.ScaleToFit(imgWidth, sigH);

                        signatureAppearance.GetLayer(2).AddImage(img);

                        // Text operators are valid only between BeginText and EndText, and fill
                        // colour and font must be set before the first ShowTextAligned.
                        signatureAppearance.GetLayer(2).BeginText();
                        signatureAppearance.GetLayer(2).SetRgbColorFill(sigFontColor.Red, sigFontColor.Green, sigFontColor.Blue);
                        signatureAppearance.GetLayer(2).SetFontAndSize(font.BaseFont, sigFontSize);

                        // Lines start sigFontSize to the right of the image and step down by
                        // sigFontSize from its top. With sigH 50, a 100-wide image and size 6, the
                        // baselines fall at y 44, 38, 32, 26 and 20, with x 106. Each line keeps a
                        // fixed slot, so a null reason leaves the third line empty.
                        signatureAppearance.GetLayer(2).ShowTextAligned(Element.ALIGN_LEFT, "Ký bởi : " + PdfPkcs7.GetSubjectFields(chain[0]).GetField("CN").ToString(), imgWidth + sigFontSize, img.ScaledHeight - sigFontSize, 0);
                        signatureAppearance.GetLayer(2).ShowTextAligned(Element.ALIGN_LEFT, "Ký ngày : " + System.DateTime.Now, imgWidth + sigFontSize, img.ScaledHeight - 2 * sigFontSize, 0);
                        if (signatureAppearance.Reason != null)
                        {
                            dic.Reason = signatureAppearance.Reason;
                            signatureAppearance.GetLayer(2).ShowTextAligned(Element.ALIGN_LEFT, "Lý do : " + signatureAppearance.Reason, imgWidth + sigFontSize, img.ScaledHeight - 3 * sigFontSize, 0);
                        }
                        if (signatureAppearance.Location != null)
                        {
                            dic.Location = signatureAppearance.Location;
                            signatureAppearance.GetLayer(2).ShowTextAligned(Element.ALIGN_LEFT, "Địa chỉ : " + signatureAppearance.Location, imgWidth + sigFontSize, img.ScaledHeight - 4 * sigFontSize, 0);
                        }
                        if (signatureAppearance.Contact != null)
                        {
                            dic.Contact = signatureAppearance.Contact;
                            signatureAppearance.GetLayer(2).ShowTextAligned(Element.ALIGN_LEFT, "Liên hệ : " + signatureAppearance.Contact, imgWidth + sigFontSize, img.ScaledHeight - 5 * sigFontSize, 0);
                        }
                       
                        signatureAppearance.GetLayer(2).EndText();
                    }
                    else
                    {
                        // Builds newline-separated lines that iText fits into the box as layer 2
                        // text, styled by Layer2Font.
                        StringBuilder layer2 = new StringBuilder();
                        layer2.Append("Ký bởi : " + PdfPkcs7.GetSubjectFields(chain[0]).GetField("CN").ToString());
                        layer2.Append("\nKý ngày : " + System.DateTime.Now);
                        if (signatureAppearance.Reason != null)
                        {
                            dic.Reason = signatureAppearance.Reason;
                            layer2.Append("\nLý do : " + signatureAppearance.Reason);
                        }
                        if (signatureAppearance.Location != null)
                        {
                            dic.Location = signatureAppearance.Location;
                            layer2.Append("\nĐịa chỉ : " + signatureAppearance.Location);
                        }
                        if (signatureAppearance.Contact != null)
                        {
                            dic.Contact = signatureAppearance.Contact;
                            layer2.Append("\nLiên hệ : " + signatureAppearance.Contact);
                        }

                        signatureAppearance.Layer2Text = layer2.ToString();
                    }
                }
                else
                {
                    if (signatureAppearance.Reason != null)
                        dic.Reason = signatureAppearance.Reason;
                    if (signatureAppearance.Location != null)
                        dic.Location = signatureAppearance.Location;
                    if (signatureAppearance.Contact != null)
                        dic.Contact = signatureAppearance.Contact;
                }

                // Name and Date go into the dictionary in every branch; Name is the CN of
                // chain[0].
                dic.Date = new PdfDate(signatureAppearance.SignDate);
                dic.Name = PdfPkcs7.GetSubjectFields(chain[0]).GetField("CN");
                signatureAppearance.CryptoDictionary = dic;
                
                // Bytes reserved for the encoded CMS blob. The exclusion is 8000 * 2 + 2 = 16002
                // characters because /Contents is written as hex, two digits per byte, inside
                // angle brackets.
                int estimatedSize = 8000;

                NullValueDictionary<PdfName, int> exclusion = new NullValueDictionary<PdfName, int>();
                exclusion.Add(PdfName.Contents, estimatedSize * 2 + 2);
                // PreClose writes the document with that gap and fixes the byte ranges, so
                // RangeStream then covers everything except /Contents.
                signatureAppearance.PreClose(exclusion);

                // Uses the same detached value that picked the sub-filter, so the signed content
                // matches what the dictionary declares.
                byte[] msg = GetMsgToSign(signatureAppearance.RangeStream, detached);
                sigTimeStamp = false;
                byte[] pk;
                if (sigTimeStamp)
                {
                    pk = null;
                }
                else
                    pk = SignMsg(msg, x509Cert2, detached);

                // The CMS blob is zero-padded to the reserved 8000 bytes; a longer blob makes
                // Array.Copy throw.
                byte[] paddedSig = new byte[estimatedSize];
                Array.Copy(pk, 0, paddedSig, 0, pk.Length);

                PdfDictionary dic2 = new PdfDictionary();
                // Hex writing matches the hex-sized gap. Close replaces the placeholder with this
                // value and finishes the file in memoryStream.
                dic2.Put(PdfName.Contents, new PdfString(paddedSig).SetHexWriting(true));


                signatureAppearance.Close(dic2);

                return memoryStream.ToArray();
            }
        }
        #region [ Helper methods for working with BouncyCastle ]
        /// <summary>
        /// Converts the .NET chain of a certificate into BouncyCastle objects in the same order,
        /// leaf first.
        /// </summary>
        private static Org.BouncyCastle.X509.X509Certificate[] GetChainBouncyCastleCertificate(X509Certificate2 certificate)
        {
            try
            {
                X509Certificate2[] tempX509Cert2 = GetChainCertificate(certificate);

                Org.BouncyCastle.X509.X509Certificate[] chain = new Org.BouncyCastle.X509.X509Certificate[tempX509Cert2.Length];

                int index = 0;
                foreach (X509Certificate2 cert in tempX509Cert2)
                {
                    chain[index++] = ToX509BouncyCastleCertificate(cert);
                }
                return chain;

            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Get certificate chain
        /// </summary>
        /// <param name="certificate"></param>
        /// <returns></returns>
        private static X509Certificate2[] GetChainCertificate(X509Certificate2 certificate)
        {
            if (certificate == null)
            {
                throw new ArgumentException("Certificate is null.", "Certificate");
            }
            X509Chain chain = new X509Chain();
            // ChainElements runs from the given certificate toward the root, so element 0 is the
            // input. The array holds whatever Build assembled, whether or not validation
            // succeeded.
            chain.Build(certificate);
            X509Certificate2[] x509Cert2;
            X509ChainElementCollection ChainElements = chain.ChainElements;
            x509Cert2 = new X509Certificate2[chain.ChainElements.Count];
            int index = 0;
            foreach (X509ChainElement element in ChainElements)
            {
                x509Cert2[index++] = element.Certificate;
            }
            return x509Cert2;
        }

        private static Org.BouncyCastle.X509.X509Certificate ToX509BouncyCastleCertificate(X509Certificate2 x509Certificate2)
        {
            if (x509Certificate2 == null)
            {
                throw new ArgumentException("X509Certificate input is null.", "x509Certificate2");
            }

            X509CertificateParser certificateParser = new X509CertificateParser();
            // Re-parses the certificate's DER bytes into a new BouncyCastle object.
            return certificateParser.ReadCertificate(x509Certificate2.RawData);
        }
        /// <summary>
        /// Method for retrieving the OCSP URL from a Certificate using BouncyCastle
        /// </summary>
        /// <param name="certificate"></param>
        /// <returns></returns>
        private static List<String> GetOcspUrl(X509Certificate2 certificate)
        {
            if (certificate == null) { throw new ArgumentException("Parameter is null.", "certificate"); }
            // Returns null when the certificate has no Authority Information Access extension, and
            // an empty list when it has one without OCSP entries. A null certificate throws
            // ArgumentException before the try, so that exception is not wrapped.
            List<String> url = new List<String>();
            try
            {
                Asn1Object object1 = GetExtensionValue(certificate, X509Extensions.AuthorityInfoAccess.Id);
                if (object1 == null)
                {
                    return null;
                }

                Asn1Sequence accessDescriptions = (Asn1Sequence)object1;
                IEnumerator elements = accessDescriptions.GetEnumerator();
                while (elements.MoveNext())
                {
                    // Each AccessDescription is a SEQUENCE of an access-method OID and a
                    // GeneralName location; only id-ad-ocsp entries are kept.
                    Asn1Sequence accessDescription = (Asn1Sequence)elements.Current;

                    DerObjectIdentifier locationOID = (DerObjectIdentifier)accessDescription[0];
                    if (locationOID.Id.Equals(X509ObjectIdentifiers.IdADOcsp.Id))
                    {
                        // This is an OCSP url
                        Asn1TaggedObject taggedObject = (Asn1TaggedObject)accessDescription[1];
                        GeneralName name = GeneralName.GetInstance(taggedObject);
                        // The location is read as an IA5String, as for a URI. Any other name form,
                        // or any failed cast above, ends in a BaseException wrapping the cause.
                        url.Add(DerIA5String.GetInstance(name.Name).GetString());
                    }
                }
            }
            catch (Exception ex)
            {
                throw new BaseException("Error parsing Authority Information Access.", ex);
            }

            return url;
        }

        /// <summary>
        /// Method for retrieving the OCSP URL from a Certificate using BouncyCastle
        /// </summary>
        /// <param name="certificate"></param>
        /// <returns></returns>
        private static List<String> GetOcspUrl(Org.BouncyCastle.X509.X509Certificate certificate)
        {
            if (certificate == null) { throw new ArgumentNullException("certificate", "Parameter is null."); }

            try
            {
                // Converts through CertUtils and reuses the .NET overload, so that overload's null
                // and empty-list results apply here too.
                return GetOcspUrl(CertUtils.ToX509Certificate2(certificate));
            }
            catch
            {
                throw;
            }
        }
        #endregion
        #endregion
        #region get Certificate
        private static X509Certificate2 GetCertFromPdfSignature()
        {
           try
            {
               
            }
           catch (Exception ex)
            {
                throw ex;
            }
            return null;

        }
        #endregion
        #region Verify Pdf
        /// <summary>
        /// Returns true only if every signature passes its CMS check and its certificates chain to
        /// a root in the current user's Root store at its signing date.
        /// </summary>
        private bool verifyPdf(byte[] signedData)
        {
            if (signedData == null) { throw new System.ArgumentException("Parameter is null.", "signedData"); }
            bool isVerify = false;
            // Only the current user's Root store supplies the trusted certificates passed to
            // VerifyCertificates.
            X509Store x509Store = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
            x509Store.Open(OpenFlags.ReadOnly);
            // A copy: Mono empties the store's own collection when the store closes.
            X509Certificate2Collection certCollection = new X509Certificate2Collection(x509Store.Certificates);
            x509Store.Close();
            Console.Out.WriteLine("There are " + certCollection.Count + " certificates in the Windows certificate store");
            X509CertificateParser parser = new Org.BouncyCastle.X509.X509CertificateParser();
            List<Org.BouncyCastle.X509.X509Certificate> certs = new List<Org.BouncyCastle.X509.X509Certificate>();
            foreach (X509Certificate2 cert in certCollection)
            {
                // Each trusted root is converted to BouncyCastle form, which
                // PdfPkcs7.VerifyCertificates takes.
                Org.BouncyCastle.X509.X509Certificate certificate = parser.ReadCertificate(cert.GetRawCertData());
                certs.Add(certificate);
            }
            PdfReader reader = new PdfReader(signedData);
            AcroFields af = reader.AcroFields;
            IList<string> names = af.GetSignatureNames();
            // For k == 0 the combined check below discards the initial false, and each later
            // signature is ANDed into the result. With two signatures where only the second fails,
            // isVerify ends false.
            for (int k = 0; k < names.Count; ++k)
            {
                
                string name = names[k];
                Console.Out.WriteLine("Signature name: " + name);
                Console.Out.WriteLine("Signature covers whole document: " + af.SignatureCoversWholeDocument(name));
                Console.Out.WriteLine("Document revision: " + af.GetRevision(name) + " of " + af.TotalRevisions);
                // VerifySignature parses the CMS blob; its Verify recomputes the digest over the
                // byte ranges that signature covers.
                PdfPkcs7 pk = af.VerifySignature(name);
                // The signing date stored in the signature is the time at which certificate
                // validity is judged.
                DateTime dt = pk.SignDate;
                Console.Out.WriteLine("Subject: " + PdfPkcs7.GetSubjectFields(pk.SigningCertificate).GetField("CN"));
                // The signer's certificate must be valid at the signing date and issued by a trusted root.
                isVerify = (k == 0 || isVerify) && pk.Verify() && PdfPkcs7.VerifyCertificates(pk.Certificates, certs, null, dt) == null;
                // Verify runs a second time for this report; a false result is printed as
                // modified.
                Console.Out.WriteLine("Document modified: " + !pk.Verify());

            }
            // With no signature names the loop never runs and the initial false is returned.
            return isVerify;
        }
        #endregion
        /// <summary>
        /// Unlike PdfSigner, this passes the private key to iText so iText signs internally, using
        /// the WincerSigned filter.
        /// </summary>
        static void SetSigCryptoFromCipherParam(PdfSignatureAppearance sigAppearance, ICipherParameters key, Org.BouncyCastle.X509.X509Certificate[] chain)
        {
            sigAppearance.SetCrypto(key, chain, null, PdfSignatureAppearance.WincerSigned);
        }
        static void SetSigText(PdfSignatureAppearance sigAppearance, IList<Org.BouncyCastle.X509.X509Certificate> chain)
        {
            // Retrieve the path for the Fonts folder on the System drive
            DirectoryInfo systemDir = Directory.GetParent(Environment.GetFolderPath(Environment.SpecialFolder.System));
            // The Fonts folder is taken as a sibling of the System folder; for example,
            // C:\Windows\System32 gives C:\Windows\Fonts.
            string fontPath = System.IO.Path.Combine(systemDir.FullName, "Fonts");

            // Create the font using one of the true type font files
            BaseFont timesFont = BaseFont.CreateFont(fontPath + "\\times.ttf", "Identity-H", true);
            BaseFont arialFont = BaseFont.CreateFont(fontPath + "\\arial.ttf", "Identity-H", true);

            // Sets sign information
            sigAppearance.SignDate = System.DateTime.Now;

            // Set font for drawing the sig text
            string signerName = PdfPkcs7.GetSubjectFields(chain[0]).GetField("CN");
            // Reads back the SignDate just set, so the label shows the same time as the signature.
            DateTime signingTime = sigAppearance.SignDate;
            // Produces two lines: the signer's CN, then the time as dd/MM/yyyy HH:mm:ss.
            sigAppearance.Layer2Text = String.Format(SigTextFormat, signerName, signingTime);
            sigAppearance.Layer2Font = new iTextSharp.text.Font(arialFont);
        }
        /// <summary>
        /// Places a 210 by 25 box on page 1 at x 20 and raises y by 45 for every five earlier
        /// signatures. Integer division makes counts 0 to 4 give y 0; a count of 7 gives 7 / 5 = 1,
        /// so the box spans (20, 45) to (230, 70).
        /// </summary>
        static void SetSigPosition(PdfSignatureAppearance sigAppearance, int oldSigCount)
        {
            float rectWidth = 210;
            float rectHeight = 25;

            // Position the signature
            float posLLx = 20;
            float posLLy = 45 * (oldSigCount / 5);
            float posURx = posLLx + rectWidth;
            float posURy = posLLy + rectHeight;
            // Sets the position on the first page
            sigAppearance.SetVisibleSignature(new Rectangle(posLLx, posLLy, posURx, posURy), 1, null);
        }

        #region ISignature Members
        /// <summary>
        /// Ký dữ liệu
        /// </summary>
        /// <param name="dataToSign">Dữ liệu cần ký</param>
        /// <returns></returns>
        public byte[] Sign(byte[] dataToSign)
        {
            byte[] result = null;
            // Empty input throws the same way as null input.
            if (dataToSign == null || dataToSign.Length == 0)
            {
                throw new System.ArgumentException("dataToSign is null.", "dataToSign");
            }
            // Without a certificate, one is loaded from the personal store; if that still yields
            // none, signing stops with ArgumentException.
            if (x509Cert2 == null)
            {
                loadCertificate();
                if (x509Cert2 == null)
                {
                    throw new System.ArgumentException("No certificate to sign.", "x509Cert2");
                }
            }

            PdfReader reader = new PdfReader(dataToSign);
            // SignatureType only picks the detached flag handed to PdfSigner: Hashed passes true,
            // Detached passes false.
            if (SignatureType.Equals(PdfSignatureType.Hashed))
            {
                result = PdfSigner(reader, visible, isShowImageStatus, reason, location, contact, true);
            }
            else
            {
                result = PdfSigner(reader, visible, isShowImageStatus, reason, location, contact, false);
            }
            // Runs only when PdfSigner returns; an exception leaves the certificate in place for
            // the next call.
            freeX509Cert2();
            return result;
        }
        /// <summary>
        /// Ký dữ liệu sử dụng chứng chỉ х509
        /// </summary>
        /// <param name="dataToSign">Dữ liệu cần ký</param>
        /// <param name="x509Cert2">Chứng chỉ</param>
        /// <returns>Dữ liệu ký</returns>
        public byte[] Sign(byte[] dataToSign, X509Certificate2 x509Cert2)
        {
            // Without the PDF licence rule, this returns the bytes of "-1" instead of a PDF, so
            // callers have to check for that marker.
            if (!LicenseKey.rulePDF) 
            {
                return Encoding.Default.GetBytes("-1");
            }
            byte[] result = null;
            if (dataToSign == null || dataToSign.Length == 0)
            {
                throw new System.ArgumentException("dataToSign is null.", "dataToSign");
            }
            // A null certificate throws here; unlike the one-argument Sign, nothing is loaded from
            // the store.
            if (x509Cert2 == null)
            {
                throw new System.ArgumentException("No certificate to sign data.", "x509Cert2");
            }
            try
            {
                // The argument replaces the shared field that PdfSigner reads, and is cleared
                // again after signing.
                this.x509Cert2 = x509Cert2;
                PdfReader reader = new PdfReader(dataToSign);
                if (SignatureType.Equals(PdfSignatureType.Hashed))
                {
                    result = PdfSigner(reader, visible, isShowImageStatus, reason, location, contact, true);
                }
                else
                {
                    result = PdfSigner(reader,visible, isShowImageStatus, reason, location, contact, false);
                }
                freeX509Cert2();
            }
            catch (System.Exception ex)
            {
                throw ex;
            }
            return result;
        }

        /// <summary>
        /// Kiem tra xac thuc chu ky trong tai lieu PDF.
        /// </summary>
        /// <param name="dataToVerify">Du lieu can verify</param>
        /// <returns>TRUE neu verify thanh cong, FALSE neu false</returns>
        /// 
        public bool Verify(byte[] dataToVerify)
        {
            // Without the licence rule the result is false, the same as a failed verification.
            if (!LicenseKey.rulePDF) 
            {
                return false; 
            }
            if (dataToVerify == null || dataToVerify.Length == 0)
            {
                throw new System.ArgumentException("No data to verify.", "dataToVerify");
            }
            return verifyPdf(dataToVerify);
        }
        #endregion
        #region PdfSignatureType enum
        /// <summary>
        /// Chooses the detached flag that Sign passes to PdfSigner; Hashed is the field default.
        /// </summary>
        public enum PdfSignatureType
        {
            Hashed=0,
            Detached=1
        }
        #endregion
    }
}
