/*
 * Signs XML with an RSA key that stays on a PKCS#11 token and checks XML signatures against their
 * embedded certificates. openConnection loads the driver, opens a session on a slot with a token,
 * logs in with the password and picks up the token's certificate and keys into shared fields.
 * SignPkcs11 parses the bytes as UTF-8 XML and signs through TokenRsa, which sends each DigestInfo
 * to the token over that same session. After signing, and on failures in the connect and sign
 * paths, freePKCS11 logs out and disposes the module, so openConnection has to be called again
 * before every signing. openConnection reports failure through ErrorStatus and ErrorMessage;
 * signing and verifying throw instead.
 */
using System;
using System.Linq;
using System.Text;
using Net.Sf.Pkcs11;
using Net.Sf.Pkcs11.Objects;
using Net.Sf.Pkcs11.Wrapper;
using System.Windows.Forms;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using Daltatix.Crypto.Utils;



namespace Daltatix.Crypto
{
    public class XMLPkcs11 
    {
        /// <summary>
        /// Also exposed through X509Cert2; openConnection overwrites it with the token's
        /// certificate, TokenRsa takes the public key from it, and the signature's KeyInfo embeds
        /// it.
        /// </summary>
        public  X509Certificate2 _x509Certificate = null;
        /// <summary>
        /// 0 means success and -1 failure; only openConnection and CheckPkcs11Dll_OpenModule set
        /// it.
        /// </summary>
        private int _errorStatus = 0;
        private string _errorMessage = "";
        private bool _isLoaded = false;
        /// <summary>
        /// Loaded by CheckPkcs11Dll_OpenModule and disposed by freePKCS11; the reference itself is
        /// kept after disposal.
        /// </summary>
        private Module pkcs11Module = null;
        /// <summary>
        /// Holds the last private-key object the search returned; signing needs it, so it is set
        /// only after a login with a non-empty password.
        /// </summary>
        private RSAPrivateKey rsaPrivateKey;
        /// <summary>
        /// Shared by openConnection, TokenRsa and freePKCS11; signing runs on this logged-in
        /// session.
        /// </summary>
        private Session session;
        private string passWord { get; set; }
        /// <summary>
        /// Taken from the token's mechanism list; TokenRsa builds its own CKM.RSA_PKCS mechanism
        /// and does not read this one.
        /// </summary>
        private Mechanism mechanism;
        private RSAPublicKey rsaPublicKey;
        private SecretKey secretKey;
        private string hsmDllName = "";
        public string HsmDllName
        {
            get { return hsmDllName; }
            set { hsmDllName = value; }
        }
        /// <summary>
        /// openConnection sets this to 1 before looking for the slot to use.
        /// </summary>
        private uint _slotId;
        /// <summary>
        /// Holds only slots that have a token inserted, because the slot list is requested with
        /// tokenPresent set to true.
        /// </summary>
        private Slot[] slotList;
        /// <summary>
        /// Guards both Login and Logout, so Logout is sent only after a successful login;
        /// freePKCS11 resets it to false.
        /// </summary>
        private bool isLogin = false;
        #region property PKCS
        private SecretKey SecretKey
        {
            get
            {
                return secretKey;
            }
           
        }
        private RSAPublicKey RsaPublicKey
        {
            get
            {
                return rsaPublicKey;
            }

        }
       
       
        public bool IsLogin
        {
            get
            {
                return isLogin;
            }
        }
        private Mechanism Mechanism
        {
            get
            {
                return mechanism;
            }

        }
        private RSAPrivateKey RsaPrivateKey
        {
            get
            {
                return rsaPrivateKey;
            }
        }
        private Session Session
        {
            get
            {
                return session;
            }
        }
        
