using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ScheduleLink.Core.Excel;

namespace ScheduleLink.Ui.Links;

/// <summary>
/// Reads the split editor's text fields.
/// </summary>
/// <remarks>
/// Each reader reports whether it could read the field and, when it could not, a message that
/// says why.
/// </remarks>
public static class SplitInput
{
    /// <summary>
    /// Says what to do when none of the split fields holds anything.
    /// </summary>
    public const string NothingTypedHint =
        "Enter a row limit, a width limit or break points to split the schedule.";

    /// <summary>
    /// A row limit as typed: a whole number above zero.
    /// </summary>
    /// <remarks>
    /// Accepts a number with an optional unit: <c>50</c>, <c>50 rows</c>, <c>50 row</c>, in any
    /// letter case. Empty means "this question was not asked", which is not the same as zero:
    /// zero is a mistake and earns its own message rather than being quietly ignored.
    /// </remarks>
    public static bool TryParseRowLimit(string? text, out int rows, out string? error)
    {
        rows = 0;
        error = null;
        string typed = (text ?? string.Empty).Trim();
        // Empty is accepted with rows left at 0, which means "no row limit asked", not a limit of
        // zero.
        if (typed.Length == 0)
            return true;
        // "50 rows" is tried against "rows" before "row"; otherwise stripping "row" would leave
        // "50 s".
        typed = StripUnit(typed, "rows", "row");
        // NumberStyles.None refuses signs, spaces and separators, so "-5", "+5" and "1,000" are
        // errors.
        if (int.TryParse(typed, NumberStyles.None, CultureInfo.InvariantCulture, out int parsed) && parsed > 0)
        {
            rows = parsed;
            return true;
        }
        error = "Rows per piece must be a whole number above 0, for example 50.";
        return false;
    }

    /// <summary>
    /// A width limit in inches.
    /// </summary>
    /// <remarks>
    /// Accepts <c>36</c>, <c>36 in</c>, <c>36 inch</c>, <c>36 inches</c> and <c>36"</c>. A width
    /// below 1 inch is refused.
    /// </remarks>
    public static bool TryParseWidthLimit(string? text, out double inches, out string? error)
    {
        inches = 0d;
        error = null;
        string typed = (text ?? string.Empty).Trim();
        if (typed.Length == 0)
            return true;
        // Longer units come first: stripping "in" from "36 inches" would leave "36 inch" and fail.
        typed = StripUnit(typed, "inches", "inch", "in", "\"");
        // Exponents are not allowed, and "0.5" reaches the error because it is below 1 inch.
        if (double.TryParse(typed, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out double parsed) &&
            parsed >= 1d && !double.IsInfinity(parsed))
        {
            inches = parsed;
            return true;
        }
        error = "The width of a piece must be at least 1 inch, for example 10.";
        return false;
    }

    /// <summary>
    /// Removes a unit word (and the space before it) when the number has one; text no longer
    /// than the unit itself is left for the number to reject, so <c>in</c> alone is nonsense
    /// rather than a zero.
    /// </summary>
    private static string StripUnit(string text, params string[] units)
    {
        foreach (string unit in units)
        {
            // The strict greater-than keeps a bare "in" as "in", which then fails to parse instead
            // of reading as empty.
            if (text.Length > unit.Length && text.EndsWith(unit, StringComparison.OrdinalIgnoreCase))
                return text.Substring(0, text.Length - unit.Length).TrimEnd();
        }
        return text;
    }

    /// <summary>Row numbers as typed (<c>1, 25, 50</c>), ordered and without repeats.</summary>
    public static bool TryParseRows(string? text, out IReadOnlyList<int> rows, out string? error)
    {
        var found = new List<int>();
        error = null;
        foreach (string token in Tokens(text))
        {
            // 1048576 is the last row Excel has; anything outside 1 to 1048576 is refused.
            if (!int.TryParse(token, NumberStyles.None, CultureInfo.InvariantCulture, out int row) ||
                row < 1 || row > CellReference.MaxRow)
            {
                // One bad token rejects the whole field, and rows is set to empty so it is never
                // left unassigned.
                rows = Array.Empty<int>();
                error = "\"" + token + "\" is not a row number.";
                return false;
            }
            found.Add(row);
        }
        // Example: "50, 1;25 1" gives 1, 25, 50.
        rows = found.Distinct().OrderBy(n => n).ToList();
        return true;
    }

    /// <summary>
    /// Column numbers as typed, by number (<c>12</c>) or letter (<c>AB</c>), ordered and
    /// without repeats.
    /// </summary>
    public static bool TryParseColumns(string? text, out IReadOnlyList<int> columns, out string? error)
    {
        var found = new List<int>();
        error = null;
        foreach (string token in Tokens(text))
        {
            int column = ColumnNumber(token);
            // 16384 is the last column Excel has, column XFD; 0 from ColumnNumber also lands here.
            if (column < 1 || column > CellReference.MaxColumn)
            {
                columns = Array.Empty<int>();
                error = "\"" + token + "\" is not a column.";
                return false;
            }
            found.Add(column);
        }
        columns = found.Distinct().OrderBy(n => n).ToList();
        return true;
    }

    /// <summary>
    /// A column as the number behind either its number or its letters: <c>12</c>, <c>l</c>,
    /// <c>AB</c>. Zero for anything that is not a column at all.
    /// </summary>
    public static int ColumnNumber(string token)
    {
        if (token.Length == 0)
            return 0;
        // A token that starts with a digit must be all digits: "12A" fails to parse and gives 0.
        if (char.IsDigit(token[0]))
            return int.TryParse(token, NumberStyles.None, CultureInfo.InvariantCulture, out int number)
                ? number : 0;
        int column = 0, position = 0;
        string upper = token.ToUpperInvariant();
        while (position < upper.Length)
        {
            char letter = upper[position];
            if (letter is < 'A' or > 'Z')
                return 0;
            // Base 26 with no zero digit: "AB" is 1×26 + 2 = 28.
            column = column * 26 + (letter - 'A' + 1);
            position++;
            // Stopping above 16384 here keeps a long run of letters from overflowing int.
            if (column > CellReference.MaxColumn)
                return 0;
        }
        return column;
    }

    /// <summary>The letters a column number is shown with in Excel (<c>12</c> → <c>L</c>).</summary>
    public static string ColumnLetters(int column)
    {
        var letters = new System.Text.StringBuilder();
        // The minus one shifts to base 26 with no zero: 28 gives "B", then (28-1)/26 = 1 gives
        // "A", so "AB". A column of 0 or less gives "".
        for (int n = column; n > 0; n = (n - 1) / 26)
            letters.Insert(0, (char)('A' + (n - 1) % 26));
        return letters.ToString();
    }

    /// <summary>The numbers as one field's text (<c>1, 25, 50</c>).</summary>
    public static string FormatRows(IReadOnlyList<int> rows) =>
        string.Join(", ", rows.Select(r => r.ToString(CultureInfo.InvariantCulture)));

    /// <summary>The columns as the field shows them, in letters (<c>A, L, AB</c>).</summary>
    public static string FormatColumns(IReadOnlyList<int> columns) =>
        string.Join(", ", columns.Select(ColumnLetters));

    /// <summary>
    /// Commas, semicolons and spaces all separate, and empty entries are dropped, so "1,,2" is the
    /// two tokens 1 and 2.
    /// </summary>
    private static IEnumerable<string> Tokens(string? text) =>
        (text ?? string.Empty).Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(t => t.Trim());
}
