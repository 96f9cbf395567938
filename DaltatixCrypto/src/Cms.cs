/*
 * Provides CMS/PKCS #7 signing and enveloping, plus symmetric encryption keyed either by raw key
 * and IV arrays or by a hex-encoded XML key string. GenerateSysmetricKey produces that string.
 * Callers put it in StrKey, and the parameterless Encrypt, Decrypt and DecryptToString parse it
 * again through LoadKeyFromStrKey on each call. The symmetric and asymmetric encrypt and decrypt
 * methods first check Utils.LicenseKey.ruleCMS and, when it is false, return the text "-1" or its
 * bytes instead of a result; the Sign and Verify methods skip that check. Signing embeds the
 * content, so verification can hand it back together with an embedded certificate.
 */
using Daltatix.Crypto.Utils;
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using System.Security.Cryptography.Xml;

namespace Daltatix.Crypto
{
    /// <summary>
    /// Instances hold only the key string, so one object can serve repeated symmetric calls once
    /// StrKey is set; the CMS sign, verify and envelope methods use no instance state.
    /// </summary>
    public class Cms : ICrypto, ISignature
    {
        #region Properties
        /// <summary>
        /// Hex key string in the form returned by GenerateSysmetricKey; when it is null or empty,
        /// the key-string overloads throw before touching the data.
        /// </summary>
        private string _strKey;
        public string StrKey
        {
            get { return _strKey; }
            set { _strKey = value; }
        }
        #endregion

        #region CMS sign and verify
        /// <summary>
        /// CMS Sign
        /// </summary>
        /// <param name="dataToSign"></param>
        /// <returns></returns>
        public byte[] Sign(byte[] dataToSign)
        {
            // Uses the certificate returned by CertUtils.LoadCertificate, which needs a private
            // key usable by CmsSigner or ComputeSignature throws.
            X509Certificate2 cert = CertUtils.LoadCertificate();
            return Sign(dataToSign, cert);
        }

        /// <summary>
        /// CMS Verify
        /// </summary>
        /// <param name="dataTOVerify"></param>
        /// <returns></returns>
        public bool Verify(byte[] dataTOVerify)
        {
            bool result = false;
            // The three-argument Verify calls Decode outside its own try block, so malformed input
            // reaches this catch as a CryptographicException and is turned into false here.
            try
            {
                X509Certificate2 signerCert;
                byte[] decodedBytes;
                result = Verify(dataTOVerify, out decodedBytes, out signerCert);
            }
            catch (System.Security.Cryptography.CryptographicException e)
            {
                Console.WriteLine("VerifyMsg caught exception:  {0}", e.Message);
                Console.WriteLine("The message may have been modified in transit or storage. Authenticity of the message is not guaranteed.");
                return false;
            }

            return result;
        }
        #endregion

        #region Symmetric Key
        /// <summary>
        /// Generate Out key to encrypt data
        /// </summary>
        /// <returns></returns>
        public string GenerateSysmetricKey()
        {
            string result;
            // A 128-bit AES key gives 16 key bytes and a 16-byte IV, so the XML holds two
            // 32-character hex strings and a KeySize of 128.
            using (AesCryptoServiceProvider aesProvider = new AesCryptoServiceProvider())
            {
                aesProvider.KeySize = 128;
                aesProvider.GenerateKey();
                aesProvider.GenerateIV();

                string strKey = DataUtils.ByteArrayToHexString(aesProvider.Key);
                string strIv = DataUtils.ByteArrayToHexString(aesProvider.IV);
                string strKeyLength = aesProvider.KeySize.ToString();
                // Built by plain concatenation; hex digits and a number need no XML escaping, so
                // LoadKeyFromStrKey can parse the text back.
                result = @"<SysmetricKey><Key>" + strKey + "</Key><IV>" + strIv + "</IV><KeySize>" + strKeyLength + "</KeySize></SysmetricKey>";
            }
            // The XML text is turned into bytes with the system default code page and hex-encoded
            // a second time, so the returned string has twice as many characters as the XML;
            // LoadKeyFromStrKey undoes both steps with the same encoding.
            return DataUtils.ByteArrayToHexString(System.Text.Encoding.Default.GetBytes(result));
        }

