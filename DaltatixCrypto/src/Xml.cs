/*
 * Signs XML with a certificate's private key in detached, enveloped or enveloping form, checks XML
 * signatures against their embedded certificates, and encrypts or decrypts single XML elements
 * with a certificate. The signing certificate is shared state: loadCertificate or Sign(data,
 * certificate) stores it, and Sign(byte[]) and SignByte use whatever is stored. Both Sign
 * overloads decode the input as UTF-8 XML, pick SignDetached, SignEnveloped or SignEnveloping from
 * SignatureType, and return the result as UTF-8 bytes. Verification uses the last Signature
 * element and the X.509 certificates in its KeyInfo; the byte-level Encrypt and Decrypt of the
 * interface throw NotSupportedException.
 */
using System;
using System.Linq;
using System.Text;
using System.Xml;
using System.Security.Cryptography.Xml;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using Daltatix.Crypto.Utils;
using Daltatix.Crypto.Crypto;
namespace Daltatix.Crypto
{
    public class Xml : ICrypto, ISignature
    {
        #region type signature

        /// <summary>
        /// Type of default encoding
        /// </summary>
        public enum Encodings
        {
            /// <summary>
            /// ASCII encoding
            /// </summary>
            AsciiEncoding = 0,

            /// <summary>
            /// UTF8 encoding
            /// </summary>
            Utf8Encoding,

            /// <summary>
            /// UTF7 encoding
            /// </summary>
            Utf7Encoding,

            /// <summary>
            /// UTF32 encoding
            /// </summary>
            Utf32Encoding,

            /// <summary>
            /// UNICODE encoding
            /// </summary>
            UnicodeEncoding
        }

        #endregion

        #region members

        // Default member...
        private Encodings _Encodings = Encodings.Utf8Encoding;
        /// <summary>
        /// The reference URI used for detached signing; only SignDetached reads it, through
        /// UriString.
        /// </summary>
        private string _UriString = "http://www.microsoft.com";

        /// <summary>
        /// Enveloped is the default, so Sign uses SignEnveloped unless SignatureType is changed.
        /// </summary>
        private XmlSignatureType _SignatureType = XmlSignatureType.Enveloped;
        private bool timeStamp = false;
        /// <summary>
        /// XmlSignatureType Enveloping, Enveloped or Detached...
        /// </summary>
        public enum XmlSignatureType
        {
            /// <summary>
            /// Signature type Enveloped
            /// </summary>
            Enveloped = 0,

            /// <summary>
            /// Signature type Enveloping
            /// </summary>
            Enveloping,

            /// <summary>
            /// Signature type Detached
            /// </summary>
            Detached
        }

        /// <summary>
        /// Chooses between embedding the whole certificate and only its RSA public key for detached
        /// and enveloping signatures; enveloped signatures always embed the certificate.
        /// </summary>
        public bool IsAttachX509CertToSignature
        {
            get { return isAttachX509CertToSignature; }
            set { isAttachX509CertToSignature = value; }
        }

        private bool isAttachX509CertToSignature = true;

        #endregion

        #region propertys

        public string Id
        {
            set { this.id = value; }
        }
        /// <summary>
        /// Becomes the Id of the enveloping DataObject and the fragment of its reference, so the
        /// default yields a reference to #NodeToSign.
        /// </summary>
        private string id = "NodeToSign";

        /// <summary>
        /// Uri if use signature detached...
        /// </summary>
        public string UriString
        {
            set { this._UriString = value; }
        }

        /// <summary>
        /// Encoings help for return xml data...
        /// </summary>
        public Encodings Encodings1
        {
            set { this._Encodings = value; }
            get { return this._Encodings; }
        }

        /// <summary>
        /// set value SignatureType
        /// </summary>
        public XmlSignatureType SignatureType
        {
            get { return this._SignatureType; }
            set { this._SignatureType = value; }
        }
        /// <summary>
        /// Sets the X509Certificate2 when using XML...
        /// </summary>
        private X509Certificate2 x509Cert2;

