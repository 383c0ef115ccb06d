/*
 * Stores a checked, 1-based cell address as a row and column pair and converts between that pair
 * and A1 text. TryParse removes dollar signs, splits the leading letters from the trailing digits,
 * passes the letters to TryParseColumn and range-checks the row before constructing, so it reports
 * failure instead of throwing. Parse wraps TryParse and turns failure into a FormatException.
 * ColumnLetters is the inverse of TryParseColumn, and ToString joins its letters with the row
 * number. Equality, hashing and ordering use only Row and Column.
 */
using System;
using System.Globalization;
using System.Text;

namespace ScheduleLink.Core.Excel
{
    /// <summary>
    /// An immutable, 1-based cell address. (1,1) is "A1". Comparable and usable
    /// as a dictionary key. Addresses are stored as indices; the textual A1 form
    /// is computed on demand.
    /// </summary>
    public readonly struct CellReference : IEquatable<CellReference>, IComparable<CellReference>
    {
        public const int MaxRow = 1048576;     // 2^20
        public const int MaxColumn = 16384;    // 2^14 = XFD

        /// <summary>
        /// Throws for either index out of range, so every constructed value lies between A1 and
        /// XFD1048576.
        /// </summary>
        public CellReference(int row, int column)
        {
            if (row < 1 || row > MaxRow) throw new ArgumentOutOfRangeException(nameof(row));
            if (column < 1 || column > MaxColumn) throw new ArgumentOutOfRangeException(nameof(column));
            Row = row;
            Column = column;
        }

        public int Row { get; }
        public int Column { get; }

        /// <summary>Parses an A1 reference such as "AB12" or "$AB$12".</summary>
        public static CellReference Parse(string text)
        {
            CellReference reference;
            if (!TryParse(text, out reference))
                throw new FormatException("'" + text + "' is not an A1 cell reference.");
            return reference;
        }

        public static bool TryParse(string text, out CellReference reference)
        {
            // On failure the caller gets default(CellReference), whose Row and Column are both 0
            // and so outside the valid range.
            reference = default(CellReference);
            if (string.IsNullOrEmpty(text)) return false;

            // Dollar signs mark absolute addressing; they do not change the cell.
            string value = text.Replace("$", string.Empty);

            int letterCount = 0;
            while (letterCount < value.Length && char.IsLetter(value[letterCount])) letterCount++;
            // Zero letters means there is no column part, as in "12". Letters to the end means
            // there is no row part, as in "AB".
            if (letterCount == 0 || letterCount == value.Length) return false;

            int column;
            if (!TryParseColumn(value.Substring(0, letterCount), out column)) return false;

            int row;
            // NumberStyles.None rejects signs, spaces and separators, so "A+1" and "A 1" fail.
            if (!int.TryParse(value.Substring(letterCount), NumberStyles.None,
                    CultureInfo.InvariantCulture, out row)) return false;
            // The row is checked here so the constructor below cannot throw on parsed input.
            if (row < 1 || row > MaxRow) return false;

            reference = new CellReference(row, column);
            return true;
        }

        /// <summary>Converts column letters ("A".."XFD") to a 1-based index.</summary>
        public static bool TryParseColumn(string letters, out int column)
        {
            column = 0;
            // More than three letters always exceeds XFD. Three letters can still exceed it ("XFE"
            // to "ZZZ"), which the final check catches.
            if (letters.Length == 0 || letters.Length > 3) return false;

            foreach (char c in letters)
            {
                char upper = char.ToUpperInvariant(c);
                if (upper < 'A' || upper > 'Z') return false;
                // Reads the letters as base 26 with digits A=1 to Z=26. For example, "AB" gives
                // 1*26+2 = 28, and "XFD" gives (24*26+6)*26+4 = 16384.
                column = (column * 26) + (upper - 'A' + 1);
            }

            return column <= MaxColumn;
        }

        /// <summary>Converts a 1-based column index to letters ("A".."XFD").</summary>
        public static string ColumnLetters(int column)
        {
            if (column < 1 || column > MaxColumn) throw new ArgumentOutOfRangeException(nameof(column));

            var sb = new StringBuilder();
            while (column > 0)
            {
                // Subtracting 1 first makes Z (26) produce remainder 25 instead of wrapping to 0.
                // For 28, the first step gives 'B' and leaves 1, and the next gives 'A', so the
                // result is "AB".
                int remainder = (column - 1) % 26;
                sb.Insert(0, (char)('A' + remainder));
                column = (column - 1) / 26;
            }
            return sb.ToString();
        }

        /// <summary>Canonical A1 form, without dollar signs.</summary>
        public override string ToString() => ColumnLetters(Column) + Row.ToString(CultureInfo.InvariantCulture);

        public bool Equals(CellReference other) => Row == other.Row && Column == other.Column;

        public override bool Equals(object obj) => obj is CellReference && Equals((CellReference)obj);

        public override int GetHashCode() => (Row * 16411) ^ Column;

        public int CompareTo(CellReference other)
        {
            int byRow = Row.CompareTo(other.Row);
            // Orders by row first, so B1 (row 1) sorts before A2 (row 2).
            return byRow != 0 ? byRow : Column.CompareTo(other.Column);
        }

        public static bool operator ==(CellReference left, CellReference right) => left.Equals(right);
        public static bool operator !=(CellReference left, CellReference right) => !left.Equals(right);
    }
}
