using System.Xml.Linq;

namespace ScheduleLink.Core.Word
{
    /// <summary>
    /// One piece of text in a paragraph. It remembers the <c>w:t</c> (or line-break/tab) element it
    /// came from, the run containing it, the start offset in the paragraph, and whether it is inside
    /// a Word field.
    /// </summary>
    internal sealed class TextSegment
    {
        public TextSegment(XElement element, XElement run, string text, int start, bool inField)
        {
            Element = element;
            Run = run;
            Text = text;
            Start = start;
            InField = inField;
        }

        public XElement Element { get; }
        public XElement Run { get; }
        public string Text { get; }
        public int Start { get; }
        /// <summary>
        /// Exclusive end; the next segment in the paragraph starts here, so segments tile the text
        /// with no gaps.
        /// </summary>
        public int End => Start + Text.Length;
        public bool InField { get; }
        /// <summary>
        /// False for tabs, breaks and hyphens, whose text is synthesised rather than taken from a
        /// w:t element.
        /// </summary>
        public bool IsText => Element.Name.LocalName == "t";
    }
}
