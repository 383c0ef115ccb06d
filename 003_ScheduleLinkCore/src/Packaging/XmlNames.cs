using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Xml;
using System.Xml.Linq;

namespace ScheduleLink.Core.Packaging
{
    /// <summary>
    /// Namespace-free element and attribute matching. Open XML is namespaced throughout, and
    /// matching by local name is how the rest of this project reads it already; the one
    /// namespaced value a project actually has to read -- a relationship id -- is matched by
    /// the relationships namespace explicitly.
    /// </summary>
    internal static class XmlNames
    {
        private const string TransitionalRelationships = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
        private const string StrictRelationships = "http://purl.oclc.org/ooxml/officeDocument/relationships";

        public static IEnumerable<XElement> Children(this XElement parent, string localName) =>
            parent.Elements().Where(e => e.Name.LocalName == localName);

        public static XElement Child(this XElement parent, string localName) =>
            parent.Elements().FirstOrDefault(e => e.Name.LocalName == localName);

        /// <summary>
        /// Only unqualified attributes match, so a prefixed attribute with the same local name is
        /// ignored.
        /// </summary>
        public static string Attr(this XElement element, string localName) =>
            element.Attributes().FirstOrDefault(a => a.Name.LocalName == localName && a.Name.Namespace == XNamespace.None)?.Value;

        /// <summary>
        /// Accepts the relationship namespace of both transitional and strict documents.
        /// </summary>
        public static string RelationshipId(this XElement element, string localName = "id") =>
            element.Attributes().FirstOrDefault(a => a.Name.LocalName == localName && (a.Name.NamespaceName == TransitionalRelationships || a.Name.NamespaceName == StrictRelationships))?.Value;
            
        public static bool BoolAttr(this XElement element, string localName, bool whenMissing = false)
        {
            string value = element.Attr(localName);
            if (value == null)
                return whenMissing;
            // Any other value, including "0", "false" or "TRUE", reads as false.
            return value == "1" || value == "true" || value == "on";
        }

        public static bool FlagElement(this XElement parent, string localName)
        {
            XElement flag = parent.Child(localName);
            // A flag element with no val is on, so an empty flag element means true.
            return flag != null && flag.BoolAttr("val", true);
        }
    }

    /// <summary>
    /// A part confirmed to be well-formed XML before it's edited: a malformed body is better
    /// rejected before any field or text is replaced, with the part that failed named.
    /// </summary>
    internal static class XmlParts
    {
        public static XDocument Load(byte[] content, string partName)
        {
            try
            {
                using (var stream = new MemoryStream(content, writable: false))
                using (var reader = XmlReader.Create(stream, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }))
                    return XDocument.Load(reader, LoadOptions.PreserveWhitespace);
            }
            catch (XmlException ex)
            {
                // Wraps the XML error so callers catch a single exception type that names the
                // part.
                throw new InvalidDataException($"Part '{partName}' is not well-formed XML: {ex.Message}", ex);
            }
        }

        /// <summary>Saving keeps the encoding declaration Excel and Word expect, and nothing else.</summary>
        public static byte[] Save(XDocument document)
        {
            using (var stream = new MemoryStream())
            {
                var settings = new XmlWriterSettings
                {
                    Encoding = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false),
                    Indent = false,
                    NewLineHandling = NewLineHandling.None,
                    OmitXmlDeclaration = false
                };
                using (var writer = XmlWriter.Create(stream, settings))
                    document.Save(writer);
                return stream.ToArray();
            }
        }
    }
}
