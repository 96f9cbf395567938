/*
 * Provides XML helpers for building and reading signature metadata. It has shared tag-name
 * constants, and builders that add elements and children to a caller's XmlDocument. String lookups
 * by tag name or XPath return the inner XML of a single match, and there are whole-file byte
 * readers and writers. The builders must be given the same XmlDocument that owns the parent. Each
 * lookup parses a fresh document with external resolution turned off.
 */
using System;
using System.Xml;
using System.IO;

namespace Daltatix.Crypto.Utils
{
    public class XmlUtils
    {
        /// <summary>
        /// These are public static fields, not const or readonly, so any code can reassign the
        /// shared values at run time.
        /// </summary>
        public static string META_DATA_VERSION = "1.0.0.2";
        /// <summary>
        /// Composite format for string.Format. The u specifier prints yyyy-MM-dd HH:mm:ssZ but does
        /// not convert to UTC, so a local time must be converted first or the trailing Z is wrong.
        /// </summary>
        public static string META_DATA_TIME_FORMAT = "{0:u}";
        public static string META_DATA_VERSION_TAG_NAME = "Version";
        public static string META_DATA_ISSUER_TAG_NAME = "Issuer";
        public static string META_DATA_CERTIFICATE_SERIAL_NUMBER_TAG_NAME = "SerialNumber";
        public static string META_DATA_CERTIFICATE_SUBJECT_TAG_NAME = "Subject";
        public static string META_DATA_TIMESTAMP_TAG_NAME = "TimeStamp";
        public static string META_DATA_LOCALTIME_TAG_NAME = "LocalTime";
        public static string META_DATA_UID_TAG_NAME = "UID";
        public static string ENCRYPTION_SESSION_KEY_CIPHER_TAG_NAME = "SessionCirpher";
        public static string SIGNATURE_VALUE_TAG_NAME = "SignatureValue";

        /// <summary>
        /// For a DisplayName starting with "(UTC+07:00)", ')' is at index 10, so Substring(1, 9)
        /// yields "UTC+07:00". A display name with no ')' gives a length of -2, and Substring
        /// throws ArgumentOutOfRangeException.
        /// </summary>
        public static string GetLocalTimeZoneName(bool isShortName)
        {
            string time_zone_name = TimeZoneInfo.Local.DisplayName;
            if (isShortName)
                time_zone_name = time_zone_name.Substring(1, (time_zone_name.IndexOf(')') - 1));

            return time_zone_name;
        }

        public static XmlElement XmlCreateElement(XmlDocument doc, string strParentTagName, string strParentId, string strParentXmlns)
        {
            XmlElement parent = doc.CreateElement(strParentTagName);

            // Only an exact empty string skips the attribute; a null id still differs from
            // string.Empty and is added. The attribute is named ID, while SignedXmlWithId's XPath
            // matches only Id.
            if (strParentId != string.Empty)
            {
                XmlAttribute attrId = doc.CreateAttribute("ID");
                attrId.Value = strParentId;
                parent.SetAttributeNode(attrId);
            }

            if (strParentXmlns != string.Empty)
            {
                // This adds a literal xmlns attribute. The element was created without a
                // namespace, so its NamespaceURI stays empty in the DOM.
                XmlAttribute attrXmlns = doc.CreateAttribute("xmlns");
                attrXmlns.Value = strParentXmlns;
                parent.SetAttributeNode(attrXmlns);
            }

            return parent;
        }

        public static void XmlAppendChild(XmlDocument doc, XmlElement xmlParent, string strChildTagName, string strChildContent)
        {
            XmlElement child = doc.CreateElement(strChildTagName);
            // InnerText stores the content as a text node, so characters such as < and & are
            // escaped on output rather than parsed as markup.
            child.InnerText = strChildContent;
            xmlParent.AppendChild(child);
        }

