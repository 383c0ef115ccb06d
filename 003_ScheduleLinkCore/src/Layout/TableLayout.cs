using System;
using System.Collections.Generic;
using System.Linq;
using ScheduleLink.Core.Excel;

namespace ScheduleLink.Core.Layout
{
    /// <summary>
    /// A single formatted note: its text arranged by the Excel columns it was written in.
    /// </summary>
    public sealed class NoteLine
    {
        /// <summary>
        /// Stored as given: nothing here checks the runs against the text or the marker against the
        /// text's start.
        /// </summary>
        internal NoteLine(int sourceRow, bool isHeading, string marker, string text, IReadOnlyList<TextRun> runs)
        {
            SourceRow = sourceRow;
            IsHeading = isHeading;
            Marker = marker;
            Text = text;
            Runs = runs;
        }

        /// <summary>
        /// The worksheet row the note came from, kept for tracing a line back to its cell.
        /// </summary>
        public int SourceRow { get; }

        /// <summary>
        /// True only for a single-cell row whose text reads as a label, so a block's heading is
        /// never a multi-column line.
        /// </summary>
        public bool IsHeading { get; }

        /// <summary>"1.", "A)", "(a)" —
        /// the item number the source gave the note, if any. Null for unnumbered notes.</summary>
        public string Marker { get; }

        /// <summary>All of the note's text joined in column order, for callers that want text.</summary>
        public string Text { get; }

        /// <summary>One placed run per column the note was written across.</summary>
        public IReadOnlyList<TextRun> Runs { get; }
    }

    /// <summary>
    /// One block of notes. A block starts at the first notes column or at a column that
    /// holds a heading, and runs up to the next such column.
    /// </summary>
    public sealed class NoteBlock
    {
        /// <summary>
        /// Bounds are measured from the placed runs, so they track the text as drawn rather than
        /// the columns it came from.
        /// </summary>
        internal NoteBlock(NotePlacement placement, LayoutRect bounds, IReadOnlyList<NoteLine> lines)
        {
            Placement = placement;
            Bounds = bounds;
            Lines = lines;
        }

        /// <summary>Where the block sits relative to the project's own notes.</summary>
        public NotePlacement Placement { get; }

        public LayoutRect Bounds { get; }

        public IReadOnlyList<NoteLine> Lines { get; }

        /// <summary>The block's heading if it has one: a line that reads as a label — ends in
        /// a colon and is not a numbered note.</summary>
        public string Heading
        {
            // The first heading line wins; a block holding two returns only the earlier one. Lines
            // are walked on every read, not cached.
            get
            {
                foreach (var l in Lines)
                    if (l.IsHeading) return l.Text;
                return null;
            }
        }
    }

    /// <summary>
    /// Everything needed to draw a sheet: the tabulated grid plus the notes, laid out
    /// as they appear in Excel.
    /// </summary>
    public sealed class TableLayout
    {
        /// <param name="diagonals">Optional in the factory signature so callers that place
        /// only cells and borders don't have to pass an empty list.</param>
        internal TableLayout(
            string sheetName,
            string title,
            double width,
            double height,
            IReadOnlyList<LayoutCell> cells,
            IReadOnlyList<BorderSegment> borders,
            IReadOnlyList<NoteBlock> notes,
            IReadOnlyList<DiagonalSegment> diagonals = null,
            IReadOnlyList<ShapeSegment> shapeLines = null,
            IReadOnlyDictionary<string, int> unsupportedShapes = null,
            int shapesOutsideRange = 0)
        {
            // Absent collections become empty ones here, so readers never have to test these four
            // for null.
            ShapeLines = shapeLines ?? Array.Empty<ShapeSegment>();
            UnsupportedShapes = unsupportedShapes ?? new Dictionary<string, int>();
            ShapesOutsideRange = shapesOutsideRange;
            Diagonals = diagonals ?? Array.Empty<DiagonalSegment>();
            SheetName = sheetName;
            Title = title;
            Width = width;
            Height = height;
            Cells = cells;
            Borders = borders;
            Notes = notes;
        }

        /// <summary>The worksheet name — what the user sees in Excel.</summary>
        public string SheetName { get; }

        /// <summary>The sheet's own title, or null when it has none.</summary>
        public string Title { get; }

        /// <summary>What to call the sheet when a drawing needs a name: its own title when it has one,
        /// and the sheet name otherwise, in upper case.</summary>
        public string SuggestedName => (Title ?? SheetName).ToUpperInvariant();

        /// <summary>
        /// Width and height of the whole layout in inches, the space every cell, border, note and
        /// shape line shares.
        /// </summary>
        public double Width { get; }

        public double Height { get; }

        public IReadOnlyList<LayoutCell> Cells { get; }

        public IReadOnlyList<BorderSegment> Borders { get; }

        public IReadOnlyList<NoteBlock> Notes { get; }

        /// <summary>
        /// Angled ruling lines, ready to draw as-is.
        /// </summary>
        public IReadOnlyList<DiagonalSegment> Diagonals { get; }

        /// <summary>Plain straight lines from the sheet's drawing layer, in the same
        /// inch space as everything else here.
        /// <see cref="UnsupportedShapes"/> keeps the count of what was skipped.</summary>
        public IReadOnlyList<ShapeSegment> ShapeLines { get; }

        /// <summary>Drawing shapes found on the sheet by kind, for the ones that could not be
        /// reconstructed, so a drawing can show how much it is missing.</summary>
        public IReadOnlyDictionary<string, int> UnsupportedShapes { get; }

        /// <summary>Straight lines that were present on the sheet but lie entirely outside its
        /// used range, and so were not drawn.</summary>
        public int ShapesOutsideRange { get; }

        /// <summary>Every piece of text placed on the sheet, table or notes.</summary>
        public IEnumerable<TextRun> AllText =>
            Cells.SelectMany(c => c.Text).Concat(Notes.SelectMany(b => b.Lines).SelectMany(l => l.Runs));
    }
}