        private X509Certificate2 X509Cert2
        {
            get { return x509Cert2; }
            set { x509Cert2 = value; }
        }

        public bool TimeStamp
        {

            get { return timeStamp; }
            set { timeStamp = value; }
        }

        /// <summary>
        /// XPath of the node that receives the enveloped signature; when null the signature goes
        /// under the root, and an XPath matching nothing makes the append throw
        /// NullReferenceException.
        /// </summary>
        public string tagSaveResult { get; set; }
        /// <summary>
        /// Together with idTagSigning, switches SignEnveloped to SignedXmlWithId and to a reference
        /// on one element instead of the whole document; both must be non-null.
        /// </summary>
        public string tagSigning { get; set; }
        /// <summary>
        /// The id the enveloped reference points to, as #id, when tagSigning is also set.
        /// </summary>
        public string idTagSigning { get; set; }

        #endregion
        /// <summary>
        /// Stores whatever CertUtils.LoadCertificate returns for the personal (My) store as the
        /// signing certificate used by later Sign calls.
        /// </summary>
        public void loadCertificate()
        {
            x509Cert2 = CertUtils.LoadCertificate(StoreName.My);
        }

        /// <summary>
        /// Replaces the stored signing certificate with the one CertUtils finds for this serial
        /// number.
        /// </summary>
        public void loadCertificate(string serialNumber)
        {
            x509Cert2 = CertUtils.LoadCertBySerialnumber(serialNumber);
        }
        private void freeX509Cert2()
        {
            x509Cert2 = null;
        }

        #region Signature

        /// <summary>
        /// ký kiểu detached...
        /// </summary>
        /// <param name="xmlDoc"></param>
        /// <param name="URIString"></param>
        /// <returns></returns>
        private XmlDocument SignDetached(XmlDocument xmlDoc, string URIString)
        {
            // No document is passed, so the digest covers the resource named by URIString rather
            // than xmlDoc.
            SignedXml signedXml = new SignedXml();
            // Signing needs a certificate with an accessible private key; the stored certificate
            // must be set first.
            signedXml.SigningKey = x509Cert2.PrivateKey;
            //define a Reference object
            var reference = new Reference();
            reference.Uri = URIString;

            signedXml.AddReference(reference);
            //add the public key to allow the recipient to validate the digital signature (ds:keyInfo element)
            var clause = new KeyInfo();
            if (IsAttachX509CertToSignature)
            {
                clause.AddClause(new KeyInfoX509Data(x509Cert2));
            }
            else
            {
                clause.AddClause(new RSAKeyValue((RSA)x509Cert2.PublicKey.Key));
            }
            signedXml.KeyInfo = clause;
            //compute signature
            signedXml.ComputeSignature();
            //get the Xml representation of the signature and save it to an Xmlelement object.
            var xmlDigitalSignature = signedXml.GetXml();

            //append the element to the Xml document.
            XmlDocument xmlSigned = new XmlDocument();
            // The returned document holds only the Signature element; the copy appended to xmlDoc
            // on the next line is not part of what Sign returns.
            xmlSigned.LoadXml(xmlDigitalSignature.OuterXml);
            xmlDoc.DocumentElement.AppendChild(xmlDoc.ImportNode(xmlDigitalSignature, true));
            return xmlSigned;
        }

