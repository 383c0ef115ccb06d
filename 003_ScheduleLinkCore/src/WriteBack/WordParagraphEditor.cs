using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using ScheduleLink.Core.Packaging;
using ScheduleLink.Core.Word;

namespace ScheduleLink.Core.WriteBack
{
    /// <summary>
    /// Changes a Word paragraph's text in place, keeping every run's
    /// formatting.
    /// </summary>
    /// <remarks>
    /// The change is carved out between the common start and end of the old
    /// and new text: the untouched ends of the paragraph are never rewritten.
    /// Since a field redraws only when Word next opens it, a change inside a
    /// field is refused.
    /// </remarks>
    internal static class WordParagraphEditor
    {
        /// <summary>
        /// Gives <paramref name="paragraph"/> the text <paramref name="newText"/>.
        /// </summary>
        public static void SetText(XElement paragraph, string newText, string noteName)
        {
            var segments = ParagraphText.Segments(paragraph);
            string oldText = ParagraphText.TextOf(segments);
            // Ordinal comparison: any character difference, even one that is culturally equal,
            // counts as a change.
            if (string.Equals(oldText, newText, System.StringComparison.Ordinal))
            {
                return;
            }

            // Carve out the common ends: only the middle is rebuilt.
            int start = 0, shared = System.Math.Min(oldText.Length, newText.Length);
            while (start < shared && oldText[start] == newText[start]) start++;
            int suffix = 0;
            // The suffix is limited to what the prefix left over, so the two ends never overlap:
            // old "aa" and new "aaa" give prefix 2, suffix 0 and middle "a", not a negative
            // length.
            while (suffix < shared - start
                && oldText[oldText.Length - 1 - suffix] == newText[newText.Length - 1 - suffix])
            {
                suffix++;
            }

            int oldMiddleStart = start, oldMiddleEnd = oldText.Length - suffix;
            string newMiddle = newText.Substring(start, newText.Length - suffix - start);

            // A field would have its result redrawn by Word next time it
            // opens; changing text inside one hands Word a result that
            // contradicts its own instructions.
            foreach (var segment in segments)
            {
                // Only segments that overlap the half-open old middle count; a pure insertion has
                // an empty middle and passes this test, and Anchor decides whether it sits in a
                // field.
                if (segment.InField && segment.Start < oldMiddleEnd && segment.End > oldMiddleStart)
                {
                    throw FieldRefusal(noteName);
                }
            }

            // Runs that gain or lose text are collected here so CleanUp can drop empty text
            // elements and runs left holding only their properties.
            var touchedRuns = new HashSet<XElement>();

            if (newMiddle.Length > 0)
            {
                // The inserted text goes into the run chosen at the carve
                // point; with no run at all to host it, a new run is built.
                var replacingAnchor = Anchor(segments, oldMiddleStart, oldMiddleEnd > oldMiddleStart, noteName);
                if (replacingAnchor == null)
                {
                    AppendRun(paragraph, newMiddle);
                }
                else
                {
                    InsertAt(replacingAnchor, oldMiddleStart - replacingAnchor.Start, newMiddle);
                    touchedRuns.Add(replacingAnchor.Run);
                }
            }

            // Deletion runs after insertion, so positions are re-read from the edited paragraph
            // and shifted by the inserted length; deleting first would move the carve point the
            // anchor was chosen at.
            if (oldMiddleEnd > oldMiddleStart)
            {
                // After an insertion the old text has moved up by however
                // much was added.
                Delete(ParagraphText.Segments(paragraph),
                    oldMiddleStart + newMiddle.Length, oldMiddleEnd + newMiddle.Length, touchedRuns);
            }

            CleanUp(touchedRuns);
        }

        // ---------------------------------------------------------------
        //  replacement text

        /// <summary>
        /// The run content realizing a paragraph's text: runs of ordinary
        /// characters split at every line break and tab, which are elements
        /// in their own right.
        /// </summary>
        public static IEnumerable<XElement> Pieces(XNamespace w, string text)
        {
            var current = new StringBuilder();
            foreach (char ch in text)
            {
                if (ch == '\n' || ch == '\t')
                {
                    // Consecutive breaks or a leading break yield no empty w:t, since the buffer
                    // is empty then.
                    if (current.Length > 0) yield return TextElement(w, current.ToString());
                    current.Clear();
                    yield return new XElement(w + (ch == '\n' ? "br" : "tab"));
                }
                else
                {
                    current.Append(ch);
                }
            }
            if (current.Length > 0) yield return TextElement(w, current.ToString());
        }

        /// <summary>A <c>w:t</c>, marked to preserve spaces at the ends it has.</summary>
        private static XElement TextElement(XNamespace w, string text)
        {
            var e = new XElement(w + "t", text);
            // Without xml:space="preserve", leading and trailing spaces in w:t may be dropped when
            // the document is read.
            if (text.Length > 0 && (char.IsWhiteSpace(text[0]) || char.IsWhiteSpace(text[text.Length - 1])))
            {
                e.SetAttributeValue(XNamespace.Xml + "space", "preserve");
            }
            return e;
        }

        // ---------------------------------------------------------------
        //  anchoring and placing

        /// <summary>
        /// The segment an inserted piece of text goes into, or null if the
        /// paragraph has no segments at all.  Field content never anchors.
        /// </summary>
        private static TextSegment Anchor(List<TextSegment> segments, int position, bool replacing, string noteName)
        {
            if (segments.Count == 0) return null;

            if (replacing)
            {
                // The first piece of replaced text lends its formatting.
                return segments.First(s => s.Start <= position && position < s.End);
            }

            // Pure insertion: text just before the position lends its
            // formatting, then whatever sits at the position, then a line
            // break or tab just before it.
            var behind = segments.LastOrDefault(s => s.Start < position && position <= s.End);
            var at = segments.FirstOrDefault(s => s.Start <= position && position < s.End);

            // Text behind is preferred over a break or tab behind, which would put the new text
            // after the break in the wrong run's formatting.
            if (behind != null && !behind.InField && behind.IsText) return behind;
            if (at != null && !at.InField) return at;
            if (behind != null && !behind.InField) return behind;

            // Every candidate here is field content, for example an insertion right after a page
            // number with nothing else around it.
            throw FieldRefusal(noteName);
        }

