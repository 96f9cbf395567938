/*
 * Wraps XmlTextWriter so every element close is written as a full end tag.
 */
using System.Text;
using System.Xml;
using System.IO;
using System.Security.Cryptography.Xml;

namespace Daltatix.Crypto.Utils
{
    //
    // Summary:
    //     XmlTextWriter that always writes full end tags.
    internal class FullEndingXmlTextWriter : XmlTextWriter
    {
        public FullEndingXmlTextWriter(TextWriter w)
            : base(w)
        { }

        public FullEndingXmlTextWriter(Stream w, Encoding encoding)
            : base(w, encoding) { }


        public FullEndingXmlTextWriter(string fileName, Encoding encoding)
            : base(fileName, encoding)
        { }
        // Summary:
        //     Fix WriteEndElement() - full ending
        public override void WriteEndElement()
        {
            // Routing every close here turns empty elements into <a></a> rather than the
            // self-closing <a />.
            this.WriteFullEndElement();
        }

    }
}