        /// <summary>
        /// ký kiểu  enveloped...
        /// </summary>
        /// <param name="xmlDoc"></param>
        /// <returns></returns>
        private XmlDocument SignEnveloped(XmlDocument xmlDoc)
        {
            try
            {
                SignedXml signedXml;
                if (tagSigning != null && idTagSigning != null)
                {
                    // SignedXmlWithId receives the tag name so that the #id reference below can be
                    // resolved to that element.
                    signedXml = new SignedXmlWithId(xmlDoc, tagSigning);
                }
                else
                {
                    signedXml = new SignedXml(xmlDoc);
                }

                // If the private key is not an RSACryptoServiceProvider, the as cast leaves
                // SigningKey null and signature computation fails.
                signedXml.SigningKey = x509Cert2.PrivateKey as RSACryptoServiceProvider;



                // Signatures use RSA with SHA-1, and both references below use SHA-1 digests as
                // well.
                signedXml.SignedInfo.SignatureMethod = "http://www.w3.org/2000/09/xmldsig#rsa-sha1";


                Reference reference = new Reference();




                if (tagSigning != null && idTagSigning != null)
                {
                    reference.Uri = "#" + this.idTagSigning;
                }
                else
                {
                    // An empty URI covers the whole document, with the enveloped transform
                    // removing the signature from its own digest.
                    reference.Uri = "";
                }

                reference.DigestMethod = "http://www.w3.org/2000/09/xmldsig#sha1";

                XmlDsigEnvelopedSignatureTransform env = new XmlDsigEnvelopedSignatureTransform();
                reference.AddTransform(env);
                // The digest is left empty here and filled in when the signature is computed.
                reference.DigestValue = null;

                signedXml.AddReference(reference);



                var xmlKeyInfoData = new KeyInfoX509Data(x509Cert2);
                xmlKeyInfoData.AddSubjectName(x509Cert2.Subject);

                KeyInfo clause = new KeyInfo();

                clause.AddClause(xmlKeyInfoData);

                signedXml.KeyInfo = clause;
                DataObject dataObject = new DataObject();
                dataObject.Id = "Timestamp";

                // Local time to the second without a time-zone offset; the value goes into
                // SigningTime below.
                string timeSigning = DateTime.Now.ToString(@"yyyy-MM-ddTHH:mm:ss");

                string signingProperties = "<SignatureProperties> <SignatureProperty Target=\"\"> <SigningTime>" + timeSigning + "</SigningTime> </SignatureProperty> </SignatureProperties>";

                XmlDocument myXmlDoc = new XmlDocument();
                myXmlDoc.LoadXml(signingProperties);

                //Add an additional reference for a custom timestamp
                Reference refDate = new Reference();

                // The second reference points at the Timestamp object added below, so the signing
                // time is covered by the signature and cannot be changed without breaking it.
                refDate.Uri = "#Timestamp";
                refDate.DigestMethod = "http://www.w3.org/2000/09/xmldsig#sha1";
                refDate.DigestValue = null;
                signedXml.AddReference(refDate);

                XmlNode recv = myXmlDoc.DocumentElement;

                XmlNodeList properties = recv.SelectNodes("//SignatureProperties");
                // The whole SignatureProperties element becomes the content of the Timestamp
                // object inside the signature.
                dataObject.Data = properties;
                signedXml.AddObject(dataObject);

                signedXml.ComputeSignature();

                XmlElement xmlDigitalSignature = signedXml.GetXml();

                //append the element to the Xml document.
                if (tagSaveResult == null)
                {
                    xmlDoc.DocumentElement.AppendChild(xmlDoc.ImportNode(xmlDigitalSignature, true));
                }
                else
                {
                    xmlDoc.SelectSingleNode(tagSaveResult).AppendChild(xmlDoc.ImportNode(xmlDigitalSignature, true));
                }





                return xmlDoc;
            }
            catch (Exception ex)
            {
                // Rethrowing with throw ex resets the stack trace to this line.
                throw ex;
            }
        }

