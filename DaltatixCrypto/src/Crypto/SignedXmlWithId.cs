/*
 * Extends SignedXml so that Reference URIs resolve to any element whose attribute is spelled
 * exactly Id, searched across the whole document.
 */
using System;
using System.Xml;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Security.Cryptography;

namespace Daltatix.Crypto.Crypto
{
    public class SignedXmlWithId : SignedXml
    {
        public string tag;
        public SignedXmlWithId(XmlDocument xml, string tag)
            : base(xml)
        {
            this.tag = tag;
        }
        public SignedXmlWithId(XmlElement xmlElement)
            : base(xmlElement)
        { }

        public override XmlElement GetIdElement(XmlDocument doc, string id)
        {
            XmlElement node = null;
            // An apostrophe would close the quoted XPath literal, so such ids skip the search and
            // go straight to the base lookup.
            if (id == null || id.IndexOf('\'') < 0)
                node = doc.SelectSingleNode(string.Format("//*[@Id='{0}']", id)) as XmlElement;
            if (node != null)
                return node;
            return base.GetIdElement(doc, id);
        }
    }
}
