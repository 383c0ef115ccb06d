using System.Globalization;
using System.Linq;
using ScheduleLink.Core.Excel;
using ScheduleLink.Core.Layout;

namespace ScheduleLink.Ui.Editing;

/// <summary>
/// Names a cell of the drawn table by what it sits under: the column heading (the texts of the
/// heading rows above it, joined with " / ") and what its row is called (the text in the table's
/// first column on that row). IO-free.
/// </summary>
public static class CellLabels
{
    /// <summary>
    /// The heading and row label for <paramref name="cell"/>. A column with no heading reads
    /// "Column B"; a row with no label reads "Row 7"; a cell in a heading row gets no row label,
    /// nor does a cell in the first column, which is the label itself.
    /// </summary>
    public static (string Heading, string RowLabel) For(TableLayout layout, CellReference cell)
    {
        if (layout is null)
        {
            throw new ArgumentNullException(nameof(layout));
        }

        // Title cells are left out, so a title never becomes a heading or row label.
        List<LayoutCell> cells = layout.Cells.Where(c => !c.IsTitle).ToList();
        string columnName = "Column " + CellReference.ColumnLetters(cell.Column);
        if (cells.Count == 0)
        {
            return (columnName, "Row " + cell.Row);
        }

        // Rows are taken from the cells' top-left rows, ascending, so heading detection walks down
        // from the table's top.
        List<int> rows = cells.Select(c => c.Source.First.Row).Distinct().OrderBy(r => r).ToList();

        // Heading rows run down from the top while every row's text is bold or a cell starting
        // there spans more than one column or row.
        var headerRows = new HashSet<int>();
        foreach (int row in rows)
        {
            List<LayoutCell> crossing = cells
                .Where(c => c.Source.First.Row <= row && c.Source.Last.Row >= row && c.Text.Count > 0)
                .ToList();
            // A row no text-bearing cell covers ends the heading block, as does the first row
            // neither all bold nor starting a span.
            if (crossing.Count == 0)
            {
                break;
            }

            bool allBold = crossing.All(c => c.Text.All(t => t.Bold));
            bool spans = crossing.Any(c => c.Source.First.Row == row && (c.Source.ColumnCount > 1 || c.Source.RowCount > 1));
            if (!allBold && !spans)
            {
                break;
            }

            headerRows.Add(row);
        }

        // No styled heading: a top row of several cells that are all words, not numbers, still is one.
        if (headerRows.Count == 0 && rows.Count > 1)
        {
            int first = rows[0];
            List<LayoutCell> firstRowCells = cells.Where(c => c.Source.First.Row == first && c.Text.Count > 0).ToList();
            // The fallback needs a second row and at least two text cells on the top row, none of
            // which parse as a number in the invariant or current culture.
            if (firstRowCells.Count > 1 && firstRowCells.All(c => IsHeadingText(Text(c))))
            {
                headerRows.Add(first);
            }
        }

        if (headerRows.Contains(cell.Row))
        {
            // A heading-row cell's heading is only its column letter, since its own text would
            // name itself.
            return (columnName, string.Empty);
        }

        var lines = new List<string>();
        IEnumerable<LayoutCell> above = cells
            .Where(c => headerRows.Contains(c.Source.First.Row) && c.Source.First.Column <= cell.Column && c.Source.Last.Column >= cell.Column)
            .OrderBy(c => c.Source.First.Row);
        foreach (LayoutCell headingCell in above)
        {
            string line = Text(headingCell);
            // Heading texts repeated by a spanning cell are joined once, top row first: "Costs /
            // Q1".
            if (line.Length > 0 && !lines.Contains(line))
            {
                lines.Add(line);
            }
        }

        string heading = lines.Count > 0 ? string.Join(" / ", lines) : columnName;

        // The row label comes from the leftmost column the table uses, not from column A.
        int firstColumn = cells.Min(c => c.Source.First.Column);
        string rowLabel = cell.Column != firstColumn
            ? cells
                .Where(c => c.Source.First.Column <= firstColumn && c.Source.Last.Column >= firstColumn
                    && c.Source.First.Row <= cell.Row && c.Source.Last.Row >= cell.Row)
                .Select(Text)
                .FirstOrDefault(t => t.Length > 0) ?? string.Empty
            : string.Empty;
        // A cell in the label column itself keeps an empty row label rather than "Row n".
        if (rowLabel.Length == 0 && cell.Column != firstColumn)
        {
            rowLabel = "Row " + cell.Row;
        }

        return (heading, rowLabel);
    }

    private static bool IsHeadingText(string text) =>
        text.Length > 0
        && !double.TryParse(text, NumberStyles.Any, CultureInfo.InvariantCulture, out _)
        && !double.TryParse(text, NumberStyles.Any, CultureInfo.CurrentCulture, out _);

    private static string Text(LayoutCell cell) =>
        string.Join(" ", cell.Text.Select(t => t.Text.Trim()).Where(t => t.Length > 0));
}