        /// <summary>
        /// A caller may set this, but openConnection replaces it whenever the token holds a
        /// certificate object.
        /// </summary>
        public X509Certificate2 X509Cert2
        {
            set
            {
                _x509Certificate = value;
            }
            get
            {
                return this._x509Certificate;
            }
        }
        #endregion
        #region properties
        private string _publicKeyName = string.Empty;
        public string CertificateName
        {
            get { return _certificateName; }
            set { _certificateName = value; }
        }
        private string _privateKeyName = string.Empty;
        private string _certificateName = string.Empty;
        private string _pin = string.Empty;
        public string PrivateKeyName
        {
            get
            {
                return _privateKeyName;
            }
            set
            {
                _privateKeyName = value;
            }
        }
        public string PublicKeyName
        {
            get
            {
                return _publicKeyName;
            }
            set
            {
                _publicKeyName = value;
            }
        }
        public int ErrorStatus
        {
            get
            {
                return this._errorStatus;
            }
        }
        public string ErrorMessage
        {
            get
            {
                return this._errorMessage;
            }
        }
        public bool IsLoaded
        {
            get
            {
                return this._isLoaded;
            }
        }
        #endregion
        public XMLPkcs11()
        {
            this._errorMessage = "No Error";
            this._errorStatus = 0;
            this._isLoaded = false;
        }
        /// <summary>
        /// Returns 0 or -1 (failure details in ErrorMessage); driver-loading exceptions escape
        /// instead, because the module is opened before the try block.
        /// </summary>
        public int openConnection(string pathLib, string passWord)
        {
            // A non-zero result here means the module came back null or had no slot with a token;
            // the method then returns -1 without calling freePKCS11.
            if (CheckPkcs11Dll_OpenModule(pathLib) != 0)
            {
                return _errorStatus;
            }
            try
            {
                // The slot with id 1 is preferred; otherwise the first slot is used, and slotList
                // is known to be non-empty because the module check passed.
                _slotId = 1;
                Token token = null;
                for (int i = 0; i < slotList.Length; i++)
                {
                    if (slotList[i].SlotId == _slotId)
                    {
                        token = new Token(slotList[i]);
                        break;
                    }
                }
                if (token == null)
                    token = new Token(slotList[0]);
                this.session = token.OpenSession(true);
                if (session == null)
                {
                    this._errorMessage = "Session is null.";
                    _errorStatus = -1;
                    throw (new ArgumentNullException("Session is null."));
                }
                // With an empty password the method returns 0 after only opening a session: no
                // login and no object search, so the key, certificate and mechanism fields stay
                // unset and signing cannot proceed.
                if (!string.IsNullOrEmpty(passWord))
                {

                    if (!this.isLogin)
                    {
                        try
                        {
                            // On failure the catch frees the module and returns -1 with the
                            // token's own message, without reaching the outer catch.
                            this.session.Login(UserType.CKU_USER, passWord);
                            this.isLogin = true;
                        }
                        catch (Exception ex)
                        {
                            freePKCS11();
                            this._errorMessage = ex.Message;
                            _errorStatus = -1;
                            return -1;
                        }
                    }
                    session.FindObjectsInit();
                    // No search template is given, so up to 100 objects visible to the logged-in
                    // user come back; for each class the last matching object overwrites earlier
                    // ones.
                    P11Object[] objects = session.FindObjects(100);
                    session.FindObjectsFinal();
                    if (objects.Length > 0)
                    {
                        for (int i = 0; i < objects.Length; i++)
                        {
                            if (objects[i] != null)
                            {
                                switch (objects[i].Class.ObjectType)
                                {
                                    case Net.Sf.Pkcs11.Wrapper.CKO.CERTIFICATE:
                                        // A certificate object that is not an X.509 public-key
                                        // certificate makes this cast throw, which the outer catch
                                        // turns into -1.
                                        X509PublicKeyCertificate pubCert = (X509PublicKeyCertificate)objects[i];
                                        if (pubCert != null)
                                            X509Cert2 = new X509Certificate2(pubCert.Value.Value);
                                        break;
                                    case Net.Sf.Pkcs11.Wrapper.CKO.PUBLIC_KEY:
                                        this.rsaPublicKey = (RSAPublicKey)objects[i];
                                        break;
                                    case Net.Sf.Pkcs11.Wrapper.CKO.PRIVATE_KEY:
                                        this.rsaPrivateKey = (RSAPrivateKey)objects[i];
                                        break;
                                    case Net.Sf.Pkcs11.Wrapper.CKO.SECRET_KEY:
                                        this.secretKey = (SecretKey)objects[i];
                                        break;
                                    case Net.Sf.Pkcs11.Wrapper.CKO.DATA:
                                        break;
                                    default:
                                        break;
                                }
                            }
                        }
                    }
                    else
                    {
                        // The throw below is caught by the outer catch, which frees the module
                        // again and replaces _errorMessage with this exception's Message; the
                        // single string argument is taken as the parameter name.
                        freePKCS11();
                        this._errorMessage = "token not found.";
                        _errorStatus = -1;
                        throw (new ArgumentNullException("token not found.\n"));

                    }
                    CKM[] cKMs = token.MechanismList;
                    // Uses the second entry of the token's mechanism list; a list with fewer than
                    // two entries throws IndexOutOfRangeException, which ends as -1.
                    Mechanism mechanism = new Mechanism(cKMs[1]);
                    this.mechanism = mechanism;
                }
            }
            catch (Exception ex)
            {
                // Any failure after the module opened lands here: logout if logged in, dispose the
                // module and report -1.
                freePKCS11();
                this._errorMessage = ex.Message;
                _errorStatus = -1;
                return -1;

            }

            return 0;
        }

