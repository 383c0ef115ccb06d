/*
 * Tests that read a workbook with WorkbookReader, lay it out with TableLayoutEngine and build a
 * DrawingPlan from it, then check column width scaling, range drawing, split pieces, pen weights,
 * refused column drags, cell write-back and the wording of refusals. Each test writes its own
 * workbook into a fresh temp folder through TestFiles. The edit tests keep a fixed order:
 * EditSource.Check on a LinkRecord, then CellEdits.Describe for one cell, then CellEdits.Write
 * with the new text.
 */
using System.Globalization;
using ScheduleLink.Core.Excel;
using ScheduleLink.Core.Layout;
using ScheduleLink.Core.Links;
using ScheduleLink.Core.WriteBack;
using ScheduleLink.Ui.Drawing;
using ScheduleLink.Ui.Editing;
using ScheduleLink.Ui.Hosting;
using ScheduleLink.Ui.Links;

namespace ScheduleLink.Tests.Ui;

/// <summary>The rules the drawing plan and the edits written back from it rest on, and their error paths.</summary>
public class EditAndDrawingRuleTests
{
    /// <summary>
    /// xUnit makes a new instance of the class for each test, so each test gets its own folder.
    /// </summary>
    private readonly string _folder = TestFiles.TempFolder();

    /// <summary>
    /// CreateLink and EditSource.Check resolve the workbook against this model path.
    /// </summary>
    private string Host => Path.Combine(_folder, "model.rvt");

    /// <summary>
    /// D1's text in column B, long enough that the test on narrowed columns can check the column
    /// still fits it.
    /// </summary>
    private const string Long = "Lever handle with a long backset";

    /// <summary>
    /// A header row and two data rows, so B2:B3 holds Long and "Pull".
    /// </summary>
    private string Book() => TestFiles.Workbook(_folder, "Doors",
        [["Mark", "Hardware"], ["D1", Long], ["D2", "Pull"]]);

    /// <summary>
    /// Lays the sheet out, then builds the plan with the given options.
    /// </summary>
    private static DrawingPlan Plan(Worksheet sheet, LinkOptions options) =>
        new DrawingPlanBuilder().Build(new TableLayoutEngine().Layout(sheet), options);

    [Fact]
    public void ColumnsScaleByThePercentButNeverBelowTheirLongestLine()
    {
        var sheet = new WorkbookReader().ReadSheet(Book(), "Doors");
        // Width as drawn; the column width test elsewhere compares this with NewDrawnInches, so it
        // is in inches.
        static double Width(PlannedColumn c) => c.Right - c.Left;

        var full = Plan(sheet, new LinkOptions());
        var half = Plan(sheet, new LinkOptions { ColumnWidthPercent = 50 });
        var twice = Plan(sheet, new LinkOptions { ColumnWidthPercent = 200 });

        // At 200 percent column A is exactly twice its 100 percent width to six places, so nothing
        // widens it at either size.
        Assert.Equal(2 * Width(full.Columns[0]), Width(twice.Columns[0]), 6);
        var text = half.Texts.Single(t => t.Text == Long);
        // At 50 percent column B must still be at least as wide as Long, measured at the height
        // and boldness the plan gave that very text.
        Assert.True(Width(half.Columns[1]) >= new ArialNarrowTextMeasurer().MeasureWidth(Long, text.Height, text.Bold));
    }

    [Fact]
    public void ARangeIsDrawnAtTheOriginAndAnEmptyOneIsRefused()
    {
        var sheet = new WorkbookReader().ReadSheet(Book(), "Doors");

        // Two cells of column B, without the header in B1.
        var plan = Plan(sheet, new LinkOptions { RangeMode = DrawRangeMode.Range, Range = "B2:B3" });
        Assert.Equal(new[] { Long, "Pull" }, plan.Texts.Select(t => t.Text));
        // The range is drawn from zero, not from column B's place in the sheet.
        Assert.Equal(0, plan.Columns.Single().Left, 6);

        // H20:J30 lies beyond the three used rows and the two used columns, so no cell is
        // selected.
        var empty = new LinkOptions { RangeMode = DrawRangeMode.Range, Range = "H20:J30" };
        Assert.Contains("H20:J30 has nothing to draw", Assert.Throws<DrawingPlanException>(() => Plan(sheet, empty)).Message);
    }

    [Fact]
    public void ASplitWithAHeadingMergedDownToTheLastRowEnds()
    {
        // A1 is merged down to row 5, the last row, so the heading never ends before the data
        // does.
        var path = TestFiles.Workbook(_folder, "Doors",
            [["Doors", "Mark"], ["", "D1"], ["", "D2"], ["", "D3"], ["", "D4"]], merged: "A1:A5");
        var options = new LinkOptions();
        // Two rows per piece, with one row repeated at the top of each piece; that repeated row is
        // part of the merge reaching the end.
        options.Split.RowsPerPiece = 2;
        options.Split.RepeatRows = 1;

        // Run on a pool thread so a split that never ends fails on the timeout rather than
        // stalling the whole run.
        var split = Task.Run(() => new DrawingPlanBuilder().BuildPieces(new WorkbookReader().ReadSheet(path, "Doors"), options));

        Assert.True(split.Wait(TimeSpan.FromSeconds(20)), "The split never ended.");
        Assert.NotEmpty(split.Result);
    }

