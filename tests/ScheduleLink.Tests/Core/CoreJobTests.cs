/*
 * Runs each Core job once through the classes the add-ins join. The jobs are reading a sheet and
 * laying it out, reading Word notes, writing a cell or notes back, telling whether a linked file
 * changed, packing and arranging tables in a sheet area, and loading a self-test plan. Each test
 * writes its files into its own temporary folder from TestFiles. The write-back tests give
 * SafeFileWriter a backups folder inside that folder.
 */
using ScheduleLink.Core.Excel;
using ScheduleLink.Core.Harness;
using ScheduleLink.Core.Layout;
using ScheduleLink.Core.Links;
using ScheduleLink.Core.Word;
using ScheduleLink.Core.WriteBack;

namespace ScheduleLink.Tests.Core;

/// <summary>One test a job of Core, through its own classes as the add-ins join them.</summary>
public class CoreJobTests
{
    /// <summary>
    /// xUnit makes a new instance per test, so each test gets a fresh folder.
    /// </summary>
    private readonly string _folder = TestFiles.TempFolder();

    /// <summary>
    /// Book() passes no file name, so every call writes to the same default path in the folder.
    /// </summary>
    private string Book() => TestFiles.Workbook(_folder, "Doors",
        [["Mark", "Width"], ["D1", "900"], ["D2", "1000"]]);

    [Fact]
    public void ReadsASheetIntoATableLayout()
    {
        // The sheet is asked for in lower case and the layout reports Doors, so the sheet lookup
        // ignores case.
        var sheet = new WorkbookReader().ReadSheet(Book(), "doors");

        var layout = new TableLayoutEngine().Layout(sheet);

        Assert.Equal("Doors", layout.SheetName);
        Assert.Equal(new[] { "Mark", "Width", "D1", "900", "D2", "1000" }, layout.AllText.Select(t => t.Text));
        Assert.True(layout.Width > 0 && layout.Height > 0);
    }

    [Fact]
    public void ReadsWordNotes()
    {
        // The unnumbered first paragraph isn't returned as a note; the two numbered ones come back
        // with their numbers split from the body.
        var path = TestFiles.Document(_folder, "GENERAL NOTES", "1. Verify all dimensions on site.", "2. Do not scale.");

        var notes = new WordNotesReader().Read(path).Notes;

        Assert.Equal(new[] { "Verify all dimensions on site.", "Do not scale." }, notes.Select(n => n.Body));
        Assert.Equal(new[] { 1, 2 }, notes.Select(n => n.NoteNumber));
    }

    [Fact]
    public void WritesAChangedCellBackAndReadsItAgain()
    {
        var path = Book();
        // The fingerprint taken before the edit is what the writer compares the file against.
        var loaded = FileFingerprint.Capture(path);
        var writer = new ExcelWriteBack(new SafeFileWriter(new SafeFileWriterOptions { BackupRoot = Path.Combine(_folder, "backups") }));

        // B2 is row 2, column 2, the Width of D1, read back below with GetCell(2, 2).
        var result = writer.EditCell(path, loaded, "Doors", CellReference.Parse("B2"), "950");

        Assert.True(result.Written);
        // The writer leaves a backup under BackupRoot before writing.
        Assert.True(File.Exists(result.BackupPath));
        Assert.Equal("950", new WorkbookReader().ReadSheet(path).GetCell(2, 2).DisplayText);
        // The edited file now differs from the fingerprint taken at load.
        Assert.Equal(FileChangeStatus.Changed, new FileChangeDetector().Check(path, loaded).Status);
    }

    [Fact]
    public void WritesANotesEditBackIntoTheDocument()
    {
        var path = TestFiles.Document(_folder, "1. First note.", "2. Second note.");
        var loaded = FileFingerprint.Capture(path);
        var writer = new WordWriteBack(new SafeFileWriter(new SafeFileWriterOptions { BackupRoot = Path.Combine(_folder, "backups") }));

        // Three bodies replace two notes, so an edit can add a note as well as change one.
        writer.EditNotes(path, loaded, ["First note, changed.", "Second note.", "Third note."]);

        Assert.Equal(new[] { "First note, changed.", "Second note.", "Third note." },
            new WordNotesReader().Read(path).Notes.Select(n => n.Body));
    }