        /// <summary>
        /// Reverses GenerateSysmetricKey: hex to bytes, bytes to text with the default code page,
        /// then XML parsing. It never returns null. If the root element is not SysmetricKey, the
        /// returned object keeps its unset fields. A missing Key, IV or KeySize child throws
        /// NullReferenceException.
        /// </summary>
        public Daltatix.Crypto.Common.SysmetricKey LoadKeyFromStrKey(string strKey)
        {
            Daltatix.Crypto.Common.SysmetricKey key = new Daltatix.Crypto.Common.SysmetricKey();
            if (String.IsNullOrEmpty(strKey))
            {
                throw new ArgumentException("Key is null. Check strKey.", "strKey");
            }
            string strKeyXml = System.Text.Encoding.Default.GetString(DataUtils.HexStringToByteArray(strKey));
            XmlDocument xmlDoc = new XmlDocument();
            // With a null resolver, LoadXml does not fetch external DTDs or entities that the key
            // text might reference.
            xmlDoc.XmlResolver = null;
            xmlDoc.LoadXml(strKeyXml);
            XmlNode nodeSysmetricKey = xmlDoc.SelectSingleNode("/SysmetricKey");
            if (nodeSysmetricKey != null)
            {
                key.Key = DataUtils.HexStringToByteArray(nodeSysmetricKey.SelectSingleNode("Key").InnerText);
                key.IV = DataUtils.HexStringToByteArray(nodeSysmetricKey.SelectSingleNode("IV").InnerText);
                // The decrypt paths below read only Key and IV; KeyLenght is parsed but not used
                // by them.
                key.KeyLenght = Convert.ToInt32(nodeSysmetricKey.SelectSingleNode("KeySize").InnerText);
            }
            return key;
        }

