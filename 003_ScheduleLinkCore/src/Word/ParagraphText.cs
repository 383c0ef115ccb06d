/*
 * Extracts a paragraph's visible text as offset-tagged segments and reports content that a rewrite
 * could damage. Segments walks the paragraph depth-first and skips property, deleted, drawing,
 * nested-paragraph and table subtrees. Inside each run it turns text, tabs, carriage returns,
 * text-wrapping breaks and non-breaking hyphens into segments, and each segment starts where the
 * previous one ended. A FieldState shared across runs counts open complex fields, so text between
 * a begin and an end fldChar is flagged as field text. ProtectedContent scans the paragraph on its
 * own and adds HasTrackedChanges' result at the end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using ScheduleLink.Core.Packaging;

namespace ScheduleLink.Core.Word
{
    internal static class ParagraphText
    {
        // Text under these is not in the paragraph's visible text flow.
        private static readonly HashSet<string> Hidden = new HashSet<string>
        {
            "pPr", "rPr", "del", "moveFrom", "drawing", "pict", "object",
            "AlternateContent", "txbxContent", "instrText", "delText",
        };

        public static List<TextSegment> Segments(XElement paragraph)
        {
            var segments = new List<TextSegment>();
            // The field depth starts fresh for each paragraph, so a field left open in one
            // paragraph does not flag text in the next.
            var state = new FieldState();
            Walk(paragraph, segments, state, false);
            return segments;
        }

        public static string TextOf(IEnumerable<TextSegment> segments)
        {
            var sb = new StringBuilder();
            // For segments built by Segments the pieces are contiguous, so offset n in this string
            // lies in the segment with Start <= n < End.
            foreach (var s in segments) sb.Append(s.Text);
            return sb.ToString();
        }

        /// <summary>
        /// A class rather than an int, so every nested Walk and Run call updates the same counter.
        /// </summary>
        private sealed class FieldState
        {
            /// <summary>How many complex fields (begin without a matching end) are open.</summary>
            public int Depth { get; set; }
        }

        private static void Walk(XElement container, List<TextSegment> segments, FieldState state, bool inSimpleField)
        {
            foreach (var node in container.Elements())
            {
                var name = node.Name.LocalName;
                // Names are matched by local name only. Nested paragraphs and tables are skipped,
                // so only this paragraph's own text is collected.
                if (Hidden.Contains(name) || name == "p" || name == "tbl") continue;

                if (name == "r")
                {
                    // Runs are not walked recursively; Run reads only their direct children.
                    Run(node, segments, state, inSimpleField);
                    continue;
                }

                // fldSimple carries its field codes as an attribute, so its own text still counts
                // as text. Everything else just recurses.
                Walk(node, segments, state, inSimpleField || name == "fldSimple");
            }
        }

        private static void Run(XElement run, List<TextSegment> segments, FieldState state, bool inSimpleField)
        {
            foreach (var child in run.Elements())
            {
                var name = child.Name.LocalName;
                string piece = null;
                switch (name)
                {
                    case "fldChar":
                        var type = WordXml.Attr(child, "fldCharType");
                        // Depth never drops below zero, so a stray end is ignored. Example: begin,
                        // begin, end leaves depth 1, and the text that follows is still flagged.
                        // instrText falls to the default case and is dropped, so only the field's
                        // result text is kept.
                        if (type == "begin") state.Depth++;
                        else if (type == "end" && state.Depth > 0) state.Depth--;
                        continue;
                    case "t":
                        piece = child.Value;
                        break;
                    case "tab":
                        piece = "\t";
                        break;
                    case "cr":
                        piece = "\n";
                        break;
                    case "br":
                        var breakType = WordXml.Attr(child, "type");
                        // Breaks of any other type, such as page or column, add no text.
                        if (breakType == null || breakType == "textWrapping") piece = "\n";
                        break;
                    case "noBreakHyphen":
                        piece = "-";
                        break;
                    default:
                        continue;
                }

                if (piece == null) continue;

                // Offsets are cumulative. If the previous segment is "Hello" at 0..5, a tab here
                // covers 5..6.
                var start = segments.Count == 0 ? 0 : segments[segments.Count - 1].End;
                // InField is true for fldSimple content and while any complex field is open.
                segments.Add(new TextSegment(child, run, piece, start, inSimpleField || state.Depth > 0));
            }
        }

        /// <summary>
        /// Anything in or around the paragraph that a rewrite could damage. Empty when the paragraph
        /// is plain text.
        /// </summary>
        public static IReadOnlyList<string> ProtectedContent(XElement paragraph, XElement body)
        {
            var found = new List<string>();
            // hit keeps each label once, in the order it was first seen.
            void hit(string what) { if (!found.Contains(what)) found.Add(what); }

            // Word writes the _GoBack bookmark into documents it saves. It is not a user bookmark,
            // so it does not count.
            var wordCreated = new HashSet<string>(body.Descendants()
                .Where(e => e.Name.LocalName == "bookmarkStart" && WordXml.Attr(e, "name") == "_GoBack")
                .Select(e => WordXml.Attr(e, "id") ?? string.Empty));

            // _GoBack ids are collected from the whole body, not just this paragraph, so a
            // bookmarkEnd here is exempt by its id alone, even when its start sits elsewhere.
            foreach (var node in paragraph.Descendants())
            {
                switch (node.Name.LocalName)
                {
                    case "bookmarkStart":
                    case "bookmarkEnd":
                        if (!wordCreated.Contains(WordXml.Attr(node, "id") ?? string.Empty)) hit("a bookmark");
                        break;
                    case "fldChar":
                    case "fldSimple":
                    case "instrText":
                        hit("a field");
                        break;
                    case "hyperlink":
                        hit("a hyperlink");
                        break;
                    case "commentRangeStart":
                    case "commentRangeEnd":
                    case "commentReference":
                        hit("a comment");
                        break;
                    case "footnoteReference":
                    case "endnoteReference":
                        hit("a footnote or endnote");
                        break;
                    case "drawing":
                    case "pict":
                    case "object":
                        hit("a picture or object");
                        break;
                    case "sdt":
                        hit("a content control");
                        break;
                }
            }

            // Checked after the scan, so tracked changes are listed last.
            if (HasTrackedChanges(paragraph)) hit("tracked changes");
            return found;
        }

        public static bool HasTrackedChanges(XElement paragraph)
        {
            // Covers insertions, deletions, moves and formatting changes; one such element
            // anywhere below the paragraph is enough.
            return paragraph.Descendants().Any(e => e.Name.LocalName is
                "ins" or "del" or "moveFrom" or "moveTo" or "moveFromRangeStart" or "moveToRangeStart"
                or "rPrChange" or "pPrChange");
        }
    }
}
