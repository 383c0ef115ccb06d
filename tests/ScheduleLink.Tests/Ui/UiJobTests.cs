/*
 * One test for each job the UI layer does below its windows: planning a table drawing, planning
 * notes read by WordNotesReader, planning a cell edit and a column width change, telling a link's
 * state, reconciling split parts and saving settings. Each test builds fresh files in its own temp
 * folder through TestFiles. Record links a workbook to the Host path and captures its fingerprint
 * at once, so a link starts out matching its source.
 */
using ScheduleLink.Core.Excel;
using ScheduleLink.Core.Layout;
using ScheduleLink.Core.Links;
using ScheduleLink.Core.Word;
using ScheduleLink.Ui.Drawing;
using ScheduleLink.Ui.Editing;
using ScheduleLink.Ui.Hosting;
using ScheduleLink.Ui.Links;
using ScheduleLink.Ui.Settings;

namespace ScheduleLink.Tests.Ui;

/// <summary>One test a job that 001 carries below its windows, through its own classes.</summary>
public class UiJobTests
{
    private readonly string _folder = TestFiles.TempFolder();

    private string Host => Path.Combine(_folder, "model.rvt");

    /// <summary>
    /// A header row and two rows with numbers in column B.
    /// </summary>
    private string Book() => TestFiles.Workbook(_folder, "Doors",
        [["Mark", "Width"], ["D1", "900"], ["D2", "1000"]]);

    /// <summary>
    /// The fingerprint is taken at creation, so the file is unchanged until a test rewrites it.
    /// </summary>
    private LinkRecord Record(string path) => new("link-1", "Doors", new LinkPathResolver().CreateLink(path, Host),
        new LinkOptions { SheetName = "Doors" }, FileFingerprint.Capture(path));

    [Fact]
    public void PlansATableDrawingFromASheet()
    {
        var sheet = new WorkbookReader().ReadSheet(Book(), "Doors");

        // The built-in measurer FontSupport.MeasurerFor falls back to where no glyph face is found.
        var plan = new DrawingPlanBuilder(measurerFor: name => FontMeasurers.For(name))
            .Build(sheet, new LinkOptions { FontName = "Arial Narrow" });

        // Texts come row by row, header included.
        Assert.Equal(new[] { "Mark", "Width", "D1", "900", "D2", "1000" }, plan.Texts.Select(t => t.Text));
        Assert.Equal(2, plan.Columns.Count);
        Assert.Equal("Arial Narrow", plan.FontName);
        Assert.True(plan.Width > 0 && plan.Height > 0);
    }

    [Fact]
    public void PlansWordNotes()
    {
        var path = TestFiles.Document(_folder, "GENERAL NOTES", "1. Verify all dimensions on site.", "2. Do not scale.");
        // IncludeLinesAboveFirstNote keeps the heading, which is why it counts as the one other
        // line.
        var document = new WordNotesReader().Read(path, new WordReadOptions { IncludeLinesAboveFirstNote = true });

        var plan = WordNotesPlan.From(document, path);

        // The plan is named after the heading.
        Assert.Equal("GENERAL NOTES", plan.Name);
        Assert.Equal("2 notes, 1 other line", plan.CountText);
        var notes = plan.Paragraphs.Where(p => p.IsListed).ToList();
        Assert.Equal(new[] { "Verify all dimensions on site.", "Do not scale." }, notes.Select(p => p.Text));
        // The numbers come from the 1. and 2. prefixes, and the texts above no longer include
        // them.
        Assert.Equal(new int?[] { 1, 2 }, notes.Select(p => p.Number));
    }

    [Fact]
    public void PlansACellEdit()
    {
        var path = Book();
        var source = EditSource.Check(Record(path), Host);

        // B2 holds 900, a number.
        var info = CellEdits.Describe(source, CellReference.Parse("B2"), out var problem);

        Assert.Null(problem);
        Assert.NotNull(info);
        Assert.Equal("900", info!.CurrentText);
        Assert.Equal(CellValueKind.Number, info.Kind);
        // The change text names the column by its header, Width.
        Assert.Equal("Width: 900 to 950.", CellEdits.Change(info, "950"));
    }

    [Fact]
    public void PlansAColumnWidthChange()
    {
        var sheet = new WorkbookReader().ReadSheet(Book(), "Doors");
        var layout = new TableLayoutEngine().Layout(sheet);
        var options = new LinkOptions();
        var plan = new DrawingPlanBuilder().Build(layout, options);
        var first = plan.Columns[0];

        // The right border of column A is dragged half an inch to the right.
        var proposal = ColumnWidthPlanner.Plan(sheet, layout, plan, options, first.Right, first.Right + 0.5, out var problem);

        Assert.Null(problem);
        Assert.Equal(first.Column, proposal.Column);
        // The drawn width grows by exactly the 0.5 dragged.
        Assert.Equal(first.Right - first.Left + 0.5, proposal.NewDrawnInches, 6);
        // The width stored in the workbook grows too.
        Assert.True(proposal.NewExcelWidth > proposal.OldExcelWidth);
    }

    [Fact]
    public void TellsALinksStateFromItsSourceFile()
    {
        var path = Book();
        var record = Record(path);
        var checker = new LinkStatusChecker(verified: new VerifiedUnchangedCache());

        // The full check finds the file unchanged since its fingerprint.
        Assert.Equal(LinkState.UpToDate, checker.FullCheck(record, Host).State);

        // Rewriting the workbook with 950 makes the same record report Changed.
        TestFiles.Workbook(_folder, "Doors", [["Mark", "Width"], ["D1", "950"]]);
        Assert.Equal(LinkState.Changed, checker.FullCheck(record, Host).State);

        File.Delete(path);
        Assert.Equal(LinkState.NotFound, checker.FullCheck(record, Host).State);
    }

    [Fact]
    public void ReconcilesSplitPartsOnReload()
    {
        // Parts 1-3 drawn, part 4 already stale; the schedule now needs two parts.
        var plans = SplitReconciler.Reconcile([(1, false), (2, false), (3, false), (4, true)], 2);

        // Parts 1 and 2 are still needed and updated; part 3 is beyond the need and marked stale;
        // part 4 was already stale and is kept that way.
        Assert.Equal(
            new[] { (1, PartAction.Update), (2, PartAction.Update), (3, PartAction.MarkStale), (4, PartAction.KeepStale) },
            plans.Select(p => (p.Part, p.Action)));
        // Only part 3, newly marked stale, is reported, not part 4.
        Assert.Equal(new[] { 3 }, plans.Where(p => SplitReconciler.ReportStale(p.Action)).Select(p => p.Part));
    }

    [Fact]
    public void SavesAndLoadsUserSettings()
    {
        var path = Path.Combine(_folder, "settings.txt");
        var settings = new UserSettings { LineWeight = 3, FontName = "Arial", PerRoleLines = true };
        settings.SetRoleLine(LineRole.Outer, new LineSpec("Wide", 5));
        // Save and Load go through the same file, so every value must survive the text format.
        settings.Save(path);

        // NewLinkOptions copies the loaded settings into the options of a new link.
        var options = UserSettings.Load(path).NewLinkOptions();

        Assert.Equal(3, options.LineWeight);
        Assert.Equal("Arial", options.FontName);
        Assert.True(options.PerRoleLines);
        Assert.Equal(5, options.RoleLine(LineRole.Outer).Weight);
        // Only Outer was given a role line, so Grid has none.
        Assert.False(options.HasRoleLine(LineRole.Grid));
    }
}
