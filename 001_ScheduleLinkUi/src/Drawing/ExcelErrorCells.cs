using System.Globalization;

namespace ScheduleLink.Ui.Drawing;

public static class ExcelErrorCells
{
    /// <summary>
    /// The warning a drawing carries when a cell shows an Excel error. It names the
    /// cells by their error. Null when no cell shows one.
    /// </summary>
    public static string? Warning(IEnumerable<PlannedText> texts)
    {
        // Each cell is counted once; the message names up to three per error.
        var cells = texts.Where(t => Errors.Contains((t.Text ?? string.Empty).Trim(), StringComparer.OrdinalIgnoreCase))
            .GroupBy(t => t.Source.ToString(), StringComparer.OrdinalIgnoreCase)
            .Select(g => (Cell: g.Key, Error: g.First().Text.Trim().ToUpperInvariant()))
            .ToList();
        if (cells.Count == 0)
        {
            return null;
        }

        var named = cells
            .GroupBy(f => f.Error)
            .Select(g =>
            {
                var shown = g.Select(f => f.Cell).ToList();
                // At most three cells are listed per error; five #REF! cells read "#REF! in A1,
                // A2, A3 and 2 more".
                var where = string.Join(", ", shown.Take(3));
                return g.Key + " in "
                             + where
                             + (shown.Count > 3 ? " and " + (shown.Count - 3).ToString(CultureInfo.InvariantCulture) + " more" : string.Empty);
            });
        var cellList = string.Join("; ", named);
        // The count is of cells, not errors, so two errors in one cell each still count once.
        return cells.Count == 1
            ? "1 cell shows an Excel error (" + cellList + "). It is drawn as Excel shows it."
            : cells.Count + " cells show Excel errors ("
                          + cellList
                          + "). They are drawn as Excel shows them.";
    }

    private static readonly string[] Errors =
    [
        "#NULL!", "#DIV/0!", "#VALUE!", "#REF!", "#NAME?", "#NUM!", "#N/A", "#GETTING_DATA",
        "#SPILL!", "#CALC!", "#FIELD!", "#BLOCKED!", "#CONNECT!", "#BUSY!", "#UNKNOWN!",
    ];
}
