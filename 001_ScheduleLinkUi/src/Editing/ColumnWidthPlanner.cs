using System;
using System.Linq;
using ScheduleLink.Core.Excel;
using ScheduleLink.Core.Layout;
using ScheduleLink.Core.WriteBack;
using ScheduleLink.Ui.Drawing;
using ScheduleLink.Ui.Hosting;
using ScheduleLink.Ui.Links;

namespace ScheduleLink.Ui.Editing;

/// <summary>
/// Turning "I dragged this border to here" into a column width and refusals the ordinary way.
///
/// A drag on the picture (<see cref="ColumnAtBorder"/> finds the column under a border grip)
/// becomes a new drawn width, which is converted back to an Excel column width through the
/// worksheet's own column measurements.
/// </summary>
public static class ColumnWidthPlanner
{
    /// <summary>
    /// How close (inches) the grip must be to a border to mean that border.
    /// </summary>
    public const double BorderTolerance = 0.06;

    /// <summary>The narrowest width (inches) a drag may give a column.</summary>
    public const double MinimumInches = 0.05;

    /// <summary>
    /// The column whose right border is at <paramref name="borderX"/> (paper inches), within
    /// <paramref name="tolerance"/>; the nearest one at a tie. Null on empty space.
    /// Pure.
    /// </summary>
    public static PlannedColumn ColumnAtBorder(DrawingPlan plan, double borderX, double tolerance = BorderTolerance)
    {
        if (plan == null) throw new System.ArgumentNullException(nameof(plan));
        // Right borders within the tolerance are ranked by distance, so where two columns' borders
        // are both close the nearer one wins; with none in range FirstOrDefault gives null.
        return plan.Columns
            .Select(c => (Column: c, Distance: Math.Abs(c.Right - borderX)))
            .Where(c => c.Distance <= tolerance)
            .OrderBy(c => c.Distance)
            .Select(c => c.Column)
            .FirstOrDefault();
    }

    /// <summary>
    /// The proposal for moving the border at <paramref name="borderX"/> to <paramref name="newX"/>
    /// (paper inches). Null with the reason in <paramref name="problem"/> when no border is there
    /// or the new position would make the column narrower than <see cref="MinimumInches"/>.
    /// </summary>
    public static ColumnWidthProposal Plan(Worksheet sheet, TableLayout layout, DrawingPlan plan, LinkOptions options, double borderX, double newX, out EditProblem problem, ITextMeasurer measurer = null, LayoutOptions layoutOptions = null)
    {
        if (sheet == null) throw new System.ArgumentNullException(nameof(sheet));
        if (layout == null) throw new System.ArgumentNullException(nameof(layout));
        if (options == null) throw new System.ArgumentNullException(nameof(options));
        problem = null;
        var column = ColumnAtBorder(plan, borderX);
        if (column == null)
        {
            problem = new EditProblem(
                "That line is not a column border",
                "Pick one of the vertical lines between two columns (or the right edge of the table). Nothing was written.",
                canRetry: true);
            return null;
        }
        // The width runs from the column's own left edge to the new point, so the right-hand
        // columns are not consulted; a point left of that edge gives a negative width and is
        // refused below.
        var newWidth = newX - column.Left;
        // NaN fails every comparison, so without the explicit check a NaN position would slip past
        // the minimum test and reach the Excel conversion.
        if (double.IsNaN(newWidth) || double.IsInfinity(newWidth) || newWidth < MinimumInches)
        {
            problem = new EditProblem(
                "The new position is too far left",
                $"Column {CellReference.ColumnLetters(column.Column)} would be narrower than {ColumnWidthProposal.Width(MinimumInches)}\". "
                    + "Pick a point to the right of its left border. "
                    + "Nothing was written.",
                canRetry: true);
            return null;
        }
        return ForWidth(sheet, layout, options, column.Column, column.Width, newWidth, measurer, layoutOptions);
    }

