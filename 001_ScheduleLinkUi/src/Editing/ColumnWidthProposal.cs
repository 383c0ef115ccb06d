using System.Globalization;
using ScheduleLink.Core.Excel;
using ScheduleLink.Core.Layout;

namespace ScheduleLink.Ui.Editing;

/// <summary>
/// One column's width change, ready to put to the customer: the narrowest width that breaks no
/// cell, and, when that is narrower than the column's longest word, the question to ask first.
/// </summary>
public sealed class ColumnWidthProposal
{
    internal ColumnWidthProposal(int column, string? heading, double oldDrawnInches, double newDrawnInches,
        double oldExcelWidth, double newExcelWidth, string? longestWord, double longestWordInches)
    {
        Column = column;
        Heading = heading;
        OldDrawnInches = oldDrawnInches;
        NewDrawnInches = newDrawnInches;
        OldExcelWidth = oldExcelWidth;
        NewExcelWidth = newExcelWidth;
        LongestWord = longestWord;
        LongestWordInches = longestWordInches;
    }

    /// <summary>The chosen column's 0-based index.</summary>
    public int Column { get; }

    /// <summary>The column's letter ("B").</summary>
    public string Letter => CellReference.ColumnLetters(Column);

    /// <summary>The column's heading (already the panel's " / "-joined text), or null when unheaded.</summary>
    public string? Heading { get; }

    /// <summary>The width it draws at now (what the panel shows).</summary>
    public double OldDrawnInches { get; }

    /// <summary>The narrowest width with no torn cell.</summary>
    public double NewDrawnInches { get; }

    /// <summary>The column width it is saved as now.</summary>
    public double OldExcelWidth { get; }

    /// <summary>The column width it is saved as afterwards - what Excel gets, exactly.</summary>
    public double NewExcelWidth { get; }

    /// <summary>The width the Excel width box shows now (character units).</summary>
    public double OldShownWidth => ExcelColumnWidths.ShownInExcel(OldExcelWidth);

    /// <summary>The width the Excel width box would show afterwards (character units).</summary>
    public double NewShownWidth => ExcelColumnWidths.ShownInExcel(NewExcelWidth);

    /// <summary>The longest word in the column, or null when there is none.</summary>
    public string? LongestWord { get; }

    /// <summary>Its width when drawn, in inches.</summary>
    public double LongestWordInches { get; }

    /// <summary>True when the narrowest width still tears a word apart (the confirmation case).</summary>
    public bool NarrowerThanLongestWord => LongestWord is not null
        && NewDrawnInches + 1e-6 < LongestWordInches;

    /// <summary>The confirmation asked when the new width is narrower than the longest word.</summary>
    public string Question =>
        $"Column {Letter} ({Heading}) would be {Width(NewDrawnInches)}\" wide, narrower than its longest word \"{LongestWord}\" "
        + $"({Width(LongestWordInches)}\"). Excel gets the narrower width ({Width(NewShownWidth)} in Excel's Column Width box), but the drawing keeps the column at least {Width(LongestWordInches)}\" wide so no word is split.\n\nSet the narrower width in Excel anyway?";

    /// <summary>The one-line report of the change made in <paramref name="fileName"/>.</summary>
    public string Summary(string fileName) =>
        $"Set column {Letter} ({Heading}) to {Width(NewShownWidth)} (Excel column width) in {fileName} (was {Width(OldShownWidth)}).";

    /// <summary>A width with at most two decimals, written the same on every machine.</summary>
    internal static string Width(double w) => w.ToString("0.##", CultureInfo.InvariantCulture);
}