    [Fact]
    public void BordersAreDrawnHeavierThanTheBaseline()
    {
        // Each call passes a border weight and a baseline; Thin with a baseline of 9 still gives
        // 5, so the result is not simply the baseline plus one.
        Assert.Equal(3, PenWeights.For(BorderWeight.Double, 1));
        Assert.Equal(2, PenWeights.For(BorderWeight.Medium, 0));
        Assert.Equal(5, PenWeights.For(BorderWeight.Thick, 4));
        Assert.Equal(5, PenWeights.For(BorderWeight.Thin, 9));
    }

    [Fact]
    public void AColumnDragOffABorderOrPastItsLeftEdgeIsRefused()
    {
        var sheet = new WorkbookReader().ReadSheet(Book(), "Doors");
        var layout = new TableLayoutEngine().Layout(sheet);
        var options = new LinkOptions();
        var plan = new DrawingPlanBuilder().Build(layout, options);
        var first = plan.Columns[0];

        // A start 0.3 left of column A's right border is on no border, so Plan returns null and
        // names the problem.
        Assert.Null(ColumnWidthPlanner.Plan(sheet, layout, plan, options, first.Right - 0.3, first.Right, out var offBorder));
        Assert.Equal("That line is not a column border", offBorder.Title);
        // Dragging the right border onto the column's own left edge would leave no width, so it is
        // refused.
        Assert.Null(ColumnWidthPlanner.Plan(sheet, layout, plan, options, first.Right, first.Left, out var tooFar));
        Assert.Equal("The new position is too far left", tooFar.Title);
        // A target of NaN is refused as well.
        Assert.Null(ColumnWidthPlanner.Plan(sheet, layout, plan, options, first.Right, double.NaN, out _));
    }

    [Fact]
    public void ACellEditWritesOnlyAChangeAndOnlyWithAFingerprint()
    {
        var path = Book();
        // The link is stored relative to Host.
        var link = new LinkPathResolver().CreateLink(path, Host);
        // The fingerprint is taken now, so the file counts as unchanged when it is written.
        var record = new LinkRecord("link-1", "Doors", link, new LinkOptions { SheetName = "Doors" }, FileFingerprint.Capture(path));
        var a2 = CellReference.Parse("A2");
        // A2 holds plain text, so Describe returns info here.
        var info = CellEdits.Describe(EditSource.Check(record, Host), a2, out _)!;

        // Writing back the text the cell already holds writes nothing.
        Assert.False(CellEdits.Write(record, info, "D1", CultureInfo.InvariantCulture).Written);
        var unfingerprinted = new LinkRecord("link-1", "Doors", link, record.Options, null);
        // Without a fingerprint there is nothing to compare the file with, and the write is
        // refused as FileChanged.
        Assert.Equal(WriteBackRefusal.FileChanged, CellEdits.Write(unfingerprinted, info, "D9").Problem.Refusal);

        var outcome = CellEdits.Write(record, info, "D9", CultureInfo.InvariantCulture);

        Assert.True(outcome.Written, outcome.Summary);
        // The change names the column by its header, Mark, then the old and new text.
        Assert.Equal("Mark: D1 to D9.", outcome.Change);
        // Reading the file again shows the new text reached the workbook on disk.
        Assert.Equal("D9", new WorkbookReader().ReadSheet(path, "Doors").GetCell(a2.Row, a2.Column)!.DisplayText);
    }

    [Fact]
    public void AFormulaCellIsRefusedBeforeThePanelOpens()
    {
        // The refusal message quotes =B2*2, the part before the bar, as the cell's formula.
        var path = TestFiles.Workbook(_folder, "Doors", [["Mark", "Width", "Twice"], ["D1", "900", "=B2*2|1800"]]);
        var record = new LinkRecord("link-1", "Doors", new LinkPathResolver().CreateLink(path, Host),
            new LinkOptions { SheetName = "Doors" }, FileFingerprint.Capture(path));

        // C2 holds a formula, so Describe returns null and the edit panel is never opened.
        Assert.Null(CellEdits.Describe(EditSource.Check(record, Host), CellReference.Parse("C2"), out var problem));
        Assert.Equal(WriteBackRefusal.FormulaCell, problem!.Refusal);
        Assert.Contains("holds the formula =B2*2", problem.Message);
        // B2 can still be edited, but the info says the drawn range holds formulas.
        Assert.True(CellEdits.Describe(EditSource.Check(record, Host), CellReference.Parse("B2"), out _)!.DrawnRangeHasFormulas);
    }

    [Fact]
    public void RefusalsBecomeSentencesThatNameTheFix()
    {
        // A lock by the open file gives a title with the file name alone, allows a retry and
        // offers further help.
        var locked = EditMessages.FromRefusal(new WriteBackRefusedException(WriteBackRefusal.FileOpenInOffice, "Locked."), "/p/Doors.xlsx", "Excel");
        Assert.Equal(("Doors.xlsx is open in Excel", true), (locked.Title, locked.CanRetry));
        Assert.NotNull(locked.MoreHelp);

        // A password to modify cannot be retried; the message offers to open the full path,
        // labelled with the app name passed in.
        var password = EditMessages.FromRefusal(new WriteBackRefusedException(WriteBackRefusal.PasswordToModify, "Protected."), "/p/Doors.xlsx", "Excel");
        Assert.Equal(("/p/Doors.xlsx", "Open in Excel", false), (password.OpenPath, password.OpenLabel, password.CanRetry));
    }
}