    /// <summary>
    /// The proposal for column <paramref name="column"/> (1-based): the Excel width that draws it
    /// <paramref name="newDrawnInches"/> wide once the link's column width percentage is undone,
    /// the width Excel has for it now, and the longest word among the cells that lie in this
    /// column alone, with its drawn width.
    /// </summary>
    public static ColumnWidthProposal ForWidth(Worksheet sheet, TableLayout layout, LinkOptions options, int column, double oldDrawnInches, double newDrawnInches, ITextMeasurer measurer = null, LayoutOptions layoutOptions = null)
    {
        var layoutOptions_ = layoutOptions ?? new LayoutOptions();
        var measurer_ = measurer ?? new ArialNarrowTextMeasurer(layoutOptions_.WidthFactor);
        // The link's percentage is clamped to 50–300 before it is undone; at 150% a 1.5" drawn
        // width asks Excel for 1.0", and a setting of 20 is treated as 50, so 1.5" asks for 3.0".
        var scale = Math.Max(50, Math.Min(300, options.ColumnWidthPercent)) / 100.0;
        // Dividing by the scale undoes the link's stretch, so the Excel width is the one that
        // draws at the requested size once the percentage is applied again.
        var newExcel = ExcelColumnWidths.FromPaperInches(sheet, newDrawnInches / scale, layoutOptions_);
        // The width the sheet sets for the column, or the one Excel gives it when none is set.
        var automatic = sheet.ColumnWidth(column) is double real
            ? real
            : ExcelColumnWidths.FromPaperInches(sheet, ExcelColumnWidths.PaperInches(sheet, column, layoutOptions_), layoutOptions_);
        string longest = null;
        var longestDrawn = 0.0;
        // Only cells that lie in this column alone.
        foreach (var cell in layout.Cells.Where(c => c.Source.First.Column == column && c.Source.Last.Column == column))
        {
            foreach (var run in cell.Text)
            {
                // The renderer wraps on spaces, newlines and tabs, so the longest word is
                // the longest string that wraps as one piece.
                foreach (var word in run.Text.Split(new[] { ' ', '\n', '\t' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    // Padding on both sides is added, so the longest word's drawn width is the
                    // narrowest column that keeps it on one line.
                    var drawn = measurer_.MeasureWidth(word, run.Height, run.Bold) + 2 * layoutOptions_.HorizontalPadding;
                    if (drawn > longestDrawn) { longestDrawn = drawn; longest = word; }
                }
            }
        }
        // The column's label, taken at the last row that is not a title.
        var newest = Math.Max(1, layout.Cells.Where(c => !c.IsTitle).Select(c => c.Source.Last.Row).DefaultIfEmpty(1).Max());
        var label = CellLabels.For(layout, new CellReference(newest, column)).Item1;
        return new ColumnWidthProposal(column, label, oldDrawnInches, newDrawnInches, automatic, newExcel, longest, longestDrawn);
    }

    /// <summary>
    /// Writes the proposed width to the workbook and says what happened. Refused when the link
    /// has no fingerprint to check the file against; the write-back's own refusals become the
    /// editing panels' copy.
    /// </summary>
    public static EditOutcome Write(LinkRecord record, string path, string sheetName, ColumnWidthProposal proposal, SafeFileWriter writer = null)
    {
        if (record == null) throw new System.ArgumentNullException(nameof(record));
        if (proposal == null) throw new System.ArgumentNullException(nameof(proposal));
        // Without a fingerprint the write-back cannot tell whether the file changed since it was
        // drawn, so the edit is refused as if it had.
        if (record.Fingerprint == null) return EditOutcome.Refused(EditMessages.ChangedSinceDrawn(record.Name, path, "Excel"));
        return EditOutcome.Run(path, "Excel", () =>
            new ExcelWriteBack(writer).SetColumnWidth(path, record.Fingerprint, sheetName, proposal.Column, proposal.NewExcelWidth),
            proposal.Summary(System.IO.Path.GetFileName(path)));
    }
}
