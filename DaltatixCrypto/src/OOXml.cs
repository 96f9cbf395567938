/*
 * Signs and verifies Office Open XML packages held entirely in memory as byte arrays. Signing
 * copies the bytes into a growable stream and opens it as an OPC package. It then gathers every
 * part and relationship reachable from the root officeDocument relationship and signs them with an
 * embedded certificate plus a custom Office object built from a resource template. Verification
 * reopens the bytes and requires at least one signature, every signature valid and each signer
 * chain clean. The public Encrypt and Decrypt always throw, and Sign and Verify are gated by
 * Utils.LicenseKey.ruleOOXML.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Packaging;
using System.Diagnostics;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Xml;
using Daltatix.Crypto.Utils;

namespace Daltatix.Crypto
{
    /// <summary>
    /// The only instance state is the certificate field, set and cleared around the parameterless
    /// Sign.
    /// </summary>
    public class OOXml : ICrypto, ISignature
    {
        #region Variables
        X509Certificate2 x509Cert2;
        #endregion

        #region Constant

        /// <summary>
        /// Only package-level relationships of this type seed the set of signed items; everything
        /// else is reached by recursion from them.
        /// </summary>
        private static readonly string RT_OfficeDocument =
          "http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument";

        /// <summary>
        /// Id given to the custom Object element; the "#" reference built in SignPackage must match
        /// it.
        /// </summary>
        private static readonly string OfficeObjectID = "idOfficeObject";

        /// <summary>
        /// Id of the Signature element, also written into the Office object template.
        /// </summary>
        private static readonly string SignatureID = "idPackageSignature";

        /// <summary>
        /// Digest URI passed to the template as its fourth value.
        /// </summary>
        private static readonly string ManifestHashAlgorithm =
          "http://www.w3.org/2000/09/xmldsig#sha1";

        /// <summary>
        /// Written into the Office object template as its second value, together with userText as
        /// the third.
        /// </summary>
        private const string guid = "{3CF6B91E-C5F6-46A4-B036-72597274FCC0}";
        private const string userText = "User text";
        #endregion

        #region Properties
        protected X509Certificate2 X509Cert2
        {
            get { return x509Cert2; }
            set { x509Cert2 = value; }
        }
        #endregion

        #region Load and Free Certificate
        /// <summary>
        /// Reads a certificate from the current My store through CertUtils; the parameterless Sign
        /// throws when this leaves the field null.
        /// </summary>
        private void loadCertificate()
        {
            x509Cert2 = CertUtils.LoadCertificate(StoreName.My);
        }

        private void freeX509Cert2()
        {
            x509Cert2 = null;
        }
        #endregion

        #region Process Sign
        private static byte[] SignPackage(byte[] dataToSign, X509Certificate2 certificate)
        {
            using (MemoryStream msInput = new MemoryStream())
            {
                // A parameterless MemoryStream can grow, unlike one wrapping dataToSign directly,
                // and Package needs to add signature parts to it.
                msInput.Write(dataToSign, 0, dataToSign.Length);
                Package package = Package.Open(msInput, FileMode.OpenOrCreate);

                List<Uri> partsToSign = new List<Uri>();
                List<PackageRelationshipSelector> rsToSign = new List<PackageRelationshipSelector>();

                // Add Relationships and Parts.
                foreach (PackageRelationship relationship in package.GetRelationshipsByType(RT_OfficeDocument))
                    AddSignableItems(relationship, partsToSign, rsToSign);

                // Package to sign.
                PackageDigitalSignatureManager dsm = new PackageDigitalSignatureManager(package);

                // Embedding the certificate in the signature part lets Verify check the signer
                // from the package bytes alone.
                dsm.CertificateOption = CertificateEmbeddingOption.InSignaturePart;

                // Custom object element.
                DataObject officeObject = CreateOfficeObject(SignatureID, ManifestHashAlgorithm);

                // This Reference identifies the previous Object element.
                Reference officeObjectReference = new Reference("#" + OfficeObjectID);

                //Sign
                dsm.Sign(partsToSign, certificate, rsToSign, SignatureID,
                         new DataObject[] { officeObject },
                         new Reference[] { officeObjectReference });

                package.Close();

                // Taken after package.Close, which flushes the new signature parts into the
                // stream; reading before Close would miss them.
                return msInput.ToArray();
            }
        }
        private static byte[] CopyStreamToByte(Stream source)
        {
            byte[] buffer = new byte[4096];

            source.Write(buffer, 0, buffer.Length);

            return buffer;
        }
        /// <summary>
        /// Copies source into target in 4096-byte chunks until Read returns 0.
        /// </summary>
        private static byte[] CopyStream(Stream source, Stream target)
        {
            byte[] buffer = new byte[4096];
            int bytesRead;

            while ((bytesRead = source.Read(buffer, 0, buffer.Length)) > 0)
                target.Write(buffer, 0, bytesRead);

            return buffer;
        }
        /// <summary>
        /// Copies the string's UTF-16 code units raw, two bytes per char in machine byte order, so
        /// "ab" becomes 4 bytes.
        /// </summary>
        private static byte[] GetBytes(string str)
        {
            byte[] bytes = new byte[str.Length * sizeof(char)];
            System.Buffer.BlockCopy(str.ToCharArray(), 0, bytes, 0, bytes.Length);
            return bytes;
        }

        /// <summary>
        /// Inverse of GetBytes. An odd byte count throws, because BlockCopy is then asked for one
        /// byte more than the char array holds.
        /// </summary>
        private static string GetString(byte[] bytes)
        {
            char[] chars = new char[bytes.Length / sizeof(char)];
            System.Buffer.BlockCopy(bytes, 0, chars, 0, bytes.Length);
            return new string(chars);
        }

        /// <summary>
        /// Walks relationships depth-first. Each relationship is recorded by source URI and Id, and
        /// each internal target part is added once before its own relationships are walked. The
        /// Contains check keeps shared or cyclic targets from being added twice or recursing
        /// forever; an external target contributes only its relationship.
        /// </summary>
        private static void AddSignableItems(PackageRelationship relationship,
                                     List<Uri> partsToSign,
                                     List<PackageRelationshipSelector>
                                     relationshipsToSign)
        {
            PackageRelationshipSelector rs = new PackageRelationshipSelector(relationship.SourceUri,
                                             PackageRelationshipSelectorType.Id, relationship.Id);
            relationshipsToSign.Add(rs);

            if (relationship.TargetMode == TargetMode.Internal)
            {
                PackagePart part = relationship.Package.GetPart(
                                   PackUriHelper.ResolvePartUri
                                                (relationship.SourceUri,
                                                 relationship.TargetUri));

                if (!partsToSign.Contains(part.Uri))
                {
                    partsToSign.Add(part.Uri);
                    // Look for relationships.
                    foreach (PackageRelationship childRelationship in part.GetRelationships())
                        AddSignableItems(childRelationship, partsToSign, relationshipsToSign);
                }
            }
        }

        /// <summary>
        /// Fills the OfficeObject resource template by position (signature Id, guid, user text,
        /// digest URI) and wraps the resulting element as a DataObject; text that is not
        /// well-formed after formatting makes LoadXml throw.
        /// </summary>
        private static DataObject CreateOfficeObject(string signatureID,
                                              string manifestHashAlgorithm)
        {
            XmlDocument xd = new XmlDocument();
            xd.LoadXml(string.Format(Properties.Resources.OfficeObject, signatureID, guid, userText, manifestHashAlgorithm));
            DataObject officeObject = new DataObject();
            officeObject.LoadXml(xd.DocumentElement);

            // Set after LoadXml so the Id matches the reference SignPackage creates, whatever Id
            // the template holds.
            officeObject.Id = OfficeObjectID;
            return officeObject;
        }

        /// <summary>
        /// True only when the package has at least one signature, every signature verifies and every
        /// signer's certificate chains to a trusted root.
        /// </summary>
        private static bool ValidateSignatures(Package package)
        {

            if (package == null)
                throw new ArgumentException("ValidateSignatures(package)", "package");

            PackageDigitalSignatureManager dsm = new PackageDigitalSignatureManager(package);

            // Verify that the package contains signatures.
            if (!dsm.IsSigned)
                return false;

            // Verify all of the signatures in the package.
            VerifyResult result = dsm.VerifySignatures(false);

            // Check that the signatures are all valid.
            if (result != 0)
                return false;

            // Any chain status flag on a signer certificate, such as an untrusted root or expiry,
            // makes the whole package invalid.
            foreach (PackageDigitalSignature signature in dsm.Signatures)
                if (PackageDigitalSignatureManager.VerifyCertificate(signature.Signer) != X509ChainStatusFlags.NoError)
                    return false;

            return true;
        }


        #endregion

        #region ICrypto Members

        /// <summary>
        /// Packages are only signed or verified here; both ICrypto members always throw.
        /// </summary>
        public byte[] Encrypt(byte[] dataToEncrypt)
        {
            throw new NotSupportedException();
        }

        public byte[] Decrypt(byte[] dataToDecrypt)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// A fresh default symmetric key and IV encrypt the input, and the key is wrapped with RSA
        /// PKCS #1 v1.5. The output is the wrapped key, then the IV, then the ciphertext. With a
        /// 2048-bit RSA key and a 16-byte IV, the ciphertext starts at byte 272.
        /// </summary>
        private static byte[] Encrypt(RSA rsa, byte[] input)
        {
            if (!Utils.LicenseKey.ruleOOXML)
            {
                return System.Text.Encoding.Default.GetBytes("-1");
            }
            SymmetricAlgorithm sa = SymmetricAlgorithm.Create();

            ICryptoTransform ct = sa.CreateEncryptor();
            byte[] output = ct.TransformFinalBlock(input, 0, input.Length);

            RSAPKCS1KeyExchangeFormatter kef = new RSAPKCS1KeyExchangeFormatter(rsa);
            byte[] key = kef.CreateKeyExchange(sa.Key);

            byte[] output2 = new byte[key.Length + sa.IV.Length + output.Length];
            System.Buffer.BlockCopy(key, 0, output2, 0, key.Length);
            System.Buffer.BlockCopy(sa.IV, 0, output2, key.Length, sa.IV.Length);
            System.Buffer.BlockCopy(output, 0, output2, key.Length + sa.IV.Length, output.Length);

            return output2;
        }

        /// <summary>
        /// Splits input by the layout Encrypt writes. The wrapped key is as long as the RSA modulus
        /// in bytes (2048 &gt;&gt; 3 = 256), and the IV length comes from a new default algorithm
        /// instance, so both sides must share that default.
        /// </summary>
        private static byte[] Decrypt(RSA rsa, byte[] input)
        {
            if (!Utils.LicenseKey.ruleOOXML)
            {
                return System.Text.Encoding.Default.GetBytes("-1");
            }
            SymmetricAlgorithm sa = SymmetricAlgorithm.Create();

            // steal key length from private key
            byte[] key = new byte[rsa.KeySize >> 3];
            System.Buffer.BlockCopy(input, 0, key, 0, key.Length);
            RSAPKCS1KeyExchangeDeformatter def = new RSAPKCS1KeyExchangeDeformatter(rsa);
            // Needs the RSA private key; without it DecryptKeyExchange throws
            // CryptographicException.
            byte[] cek = def.DecryptKeyExchange(key);

            byte[] iv = new byte[sa.IV.Length];
            System.Buffer.BlockCopy(input, key.Length, iv, 0, iv.Length);

            ICryptoTransform ct = sa.CreateDecryptor(cek, iv);
            byte[] output = ct.TransformFinalBlock(input, key.Length + iv.Length,
                input.Length - (key.Length + iv.Length));

            return output;
        }
        #endregion

        #region ISignature Members

        /// <summary>
        /// Signs with a certificate loaded from the My store into the field and cleared afterwards;
        /// when none is found it throws NullReferenceException.
        /// </summary>
        public byte[] Sign(byte[] dataToSign)
        {
            if (!Utils.LicenseKey.ruleOOXML)
            {
                return System.Text.Encoding.Default.GetBytes("-1");
            }
            byte[] result = null;
            if (dataToSign == null || dataToSign.Length == 0)
            {
                throw new ArgumentException("No data to sign. Please check data input to sign.", "dataToSign");
            }
            loadCertificate();
            if (x509Cert2 == null)
            {
                throw new NullReferenceException("Certificate is null.");
            }
            result = SignPackage(dataToSign, x509Cert2);
            freeX509Cert2();
            return result;
        }

        /// <summary>
        /// Same as Sign(byte[]) but with the caller's certificate, which must hold a private key
        /// for the signing step.
        /// </summary>
        public byte[] Sign(byte[] dataToSign, X509Certificate2 x509Cert)
        {
            if (!Utils.LicenseKey.ruleOOXML)
            {
                return System.Text.Encoding.Default.GetBytes("-1");
            }
            byte[] result = null;
            if (dataToSign == null || dataToSign.Length == 0)
            {
                throw new ArgumentException("No data to sign. Please check data input to sign.", "dataToSign");
            }

            if (x509Cert == null)
                throw new ArgumentException("Certificate input is null.");

            try
            {
                result = SignPackage(dataToSign, x509Cert);
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return result;
        }

        /// <summary>
        /// Returns false, not "-1", when the license rule is off, and also returns false for an
        /// unsigned package; input that is not a valid package makes Package.Open throw.
        /// </summary>
        public bool Verify(byte[] dataTOVerify)
        {
            if (!Utils.LicenseKey.ruleOOXML)
            {
                return false;
            }
            if (dataTOVerify == null || dataTOVerify.Length == 0)
            {
                throw new ArgumentException("No data to sign. Please check data input to sign.", "dataTOVerify");
            }
            using (MemoryStream msInput = new MemoryStream())
            {
                // Copied into a growable stream because Package.Open with OpenOrCreate opens the
                // stream for reading and writing.
                msInput.Write(dataTOVerify, 0, dataTOVerify.Length);
                using (Package package = Package.Open(msInput, FileMode.OpenOrCreate))
                    return ValidateSignatures(package);
            }
        }

        #endregion
    }
}
