using System;
using System.Collections.Generic;
using System.Linq;
using ScheduleLink.Core.Excel;
using Cell = ScheduleLink.Core.Excel.Cell;

namespace ScheduleLink.Core.Layout
{
    /// <summary>Controls how a table is separated into pieces.</summary>
    public sealed class SplitSettings
    {
        /// <summary>True when any limit is in effect.</summary>
        public bool IsActive => RowsPerPiece > 0 || MaxWidthInches > 0 || RowBreaks.Count > 0 || ColumnBreaks.Count > 0;

        /// <summary>Rows kept together in one piece. Zero leaves the count unlimited.</summary>
        public int RowsPerPiece { get; set; }

        /// <summary>Object width in inches; zero disables the limit.</summary>
        public double MaxWidthInches { get; set; }

        /// <summary>Columns repeated on every piece.</summary>
        public int RepeatColumns { get; set; } = 1;

        /// <summary>Rows repeated as the repeat header on every piece, or none when not set.</summary>
        public int? RepeatRows { get; set; }

        /// <summary>Row numbers at which the table is divided.</summary>
        public IReadOnlyList<int> RowBreaks { get; set; } = Array.Empty<int>();

        /// <summary>Column numbers at which the table is divided.</summary>
        public IReadOnlyList<int> ColumnBreaks { get; set; } = Array.Empty<int>();

        /// <summary>Copies the settings.</summary>
        public SplitSettings Clone() => new SplitSettings
        {
            RowsPerPiece = RowsPerPiece,
            MaxWidthInches = MaxWidthInches,
            RowBreaks = RowBreaks.ToList(),
            ColumnBreaks = ColumnBreaks.ToList(),
            RepeatRows = RepeatRows,
            RepeatColumns = RepeatColumns
        };
    }

    /// <summary>One printable piece of a separated table.</summary>
    public sealed class SplitPiece
    {
        /// <summary>
        /// Rows and Columns hold source numbers, not positions within the piece, so a piece can be
        /// traced back to the original sheet.
        /// </summary>
        internal SplitPiece(int index, int count, Worksheet sheet, IReadOnlyList<int> rows,
            IReadOnlyList<int> columns, IReadOnlyList<string> notes, int rowSlice = 0, int columnSlice = 0)
        {
            // RowSlice and ColumnSlice default to zero, which marks the first group when splitting
            // is off along that axis.
            RowSlice = rowSlice;
            ColumnSlice = columnSlice;
            Index = index;
            Count = count;
            Sheet = sheet;
            Rows = rows;
            Columns = columns;
            Notes = notes;
        }

        /// <summary>Zero-based index of the row group this piece shows (zero without row splitting).</summary>
        public int RowSlice { get; }

        /// <summary>Zero-based index of the column group this piece shows.</summary>
        public int ColumnSlice { get; }

        /// <summary>Zero-based piece number.</summary>
        public int Index { get; }

        /// <summary>Total number of pieces in the split.</summary>
        public int Count { get; }

        /// <summary>The separated worksheet; its page setup is sized for this piece.</summary>
        public Worksheet Sheet { get; }

        /// <summary>Original 1-based source rows in this piece.</summary>
        public IReadOnlyList<int> Rows { get; }

        /// <summary>Original 1-based source columns in this piece.</summary>
        public IReadOnlyList<int> Columns { get; }

        /// <summary>Compatibility notes found in this piece.</summary>
        public IReadOnlyList<string> Notes { get; }
    }

    /// <summary>The complete set of pieces produced for one table.</summary>
    public sealed class SplitResult
    {
        /// <summary>
        /// Notes here apply to the split as a whole, while each piece keeps its own notes.
        /// </summary>
        internal SplitResult(IReadOnlyList<SplitPiece> pieces, IReadOnlyList<string> notes)
        {
            Pieces = pieces;
            Notes = notes;
        }

        /// <summary>Pieces in delivery order.</summary>
        public IReadOnlyList<SplitPiece> Pieces { get; }

        /// <summary>Split notes for incompatible repeat choices or split-only object limits.</summary>
        public IReadOnlyList<string> Notes { get; }
    }
}