        /// <summary>Puts <paramref name="text"/> into the anchor's run at its place.</summary>
        private static void InsertAt(TextSegment anchor, int offset, string text)
        {
            var pieces = Pieces(anchor.Element.Name.Namespace, text).ToList();
            if (anchor.IsText)
            {
                string value = anchor.Element.Value;
                var split = new List<XElement>();
                // The text element is split in two around the inserted pieces, each half keeping
                // the original's attributes; an empty half is left out.
                if (offset > 0) split.Add(Retext(anchor.Element, value.Substring(0, offset)));
                split.AddRange(pieces);
                if (offset < value.Length) split.Add(Retext(anchor.Element, value.Substring(offset)));
                anchor.Element.ReplaceWith(split);
            }
            else if (offset == 0)
            {
                anchor.Element.AddBeforeSelf(pieces);
            }
            else
            {
                anchor.Element.AddAfterSelf(pieces);
            }
        }

        /// <summary>
        /// A copy of a text element with new content and correct whitespace
        /// preservation; the copy keeps the original's other attributes.
        /// </summary>
        private static XElement Retext(XElement t, string text)
        {
            var copy = new XElement(t.Name, t.Attributes(), text);
            // Only adds the attribute; one copied from the original stays even when the new text
            // has no edge spaces.
            if (text.Length > 0 && (char.IsWhiteSpace(text[0]) || char.IsWhiteSpace(text[text.Length - 1])))
            {
                copy.SetAttributeValue(XNamespace.Xml + "space", "preserve");
            }
            return copy;
        }

        /// <summary>
        /// Deletes the old text between two positions: whole pieces go, and
        /// a piece the deletion only partly covers keeps its remainder.
        /// Every run that loses text is recorded for the cleanup pass.
        /// </summary>
        private static void Delete(List<TextSegment> segments, int start, int end, HashSet<XElement> touched)
        {
            foreach (var segment in segments)
            {
                // Segments wholly outside the half-open range [start, end) are left alone.
                if (segment.End <= start || segment.Start >= end) continue;
                touched.Add(segment.Run);

                if (!segment.IsText)
                {
                    segment.Element.Remove();   // a line break or tab goes whole
                    continue;
                }

                // For a segment covering 10..20 and a deletion of 12..15, the cut is 2..5 within
                // its value and the remainder keeps characters 0..2 and 5..10.
                int cutStart = System.Math.Max(start, segment.Start) - segment.Start;
                int cutEnd = System.Math.Min(end, segment.End) - segment.Start;
                string value = segment.Element.Value;
                string remainder = value.Substring(0, cutStart) + value.Substring(cutEnd);
                if (remainder.Length == 0)
                {
                    segment.Element.Remove();
                }
                else
                {
                    // The remainder may newly start or end with a space, so it is rebuilt through
                    // Retext to set space preservation.
                    segment.Element.ReplaceWith(Retext(segment.Element, remainder));
                }
            }
        }

        /// <summary>
        /// Appends a fresh run to a paragraph with no run to host the text
        /// (an empty cell), carrying the paragraph mark's formatting.
        /// </summary>
        private static void AppendRun(XElement paragraph, string text)
        {
            var w = paragraph.Name.Namespace;
            var run = new XElement(w + "r");
            var pPr = XmlNames.Child(paragraph, "pPr");
            var rPr = pPr == null ? null : XmlNames.Child(pPr, "rPr");
            if (rPr != null) run.Add(CleanRunProperties(rPr));
            run.Add(Pieces(w, text));
            paragraph.Add(run);
        }

        /// <summary>
        /// Run properties with their revision records removed: a nested
        /// insertion or deletion record refers to a wrapper that is no
        /// longer there.
        /// </summary>
        public static XElement CleanRunProperties(XElement rPr)
        {
            var copy = new XElement(rPr);
            // A copy of a paragraph mark's rPr keeps its name in this namespace as a run's rPr.
            copy.Name = rPr.Name.Namespace + "rPr";
            foreach (var e in copy.Elements().Where(e =>
                e.Name.LocalName == "ins" || e.Name.LocalName == "del"
                || e.Name.LocalName == "moveFrom" || e.Name.LocalName == "moveTo"
                || e.Name.LocalName == "rPrChange").ToList())
            {
                e.Remove();
            }
            return copy;
        }

        /// <summary>
        /// Leaves the touched runs well formed: no empty text elements, and
        /// no run left with nothing but its properties.
        /// </summary>
        private static void CleanUp(HashSet<XElement> runs)
        {
            foreach (var run in runs)
            {
                // A run already removed, or detached by an earlier replace, is skipped.
                if (run.Parent == null) continue;
                foreach (var t in run.Elements().Where(e => e.Name.LocalName == "t" && e.Value.Length == 0).ToList())
                {
                    t.Remove();
                }
                // A run with no children at all also matches All and is removed.
                if (run.Elements().All(e => e.Name.LocalName == "rPr")) run.Remove();
            }
        }

        private static WriteBackRefusedException FieldRefusal(string noteName)
        {
            return new WriteBackRefusedException(WriteBackRefusal.ProtectedContent,
                noteName + " contains a field (such as a page number or cross-reference) where the text changes. "
                + "Fields are updated by Word, so edit this note in Word.", null);
        }
    }
}
