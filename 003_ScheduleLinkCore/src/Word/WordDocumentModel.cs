/*
 * Loads the main Word document part from a package and turns its body paragraphs into
 * ParagraphInfo records. Open follows the package-level officeDocument relationship to the main
 * part and checks that the part is a document with a body. It then loads styles and numbering
 * through that part's own relationships and passes null when either is absent. Each Paragraphs
 * call builds a fresh numbering counter, so repeated calls number lists from the start. FirstNote
 * and Notes then pick which paragraphs count as notes.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using ScheduleLink.Core.Packaging;

namespace ScheduleLink.Core.Word
{
    /// <summary>
    /// One document opened from a package: its body, and the styles and numbering parts both the
    /// reader and the writer need.
    /// </summary>
    internal sealed class WordDocumentModel
    {
        private WordDocumentModel(PackageEditor package, string part, XDocument document, XElement body,
            WordStyles styles, XElement numbering)
        {
            Package = package;
            DocumentPart = part;
            Document = document;
            Body = body;
            Styles = styles;
            NumberingRoot = numbering;
        }

        public PackageEditor Package { get; }
        public string DocumentPart { get; }
        /// <summary>
        /// Document and Body are set only through Replace, so the two change together.
        /// </summary>
        public XDocument Document { get; private set; }
        public XElement Body { get; private set; }
        public WordStyles Styles { get; }
        public XElement NumberingRoot { get; }

        public static WordDocumentModel Open(PackageEditor package)
        {
            var rels = package.Relationships(string.Empty);
            // External relationships are skipped because they do not point to a part inside the
            // package.
            var officeDocument = rels.FirstOrDefault(r => r.IsOfType("officeDocument") && !r.IsExternal)
                ?? throw new System.IO.InvalidDataException("The package has no office document relationship.");

            if (!package.HasPart(officeDocument.TargetPart))
                throw new System.IO.InvalidDataException("The main document part is missing.");

            var document = package.Xml(officeDocument.TargetPart);
            if (document.Root == null || document.Root.Name.LocalName != "document")
                throw new System.IO.InvalidDataException("The file is not a Word document.");

            var body = XmlNames.Child(document.Root, "body")
                ?? throw new System.IO.InvalidDataException("The document has no body.");

            var docRels = package.Relationships(officeDocument.TargetPart);
            // Searches the main part's relationships, not the package's. A missing, external or
            // absent target gives null instead of throwing.
            XElement RelatedRoot(string type)
            {
                var rel = docRels.FirstOrDefault(r => r.IsOfType(type) && !r.IsExternal);
                return rel == null || !package.HasPart(rel.TargetPart) ? null : package.Xml(rel.TargetPart).Root;
            }

            return new WordDocumentModel(package, officeDocument.TargetPart, document, body,
                new WordStyles(RelatedRoot("styles")), RelatedRoot("numbering"));
        }

        /// <summary>Swaps in a new document and takes its body.</summary>
        public void Replace(XDocument document)
        {
            Document = document;
            // Styles and the numbering root stay as they were at Open; only the document and body
            // change.
            Body = XmlNames.Child(document.Root, "body");
        }

        public System.Collections.Generic.List<ParagraphInfo> Paragraphs()
        {
            // A new WordNumbering per call restarts list counters. Paragraphs are visited in
            // document order, which those counters rely on.
            var numbering = new WordNumbering(NumberingRoot, Styles);
            var paragraphs = new System.Collections.Generic.List<ParagraphInfo>();

            // Only direct children of the body are read, so paragraphs inside tables or other
            // containers are not listed.
            foreach (var element in Body.Elements().Where(e => e.Name.LocalName == "p"))
            {
                var props = XmlNames.Child(element, "pPr");
                // A paragraph without pStyle takes the default paragraph style.
                var styleId = WordXml.Val(props == null ? null : XmlNames.Child(props, "pStyle")) ?? Styles.DefaultParagraphStyle;
                var direct = props == null ? null : XmlNames.Child(props, "numPr");
                var (styleListId, styleLevel) = Styles.Numbering(styleId);

                // Direct numPr values win over the style's, and each falls back on its own. A
                // direct numId with no ilvl still takes the style's level, or 0.
                var identity = WordXml.Val(direct == null ? null : XmlNames.Child(direct, "numId")) ?? styleListId;
                var level = WordXml.IntVal(direct == null ? null : XmlNames.Child(direct, "ilvl")) ?? styleLevel ?? 0;
                // List levels run 0..8; any other value, such as 12, becomes level 0.
                if (level < 0 || level > 8) level = 0;

                // For a paragraph without a list, Next returns null before touching any counter,
                // so only listed paragraphs advance the numbering.
                var label = numbering.Next(identity, level);
                var segments = ParagraphText.Segments(element);
                var text = ParagraphText.TextOf(segments);

                ScheduleLink.Core.WriteBack.TypedMarker typed = null;
                var body = text;
                // A typed marker is looked for only when no label was generated, so a typed number
                // inside a real list item stays part of its text.
                if (label == null)
                    typed = ScheduleLink.Core.WriteBack.NoteMarkers.SplitLeading(text, out body);

                paragraphs.Add(new ParagraphInfo(element, segments, styleId, label, typed, body));
            }

            return paragraphs;
        }

        /// <summary>
        /// Index of the first note: the first listed paragraph, otherwise the first paragraph with
        /// text. -1 when the body is empty.
        /// </summary>
        public static int FirstNote(System.Collections.Generic.IReadOnlyList<ParagraphInfo> paragraphs)
        {
            // Listed paragraphs take priority: notes start at the first one even if text
            // paragraphs come before it. Example: title, blank, list item gives index 2.
            for (var i = 0; i < paragraphs.Count; i++)
                if (paragraphs[i].IsListed) return i;
            for (var i = 0; i < paragraphs.Count; i++)
                if (paragraphs[i].Text.Trim().Length > 0) return i;
            return -1;
        }

        public static System.Collections.Generic.List<ParagraphInfo> Notes(System.Collections.Generic.IReadOnlyList<ParagraphInfo> paragraphs)
        {
            var first = FirstNote(paragraphs);
            // From the first note on, listed or non-blank paragraphs are kept and blank ones are
            // dropped.
            return first < 0
                ? new System.Collections.Generic.List<ParagraphInfo>()
                : paragraphs.Skip(first).Where(p => p.IsNote).ToList();
        }
    }
}