        /// <summary>
        /// ký kiểu enveloping ...
        /// </summary>
        /// <param name="xmlDoc"></param>
        /// <param name="uriReference"></param>
        /// <returns></returns>
        private XmlDocument SignEnveloping(XmlDocument xmlDoc, string uriReference)
        {
            // The original nodes are moved into a DataObject inside the signature, so the result
            // is a Signature element that carries the data itself.
            var signedXml = new SignedXml(xmlDoc);
            signedXml.SigningKey = x509Cert2.PrivateKey as RSACryptoServiceProvider;

            var xmlDataObject = new DataObject();
            xmlDataObject.Data = xmlDoc.ChildNodes;
            xmlDataObject.Id = uriReference;

            var reference = new Reference();
            // The reference uses the DataObject's Id as a fragment, for example #NodeToSign with
            // the default id.
            reference.Uri = "#" + uriReference;
            signedXml.AddObject(xmlDataObject);
            signedXml.AddReference(reference);

            //add the public key to allow the recipient to validate the digital signature (ds:keyInfo element)
            var clause = new KeyInfo();
            if (IsAttachX509CertToSignature)
            {
                clause.AddClause(new KeyInfoX509Data(x509Cert2));
            }
            else
            {
                clause.AddClause(new RSAKeyValue((RSA)x509Cert2.PublicKey.Key));
            }

            signedXml.KeyInfo = clause;

            signedXml.ComputeSignature();

            //get the Xml representation of the signature and save it to an Xmlelement objectss.
            var xmlDigitalSignature = signedXml.GetXml();
            XmlDocument xmlSigned = new XmlDocument();
            xmlSigned.LoadXml(xmlDigitalSignature.OuterXml);
            // Only this new document is returned; xmlDoc is not given the signature.
            return xmlSigned;


        }
        #endregion

        #region encrypted

        /// <summary>
        /// Encrypt data...
        /// </summary>
        /// <param name="Doc"></param>
        /// <param name="ElementToEncrypt"></param>
        /// <param name="Cert"></param>
        /// <returns></returns>
        public static string Encrypt(XmlDocument Doc, string ElementToEncrypt, X509Certificate2 Cert)
        {
            //  Check the arguments...
            if (Doc == null)
                throw new ArgumentNullException("Doc");
            if (ElementToEncrypt == null)
                throw new ArgumentNullException("ElementToEncrypt");
            if (Cert == null)
                throw new ArgumentNullException("Cert");

            //////////////////////////////////////////////
            // Find the specified element in the XmlDoc object
            //  and create a new XmlElemnt object.
            //////////////////////////////////////////////
            var elementToEncrypt = Doc.GetElementsByTagName(ElementToEncrypt)[0] as XmlElement;
            // Throw an XmlException if the element was not found.
            if (elementToEncrypt == null)
            {
                throw new XmlException("The specified element was not found");
            }

            /////////////////////////////////////////////////
            // Encrypt the element using the X509Certificate2. 
            /////////////////////////////////////////////////
            var eXml = new EncryptedXml();
            // Encrypts the element with a fresh symmetric key and wraps that key for the
            // certificate's public key, so only the holder of the matching private key can decrypt
            // it.
            var encryptedElement = eXml.Encrypt(elementToEncrypt, Cert);

            ////////////////////////////////////////////////
            // Replace the element from the original XmlDocument
            //  object with the EncryptedData element.
            ////////////////////////////////////////////////
            EncryptedXml.ReplaceElement(elementToEncrypt, encryptedElement, false);
            // Passing false replaces the whole element, not just its content, with EncryptedData;
            // Doc is changed in place and its text is returned.
            return Doc.InnerXml;

        }

        /// <summary>
        /// Decrypt...
        /// </summary>
        /// <param name="Doc"></param>
        /// <returns></returns>
        public static string Decrypt(XmlDocument Doc)
        {
            //  Check the arguments.  
            if (Doc == null)
                throw new ArgumentNullException("Doc");
            try
            {
                // Decrypts every EncryptedData in Doc in place; EncryptedXml must be able to find
                // the matching private key, or an exception is thrown.
                EncryptedXml eXml = new EncryptedXml(Doc);
                // Decrypt the element using the X509Certificate2.
                eXml.DecryptDocument();
            }
            catch (Exception ex)
            {
                throw ex;
            }

            return Doc.InnerXml;
        }
        #endregion

        #region ISignature implement

