/*
 * Holds one body paragraph as it was read: its XML element, the text segments taken from it, their
 * joined text, its style id, any generated list label or typed marker, and the body text left once
 * a typed marker is split off. ListLabel records a generated list number's kind, shown marker and
 * level.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using ScheduleLink.Core.Packaging;

namespace ScheduleLink.Core.Word
{
    internal sealed class ParagraphInfo
    {
        public ParagraphInfo(XElement element, List<TextSegment> segments, string style, ListLabel label,
            ScheduleLink.Core.WriteBack.TypedMarker typed, string body)
        {
            Element = element;
            Segments = segments;
            // Text is derived from the segments rather than passed in, so it always equals their
            // concatenation in order.
            Text = ParagraphText.TextOf(segments);
            Style = style;
            Label = label;
            Typed = typed;
            Body = body;
        }

        public XElement Element { get; }
        public List<TextSegment> Segments { get; }
        public string Text { get; }
        public string Style { get; }
        public ListLabel Label { get; }
        public ScheduleLink.Core.WriteBack.TypedMarker Typed { get; }
        public string Body { get; }

        /// <summary>
        /// Listed means either a generated list label or a typed marker is present; both null means
        /// plain text.
        /// </summary>
        public bool IsListed => Label != null || Typed != null;

        /// <summary>
        /// A listed paragraph or one with text. Empty paragraphs are not notes.
        /// </summary>
        public bool IsNote => IsListed || Text.Trim().Length > 0;
    }

    internal sealed class ListLabel
    {
        public ListLabel(WordListKind kind, string marker, int level)
        {
            Kind = kind;
            Marker = marker;
            Level = level;
        }

        public WordListKind Kind { get; }
        public string Marker { get; }
        public int Level { get; }
    }
}
