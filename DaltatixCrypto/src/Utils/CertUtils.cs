using System;
using System.Text;
using System.Collections;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Collections.Generic;
using System.Linq;
using Org.BouncyCastle.Asn1;
using Daltatix.Crypto.DaltatixException;

namespace Daltatix.Crypto.Utils
{
    public class CertUtils
    {
        // Summary:
        //     The revocation status of certificate
        public enum RevocationStatus
        {
            // Summary:
            //     The certificate is still valid
            Good = 0,
            //
            // Summary:
            //     The certificate has been revocation
            Revoked = 1,
            //
            // Summary:
            //     The certificate has been revocation but the revocation reason is not available
            Unknown = 2,
        }

        // Summary:
        //     The type of verifing the revocation of a certificate
        public enum TypeCheckRevocation
        {
            // Summary:
            //     Using OCSP's protocol
            OCSP = 0,
            //
            // Summary:
            //     Using CRL (certificate revocation list)
            CRL = 1,
        }

        // Summary:
        //     Load collection of trusted root certifiactes 
        //
        // Returns:
        //     Collection of root cert
        private static X509Certificate2Collection GetX509CertificateFromWinTrustStore()
        {
            X509Certificate2Collection x509Cers = null;
            X509Store x509Store = new X509Store(System.Security.Cryptography.X509Certificates.StoreName.Root,
               System.Security.Cryptography.X509Certificates.StoreLocation.LocalMachine);

            try
            {
                x509Store.Open(OpenFlags.OpenExistingOnly);

                x509Cers = x509Store.Certificates;
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return x509Cers;
        }
        // Summary:
        //     Extension ID - Base64 encode
        //
        // Parameters:
        //   Ex:
        //     Extension object input
        //
        // Returns:
        //     Value of Extension
        private static string GetExtensionValue(X509Extension Ex)
        {
            string s = string.Empty;
            foreach (byte b in Ex.RawData)
                s += b.ToString("X02");
            return s.Substring(s.Length - 4 * 10);
        }
        //
        // Summary:
        //     Get Extension value in the certificate object X509
        //
        // Parameters:
        //   certificateStructure:
        //     Certificate object input to get extension value
        //  oid: 
        //      Extension Oid
        // Returns:
        //     Extension object in BouncyCastle library
        private static Asn1Object GetExtensionValue(X509Certificate2 certificate, string oid)
        {
            if (certificate == null)
            {
                return null;
            }

            byte[] bytes = certificate.Extensions[oid]?.RawData;
            if (bytes == null)
            {
                return null;
            }

            using (Asn1InputStream aIn = new Asn1InputStream(bytes))
            {
                return aIn.ReadObject();
            }
        }

        // Summary:
        //     Get Extension value in the certificate object X509
        //
        // Parameters:
        //   certificateStructure:
        //     Certificate object input to get extension value
        //  oid: 
        //      Extension Oid
        // Returns:
        //     Extension object in BouncyCastle library
        private static Asn1Object GetExtensionValue(Org.BouncyCastle.X509.X509Certificate certificate, string oid)
        {
            if (certificate == null)
            {
                return null;
            }

            byte[] bytes = certificate.GetExtensionValue(new DerObjectIdentifier(oid))?.GetOctets();
            if (bytes == null)
            {
                return null;
            }

            using (Asn1InputStream aIn = new Asn1InputStream(bytes))
            {
                return aIn.ReadObject();
            }
        }

        // Summary:
        //     Check the validation time of certificate
        //
        // Parameters:
        //   x509Cert2:
        //     The certificate object input
        //
        //  timeCheck:
        //      The time to check
        // Returns:
        //     Check validation time success or fail
        public static bool CheckExpiredCertificate(X509Certificate2 x509Cert2, DateTime timeCheck)
        {
            if (x509Cert2 == null)
                throw new BaseException("No Certificate represent in object.");

            bool flag = true;

            if (x509Cert2.NotAfter < timeCheck || x509Cert2.NotBefore > timeCheck)
            {
                flag = false;
            }

            return flag;
        }

        // Summary:
        //     Check certificate revocation using OCSP protocol, note that certificate specified AIA but OCSP server is not accessible
        //
        // Parameters:
        //   Cert:
        //     Certificate object to check OCSP
        //
        //  timeCheck:
        //      Time to check OCSP
        //
        // Url:
        //      URL OCSP 
        //
        //
        // Returns:
        //     Certificate status after check OCSP (Good, Revoked or Unknown)
        public static CertificateStatus CheckOcsp(X509Certificate2 x509Cert, DateTime timeCheck, string url)
        {
            if (x509Cert == null)
            {
                throw new ArgumentNullException("Certificate is not initialize.");
            }

            OCSP ocspWrapper = new OCSP();
            List<string> urls;

            if (string.IsNullOrEmpty(url))
            {
                urls = CertUtils.GetOcspUrl(x509Cert);
                if (urls != null && urls.Count > 0)
                {
                    url = urls[0];
                }
            }

            try
            {                
                return ocspWrapper.CheckCertificate(x509Cert, timeCheck, url);                
            }
            catch(ArgumentException)
            {
                throw;                
            }
            catch (BaseException)
            {
                throw;
            }            
        }

        // Summary:
        //     Check certificate Key Usage
        //
        // Parameters:
        //   x509Cert:
        //     Certificate object to check Key Usage
        //  
        //  keyUsageFlags:
        //      Value of Key Usage to check
        //
        // Returns:
        //     Check Key Usage success or fail
        public static bool CheckKeyUsage(X509Certificate2 x509Cert, X509KeyUsageFlags keyUsageFlags)
        {
            X509ExtensionEnumerator enumMetadata = x509Cert.Extensions.GetEnumerator();

            while (enumMetadata.MoveNext())
            {
                X509Extension extCurrent = enumMetadata.Current;

                if (extCurrent.Oid.Value == "2.5.29.15")
                {
                    X509KeyUsageExtension ext = (X509KeyUsageExtension)extCurrent;
                    return (keyUsageFlags & ext.KeyUsages) == keyUsageFlags;
                }
            }

            throw new BaseException("Cannot find Key Usage value in this certificate.");
        }

        // Summary:
        //     Check validation time of certificate path
        //
        // Parameters:
        //   x509Cert:
        //     Certificate object input
        //
        //  timeCheck:
        //      Time to check validation time
        // Returns:
        //     Check certificate successfully or fail
        //
        public static bool CheckCertificatePath(X509Certificate2 x509Cert, DateTime timeCheck)
        {
            bool flag = false;

            if (x509Cert == null)
                return flag;
            // The whole path, the certificate itself included, must be valid and correctly signed at timeCheck;
            // revocation is checked apart, with CheckOcsp or the CRL class.
            X509Chain path = new X509Chain();
            path.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            path.ChainPolicy.VerificationTime = timeCheck;
            if (!path.Build(x509Cert))
                return flag;
            // Lay ra parent Cert cua cert hien tai
            X509Certificate2 parentCert = CertUtils.GetParentCertificate(x509Cert);
            if (parentCert != null)
            {
                // Thuc hien kiem tra hieu luc thoi gian cua parent Cert
                if (!CertUtils.CheckExpiredCertificate(parentCert, timeCheck))
                {
                    flag = false;
                }
                else
                {
                    // get ra tat ca cac cert chain
                    X509Certificate2[] chainCert = CertUtils.GetChainCertificate(parentCert);
                    // Lay ra phan tu ben ngoai cung
                    X509Certificate2 outerCert = chainCert[chainCert.Length - 1];

                    byte[] outCerRawData = outerCert.RawData;
                    // Lay ra tat ca cac certificate o trong Store
                    X509Certificate2Collection storeCers = GetX509CertificateFromWinTrustStore();
                   
                    if (storeCers.Count > 0)
                    {
                        // Kiem tra out ben ngoai co thuoc danh sach cac Certficate o trong bo nho khong
                        X509Certificate2Enumerator enumStore = storeCers.GetEnumerator();
                        while (enumStore.MoveNext())
                        {
                            X509Certificate2 certCheck = enumStore.Current;

                            if (outCerRawData.SequenceEqual(certCheck.RawData))
                            {
                                flag = true;
                                break;
                            }
                        }
                    }
                }
            }
            return flag;
        }
        
        // Summary:
        //     Load certificate object in the current user from base 64 string
        //
        // Parameters:
        //   b64Cert:
        //     base 64 string of the certificate
        // Returns:
        //     X509Certificate2 representation of base64string 'b64Cert' object
        public static X509Certificate2 GetX509CertificateFromB64String(string b64Cert)
        {
            X509Certificate2 x509Cert2 = null;

            if (string.IsNullOrEmpty(b64Cert))
            {
                throw new ArgumentNullException("strB64Cert");
            }

            try
            {
                byte[] certificateBytes = Convert.FromBase64String(b64Cert);
                x509Cert2 = new X509Certificate2(certificateBytes);
            }
            catch (Exception ex)
            {
                throw ex;
            }

            return x509Cert2;
        }

        public static string GetCrlUrl(X509Certificate2 certificate)
        {
            if (certificate == null)
                return null;

            try
            {
                X509ExtensionCollection colExtensions = certificate.Extensions;
                string sData = string.Empty;
                int ind = 0;
                int ind1 = 0;

                X509ExtensionEnumerator enumerator = colExtensions.GetEnumerator();
                while (enumerator.MoveNext())
                {
                    X509Extension extCurrent = enumerator.Current;
                    if (extCurrent.Oid.Value == "2.5.29.31")
                    {
                        sData = System.Text.Encoding.UTF8.GetString(extCurrent.RawData);
                        ind = sData.ToLower().IndexOf("http://");
                        ind1 = sData.ToLower().IndexOf(".crl");
                        if (ind < 0 || ind1 < ind)
                            return string.Empty;
                        sData = sData.Substring(ind, ind1 + 4 - ind);

                        return sData;
                    }
                }
                // NO CRL DETECT
                return sData;
            }
            catch (CryptographicException)
            {
                throw;
            }
            catch (DecoderFallbackException)
            {
                throw;
            }
            catch (ArgumentOutOfRangeException)
            {
                throw;
            }
        }

        public static X509Certificate2 GetParentCertificate(X509Certificate2 certificate)
        {
            if (certificate == null)
            {
                throw new Exception("Certificate");
            }

            X509Chain x509Chain = new X509Chain();
            x509Chain.Build(certificate);

            X509ChainElementCollection chainElementCollection = x509Chain.ChainElements;

            X509Extension extAuthorityKeyIdentifier = (from x in certificate.Extensions.Cast<X509Extension>()
                                                       where x.Oid.Value == "2.5.29.35"
                                                       select x).FirstOrDefault();

            if (extAuthorityKeyIdentifier == null)
                return null;

            string strAuthorityKeyIdentifier = GetExtensionValue(extAuthorityKeyIdentifier);

            X509ChainElementEnumerator enumChain = chainElementCollection.GetEnumerator();
            while (enumChain.MoveNext())
            {
                X509ChainElement ele = enumChain.Current;
                X509Certificate2 parentCert = ele.Certificate;

                X509Extension extSubjectKeyIdentifier = parentCert.Extensions["2.5.29.14"];

                string strSubjectKeyIdentifier = extSubjectKeyIdentifier == null ? null : GetExtensionValue(extSubjectKeyIdentifier);

                if (strSubjectKeyIdentifier == strAuthorityKeyIdentifier)
                    return ele.Certificate;
            }
            return null;
        }

        //
        // Summary:
        //     Get all certificate to the root certificate in the certificate chain (to verify parent certificate) 
        //
        // Parameters:
        //   certificate:
        //     Certificate object to check
        //   
        // Returns:
        //     Collection of parent
        public static X509Certificate2[] GetChainCertificate(X509Certificate2 certificate)
        {
            X509Certificate2[] arrCert = null;

            if (certificate == null)
            {
                return null;
            }

            X509Chain x509Chain = new X509Chain();
            x509Chain.Build(certificate);

            X509ChainElementCollection chainElementCollection = x509Chain.ChainElements;
            arrCert = new X509Certificate2[x509Chain.ChainElements.Count];

            int index = 0;
            X509ChainElementEnumerator enumChain = chainElementCollection.GetEnumerator();
            while (enumChain.MoveNext())
            {
                X509ChainElement ele = enumChain.Current;

                arrCert[index++] = ele.Certificate;
            }
            return arrCert;
        }

        public static Org.BouncyCastle.X509.X509Certificate[] GetChainBouncyCastleCertificate(X509Certificate2 certificate)
        {
            try
            {
                X509Certificate2[] x509CertChain = GetChainCertificate(certificate);
                Org.BouncyCastle.X509.X509Certificate[] x509BouncyCastleCertChain = new Org.BouncyCastle.X509.X509Certificate[x509CertChain.Length];
                int index = 0;
                foreach (X509Certificate2 item in x509CertChain)
                {
                    x509BouncyCastleCertChain[index++] = ToX509BouncyCastleCertificate(item);
                }

                return x509BouncyCastleCertChain;
            }
            catch   
            {
                throw;
            }
        }

        //
        // Summary:
        //     Get URL OCSP to check certificate revocation status with OCSP protocol (Internet required)
        //
        // Parameters:
        //   certificate:
        //     Certificate X509Certificate2 to get OCSP URL
        // Returns:
        //     Location of OCSP server in string format, null if URL not exists necessary check by OCSP 
        public static List<string> GetOcspUrl(X509Certificate2 certificate)
        {
            if (certificate == null)
            {
                throw new ArgumentNullException("certificate");
            }

            List<string> listUrls = new List<string>();
            try
            {
                var aiaValue = GetExtensionValue(certificate, Org.BouncyCastle.Asn1.X509.X509Extensions.AuthorityInfoAccess.Id);

                if (aiaValue == null)
                {
                    return null;
                }

                // Found AuthorityInformationAccess extension (OID = 1.3.6.1.5.5.7.1.1)
                Asn1Sequence asn1Seq = (Asn1Sequence)aiaValue;
                foreach (Asn1Sequence obj in asn1Seq)
                {
                    // Each access descriptor consists of the method and location, both of which are required.
                    // OID = 1.3.6.1.5.5.7.48.1 : On-line Certificate Status Protocol (OCSP)
                    // OID = 1.3.6.1.5.5.7.48.2 : CA Issuer
                    DerObjectIdentifier id  = (DerObjectIdentifier)obj[0];

                    // Only want OCSP values
                    if (id.Id.Equals("1.3.6.1.5.5.7.48.1"))
                    {
                        Asn1TaggedObject taggedObject = (Asn1TaggedObject)obj[1];
                        Org.BouncyCastle.Asn1.X509.GeneralName name = Org.BouncyCastle.Asn1.X509.GeneralName.GetInstance(taggedObject);
                        listUrls.Add(DerIA5String.GetInstance(name.Name).GetString());                        
                    }
                }
            }
            catch (Exception ex)
            {
                throw new BaseException("Error parsing Authority Information Access.", ex);
            }

            return listUrls;
        }

        //
        // Summary:
        //     Get URL OCSP to check certificate revocation status with OCSP protocol (Internet required)
        //
        // Parameters:
        //   certificate:
        //     Certificate in BouncyCastle format to get OCSP URL
        // Returns:
        //      Location of OCSP server in string format, null if URL not exists necessary check by OCSP 
        public static List<string> GetOcspUrl(Org.BouncyCastle.X509.X509Certificate certificate)
        {
            if (certificate == null)
            {
                throw new ArgumentNullException("certificate");
            }

            try
            {
                return GetOcspUrl(ToX509Certificate2(certificate));
            }
            catch
            {
                throw;
            }
        }

        //
        // Summary:
        //     Support method to convert object between .NET and BC
        //
        // Parameters:
        //   certificate:
        //     Certificate in BouncyCastle format
        // Returns:
        //      The same certificate as X509Certificate2
        public static X509Certificate2 ToX509Certificate2(Org.BouncyCastle.X509.X509Certificate certificate)
        {

            if (certificate == null)
            {
                throw new ArgumentNullException("bCertificate");
            }

            return new X509Certificate2(certificate.GetEncoded());
        }
        public static Org.BouncyCastle.X509.X509Certificate ToX509BouncyCastleCertificate(X509Certificate2 x509Certificate2)
        {
            if (x509Certificate2 == null)
            {
                throw new ArgumentNullException("x509Certificate2");
            }

            var parser = new Org.BouncyCastle.X509.X509CertificateParser();
            return parser.ReadCertificate(x509Certificate2.RawData);
        }
        // Summary: Đọc thông tin chứng thư số từ certificate store
        //
        // Parameters:
        //   storeName:
        //     Store name of device
        //
        //  storeLocation:
        //      Store Location of device
        //
        //	filter:
        //      điều kiện lọc chứng thư số
        //
        // Returns:
        //     Certificate object.
        internal static X509Certificate2 LoadCertificate(StoreName storeName,
                                     StoreLocation storeLocation,
                                     Hashtable filter,
                                     bool filterHasPrivateKey)
        {
            X509Store x509Store = new X509Store(storeName, storeLocation);

            try
            {
                x509Store.Open(OpenFlags.OpenExistingOnly);

                X509Certificate2Collection selectedCerts = x509Store.Certificates;

                if (filter != null)
                {
                    if (filter.Count > 0)
                    {
                        IDictionaryEnumerator lookupEnum = filter.GetEnumerator();
                        while (lookupEnum.MoveNext())
                        {
                            selectedCerts = selectedCerts.Find((X509FindType)lookupEnum.Key, lookupEnum.Value, false);
                        }
                    }
                }

                if (filterHasPrivateKey)
                {
                    for (int i = selectedCerts.Count - 1; i >= 0; i--)
                    {
                        X509Certificate2 cert = selectedCerts[i];
                        if (!cert.HasPrivateKey)
                        {
                            selectedCerts.RemoveAt(i);
                        }
                    }
                }

                if (selectedCerts.Count == 1)
                {
                    X509Certificate2Enumerator en = selectedCerts.GetEnumerator();
                    while (en.MoveNext()) return en.Current;
                    return null;
                }
                if (selectedCerts.Count > 1)
                {
                    X509Certificate2Collection scollection = X509Certificate2UI.SelectFromCollection(selectedCerts, "Certificate Select", "Select a certificate from the following list", X509SelectionFlag.SingleSelection);
                    if (scollection.Count == 1)
                    {
                        return scollection[0];
                    }
                    return null;
                }
                return null;
            }
            catch (CryptographicException)
            {
                // Handle any error while opening the certificate store.
                throw new BaseException("Store does not exists.");
            }
            finally
            {
                x509Store.Close();
            }
        }

        //
        // Summary:
        //     Get certificate from the MY store of the current user.
        //
        // Returns:
        //     Return a X509Certificate2.
        public static X509Certificate2 LoadCertificate()
        {
            Hashtable filter = new Hashtable();
            try
            {
                return LoadCertificate(System.Security.Cryptography.X509Certificates.StoreName.My,
                                       System.Security.Cryptography.X509Certificates.StoreLocation.CurrentUser,
                                       filter,
                                       true);
            }
            catch
            {
                throw;
            }
        }
        public static X509Certificate2 LoadCertificate(StoreName storeName)
        {
            Hashtable filter = new Hashtable();
            filter.Add(X509FindType.FindByTimeValid, DateTime.Now);

            try
            {
                return LoadCertificate(storeName,
                                       System.Security.Cryptography.X509Certificates.StoreLocation.CurrentUser,
                                       filter, true);
            }
            catch
            {
                throw;
            }
        }

        //
        // Summary:
        //     Get certificate from the MY store by Serial Number.
        //
        // Returns:
        //     Return a X509Certificate2 have Serial Number is serialnumber.
        public static X509Certificate2 LoadCertBySerialnumber(String serialnumber)
        {
            Hashtable filter = new Hashtable();
            filter.Add(X509FindType.FindBySerialNumber, serialnumber);
            return LoadCertificate(System.Security.Cryptography.X509Certificates.StoreName.My,
                                   System.Security.Cryptography.X509Certificates.StoreLocation.CurrentUser,
                                   filter, true);
        }
        //
        // Summary:
        //     Get certificate from device.
        //
        // Returns:
        //     Return a X509Certificate2 has SerialToken is token number.
        public static X509Certificate2 GetCertificate2BySerialToken(String serialnumber)
        {
            Hashtable filter = new Hashtable();
            filter.Add(X509FindType.FindBySerialNumber, serialnumber);
            return LoadCertificate(System.Security.Cryptography.X509Certificates.StoreName.My,
                                   System.Security.Cryptography.X509Certificates.StoreLocation.CurrentUser,
                                   filter, true);
        }

        //
        // Summary:
        //     Load certificate from base 64 string.
        //
        // Parameters:
        //   strB64Cert:
        //     base 64 string of the certificate.
        //
        // Returns:
        //     Return a X509Certificate2.
        private static X509Certificate2 LoadCertificate(String strB64Cert)
        {
            if (strB64Cert == null || strB64Cert == String.Empty)
            {
                throw new ArgumentNullException("strB64Cert");
            }
            try
            {
                byte[] certificateBytes = Convert.FromBase64String(strB64Cert);
                return new X509Certificate2(certificateBytes);
            }
            // Base64 string invalid
            catch (FormatException ex)
            {
                throw new ArgumentException("Data input format is incorrect.", "strB64Cert", ex);
            }
            catch (System.Security.Cryptography.CryptographicException)
            {
                throw new ArgumentException("Data input is not certificate's Base64String.", "strB64Cert");
            }
            // Unknown exception
            catch (Exception)
            {
                throw new BaseException("Data input 'strB64Cert' invalid.");
            }
        }

        //
        // Summary:
        //     Get certificate from file location 'fileName'
        //
        // Parameters:
        //   fileName:
        //     The file name of the certificate.
        //
        // Returns:
        //     Return a X509Certificate2 at 'fileName' path.
        private X509Certificate2 LoadCertificateFromFile(String fileName)
        {
            if (fileName == null || fileName.Trim() == String.Empty)
            {
                throw new ArgumentNullException("fileName");
            }
            if (fileName.Equals(String.Empty) || !(System.IO.File.Exists(fileName)))
            {
                throw new System.IO.FileNotFoundException("'fileName' incorrect. File not found.");
            }
            try
            {
                return new X509Certificate2(fileName);
            }
            catch (System.Security.Cryptography.CryptographicException)
            {
                throw new ArgumentException("File is not certificate format.", "fileName");
            }
        }

        // Summary:
        //     Get certificate from file location 'fileName' include password.
        //
        // Parameters:
        //   fileName:
        //     The file name of the certificate.
        //
        //   password:
        //     the password of the certificate.
        //
        // Returns:
        //     Return a X509Certificate2 at 'fileName' path.
        private static X509Certificate2 LoadCertificateFromFile(String fileName, String password)
        {
            if (fileName == null || fileName.Trim() == String.Empty)
            {
                throw new ArgumentNullException("fileName");
            }
            if (fileName.Equals(String.Empty) || !(System.IO.File.Exists(fileName)))
            {
                throw new System.IO.FileNotFoundException("'fileName' incorrect. File not found.");
            }
            try
            {
                return new X509Certificate2(fileName, password);
            }
            catch (System.Security.Cryptography.CryptographicException)
            {
                throw new ArgumentException("File is not certificate format.", "fileName");
            }
        }
    }
}
