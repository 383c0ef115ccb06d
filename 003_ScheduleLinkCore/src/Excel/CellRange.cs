using System;
using System.Globalization;

namespace ScheduleLink.Core.Excel
{
    /// <summary>
    /// A 1-based, inclusive rectangular range of cells. Corner addresses are
    /// always normalised so <see cref="First"/> is the top-left.
    /// </summary>
    public readonly struct CellRange : IEquatable<CellRange>
    {
        /// <summary>
        /// Taking the per-axis min and max means any two opposite corners give the same range, so
        /// First is always top-left and Last bottom-right.
        /// </summary>
        public CellRange(CellReference a, CellReference b)
        {
            First = new CellReference(Math.Min(a.Row, b.Row), Math.Min(a.Column, b.Column));
            Last = new CellReference(Math.Max(a.Row, b.Row), Math.Max(a.Column, b.Column));
        }

        public CellRange(int firstRow, int firstColumn, int lastRow, int lastColumn)
            : this(new CellReference(firstRow, firstColumn), new CellReference(lastRow, lastColumn))
        {
        }

        public CellReference First { get; }
        public CellReference Last { get; }

        /// <summary>
        /// Both corners are inclusive, so A1:A1 has one row, and A1:A3 gives 3 - 1 + 1 = 3.
        /// </summary>
        public int RowCount => Last.Row - First.Row + 1;
        public int ColumnCount => Last.Column - First.Column + 1;

        /// <summary>True if this range spans whole columns, e.g. <c>A:D</c>.</summary>
        public bool IsWholeColumns => First.Row == 1 && Last.Row == CellReference.MaxRow;

        /// <summary>True if this range spans whole rows, e.g. <c>5:5</c>.</summary>
        public bool IsWholeRows => First.Column == 1 && Last.Column == CellReference.MaxColumn;

        /// <summary>
        /// A single-cell range contains exactly its own cell, since all four bounds are inclusive.
        /// </summary>
        public bool Contains(int row, int column) =>
            row >= First.Row && row <= Last.Row && column >= First.Column && column <= Last.Column;

        public bool Contains(CellReference cell) => Contains(cell.Row, cell.Column);

        /// <summary>The smallest range containing both this range and <paramref name="other"/>.</summary>
        public CellRange Union(CellRange other) => new CellRange(
            Math.Min(First.Row, other.First.Row), Math.Min(First.Column, other.First.Column),
            Math.Max(Last.Row, other.Last.Row), Math.Max(Last.Column, other.Last.Column));

        /// <summary>The overlap of this range and <paramref name="other"/>, or null if they do not overlap.</summary>
        public CellRange? Intersect(CellRange other)
        {
            // The overlap is the larger of the two starts and the smaller of the two ends on each
            // axis; for A1:C3 and B2:D4 that is B2:C3.
            int firstRow = Math.Max(First.Row, other.First.Row);
            int firstColumn = Math.Max(First.Column, other.First.Column);
            int lastRow = Math.Min(Last.Row, other.Last.Row);
            int lastColumn = Math.Min(Last.Column, other.Last.Column);

            // A start past an end on either axis means the ranges only touch or are apart, so no
            // range is built and null is returned.
            return firstRow > lastRow || firstColumn > lastColumn
                ? null
                : new CellRange(firstRow, firstColumn, lastRow, lastColumn);
        }

        /// <summary>
        /// Parses an A1 range, with or without dollar signs and with or without
        /// the corners in either order (<c>C4:A1</c> is accepted and normalised).
        /// Also accepts whole-column (<c>A:B</c>) and whole-row (<c>1:2</c>) ranges.
        /// </summary>
        public static bool TryParse(string text, out CellRange range)
        {
            range = default(CellRange);
            if (string.IsNullOrWhiteSpace(text)) return false;

            // Dollar signs are dropped before splitting, so $A$1:$B$2 and A1:B2 parse to the same
            // range.
            string[] parts = text.Replace("$", string.Empty).Trim().Split(':');

            if (parts.Length == 1)
            {
                // A single cell is a range of one.
                CellReference cell;
                if (!CellReference.TryParse(parts[0], out cell)) return false;
                range = new CellRange(cell, cell);
                return true;
            }

            // Text with more than one colon, such as A1:B2:C3, is rejected rather than read as a
            // chain.
            if (parts.Length != 2) return false;

            CellReference first, last;
            // Full cell references are tried first, so A1:B2 never reaches the whole-column or
            // whole-row checks below.
            if (CellReference.TryParse(parts[0], out first) && CellReference.TryParse(parts[1], out last))
            {
                range = new CellRange(first, last);
                return true;
            }

            // Whole-column range: "A:D".
            int firstColumn, lastColumn;
            // Letters alone, as in A:D, cover every row from 1 to MaxRow.
            if (CellReference.TryParseColumn(parts[0], out firstColumn)
                && CellReference.TryParseColumn(parts[1], out lastColumn))
            {
                range = new CellRange(
                    1, Math.Min(firstColumn, lastColumn),
                    CellReference.MaxRow, Math.Max(firstColumn, lastColumn));
                return true;
            }

            // Whole-row range: "1:2".
            int firstRow, lastRow;
            // Digits alone, as in 1:2, cover every column from 1 to MaxColumn.
            if (TryRow(parts[0], out firstRow) && TryRow(parts[1], out lastRow))
            {
                range = new CellRange(
                    Math.Min(firstRow, lastRow), 1,
                    Math.Max(firstRow, lastRow), CellReference.MaxColumn);
                return true;
            }

            return false;
        }

        /// <summary>
        /// NumberStyles.None rejects signs, spaces and separators, so "-1" or " 5" fail here.
        /// </summary>
        private static bool TryRow(string text, out int row) =>
            int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out row)
                && row >= 1 && row <= CellReference.MaxRow;

        /// <summary>
        /// Canonical A1 text. A single-cell range renders as just the cell,
        /// else <c>C1:C3</c>.
        /// </summary>
        public override string ToString() => First.Equals(Last)
            ? First.ToString()
            : First + ":" + Last;

        /// <summary>
        /// Because corners are normalised on construction, C4:A1 and A1:C4 compare equal and hash
        /// alike.
        /// </summary>
        public bool Equals(CellRange other) => First.Equals(other.First) && Last.Equals(other.Last);

        public override bool Equals(object obj) => obj is CellRange && Equals((CellRange)obj);

        public override int GetHashCode() => (First.GetHashCode() * 31) + Last.GetHashCode();
    }
}