    [Fact]
    public void TellsThatALinkedFileChanged()
    {
        var path = Book();
        var before = FileFingerprint.Capture(path);
        var detector = new FileChangeDetector();

        Assert.Equal(FileChangeStatus.Unchanged, detector.Check(path, before).Status);
        // Moving only the write time still gives Unchanged, so the detector compares content, not
        // just the time.
        File.SetLastWriteTimeUtc(path, before.LastWriteUtc.AddMinutes(1));
        Assert.Equal(FileChangeStatus.Unchanged, detector.Check(path, before).Status);
        // This call uses the same default file name as Book(), so it overwrites the same path with
        // different content.
        TestFiles.Workbook(_folder, "Doors", [["Mark"], ["D9"]]);
        Assert.Equal(FileChangeStatus.Changed, detector.Check(path, before).Status);
        File.Delete(path);
        // A deleted file is reported as Missing, not Changed.
        Assert.Equal(FileChangeStatus.Missing, detector.Check(path, before).Status);
    }

    [Fact]
    public void PacksTablesIntoASheetArea()
    {
        var area = SheetPacker.FromCorners(0, 0, 100, 50);
        var items = new[] { new PackItem("A", 60, 40), new PackItem("B", 30, 40), new PackItem("C", 60, 40) };

        // With a gap of 5, A (60 wide) and B (30 wide) fit side by side in 100, since 60 + 5 + 30
        // = 95. C is 40 high and can't go below them, since 40 + 5 + 40 = 85 exceeds 50, so C
        // overflows.
        var result = SheetPacker.Pack(area, [], [], items, 5, PackCorner.TopLeft);

        Assert.Equal(new[] { "A", "B" }, result.Placed.Select(p => p.Item.Id).OrderBy(i => i));
        Assert.Equal("C", Assert.Single(result.Overflow).Id);
        Assert.All(result.Placed, p => Assert.True(p.Bounds.X >= 0 && p.Bounds.Right <= 100));
    }

    [Fact]
    public void ArrangesTablesTallestFirstUntilTheOrderIsChanged()
    {
        var preview = new ArrangePreview(new SheetPackingArea(new LayoutRect(0, 0, 100, 50)), [],
            [new ArrangeTable("A", "A", 60, 40), new ArrangeTable("B", "B", 30, 20)], 5, PackCorner.TopLeft, canAddSheets: false);
        // Reads a table's left edge from the preview's current layout, so a change of order shows
        // up there.
        double Left(string id) => preview.Layout.Pages[0].Placements.Single(p => p.Id == id).Bounds.X;

        // A is 40 high and B 20, so tallest first puts A first.
        Assert.Equal(new[] { "A", "B" }, preview.Order);
        Assert.True(Left("A") < Left("B"));
        // Moving B to position 0 lays the preview out again with B left of A.
        preview.MoveInOrder("B", 0);
        Assert.True(Left("B") < Left("A"));
    }

    [Fact]
    public void LoadsASelfTestPlanAndRefusesOneOutsideItsRoot()
    {
        var run = Path.Combine(_folder, "selftest", "run1");
        Directory.CreateDirectory(run);
        var planPath = Path.Combine(run, SelfTestPlan.FileName);
        File.WriteAllText(planPath, SelfTestPlan.Compose(run, "revit", 10));

        // Loading succeeds because the plan file lies under the given root, the test folder.
        var plan = SelfTestPlan.Load(planPath, _folder, out var refusal);
        Assert.Null(refusal);
        Assert.Equal("revit", plan.Host);
        // Allows returns null for a path inside the run folder and a refusal for one outside it,
        // even in a parent folder.
        Assert.Null(plan.Allows(Path.Combine(run, "book.xlsx")));
        Assert.NotNull(plan.Allows(Path.Combine(_folder, "book.xlsx")));

        // The same plan loaded against a root it isn't under gives null and a refusal reason.
        Assert.Null(SelfTestPlan.Load(planPath, Path.Combine(_folder, "other"), out refusal));
        Assert.NotNull(refusal);
    }
}