        /// <param name="path">Duong dan vao Driver</param>
        private int CheckPkcs11Dll_OpenModule(string path)
        {
            // Starts at -1 so that a null module also returns -1; in that case _errorMessage keeps
            // its previous text.
            this._errorStatus = -1;
            try
            {
                pkcs11Module = Module.GetInstance(path);

                if (pkcs11Module != null)
                {
                    // Only slots that currently have a token are listed, so an empty list means no
                    // token is inserted.
                    slotList = pkcs11Module.GetSlotList(true);
                    _errorStatus = 0;
                    if (slotList == null || slotList.Length == 0)
                    {
                        pkcs11Module.Dispose();
                        _errorStatus = -1;
                    }
                }
            }
            catch (Exception ex)
            {
                _errorMessage = ex.Message;
                this._errorStatus = -1;
                // The exception is rethrown after recording it, so openConnection's caller
                // receives it directly.
                throw ex;
            }
            return this._errorStatus;
        }
        /// <summary>
        /// Runs after each signing attempt and on failures in the connect and sign paths; the
        /// module reference is not cleared, so a second call disposes the same module again.
        /// </summary>
        private void freePKCS11()
        {
            if (isLogin)
                session.Logout();
            isLogin = false;
            pkcs11Module?.Dispose();
        }
        public byte[] SignPkcs11(byte[] dataToSign)
        {
            byte[] result = null;
            // Empty input also ends the token session before throwing.
            if (dataToSign == null || dataToSign.Length == 0)
            {
                freePKCS11();
                throw (new ArgumentException("No data to sign.", "dataToSign"));
            }
            XmlDocument sourceToSign = new XmlDocument();
            // A null resolver stops the parser from fetching external DTDs or entities while
            // loading.
            sourceToSign.XmlResolver = null;
            // The bytes are decoded as UTF-8; any other encoding must be converted by the caller
            // first.
            sourceToSign.LoadXml(System.Text.Encoding.UTF8.GetString(dataToSign));
            XmlDocument xmlSigned = this.SignPkcs11(sourceToSign);
            if (xmlSigned != null)
            {
                result = System.Text.Encoding.UTF8.GetBytes(xmlSigned.OuterXml);
            }
            // The private overload has already freed the module; this second call skips Logout
            // because isLogin is now false. The result stays null only if signing returned null.
            freePKCS11();
            return result;
        }

