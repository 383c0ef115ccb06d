/*
 * Lays out the notes cells beside a table as blocks of positioned text runs. Build splits the
 * cells into blocks at the first notes column and at each column holding a heading. BuildBlock
 * then walks each block's rows from top to bottom, calling PlaceSegment for every cell, so that
 * each row becomes one NoteLine whose runs may spill over several stacked lines. Every cell except
 * a row's last stays on one line in its own column; only the last may wrap, out to the block's
 * right edge. Baselines advance by BodyTextHeight × LineSpacing, and the measured runs give each
 * block its bounds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using ScheduleLink.Core.Excel;

namespace ScheduleLink.Core.Layout
{
    /// <summary>
    /// Turns the notes area into blocks of note lines: each row's cells joined in column
    /// order, long last cells wrapped, numbered items and headings recognised.
    /// </summary>
    internal sealed class NotesBuilder
    {
        /// <summary>
        /// Matches a cell holding nothing but an item number: an optional opening parenthesis, up
        /// to three digits or one letter, then '.' or ')', e.g. "12." or "(b)".
        /// </summary>
        private static readonly Regex MarkerOnly = new Regex(
            @"^\(?([0-9]{1,3}|[A-Za-z])[.)]$", RegexOptions.CultureInvariant);
        /// <summary>
        /// The same item number at the start of longer text, followed by whitespace. Group 1 is the
        /// number without the whitespace, while the whole match includes it and so gives the indent
        /// for wrapped lines.
        /// </summary>
        private static readonly Regex LeadingMarker = new Regex(
            @"^(\(?([0-9]{1,3}|[A-Za-z])[.)])\s+", RegexOptions.CultureInvariant);

        private readonly Worksheet _sheet;
        private readonly LayoutOptions _options;
        private readonly ITextMeasurer _measurer;
        private readonly TextWrapper _wrapper;
        private readonly ColumnPositions _columns;

        public NotesBuilder(Worksheet sheet, LayoutOptions options, ITextMeasurer measurer,
            ColumnPositions columns)
        {
            _sheet = sheet;
            _options = options;
            _measurer = measurer;
            // The wrapper is built on the same measurer that this class uses for widths, so
            // wrapping and the measured bounds agree.
            _wrapper = new TextWrapper(measurer);
            _columns = columns;
        }

        public IReadOnlyList<NoteBlock> Build(IReadOnlyList<Cell> cells, NotePlacement placement,
            double rightLimit, Func<int, double> topOf)
        {
            if (cells.Count == 0) return Array.Empty<NoteBlock>();

            var starts = BlockStarts(cells);
            var blocks = new List<NoteBlock>();
            for (var b = 0; b < starts.Count; b++)
            {
                var first = starts[b];
                // The last block has no next start, so int.MaxValue makes its column filter
                // open-ended.
                var next = b + 1 < starts.Count ? starts[b + 1] : int.MaxValue;
                var block = cells.Where(c => c.Reference.Column >= first && c.Reference.Column < next).ToList();
                if (block.Count == 0) continue;

                // A block that is followed by another stops two paddings short of that block's
                // first column; the last block runs to rightLimit.
                var right = next == int.MaxValue
                    ? rightLimit
                    : _columns.LeftOf(next) - 2 * _options.HorizontalPadding;
                // topOf maps the block's first source row to its top edge, and the block is placed
                // from there.
                blocks.Add(BuildBlock(block, placement, right,
                    topOf(block.Min(c => c.Reference.Row))));
            }
            return blocks;
        }

        /// <summary>A block starts at the first notes column and at every column that holds
        /// a heading.</summary>
        private static List<int> BlockStarts(IReadOnlyList<Cell> cells)
        {
            var starts = new SortedSet<int> { cells.Min(c => c.Reference.Column) };
            foreach (var h in cells.Where(c => IsHeadingText(c.DisplayText)))
                starts.Add(h.Reference.Column);
            return starts.ToList();
        }

        private NoteBlock BuildBlock(List<Cell> cells, NotePlacement placement, double right, double top)
        {
            var size = _options.BodyTextHeight;
            var step = size * _options.LineSpacing;
            // The first baseline sits one text height below the top, so the first line's letters
            // hang from the top edge.
            var baseline = top + size;

            var lines = new List<NoteLine>();
            var left = double.MaxValue;
            var rightmost = double.MinValue;
            var lastBaseline = baseline;

            var rows = cells.GroupBy(c => c.Reference.Row).ToDictionary(
                g => g.Key, g => g.OrderBy(c => c.Reference.Column).ToList());

            // Walks every row number between the first and last used row, not only the rows that
            // have cells.
            for (var row = rows.Keys.Min(); row <= rows.Keys.Max(); row++)
            {
                // Hidden rows take no space at all.
                if (_sheet.IsRowHidden(row)) continue;
                if (!rows.TryGetValue(row, out var entry))
                {
                    // A visible row with no note cells still costs one line step, which keeps
                    // blank lines between notes.
                    baseline += step;
                    continue;
                }

                var runs = new List<TextRun>();
                // The number of stacked lines this row takes: the most lines that any of its cells
                // wrapped into.
                var copies = 1;
                for (var k = 0; k < entry.Count; k++)
                {
                    var last = k == entry.Count - 1;
                    // Only the last cell may wrap, up to the block's right edge. Earlier cells get
                    // their own column's right edge and stay on a single line.
                    var seg = PlaceSegment(entry[k], last ? right : _columns.RightOf(entry[k].Reference.Column),
                        baseline, last);
                    runs.AddRange(seg);
                    copies = Math.Max(copies, seg.Count);
                }

                foreach (var r in runs)
                {
                    var width = _measurer.MeasureWidth(r.Text, r.Height, r.Bold);
                    // Converts each anchor to the run's left end so that extents can be gathered,
                    // e.g. a right-anchored run at x 3.0 that is 0.5 wide spans 2.5 to 3.0.
                    var start = r.Anchor == TextAnchor.Left ? r.X
                        : r.Anchor == TextAnchor.Right ? r.X - width : r.X - width / 2;
                    left = Math.Min(left, start);
                    rightmost = Math.Max(rightmost, start + width);
                }
                lastBaseline = baseline + (copies - 1) * step;

                var texts = entry.Select(c => c.DisplayText.Trim()).ToList();
                // A line is a heading only when one cell holds the whole row.
                lines.Add(new NoteLine(row, texts.Count == 1 && IsHeadingText(texts[0]),
                    MarkerOf(texts), string.Join(" ", texts), runs));
                // The next row starts below every wrapped line of this one.
                baseline += copies * step;
            }

            // Height runs to the last baseline plus the leading the line spacing adds beyond one
            // text height, so a single line measures exactly one step. With the default 0.125 text
            // height and 10/6 spacing this gives 0.125 + 0.125 × 2/3 ≈ 0.208, which is the step.
            var bounds = new LayoutRect(left, top, Math.Max(0, rightmost - left),
                lastBaseline - top + size * (_options.LineSpacing - 1));
            return new NoteBlock(placement, bounds, lines);
        }

        /// <summary>
        /// One cell's share of a note line. Text that fits its column, or a cell that may not
        /// wrap, is placed as one run aligned as in Excel. Otherwise the text wraps across the
        /// width up to <paramref name="right"/>, continuation lines indented past any leading
        /// item number.
        /// </summary>
        private IReadOnlyList<TextRun> PlaceSegment(Cell cell, double right, double baseline, bool mayWrap)
        {
            var size = _options.BodyTextHeight;
            var step = size * _options.LineSpacing;
            var font = cell.Style.Font;
            var text = TextWrapper.SingleLine(cell.DisplayText.Trim());
            var columnLeft = _columns.LeftOf(cell.Reference.Column) + _options.HorizontalPadding;
            var columnRight = _columns.RightOf(cell.Reference.Column) - _options.HorizontalPadding;

            // The 1e-9 allowance keeps text that fits exactly from wrapping because of rounding.
            if (_measurer.MeasureWidth(text, size, font.Bold) <= columnRight - columnLeft + 1e-9 || !mayWrap)
            {
                var anchor = cell.Style.Horizontal == HorizontalAlignment.Right ? TextAnchor.Right
                    : cell.Style.Horizontal == HorizontalAlignment.Center ? TextAnchor.Center
                    : TextAnchor.Left;
                var x = anchor == TextAnchor.Right ? columnRight
                    : anchor == TextAnchor.Left ? columnLeft : (columnLeft + columnRight) / 2;
                return new[] { Run(text, x, baseline, anchor, cell) };
            }

            // The wrap width never falls below the longest word, so no single word overflows the
            // measure.
            var measure = Math.Max(right - columnLeft,
                _wrapper.LongestWordWidth(text, size, font.Bold));
            var marker = LeadingMarker.Match(text);
            // The marker's width includes its trailing spaces, so continuation lines start under
            // the first letter after "1. ".
            var indent = marker.Success ? _measurer.MeasureWidth(marker.Value, size, font.Bold) : 0.0;

            // The first line uses the full measure. Later lines lose the indent, but again never
            // drop below the longest word.
            return _wrapper.Wrap(text, measure, Math.Max(measure - indent,
                    _wrapper.LongestWordWidth(text, size, font.Bold)), size, font.Bold)
                .Select((line, n) => Run(line, columnLeft + (n == 0 ? 0 : indent),
                    baseline + n * step, TextAnchor.Left, cell)).ToList();
        }

        private TextRun Run(string text, double x, double baseline, TextAnchor anchor, Cell cell) =>
            new TextRun(text, x, baseline, _options.BodyTextHeight, anchor,
                cell.Style.Font.Underline, cell.Style.Font.Bold, cell.Style.Font.Italic, cell.Reference);

        /// <summary>A label rather than a note: one short thing ending in a colon. "Note:" is
        /// a heading; the numbered paragraph after it is not, however it ends.</summary>
        private static bool IsHeadingText(string text)
        {
            var t = text.Trim();
            // Needs more than one character, a trailing colon, no leading item number and at most
            // four words: "General notes:" is a heading, "1. See plan:" is not.
            return t.Length > 1 && t.EndsWith(":", StringComparison.Ordinal) &&
                !LeadingMarker.IsMatch(t) && t.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Length <= 4;
        }

        private static string MarkerOf(IReadOnlyList<string> texts)
        {
            if (texts.Count == 0) return null;
            // An item number standing alone in the first cell, as when numbers sit in their own
            // column, is taken whole.
            if (MarkerOnly.IsMatch(texts[0])) return texts[0];
            var m = LeadingMarker.Match(texts[0]);
            // Otherwise this is the number leading the first cell's text, without its trailing
            // space; null when neither pattern matches.
            return m.Success ? m.Groups[1].Value : null;
        }
    }
}
