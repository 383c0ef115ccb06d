using System;
using System.Collections.Generic;
using System.Text;
using ScheduleLink.Ui.Drawing;

namespace ScheduleLink.Revit.Logic
{
    public sealed class NoteParagraphRange
    {
        internal NoteParagraphRange(int start, int length, NoteListStyle style, int indentLevel, int? startNumber)
        {
            Start = start;
            Length = length;
            Style = style;
            IndentLevel = indentLevel;
            StartNumber = startNumber;
        }

        public int Start { get; }
        public int Length { get; }
        public NoteListStyle Style { get; }
        public int IndentLevel { get; }
        public int? StartNumber { get; }
    }

    public sealed class NoteFormatRange
    {
        internal NoteFormatRange(int start, int length, bool bold, bool italic, bool underline)
        {
            Start = start;
            Length = length;
            Bold = bold;
            Italic = italic;
            Underline = underline;
        }

        public int Start { get; }
        public int Length { get; }
        public bool Bold { get; }
        public bool Italic { get; }
        public bool Underline { get; }
    }

    /// <summary>
    /// One flattened projection of an extracted paragraph model for Revit's single text note string.
    /// Word stores list behaviour as paragraph properties; Revit stores one text body.
    /// This projection is the bounded bridge between those two storage models.
    /// </summary>
    public sealed class NoteTextFormat
    {
        /// <summary>
        /// The budget counts the text only. Each paragraph's closing '\r' is allowed past it.
        /// </summary>
        public const int MaxLength = 30000;

        private NoteTextFormat(
            string plainText,
            IReadOnlyList<NoteParagraphRange> paragraphs,
            IReadOnlyList<NoteFormatRange> formats,
            bool truncated)
        {
            PlainText = plainText;
            Paragraphs = paragraphs;
            Formats = formats;
            Truncated = truncated;
        }

        public string PlainText { get; }
        public IReadOnlyList<NoteParagraphRange> Paragraphs { get; }
        public IReadOnlyList<NoteFormatRange> Formats { get; }
        public bool Truncated { get; }

        /// <summary>
        /// maxIndent caps list levels. A negative cap is treated as 0.
        /// </summary>
        public static NoteTextFormat Build(IReadOnlyList<NoteParagraph> paragraphs, int maxIndent = 8)
        {
            var plain = new StringBuilder();
            var ranges = new List<NoteParagraphRange>();
            var formats = new List<NoteFormatRange>();
            bool truncated = false;
            NoteParagraph? previous = null;

            foreach (var paragraph in paragraphs)
            {
                var label = new StringBuilder();
                // The paragraph's cleaned text is measured before anything is appended, so the
                // limit check sees its full length.
                foreach (var span in paragraph.Spans) label.Append(Clean(span.Text));

                // Never append part of a paragraph past the length limit: stop at a whole paragraph boundary.
                if (plain.Length + label.Length + 1 > MaxLength + 1)
                {
                    // Example: with 29,990 characters so far, a 15-character paragraph would reach
                    // 30,005 before its break and is dropped whole. Every later paragraph is
                    // dropped too.
                    truncated = true;
                    break;
                }

                int start = plain.Length;
                foreach (var span in paragraph.Spans)
                {
                    string text = Clean(span.Text);
                    if (text.Length > 0 && (span.Bold || span.Italic || span.Underline))
                    {
                        formats.Add(new NoteFormatRange(plain.Length, text.Length, span.Bold, span.Italic, span.Underline));
                    }
                    plain.Append(text);
                }
                // Each paragraph ends with '\r', and its range includes that break.
                plain.Append('\r');

                // Level is clamped to 0 through maxIndent. Example: level 12 with a cap of 8 gives
                // 8.
                int indent = Math.Min(Math.Max(0, paragraph.Level), Math.Max(0, maxIndent));
                int? startNumber = null;
                // Only a top-level numbered list paragraph that begins a new list carries a start
                // number. The others continue Revit's own count.
                if (paragraph.IsListed && paragraph.Style != NoteListStyle.Bullet && indent == 0
                    && paragraph.Number.HasValue && StartsList(previous, paragraph))
                {
                    startNumber = paragraph.Number;
                }
                ranges.Add(new NoteParagraphRange(start, plain.Length - start, paragraph.Style, indent, startNumber));
                previous = paragraph;
            }

            // An empty input still gives one empty paragraph, but with no ranges and no formats.
            if (plain.Length == 0) plain.Append('\r');
            return new NoteTextFormat(plain.ToString(), ranges, formats, truncated);
        }

        /// <summary>
        /// Revit automatic numbering is contiguous. A parsed count gap must never be represented as
        /// invented blank labels; starting a new contiguous Revit list preserves the useful sequence
        /// without fabricating content.
        /// </summary>
        internal static bool StartsList(NoteParagraph? previous, NoteParagraph p)
        {
            // The first paragraph, or one after unlisted text, always begins a list.
            if (previous == null || !previous.IsListed) return true;

            // A top-level visual change must never become one Revit list containing several lists.
            if (previous.Level == 0 && previous.Style != p.Style) return true;

            // Example: item 3 followed by item 5 starts a new list at 5 and is not continued as 4.
            if (previous.Level == 0 && previous.Number.HasValue && p.Number.HasValue
                && p.Number.Value != previous.Number.Value + 1) return true;

            return false;
        }

        // A hard line break inside a Word paragraph is not a second paragraph. Revit uses
        // vertical tab as its in-note line break while retaining the same character count.
        private static string Clean(string text) => text.Replace("\r\n", "\v").Replace('\n', '\v').Replace('\r', '\v');
    }
}