        public byte[] Sign(byte[] dataToSign)
        {
            //Kiểm tra hạn cấp key mềm
            DateTime DATETIME_DEADLINE_KEY_SOFT = DateTime.Parse("2030-11-04T09:24:07");
            DateTime currentTime = DateTime.Now;
            if (DateTime.Compare(currentTime, DATETIME_DEADLINE_KEY_SOFT) > 0)
            {
                // Past the cutoff the method returns the ASCII bytes of "-1" instead of signed
                // XML, so callers have to check for this marker.
                return Encoding.ASCII.GetBytes("-1");
            }
            else
            {

                if (dataToSign == null || dataToSign.Length == 0)
                {
                    throw (new ArgumentException("No data to sign.", "dataToSign"));
                }
                // The certificate must have been stored earlier by loadCertificate or by the
                // two-argument Sign.
                if (x509Cert2 == null)
                {
                    throw new Exception("Certificate not found.");
                }
                try
                {
                    XmlDocument sourceToSign = new XmlDocument();
                    sourceToSign.XmlResolver = null;
                    sourceToSign.LoadXml(System.Text.Encoding.UTF8.GetString(dataToSign));
                    XmlDocument xmlSigned;

                    if (_SignatureType == XmlSignatureType.Detached)
                    {
                        xmlSigned = SignDetached(sourceToSign, _UriString);
                    }
                    else if (_SignatureType == XmlSignatureType.Enveloped)
                    {
                        xmlSigned = SignEnveloped(sourceToSign);
                    }
                    else
                    {
                        // Any SignatureType other than Detached or Enveloped takes the enveloping
                        // path, using the id set through Id.
                        xmlSigned = SignEnveloping(sourceToSign, id);
                    }
                    return System.Text.Encoding.UTF8.GetBytes(xmlSigned.OuterXml);
                }catch(Exception){
                    throw;
                }
             
            }
          
           
        }

        public byte[] SignByte( byte[] baDataToSign)
        {
            byte[] signatureBytes;
            try
            {
                // Produces a raw PKCS#1 v1.5 signature over the SHA-256 hash of the bytes, with no
                // XML around it.
                SHA256CryptoServiceProvider SHA256 = new SHA256CryptoServiceProvider();
                byte[] hashBytes = SHA256.ComputeHash(baDataToSign);
    
                // Reads the stored certificate; a missing certificate or private key raises
                // NullReferenceException, which the catch turns into the private-key message.
                AsymmetricAlgorithm privateKey = x509Cert2.PrivateKey;

                Console.WriteLine("KeyExchangeAlgorithm: " + privateKey.KeyExchangeAlgorithm);
                Console.WriteLine("KeySize: " + privateKey.KeySize);
                Console.WriteLine("SignatureAlgorithm: " + privateKey.SignatureAlgorithm);
                Console.WriteLine("xml: " + privateKey.ToXmlString(false));
                // A key of any other type makes this cast throw InvalidCastException, which is not
                // caught here.
                RSACryptoServiceProvider provider = (RSACryptoServiceProvider)privateKey;
                signatureBytes = provider.SignHash(hashBytes, CryptoConfig.MapNameToOID("SHA256"));

            }
            catch (NullReferenceException)
            {
                throw new NullReferenceException("Certificate not has private key.");
            }
            return signatureBytes;
        }

        /// <summary>
        /// Ký chuỗi byte
        /// </summary>
        /// <param name="dataToSign">Chuỗi byte</param>
        /// <param name="x509Cert">Certificate dùng để ký</param>
        /// <returns></returns>