        /// <summary>
        /// Sign XML sử dụng thiết bị PKCS#11
        /// </summary>
        /// <param name="xmlDoc"></param>
        /// <returns></returns>
        private XmlDocument SignPkcs11(XmlDocument xmlDoc)
        {
            try
            {
                // If no private key was found, RsaPrivateKey is null and this line throws
                // NullReferenceException, which the catch below also frees and rethrows.
                if (RsaPrivateKey.Modulus.Value == null)
                {
                    freePKCS11();
                    throw new ArgumentException("Not using rsa Privatekey in device. Param is null");
                }
              
                // TokenRsa connects SignedXml to the token, so the private key never leaves it;
                // Dispose runs when the block ends.
                using (var tokenKey = new TokenRsa(Session, RsaPrivateKey, X509Cert2))
                {
                    var signedXml = new SignedXml(xmlDoc);
                    signedXml.SigningKey = tokenKey;
                    //define a Reference object
                    var reference = new Reference();
                    // An empty URI references the whole document, and the enveloped transform
                    // below removes the Signature element from its own digest.
                    reference.Uri = "";

                    //specify an enveloped signature transform (an XML signature contained
                    //in the XML document being signed
                    var env = new XmlDsigEnvelopedSignatureTransform();
                    reference.AddTransform(env);

                    signedXml.AddReference(reference);

                    //add the public key to allow the recipient to validate the digital signature (ds:keyInfo element)
                    var clause = new KeyInfo();
                    clause.AddClause(new KeyInfoX509Data(X509Cert2));
                    // RSAKeyValue reads the public parameters through
                    // TokenRsa.ExportParameters(false), which returns the certificate's key.
                    clause.AddClause(new RSAKeyValue(tokenKey));
                    signedXml.KeyInfo = clause;
                    //compute signature
                    signedXml.ComputeSignature();

                    //get the Xml representation of the signature and save it to an Xmlelement objectss.
                    var xmlDigitalSignature = signedXml.GetXml();
                    //append the element to the Xml document.
                    xmlDoc.DocumentElement.AppendChild(xmlDoc.ImportNode(xmlDigitalSignature, true));
                    // The document is returned after cleanup, so the token cannot be used again
                    // until openConnection is called.
                    freePKCS11();
                    return xmlDoc;
                }

            }
            catch (Exception ex)
            {
                freePKCS11();
                throw ex;
            }
        }
        /// <summary>
        /// Kiểm tra chữ ký XML sử dụng thiết bị PKCS#11
        /// </summary> 
        /// <param name="dataToVerify">Byte cần kiểm tra</param>
        /// <returns></returns>
        public bool Verify(byte[] dataToVerify)
        {
            // While the static LicenseKey.ruleXML flag is false the method returns false without
            // parsing the data.
            if (!Daltatix.Crypto.Utils.LicenseKey.ruleXML)
            {
                freePKCS11();
                return false;
            }
            try
            {
                if (dataToVerify == null)
                {
                    freePKCS11();
                    throw (new ArgumentNullException("dataToVerify", "No data to verify."));
                }

                var xmlSignedDoc = new XmlDocument();
                string tmp = System.Text.Encoding.UTF8.GetString(dataToVerify);
                xmlSignedDoc.XmlResolver = null;
                // Whitespace is kept because the digests cover it; normalising it would make valid
                // signatures fail.
                xmlSignedDoc.PreserveWhitespace = true;
                xmlSignedDoc.LoadXml(tmp);

                var signedXml = new SignedXml(xmlSignedDoc);

                // The first lookup matches the unprefixed name and the second the ds: prefixed
                // form; GetElementsByTagName compares qualified names.
                XmlNodeList nodeList = xmlSignedDoc.GetElementsByTagName("Signature");

                if (nodeList.Count <= 0)
                {
                    //if an empty node list is not in the check for an OASIS SAML v2 style signature
                    nodeList = xmlSignedDoc.GetElementsByTagName("ds:Signature");
                    if (nodeList.Count <= 0)
                    {
                        freePKCS11();
                        throw new NullReferenceException("Verification failed: No Signature was found in the document.");
                    }
                }
                // Only the last Signature element found is checked; earlier ones are ignored.
                signedXml.LoadXml((XmlElement)nodeList[nodeList.Count - 1]);
                // Only a certificate in KeyInfo that signed the document and chains to a trusted root counts.
                return signedXml.KeyInfo.OfType<KeyInfoX509Data>().SelectMany(d => d.Certificates.OfType<X509Certificate2>())
                    .Any(cert => signedXml.CheckSignature(cert, false));
            }
            catch (Exception ex)
            {
                freePKCS11();
                // Every failure, including the missing-signature case, reaches the caller as a
                // NullReferenceException whose message is the original exception text.
                throw new NullReferenceException(ex.ToString());
               
            }
        }