        /// <summary>
        /// Children are appended in argument order. Each must belong to root's document, and a node
        /// already in the tree is moved, not copied.
        /// </summary>
        public static void XmlAppendChild(XmlElement root, params XmlElement[] childs)
        {
            for (int i = 0; i < childs.Length; i++)
            {
                root.AppendChild(childs[i]);
            }
        }


        public static string GetDataFromXmlByTagName(string source, string tagName)
        {
            if (string.IsNullOrEmpty(source))
                throw new System.ArgumentException("Parameter is null.", "source");
            if (string.IsNullOrEmpty(tagName))
                throw new System.ArgumentException("Parameter is null.", "tagName");

            XmlDocument doc = new XmlDocument();
            // A null resolver stops LoadXml from fetching external DTDs or entities named by the
            // input.
            doc.XmlResolver = null;
            string value = string.Empty;
            try
            {
                doc.LoadXml(source);
                XmlNodeList node = doc.GetElementsByTagName(tagName);
                
                // Zero matches and two or more both return string.Empty, so a missing tag and a
                // repeated tag look the same. InnerXml keeps child markup and escapes, so
                // "a&amp;b" comes back still escaped.
                if (node.Count == 1)
                    value = node.Item(0).InnerXml;
            }
            catch (Exception ex)
            {
                // Parse errors and any other failure become XmlException, with the cause as the
                // inner exception.
                throw new System.Xml.XmlException("Load xml string error.", ex);
            }
            return value;
        }

        public static string GetDataFromXmlByXPath(string source, string xPath)
        {
            if (string.IsNullOrEmpty(source))
                throw new System.ArgumentException("Parameter is null.", "source");
            if (string.IsNullOrEmpty(xPath))
                throw new System.ArgumentException("Parameter is null.", "xPath");

            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            string value = string.Empty;
            try
            {
                doc.LoadXml(source);
                XmlNodeList node = doc.SelectNodes(xPath);
                // An invalid XPath expression also fails inside the try, so it too surfaces as
                // XmlException.
                if (node.Count == 1)
                    value = node.Item(0).InnerXml;
            }
            catch (Exception ex)
            {
                throw new System.Xml.XmlException("Load xml string error.", ex);
            }
            return value;
        }

        public static byte[] ReadXmlFromFile(string fileName)
        {
            if (string.IsNullOrEmpty(fileName))
                throw new System.ArgumentException("Parameter is null.", "fileName");
            if (!File.Exists(fileName))
                throw new System.ArgumentException("File do not exists", "fileName");

            byte[] rslt = null;
            try
            {
                using (System.IO.FileStream fs = System.IO.File.OpenRead(fileName))
                {
                    // The buffer is sized to the whole file before being filled, so the entire
                    // file is held in memory at once.
                    byte[] content = new byte[fs.Length];
                    fs.Read(content, 0, content.Length);
                    rslt = content;
                }
            }
            catch (Exception ex)
            {
                // The message is printed, then the same exception is rethrown with its stack trace
                // intact.
                System.Console.WriteLine("{0}", ex.Message);
                throw;
            }
            return rslt;
        }

        public static bool WriteXmlFile(byte[] dataXml, string fileName)
        {
            if(dataXml == null)
                throw new System.ArgumentException("Parameter is null.", "dataXml");
            if(string.IsNullOrEmpty(fileName))
                throw new System.ArgumentException("Parameter is null.", "fileName");
            // Refuses to replace an existing file. A zero-length array passes the null check and
            // creates an empty file.
            if (File.Exists(fileName))
                throw new System.ArgumentException("File is exists", "fileName");

            using (System.IO.FileStream fs = new FileStream(fileName, System.IO.FileMode.Create, System.IO.FileAccess.ReadWrite))
            {
                // The Unicode encoding only affects string and char writes; Write(byte[]) copies
                // the bytes as given.
                BinaryWriter binaryWriter = new BinaryWriter(fs, System.Text.Encoding.Unicode);
                binaryWriter.Write(dataXml);
            }
            return true;
        }
    }
}
