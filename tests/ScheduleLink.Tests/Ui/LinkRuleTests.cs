/*
 * Tests for a link's status checks, the edit source check, reload counting and its notes,
 * split-part reconciliation, and round trips of stored options and user settings. Links come from
 * LinkPathResolver.CreateLink against Host and are wrapped by Record, which uses the Doors sheet
 * unless options are given. A fingerprint captured with FileFingerprint.Capture marks the state
 * the schedule was drawn from, and later checks compare the file on disk with it. Tests make a
 * source change by writing the workbook again to the same folder and sheet after the fingerprint
 * was taken.
 */
using ScheduleLink.Core.Links;
using ScheduleLink.Core.WriteBack;
using ScheduleLink.Ui.Drawing;
using ScheduleLink.Ui.Editing;
using ScheduleLink.Ui.Hosting;
using ScheduleLink.Ui.Links;
using ScheduleLink.Ui.Settings;

namespace ScheduleLink.Tests.Ui;

/// <summary>The rules a link's check, reload and stored options rest on, and their error paths.</summary>
public class LinkRuleTests
{
    /// <summary>
    /// A new folder per test, since xUnit makes a class instance for each test.
    /// </summary>
    private readonly string _folder = TestFiles.TempFolder();

    private string Host => Path.Combine(_folder, "model.rvt");

    /// <summary>
    /// The messages below show this file is book.xlsx; calling TestFiles.Workbook again with the
    /// same folder and sheet rewrites it.
    /// </summary>
    private string Book() => TestFiles.Workbook(_folder, "Doors", [["Mark", "Width"], ["D1", "900"]]);

    /// <summary>
    /// The fingerprint may be null, which a write-back treats as a changed file.
    /// </summary>
    private static LinkRecord Record(StoredLink link, FileFingerprint? fingerprint, LinkOptions? options = null) =>
        new("link-1", "Doors", link, options ?? new LinkOptions { SheetName = "Doors" }, fingerprint);

    [Fact]
    public void ASourceFoundOnlyAtItsOriginalPathIsSaidSoAndNeverEdited()
    {
        var path = Book();
        // Stored relative to a project folder the file is not in.
        var link = new StoredLink(path, "elsewhere/book.xlsx");
        var record = Record(link, FileFingerprint.Capture(path));

        // The file is reached only through its absolute path, so the full check says so.
        Assert.Equal(LinkState.FoundOnlyAtOriginalPath, new LinkStatusChecker().FullCheck(record, Host).State);
        var source = EditSource.Check(record, Host);
        // Edits are refused even though the file exists, with FileMissing as the refusal and a
        // title saying it is not in the project's folder.
        Assert.False(source.Ok);
        Assert.Equal("book.xlsx is not in this project's folder", source.Problem.Title);
        Assert.Equal(WriteBackRefusal.FileMissing, source.Problem.Refusal);
    }

    [Fact]
    public void AnEditStopsWhenTheSourceIsMissingOrChanged()
    {
        var path = Book();
        var link = new LinkPathResolver().CreateLink(path, Host);
        var drawn = FileFingerprint.Capture(path);
        // Rewrites the workbook with 950 for D1 after the fingerprint was taken.
        TestFiles.Workbook(_folder, "Doors", [["Mark", "Width"], ["D1", "950"]]);

        var changed = EditSource.Check(Record(link, drawn), Host);
        Assert.Equal(WriteBackRefusal.FileChanged, changed.Problem.Refusal);
        // A changed source gives no snapshot to edit from.
        Assert.Null(changed.Snapshot);

        File.Delete(path);
        var missing = EditSource.Check(Record(link, drawn), Host);
        // Once deleted, the title says the file was not found.
        Assert.Equal("book.xlsx was not found", missing.Problem.Title);
    }