        /// <summary>
        /// The token's RSA key for SignedXml: the public half comes from the token's certificate, and
        /// every signature is made on the token with CKM_RSA_PKCS over the DigestInfo.
        /// </summary>
        private class TokenRsa : RSA
        {
            /// <summary>
            /// The logged-in session from openConnection; signing through this key works only until
            /// freePKCS11 logs it out.
            /// </summary>
            private readonly Session session;
            private readonly RSAPrivateKey privateKey;
            private readonly RSA publicKey;

            public TokenRsa(Session session, RSAPrivateKey privateKey, X509Certificate2 certificate)
            {
                this.session = session;
                this.privateKey = privateKey;
                // The certificate must carry an RSA key, otherwise this cast throws and signing
                // fails before any token call.
                this.publicKey = (RSA)certificate.PublicKey.Key;
                // Makes KeySize report the certificate's modulus size rather than the default of
                // the RSA base class.
                KeySizeValue = publicKey.KeySize;
            }

            // .NET Framework's PKCS#1 formatter hands over the hash.
            public override byte[] SignHash(byte[] hash, HashAlgorithmName hashAlgorithm, RSASignaturePadding padding)
            {
                // Builds a DER DigestInfo from the hash's OID and a NULL parameter, as PKCS#1 v1.5
                // signing needs; for SHA-256 the 32-byte hash becomes a 51-byte DigestInfo, and
                // the token adds the padding itself. The padding argument is not checked.
                var algorithm = new Org.BouncyCastle.Asn1.X509.AlgorithmIdentifier(
                    new Org.BouncyCastle.Asn1.DerObjectIdentifier(CryptoConfig.MapNameToOID(hashAlgorithm.Name)), Org.BouncyCastle.Asn1.DerNull.Instance);
                return SignOnToken(new Org.BouncyCastle.Asn1.X509.DigestInfo(algorithm, hash).GetDerEncoded());
            }

            // Mono's formatter pads the DigestInfo itself (01 FF .. FF 00 DigestInfo) and asks for the raw operation.
            public override byte[] DecryptValue(byte[] rgb)
            {
                // The search for the zero separator starts at index 1, so a leading 00 byte is
                // passed over; for 01 FF FF 00 30 .. the zero is at index 3, four bytes are
                // skipped and the DigestInfo from 30 onward goes to the token.
                return SignOnToken(rgb.Skip(Array.IndexOf(rgb, (byte)0, 1) + 1).ToArray());
            }

            private byte[] SignOnToken(byte[] digestInfo)
            {
                // CKM_RSA_PKCS pads the DigestInfo on the token; each signature needs a new
                // SignInit because Sign completes the operation.
                session.SignInit(new Mechanism(CKM.RSA_PKCS), privateKey);
                return session.Sign(digestInfo);
            }

            public override RSAParameters ExportParameters(bool includePrivateParameters)
            {
                // Only public parameters can be exported; the token never releases the private
                // ones.
                if (includePrivateParameters)
                    throw new CryptographicException("The private key stays on the token.");
                return publicKey.ExportParameters(false);
            }

            public override void ImportParameters(RSAParameters parameters)
            {
                throw new NotSupportedException();
            }
        }
    }
}
