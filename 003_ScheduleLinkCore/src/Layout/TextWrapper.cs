using System;
using System.Collections.Generic;
using System.Linq;

namespace ScheduleLink.Core.Layout
{
    /// <summary>
    /// Breaks text to a column's width, measured with the same measurer that draws it.
    /// </summary>
    internal sealed class TextWrapper
    {
        // Carriage returns are normalized away; only newlines are honored as breaks.
        private static readonly char[] LineBreaks = { '\n' };

        private readonly ITextMeasurer _measurer;

        public TextWrapper(ITextMeasurer measurer)
        {
            _measurer = measurer;
        }

        /// <summary>How much room the widest single word of the text needs.</summary>
        public double LongestWordWidth(string text, double height, bool bold)
        {
            // Text with no words gives 0 rather than throwing from Max on an empty sequence.
            return Words(text).Select(w => _measurer.MeasureWidth(w, height, bold))
                .DefaultIfEmpty(0).Max();
        }

        /// <summary>
        /// How wide the text lies on a single line, with its newlines joined by single spaces.
        /// </summary>
        public double SingleLineWidth(string text, double height, bool bold)
        {
            return _measurer.MeasureWidth(SingleLine(text), height, bold);
        }

        /// <summary>The text with its newlines joined by single spaces.</summary>
        public static string SingleLine(string text)
        {
            return Normalize(text).Replace('\n', ' ');
        }

        /// <summary>
        /// Fills lines with words while they fit the width. Line breaks written in the text
        /// are kept.
        /// </summary>
        public IReadOnlyList<string> Wrap(string text, double width, double height, bool bold)
        {
            return Wrap(text, width, width, height, bold);
        }

        /// <summary>
        /// Fills lines with words while they fit, where the first line may have a different
        /// width from the rest.
        /// </summary>
        public IReadOnlyList<string> Wrap(string text, double firstWidth, double restWidth,
            double height, bool bold)
        {
            var lines = new List<string>();
            // Each written line starts fresh, and an empty one still adds an empty string. For
            // example, "A\n\nB" gives three lines: "A", "", "B".
            foreach (string raw in Normalize(text).Split(LineBreaks))
            {
                string current = string.Empty;
                foreach (string word in raw.Split(' ').Where(w => w.Length > 0))
                {
                    string candidate = current.Length == 0 ? word : current + " " + word;
                    // Only the very first output line gets firstWidth. After any break, written or
                    // wrapped, every line uses restWidth.
                    double limit = lines.Count == 0 ? firstWidth : restWidth;
                    // The first word of a line is always placed, even when it is wider than the
                    // limit, so an overlong word overflows instead of looping. The 1e-9 slack lets
                    // a line that fits exactly still count as fitting despite rounding.
                    if (current.Length == 0 ||
                        _measurer.MeasureWidth(candidate, height, bold) <= limit + 1e-9)
                    {
                        current = candidate;
                    }
                    else
                    {
                        lines.Add(current);
                        current = word;
                    }
                }
                lines.Add(current);
            }
            return lines;
        }

        private static IEnumerable<string> Words(string text)
        {
            return Normalize(text).Split(new[] { ' ', '\n' }, StringSplitOptions.RemoveEmptyEntries);
        }

        private static string Normalize(string text)
        {
            // "\r\n" must be replaced before the lone '\r'. In the other order, each CRLF would
            // become two breaks.
            return text.Replace("\r\n", "\n").Replace('\r', '\n').Replace('\t', ' ');
        }
    }
}