    [Fact]
    public void AStaleSplitPartAlwaysNeedsACheck()
    {
        var path = Book();
        var link = new LinkPathResolver().CreateLink(path, Host);
        // A split part marked stale, with a fresh fingerprint.
        var record = Record(link, FileFingerprint.Capture(path), new LinkOptions { SplitGroup = "g", SplitPart = 2, SplitStale = true });
        var checker = new LinkStatusChecker(verified: new VerifiedUnchangedCache());

        // Both the full and the quick check give Checking for a stale part, whatever the
        // fingerprint says.
        Assert.Equal(LinkState.Checking, checker.FullCheck(record, Host).State);
        Assert.Equal(LinkState.Checking, checker.QuickCheck(record, Host).State);
    }

    [Fact]
    public void AQuickCheckTrustsOnlySizeAndTimeAndNeverHashes()
    {
        var path = Book();
        var link = new LinkPathResolver().CreateLink(path, Host);
        var checker = new LinkStatusChecker(verified: new VerifiedUnchangedCache());

        // With a matching fingerprint the quick check stops at Checking rather than UpToDate, as
        // it does not hash; only a full check reaches UpToDate.
        Assert.Equal(LinkState.Checking, checker.QuickCheck(Record(link, FileFingerprint.Capture(path)), Host).State);
        // A size of 1 cannot match the workbook, so size alone is enough to report Changed.
        var stale = new FileFingerprint(1, DateTime.UtcNow, "00");
        Assert.Equal(LinkState.Changed, checker.QuickCheck(Record(link, stale), Host).State);
    }

    [Fact]
    public void ASourceHasChangedByHashWhenBothHaveOneElseBySizeAndTime()
    {
        var time = new DateTime(2024, 3, 15, 0, 0, 0, DateTimeKind.Utc);

        // Same size, a different time, and hashes that differ only in case: the hash decides,
        // ignoring case, so nothing changed.
        Assert.False(ReloadReport.HasChanged(new(10, time, "ab"), new(10, time.AddHours(1), "AB")));
        // With no hash on one side, size and time decide, and here they match.
        Assert.False(ReloadReport.HasChanged(new(10, time, "ab"), new(10, time, null!)));
        // No hash to compare and the time moved, so the source changed.
        Assert.True(ReloadReport.HasChanged(new(10, time, "ab"), new(10, time.AddHours(1), null!)));
        // With no fingerprint from before, the source always counts as changed.
        Assert.True(ReloadReport.HasChanged(null, new(10, time, "ab")));
    }

    [Fact]
    public void AReloadIsCountedAsChangedOrAlreadyCurrent()
    {
        var time = new DateTime(2024, 3, 15, 0, 0, 0, DateTimeKind.Utc);
        var same = new FileFingerprint(10, time, "ab");
        var result = new HostResult();

        ReloadReport.Count(result, same, same);
        ReloadReport.Count(result, same, same);
        // A relink counts as changed even when both fingerprints are the same.
        ReloadReport.Count(result, same, same, relinked: true);

        // Three reloads, one changed and two already current, yet the already-current note is
        // added only once.
        Assert.Equal((3, 1, 2), (result.Succeeded, result.Changed, result.AlreadyCurrent));
        Assert.Equal(new[] { ReloadReport.AlreadyCurrentNote }, result.Notes);
        // A workshared model needs the undo note for two reloads but not for one.
        Assert.True(ReloadReport.NeedsUndoNote(workshared: true, reloaded: 2));
        Assert.False(ReloadReport.NeedsUndoNote(workshared: true, reloaded: 1));
    }