        /// <summary>
        /// Encrypt with out key
        /// </summary>
        /// <param name="dataToEncrypt"></param>
        /// <returns></returns>
        public byte[] Encrypt(byte[] dataToEncrypt)
        {
            // When the license rule is off, the caller gets the encoded text "-1" instead of
            // ciphertext.
            if (!Utils.LicenseKey.ruleCMS)
            {
                return System.Text.Encoding.Default.GetBytes("-1");
            }

            if (dataToEncrypt == null || dataToEncrypt.Length == 0)
            {
                throw new System.ArgumentNullException("No data to encrypt.");
            }
            if (string.IsNullOrEmpty(_strKey))
            {
                throw new ArgumentNullException("No key to encrypt data. Please set strKey to class.");
            }
            try
            {
                using (MemoryStream msInput = new MemoryStream(dataToEncrypt))
                {
                    using (MemoryStream msEncrypt = new MemoryStream())
                    {
                        // The key string is parsed inside every call, so a new StrKey takes effect
                        // on the next Encrypt.
                        Daltatix.Crypto.Common.SysmetricKey key = LoadKeyFromStrKey(_strKey);
                        if (key == null)
                        {
                            throw new ArgumentNullException("Unable load key from strKey. Please check strKey.");
                        }

                        // SymmetricAlgorithm.Create() yields the platform's default symmetric
                        // algorithm with its default CBC mode and PKCS7 padding. The decrypt
                        // methods use AesManaged, so a round trip relies on the two agreeing for a
                        // 16-byte key and IV.
                        using (SymmetricAlgorithm sma = SymmetricAlgorithm.Create())
                        {
                            using (CryptoStream cs = new CryptoStream(msEncrypt, sma.CreateEncryptor(key.Key, key.IV), CryptoStreamMode.Write))
                            {
                                // The buffer is as large as the whole input, so the first Read
                                // normally returns everything and the loop runs once. For 100
                                // bytes, bytesRead is 100, offset becomes 100 and the loop ends.
                                byte[] buffer = new byte[dataToEncrypt.Length];
                                long offset = 0;
                                long totalBytes = dataToEncrypt.Length;
                                while (offset < totalBytes)
                                {
                                    int bytesRead = msInput.Read(buffer, 0, dataToEncrypt.Length);
                                    cs.Write(buffer, 0, bytesRead);
                                    offset += bytesRead;
                                    Console.WriteLine("{0} bytes processed", offset);
                                }
                            }
                        }

                        // Runs after the CryptoStream is disposed, because disposal writes the
                        // final padded block. With a 16-byte block, 100 input bytes become 112.
                        // MemoryStream still allows ToArray after that disposal has closed it.
                        return msEncrypt.ToArray();
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Encrypt byte[] with strKey
        /// </summary>
        /// <param name="dataToEncrypt"></param>
        /// <param name="key"></param>
        /// <param name="iv"></param>
        /// <returns></returns>
        public byte[] Encrypt(byte[] dataToEncrypt, byte[] key, byte[] iv)
        {
            // Same pipeline as the key-string overload, but with a caller-supplied key and IV.
            // Their sizes must suit the default algorithm, or CreateEncryptor throws.
            if (!Utils.LicenseKey.ruleCMS)
            {
                return System.Text.Encoding.Default.GetBytes("-1");
            }

            if (dataToEncrypt == null || dataToEncrypt.Length == 0)
            {

                throw new ArgumentException("No data to encrypt.", "dataToEncrypt");
            }

            // A null or empty key and a null or empty IV are all rejected by this one combined
            // test; a null IV short-circuits before iv.Length is read.
            if (!(key != null && key.Length != 0 && iv != null) || iv.Length == 0)
            {
                throw new ArgumentException("No key to encrypt data. Please set strKey to class.", "key - Iv");
            }
            using (MemoryStream msInput = new MemoryStream(dataToEncrypt))
            {
                using (MemoryStream msEncrypt = new MemoryStream())
                {
                    using (SymmetricAlgorithm sma = SymmetricAlgorithm.Create())
                    {
                        using (CryptoStream cs = new CryptoStream(msEncrypt, sma.CreateEncryptor(key, iv), CryptoStreamMode.Write))
                        {
                            byte[] buffer = new byte[dataToEncrypt.Length];
                            long offset = 0;
                            long totalBytes = dataToEncrypt.Length;
                            while (offset < totalBytes)
                            {
                                int bytesRead = msInput.Read(buffer, 0, dataToEncrypt.Length);
                                cs.Write(buffer, 0, bytesRead);
                                offset += bytesRead;
                                Console.WriteLine("{0} bytes processed", offset);
                            }
                        }
                    }
                    return msEncrypt.ToArray();
                }
            }
        }

        /// <summary>
        /// Decrypt with out key.
        /// </summary>
        /// <param name="dataToDecrypt"></param>
        /// <returns></returns>
        public byte[] Decrypt(byte[] dataToDecrypt)
        {
            // Expects ciphertext made with the same StrKey. AesManaged defaults to CBC with PKCS7
            // padding, so a wrong key or truncated data makes padding removal throw
            // CryptographicException when the CryptoStream is disposed.
            if (!Utils.LicenseKey.ruleCMS)
            {
                return System.Text.Encoding.Default.GetBytes("-1");
            }

            byte[] outputByte = null;

            if (dataToDecrypt == null || dataToDecrypt.Length == 0)
            {
                throw new ArgumentNullException("No data to decrypt. Please check input data.");
            }
            if (string.IsNullOrEmpty(_strKey))
            {
                throw new ArgumentNullException("strKey not found. Please set strKey to object.");
            }

            Common.SysmetricKey key = LoadKeyFromStrKey(_strKey);
            using (AesManaged sma = new AesManaged())
            {
                // Setting Key and IV checks their sizes: AesManaged accepts 16, 24 or 32-byte keys
                // and only a 16-byte IV.
                sma.Key = key.Key;
                sma.IV = key.IV;

                ICryptoTransform ct = sma.CreateDecryptor(sma.Key, sma.IV);
                using (MemoryStream msDecrypt = new MemoryStream())
                {
                    using (MemoryStream msInput = new MemoryStream(dataToDecrypt))
                    {
                        using (CryptoStream cs = new CryptoStream(msDecrypt, ct, CryptoStreamMode.Write))
                        {

                            byte[] buffer = new byte[dataToDecrypt.Length];
                            long offset = 0;
                            long totalBytes = dataToDecrypt.Length;
                            while (offset < totalBytes)
                            {
                                int bytesRead = msInput.Read(buffer, 0, dataToDecrypt.Length);
                                cs.Write(buffer, 0, bytesRead);
                                offset += bytesRead;
                                Console.WriteLine("{0} bytes processed", offset);
                            }
                        }
                    }
                    // Read after the CryptoStream's disposal, so the final block is included with
                    // its padding stripped: 112 ciphertext bytes from a 100-byte plaintext come
                    // back as 100.
                    outputByte = msDecrypt.ToArray();
                }
            }
            return outputByte;
        }

        /// <summary>
        /// Decrypt byte[] with strKey
        /// </summary>
        /// <param name="dataToDecrypt"></param>
        /// <param name="key"></param>
        /// <param name="iv"></param>
        /// <returns></returns>
        public byte[] Decrypt(byte[] dataToDecrypt, byte[] key, byte[] iv)
        {
            // Raw-array counterpart of Decrypt(byte[]); key and IV must match what the encrypting
            // side used, byte for byte.
            if (!Utils.LicenseKey.ruleCMS)
            {
                return System.Text.Encoding.Default.GetBytes("-1");
            }

            byte[] outputByte = null;
            if (dataToDecrypt == null || dataToDecrypt.Length == 0)
            {

                throw new ArgumentException("No data to encrypt.", "dataToDecrypt");    
            }

            // Key and IV are checked separately so the exception names the argument that is
            // missing.
            if (key == null || key.Length == 0)
            {

                throw new ArgumentException("Key is null. Check input key to encrypt data.", "key");        
            }

            if (iv == null || iv.Length == 0)
            {

                throw new ArgumentException("iv is null. Check iv", "Iv");        
            }

            using (AesManaged sma = new AesManaged())
            {
                sma.Key = key;
                sma.IV = iv;

                ICryptoTransform ct = sma.CreateDecryptor(sma.Key, sma.IV);
                using (MemoryStream msDecrypt = new MemoryStream())
                {
                    using (MemoryStream msInput = new MemoryStream(dataToDecrypt))
                    {
                        using (CryptoStream cs = new CryptoStream(msDecrypt, ct, CryptoStreamMode.Write))
                        {
                            byte[] buffer = new byte[dataToDecrypt.Length];
                            long offset = 0;
                            long totalBytes = dataToDecrypt.Length;
                            while (offset < totalBytes)
                            {
                                int bytesRead = msInput.Read(buffer, 0, dataToDecrypt.Length);
                                cs.Write(buffer, 0, bytesRead);
                                offset += bytesRead;
                                Console.WriteLine("{0} bytes processed", offset);
                            }
                        }
                    }
                    outputByte = msDecrypt.ToArray();
                }
            }
            return outputByte;
        }

        /// <summary>
        /// Same decryption as Decrypt(byte[]), followed by UTF-8 decoding; plaintext that is not
        /// UTF-8 comes out with replacement characters.
        /// </summary>
        public string DecryptToString(byte[] dataToDecrypt)
        {
            if (!Utils.LicenseKey.ruleCMS)
            {
                return "-1";
            }

            if (dataToDecrypt == null || dataToDecrypt.Length == 0)
            {
                throw new ArgumentException("No data to decrypt. Please check input data.", "dataToDecrypt");
            }
            if (string.IsNullOrEmpty(_strKey))
            {
                throw new ArgumentException("strKey not found. Please set strKey to object.", "StrKey");
            }

            Common.SysmetricKey key = LoadKeyFromStrKey(_strKey);

            string outputString = null;

            using (AesManaged sma = new AesManaged())
            {
                sma.Key = key.Key;
                sma.IV = key.IV;

                ICryptoTransform ct = sma.CreateDecryptor(sma.Key, sma.IV);
                using (MemoryStream msDecrypt = new MemoryStream())
                {
                    using (MemoryStream msInput = new MemoryStream(dataToDecrypt))
                    {
                        using (CryptoStream cs = new CryptoStream(msDecrypt, ct, CryptoStreamMode.Write))
                        {
                            byte[] buffer = new byte[dataToDecrypt.Length];
                            long offset = 0;
                            long totalBytes = dataToDecrypt.Length;
                            while (offset < totalBytes)
                            {
                                int bytesRead = msInput.Read(buffer, 0, dataToDecrypt.Length);
                                cs.Write(buffer, 0, bytesRead);
                                offset += bytesRead;
                                Console.WriteLine("{0} bytes processed", offset);
                            }
                        }
                    }
                    // Gives null rather than an empty string when decryption yields no bytes, as
                    // for a single block that holds only padding.
                    if (msDecrypt.ToArray().Length > 0)
                        outputString = System.Text.Encoding.UTF8.GetString(msDecrypt.ToArray());
                }
            }
            return outputString;
        }

        /// <summary>
        /// Decrypt to string inculde iv,key input.
        /// </summary>
        /// <param name="dataToDecrypt"></param>
        /// <param name="key"></param>
        /// <param name="iv"></param>
        /// <returns></returns>
        public string DecryptToString(byte[] dataToDecrypt, byte[] key, byte[] iv)
        {
            // Raw-array counterpart of DecryptToString(byte[]); with the license rule off it
            // returns the text "-1" rather than bytes.
            if (!Utils.LicenseKey.ruleCMS)
            {
                return "-1";
            }

            string outputString = null;

            if (dataToDecrypt == null || dataToDecrypt.Length == 0)
                throw new ArgumentException("No data to decrypt.", "dataToDecrypt");

            if (key == null || key.Length == 0)
                throw new ArgumentException("Key is null.", "Key");

            if (iv == null || iv.Length == 0)
                throw new ArgumentException("Iv is null.", "iv");

            using (AesManaged sma = new AesManaged())
            {
                sma.Key = key;
                sma.IV = iv;

                ICryptoTransform ct = sma.CreateDecryptor(sma.Key, sma.IV);
                using (MemoryStream msDecrypt = new MemoryStream())
                {
                    using (MemoryStream msInput = new MemoryStream(dataToDecrypt))
                    {
                        using (CryptoStream cs = new CryptoStream(msDecrypt, ct, CryptoStreamMode.Write))
                        {
                            byte[] buffer = new byte[dataToDecrypt.Length];
                            long offset = 0;
                            long totalBytes = dataToDecrypt.Length;
                            while (offset < totalBytes)
                            {
                                int bytesRead = msInput.Read(buffer, 0, dataToDecrypt.Length);
                                cs.Write(buffer, 0, bytesRead);
                                offset += bytesRead;
                                Console.WriteLine("{0} bytes processed", offset);
                            }
                        }
                    }
                    // As in the key-string overload, an empty plaintext leaves outputString null.
                    if (msDecrypt.ToArray().Length > 0)
                        outputString = System.Text.Encoding.UTF8.GetString(msDecrypt.ToArray());
                }
            }
            return outputString;
        }
        #endregion

        #region CMS Sign and Verify
        /// <summary>
        /// Produces an attached signature: a SignedCms built from a ContentInfo is not detached, so
        /// the encoded output carries msg itself and Verify can return it.
        /// </summary>
        public byte[] Sign(byte[] msg, X509Certificate2 signerCert)
        {
            //Calculate the data to sign
            ContentInfo contentInfo = new ContentInfo(msg);
            SignedCms newSignedCms = new SignedCms(contentInfo);
            CmsSigner newCmsSigner = new CmsSigner(signerCert);
            newSignedCms.ComputeSignature(newCmsSigner, false);
            return newSignedCms.Encode();
        }

        /// <summary>
        /// Decode runs before the try block, so malformed input throws CryptographicException to
        /// the caller instead of returning false. CheckSignature(false) checks the signatures and
        /// also validates the signer certificate chains, so an untrusted chain returns false too.
        /// </summary>
        public bool Verify(byte[] encodedSignedCms, out byte[] origMsg, out X509Certificate2 certSigner)
        {
            X509Certificate2 certForReturn = null;

            //Instantiate and decode the SignedCms object.
            SignedCms decodedSignedCms = new SignedCms();
            decodedSignedCms.Decode(encodedSignedCms);
            try
            {
                X509Certificate2Collection coll = decodedSignedCms.Certificates;

                if (coll.Count > 0)
                {
                    // Takes whichever certificate comes first in the embedded collection and
                    // stops; certSigner stays null when the message embeds none.
                    X509Certificate2Enumerator enumerator = coll.GetEnumerator();
                    while (enumerator.MoveNext())
                    {
                        certForReturn = enumerator.Current;
                        break;
                    }
                }

                //Check the signature.
                Console.Write("Checking signature on message ... ");
                decodedSignedCms.CheckSignature(false);
                Console.WriteLine("Done.");
            }
            catch (CryptographicException e)
            {
                Console.WriteLine("VerifyMsg caught exception:  {0}", e.Message);
                Console.WriteLine("The message may have been modified in transit or storage. Authenticity of the message is not guaranteed.");
                origMsg = null;
                certSigner = null;
                return false;
            }

            // On success origMsg is the embedded content; on failure both outputs are set to null.
            origMsg = decodedSignedCms.ContentInfo.Content;
            certSigner = certForReturn;
            return true;
        }

        /// <summary>
        /// CMS asymmetric method to encrypt data.
        /// </summary>
        /// <param name="msg"></param>
        /// <param name="recipientCert"></param>
        /// <returns></returns>
        public byte[] EncryptAsymmetric(byte[] msg, X509Certificate2 recipientCert)
        {
            // Envelopes msg for one recipient, identified by issuer and serial number, using the
            // EnvelopedCms default content-encryption algorithm. Only a holder of that
            // certificate's private key can open it with DecryptAsymmetric.
            if (!Utils.LicenseKey.ruleCMS)
            {
                return System.Text.Encoding.Default.GetBytes("-1");
            }
            // Convert the message into a ContentInfo object.
            ContentInfo contentInfo = new ContentInfo(msg);
            EnvelopedCms newEnvelopedCms = new EnvelopedCms(contentInfo);

            CmsRecipient newCmsRecipient = new CmsRecipient(SubjectIdentifierType.IssuerAndSerialNumber, recipientCert);
            Console.Write("Encrypting data for a single recipient of subject name {0} ... ", newCmsRecipient.Certificate.SubjectName.Name);

            newEnvelopedCms.Encrypt(newCmsRecipient);
            Console.WriteLine("Done.");

            // Encode the EnvelopedCms message.
            return newEnvelopedCms.Encode();
        }

        /// <summary>
        /// CMS asymmetric method to decrypt data.
        /// </summary>
        /// <param name="encodedEnvelopedCms"></param>
        /// <returns></returns>
        public byte[] DecryptAsymmetric(byte[] encodedEnvelopedCms)
        {
            // Decrypt() with no arguments searches the certificate stores for a recipient
            // certificate with a matching private key, and throws CryptographicException when none
            // is found.
            if (!Utils.LicenseKey.ruleCMS)
            {
                return System.Text.Encoding.Default.GetBytes("-1");
            }
            // Decode the EnvelopedCms message.
            EnvelopedCms decodedEnvelopedCms = new EnvelopedCms();
            decodedEnvelopedCms.Decode(encodedEnvelopedCms);
            // With displayContent false, only the recipient count and identifier types are
            // printed; the content is still encrypted at this point.
            DisplayEnvelopedCms(decodedEnvelopedCms, false);

            // Decrypt the EnvelopedCms message.
            Console.Write("Decrypting Data ... ");
            decodedEnvelopedCms.Decrypt();

            Console.WriteLine("Done.");

            return decodedEnvelopedCms.ContentInfo.Content;
        }

        /// <summary>
        /// Prints each content byte as a decimal number followed by a space; bytes 0x41 0x42 print
        /// as "65 66 ".
        /// </summary>
        private void DisplaySignedCmsContent(string desc, SignedCms signedCms)
        {
            Console.WriteLine(desc + " (length {0}):  ", signedCms.ContentInfo.Content.Length);
            foreach (byte b in (signedCms.ContentInfo.Content))
                Console.Write(b.ToString() + " ");
            Console.WriteLine();
        }

        /// <summary>
        /// Enveloped counterpart of DisplaySignedCmsContent; before decryption the content printed
        /// is still the encrypted data.
        /// </summary>
        private void DisplayEnvelopedCmsContent(string desc, EnvelopedCms envelopedCms)
        {
            Console.WriteLine(desc + " (length {0}):  ", envelopedCms.ContentInfo.Content.Length);
            foreach (byte b in (envelopedCms.ContentInfo.Content))
                Console.Write(b.ToString() + " ");
            Console.WriteLine();
        }

        /// <summary>
        /// Recipients are numbered from one in the output, while RecipientInfos is indexed from
        /// zero.
        /// </summary>
        private void DisplayEnvelopedCms(EnvelopedCms e, bool displayContent)
        {
            Console.WriteLine("\nEnveloped PKCS #7 Message Information:");
            Console.WriteLine("\tThe number of recipients for the Enveloped PKCS #7 is:  {0}",
                            e.RecipientInfos.Count);

            for (int i = 0; i < e.RecipientInfos.Count; i++)
            {
                Console.WriteLine("\tRecipient #{0} has type {1}.",
                                i + 1,
                                e.RecipientInfos[i].RecipientIdentifier.Type);
            }

            if (displayContent)
            {
                DisplayEnvelopedCmsContent("Enveloped PKCS #7 Content", e);
            }
            Console.WriteLine();
        }
        #endregion
    }
}