        public byte[] Sign(byte[] dataToSign,X509Certificate2 x509Cert)
        {
            // While the static LicenseKey.ruleXML flag is false, the marker "-1" is returned in
            // the system default encoding instead of signed XML.
            if (!LicenseKey.ruleXML)
            {
                return Encoding.Default.GetBytes("-1");
            }
            if (dataToSign == null || dataToSign.Length == 0)
            {
                throw (new ArgumentException("No data to sign.", "dataToSign"));
            }
            // The certificate stays stored after this call, so later calls to Sign(byte[]) sign
            // with it too.
            this.x509Cert2 = x509Cert;
            if (x509Cert2 == null)
            {
                throw (new ArgumentException("Certificate not found.", "x509Cert"));
            }
            XmlDocument sourceToSign = new XmlDocument();
            sourceToSign.XmlResolver = null;
            sourceToSign.LoadXml(System.Text.Encoding.UTF8.GetString(dataToSign));
            XmlDocument xmlSigned;

            if (_SignatureType == XmlSignatureType.Detached)
            {
                xmlSigned = SignDetached(sourceToSign, _UriString);
            }
            else if (_SignatureType == XmlSignatureType.Enveloped)
            {
                xmlSigned = SignEnveloped(sourceToSign);
            }
            else
            {
                xmlSigned = SignEnveloping(sourceToSign, id);
            }
            return System.Text.Encoding.UTF8.GetBytes(xmlSigned.OuterXml);
        }

        /// <summary>
        /// Xác thực chữ ký dữ liệu truyền vào
        /// </summary>
        /// <param name="dataToVerify">Dữ liệu cần xác thực chữ ký</param>
        /// <returns>Trả về True nếu chữ kyý dúng, false nếu không đúng</returns>
        public bool Verify(byte[] dataToVerify)
        {
            try
            {
                if (dataToVerify == null)
                {
                    throw (new ArgumentNullException("dataToVerify", "No data to verify."));
                }

                var xmlSignedDoc = new XmlDocument();
                string str = System.Text.Encoding.UTF8.GetString(dataToVerify);
                xmlSignedDoc.XmlResolver = null;
                // Whitespace is kept because digests are computed over it; dropping it would break
                // valid signatures.
                xmlSignedDoc.PreserveWhitespace = true;
                xmlSignedDoc.LoadXml(str);

                var signedXml = new SignedXml(xmlSignedDoc);

                XmlNodeList nodeList = xmlSignedDoc.GetElementsByTagName("Signature");

                if (nodeList.Count <= 0)
                {
                    //if an empty node list is not in the check for an OASIS SAML v2 style signature
                    nodeList = xmlSignedDoc.GetElementsByTagName("ds:Signature");
                    if (nodeList.Count <= 0)
                        throw new NullReferenceException("Verification failed: No Signature was found in the document.");
                }
                // Only the last Signature element found is verified.
                signedXml.LoadXml((XmlElement)nodeList[nodeList.Count - 1]);
                // Only a certificate in KeyInfo that signed the document and chains to a trusted root counts.
                return signedXml.KeyInfo.OfType<KeyInfoX509Data>().SelectMany(d => d.Certificates.OfType<X509Certificate2>())
                    .Any(cert => signedXml.CheckSignature(cert, false));
            }
            catch (Exception ex)
            {
                // Every failure, including the missing-signature case, is rethrown as a
                // NullReferenceException that carries the original exception's full text.
                throw new NullReferenceException(ex.ToString());
            }
        }


   
        public bool Verify(byte[] dataToVerify, Encoding encoding)
        {
            // Text in another encoding is decoded and re-encoded as UTF-8, because Verify always
            // reads UTF-8; for example UTF-16 bytes become the same characters in UTF-8. Null data
            // passes through and ends in Verify's exception.
            return Verify(dataToVerify == null ? null : Encoding.UTF8.GetBytes(encoding.GetString(dataToVerify)));
        }

        #endregion


        #region ICrypto member

        /// <summary>
        /// XML content is encrypted only through the static Encrypt(XmlDocument, string,
        /// X509Certificate2); the byte form of the interface is not supported.
        /// </summary>
        public byte[] Encrypt(byte[] dataToEncrypt)
        {
            throw new NotSupportedException();
        }


        public byte[] Decrypt(byte[] dataToDecrypt)
        {
            throw new NotSupportedException();
        }


        #endregion
    }
}