    [Fact]
    public void AnOpenSourceIsNotedOncePerLock()
    {
        // The memory is shared by every call, which is what stops a repeated note.
        var memory = new OpenNoteMemory();
        var stamp = new DateTime(2024, 3, 15, 0, 0, 0, DateTimeKind.Utc);
        // The lambdas read this variable, so changing it changes what the lock lookup finds.
        string? lockFile = "/p/~$notes.docm";
        var first = new HostResult();
        var again = new HostResult();
        var reopened = new HostResult();

        ReloadReport.NoteIfOpen(first, "/p/notes.docm", _ => lockFile, memory, _ => stamp);
        // Same lock and same stamp: the memory keeps the second note out.
        ReloadReport.NoteIfOpen(again, "/p/notes.docm", _ => lockFile, memory, _ => stamp);
        lockFile = null;
        // With no lock file nothing is noted, and the memory lets go of the lock.
        ReloadReport.NoteIfOpen(again, "/p/notes.docm", _ => lockFile, memory, _ => stamp);
        lockFile = "/p/~$notes.docm";
        // The lock is back, so the note is given again, this time in reopened.
        ReloadReport.NoteIfOpen(reopened, "/p/notes.docm", _ => lockFile, memory, _ => stamp);

        Assert.StartsWith("notes.docm is open in Word", Assert.Single(first.Notes));
        Assert.Empty(again.Notes);
        Assert.Single(reopened.Notes);
        // OpenNote picks the app name from the file type, and the note begins with the file name
        // alone.
        Assert.StartsWith("book.xlsm is open in Excel", ReloadReport.OpenNote("/p/book.xlsm", _ => "/p/~$book.xlsm"));
        // No lock file, no note.
        Assert.Null(ReloadReport.OpenNote("/p/book.xlsm", _ => null));
    }

    [Fact]
    public void SplitPartsKeepDuplicatesAloneAndReviveHiddenOnes()
    {
        // Existing parts as (part number, hidden), in their list order; the schedule now needs 2
        // parts.
        var plans = SplitReconciler.Reconcile([(1, true), (1, false), (3, false)], 2);

        // The hidden part 1 is updated and revived; the second part 1 is left alone as a
        // duplicate; part 2 is created with no existing index; part 3 is beyond the need and
        // marked stale. ExistingIndex is the position in the input list.
        Assert.Equal(
            new[] { (1, PartAction.Update, true, 0), (1, PartAction.Duplicate, false, 1), (2, PartAction.Create, false, -1), (3, PartAction.MarkStale, false, 2) },
            plans.Select(p => (p.Part, p.Action, p.Revive, p.ExistingIndex)));
    }

    [Fact]
    public void StoredOptionsRoundTripAndIgnoreUnknownRoles()
    {
        // The sheet name contains "; ", and entries in the stored text are separated by ';', so it
        // must survive escaping.
        var options = new LinkOptions { SheetName = "Doors; East", RangeMode = DrawRangeMode.Range, Range = "A1:B2", PerRoleLines = true };
        options.SetRoleLine(LineRole.Outer, new LineSpec("Heavy", 4));

        var back = LinkOptions.Parse(options.Serialize());

        Assert.Equal(("Doors; East", DrawRangeMode.Range, "A1:B2"), (back.SheetName, back.RangeMode, back.Range));
        Assert.Equal(new LineSpec("Heavy", 4), back.RoleLine(LineRole.Outer));
        Assert.True(back.PerRoleLines);
        // mode=default reads as PrintAreaOrUsedRange, the unknown role is skipped, and rl.grid=2|Y
        // gives weight 2 and name Y.
        var unknown = LinkOptions.Parse("mode=default;rl.bogus=3|X;rl.grid=2|Y");
        Assert.Equal(DrawRangeMode.PrintAreaOrUsedRange, unknown.RangeMode);
        Assert.Equal(new LineSpec("Y", 2), unknown.RoleLine(LineRole.Grid));
        // Of all role names, only Grid has a line.
        Assert.Single(LineRoleNames.All, unknown.HasRoleLine);
    }

    [Fact]
    public void SettingsReadBackOnlyValuesInRange()
    {
        // A weight of 9 is out of range and reads as 1; the line starting with # is skipped; a
        // CRLF ending is accepted; the value splits at the first '='.
        var settings = UserSettings.Parse("lineWeight=9\n#fontName=Arial\ncolumnWidthPercent=250\r\nlastFolder=a=b\n");

        Assert.Equal(1, settings.LineWeight);
        Assert.Equal(string.Empty, settings.FontName);
        Assert.Equal(250, settings.ColumnWidthPercent);
        Assert.Equal("a=b", settings.LastFolder);
        // A key containing '=' could not be read back, so Set throws.
        Assert.Throws<ArgumentException>(() => settings.Set("a=b", "x"));
        // A line break in a value is written as a space, keeping one entry per line.
        settings.LastFolder = "two\nlines";
        Assert.Contains("lastFolder=two lines\n", settings.Format());
    }
}
