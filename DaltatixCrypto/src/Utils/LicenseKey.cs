/*
 * Checks a Base64-encoded, XML-signed license and turns on static module flags for this process.
 * SetLicenseKey first verifies the XML signature through VerifyLicense. It then walks the
 * document's elements to check the signing certificate's issuer and subject, the validity dates,
 * and a hardware hash from this machine. Module rights are collected during the walk and applied
 * only if no check has returned early. Return codes are 0 for success, -1 for signature,
 * certificate or hardware failures, and -2 for date failures.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;
using System.Globalization;
using System.Management;

namespace Daltatix.Crypto.Utils
{
    public class LicenseKey
    {
        /// <summary>
        /// Shared across every LicenseKey instance. Nothing here sets them back to false, so rights
        /// granted by one successful call stay in place for later calls.
        /// </summary>
        internal static bool ruleXML = false;
        internal static bool rulePDF = false;
        internal static bool ruleCMS = false;
        internal static bool ruleOOXML = false;
        internal static bool ruleCertUtils = false;
        internal static bool ruleImportCert = false;
        /// <summary>
        /// Compared as substrings of the certificate's Issuer and Subject strings, so any name
        /// containing them matches.
        /// </summary>
        private string BKAVCA_LICENSE = "DaltatixCA License";
        private string BKAVCA = "DaltatixCA";
        private string MIC = "MIC National Root CA";

        public int SetLicenseKey(string licensekey)
        {
            StringBuilder sb = new StringBuilder();
            // Throws FormatException when licensekey is not valid Base64.
            string licensekeyDecode = Base64Decode(licensekey);

            byte[] licensekeyinbytebase;
            licensekeyinbytebase = Encoding.Default.GetBytes(licensekeyDecode);
            // A failed signature returns -1 before anything else is read. Exceptions inside
            // verification surface as NullReferenceException.
            if (!VerifyLicense(licensekeyinbytebase))
            {
                sb.Append("Verify fail");
                return -1;
            }
            XmlDocument doc2 = new XmlDocument();
            doc2.XmlResolver = null;
            doc2.LoadXml(licensekeyDecode);

            //check certificates
            bool checkbkavissuer = false;
            bool checkbkavsubject = false;
            bool checkmicissuer = false;
            // module rights are granted only once every check has passed
            Action grants = delegate { };
            // Only two levels are walked: KeyInfo is looked for among the root's grandchildren,
            // while HanSuDung and QuyenSuDung are matched as direct children of the root.
            foreach (XmlNode node1 in doc2.DocumentElement.ChildNodes)
            {
                foreach (XmlNode node in node1)
                {
                    //certificate
                    if (node.Name == "KeyInfo")
                    {
                        foreach (XmlNode node2 in node)
                        {
                            if (node2.Name == "X509Data")
                            {
                                foreach (XmlNode node3 in node2)
                                {
                                    if (node3.Name == "X509Certificate")
                                    {
                                        string cert = node3.InnerText;
                                        byte[] bcert = Convert.FromBase64String(cert);
                                        X509Certificate keycert = new X509Certificate(bcert);

                                        string Issuer = keycert.Issuer;
                                        string Subject = keycert.Subject;
                                        // The flags build up across every X509Certificate in the
                                        // X509Data element, so the three conditions may be met by
                                        // different certificates.
                                        if (Issuer.Contains(BKAVCA))
                                        {
                                            checkbkavissuer = true;
                                        }
                                        if (Subject.Contains(BKAVCA_LICENSE))
                                        {
                                            checkbkavsubject = true;
                                        }
                                        if (Issuer.Contains(MIC))
                                        {
                                            checkmicissuer = true;
                                        }
                                    }
                                }
                                // The check runs once at the end of each X509Data element, and all
                                // three flags must be true by then.
                                if (!(checkmicissuer && checkbkavissuer != false && checkbkavsubject))
                                {
                                    sb.Append("Not cert DALTATIX");
                                    return -1;
                                }
                            }
                        }
                    }
                }

                //time
                if (node1.Name == "HanSuDung")
                {
                    DateTime DateNow = DateTime.Now;

                    foreach (XmlNode node4 in node1)
                    {
                        if (node4.Name == "NgayCap")
                        {
                            string sngaycap = node4.InnerText;
                            // "00-00-0000" skips that bound. Other values must parse as
                            // dd-MM-yyyy, or ParseExact throws.
                            if (sngaycap != "00-00-0000")
                            {
                                sngaycap = sngaycap.Replace('-', '/');
                                DateTime ngaycap = DateTime.ParseExact(sngaycap, "dd/MM/yyyy", CultureInfo.InvariantCulture);
                                int result = DateTime.Compare(DateNow, ngaycap);
                                // The local current time is compared with midnight of the given
                                // day. A license whose NgayCap is later than now returns -2.
                                if (result < 0)
                                {
                                    sb.Append("date not value");
                                    return -2;
                                }
                            }
                        }

                        if (node4.Name == "NgayHetHan")
                        {
                            string sngayhethan = node4.InnerText;
                            if (sngayhethan != "00-00-0000")
                            {
                                sngayhethan = sngayhethan.Replace('-', '/');
                                DateTime ngayhethan = DateTime.ParseExact(sngayhethan, "dd/MM/yyyy", CultureInfo.InvariantCulture);
                                int result2 = DateTime.Compare(DateNow, ngayhethan);
                                // The expiry day is compared at midnight, so any time after 00:00
                                // on the NgayHetHan day already returns -2.
                                if (result2 > 0)
                                {
                                    sb.Append("date not value 2");
                                    return -2;
                                }
                            }
                        }
                    }
                }

                if (node1.Name == "QuyenSuDung")
                {
                    foreach (XmlNode node5 in node1)
                    {
                        if (node5.Name == "UngDung")
                        {
                            string hardwareinfo = node5.InnerText;
                            string[] listhardwareinfo = new string[1]{hardwareinfo};
                            bool checkPass = false;
                            // Each ';'-separated entry holds three selector characters followed by
                            // a SHA-256 hex digest. For example, "101" followed by a hash selects
                            // the processor ID and the board product ID. An entry shorter than 3
                            // characters makes Substring throw.
                            if (hardwareinfo.Contains(';'))
                            {
                                listhardwareinfo = hardwareinfo.Split(';');
                            }

                            for (int j = 0; j < listhardwareinfo.Length; j++)
                            {
                                string getsaveinfo = "";
                                string sequen = listhardwareinfo[j].Substring(0, 3);
                                string sha256 = listhardwareinfo[j].Substring(3, listhardwareinfo[j].Length - 3);

                                // Each selector character other than '0' appends its hardware
                                // value in a fixed order: processor ID, then HDD serial, then
                                // board product ID.
                                if (sequen.Substring(0, 1) != "0")
                                {
                                    sb.Append("GetProcessorId   " + HardwareInfo.GetProcessorId() + "\n");
                                    getsaveinfo += HardwareInfo.GetProcessorId();
                                }
                                if (sequen.Substring(1, 1) != "0")
                                {
                                    sb.Append("GetHDDSerialNo  " + HardwareInfo.GetHDDSerialNo() + "\n");
                                    getsaveinfo += HardwareInfo.GetHDDSerialNo();
                                }
                                if (sequen.Substring(2, 1) != "0")
                                {
                                    sb.Append("GetBoardProductId  " + HardwareInfo.GetBoardProductId() + "\n");
                                    getsaveinfo += HardwareInfo.GetBoardProductId();
                                }

                                // The joined values are lowercased before hashing. The comparison
                                // is exact, so the stored digest must be lowercase hex like
                                // ComputeSha256Hash's output.
                                string output_sha256 = ComputeSha256Hash(getsaveinfo.ToLower());
                                sb.Append(output_sha256 + "     " + sha256);
                                sb.Clear();
                                if (sha256 == output_sha256)
                                {
                                    sb.Append("check true");
                                    checkPass = true;
                                    break;
                                }
                            }

                            // An UngDung element with no matching entry returns -1, so every
                            // UngDung element must match.
                            if (!checkPass)
                            {
                                return -1;
                            }
                        }
                        if (node5.Name == "ModuleXML")
                        {
                            if (node5.InnerText == "1")
                            {
                                // Each right is added to grants instead of set directly, so a
                                // later failing check leaves the static flags untouched. The
                                // element names must match exactly, including "ruleOOXML".
                                grants += () => ruleXML = true;
                            }
                        }
                        if (node5.Name == "ModulePDF")
                        {
                            if (node5.InnerText == "1")
                            {
                                grants += () => rulePDF = true;
                            }
                        }
                        if (node5.Name == "ModuleCMS")
                        {
                            if (node5.InnerText == "1")
                            {
                                grants += () => ruleCMS = true;
                            }
                        }
                        if (node5.Name == "ruleOOXML")
                        {
                            if (node5.InnerText == "1")
                            {
                                grants += () => ruleOOXML = true;
                            }
                        }
                        if (node5.Name == "ModuleCertificateUtils")
                        {
                            if (node5.InnerText == "1")
                            {
                                grants += () => ruleCertUtils = true;
                            }
                        }
                        if (node5.Name == "ModuleImportCert")
                        {
                            if (node5.InnerText == "1")
                            {
                                grants += () => ruleImportCert = true;
                            }
                        }
                    }
                }
            }

            // Reached only after every check has passed. Applies each queued module right in the
            // order its element appeared.
            grants();
            return 0;
        }

        /// <summary>
        /// Lowercases only sourceString, so filter matches only when it is lowercase too.
        /// </summary>
        private bool checkContain(string sourceString, string filter)
        {
            return sourceString.ToLowerInvariant().Contains(filter);
        }

        private string Base64Decode(string base64EncodedData)
        {
            var base64EncodedBytes = Convert.FromBase64String(base64EncodedData);
            return Encoding.UTF8.GetString(base64EncodedBytes);
        }

        /// <summary>
        /// Returns the digest as 64 lowercase hex characters, two per byte using the "x2" format.
        /// </summary>
        public string ComputeSha256Hash(string rawData)
        {
            // Create a SHA256 
            using (SHA256 sha256Hash = SHA256.Create())
            {
                // ComputeHash - returns byte array  
                byte[] bytes = sha256Hash.ComputeHash(Encoding.UTF8.GetBytes(rawData));

                // Convert byte array to a string   
                StringBuilder builder = new StringBuilder();
                for (int i = 0; i < bytes.Length; i++)
                {
                    builder.Append(bytes[i].ToString("x2"));
                }
                return builder.ToString();
            }
        }

        /// <summary>
        /// Checks the XML signature with the key taken from the signature's own KeyInfo, because
        /// CheckSignature() is called with no key. The bytes are decoded as UTF-8 before parsing.
        /// </summary>
        private bool VerifyLicense(byte[] dataToVerify)
        {
            try
            {
                if (dataToVerify == null)
                {
                    throw new ArgumentNullException("No data to verify.", "dataToVerify");
                }

                XmlDocument doc = new XmlDocument();
                doc.XmlResolver = null;
                string sss = Encoding.UTF8.GetString(dataToVerify);
                // Whitespace is kept so the signed content is canonicalized exactly as it was when
                // signed; reformatted XML would fail the check.
                doc.PreserveWhitespace = true;
                doc.LoadXml(sss);
                SignedXml signedXml = new SignedXml(doc);
                XmlNodeList nodeList = doc.GetElementsByTagName("Signature");

                if (!(nodeList.Count > 0))
                {
                    nodeList = doc.GetElementsByTagName("ds:Signature");

                    if (!(nodeList.Count > 0))
                        throw new NullReferenceException("Verification failed: No Signature was found in the document.");
                }
                // When several signatures are present, only the last one in document order is
                // checked.
                signedXml.LoadXml((XmlElement)nodeList[nodeList.Count - 1]);
                bool st = signedXml.CheckSignature();
                if (st == false)
                {
                    return st;
                }

                return st;
            }
            catch (Exception ex)
            {
                // Every error, including a missing signature or bad XML, is rethrown as
                // NullReferenceException carrying the full text of the original exception.
                throw new NullReferenceException(ex.ToString());
            }
        }
    }
}
