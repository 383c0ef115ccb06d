/*
 * Runs the add-in's Revit services against an in-process Revit document built fresh for each test:
 * linking, reload, unlink, relink, arrange, direct edits, Word notes, the document monitors, the
 * ribbon and the licence gate. The constructor opens a new project in a temp folder, installs a
 * FileLicenseCheck that never goes online, and redirects AppPaths.Root into that folder. Dispose
 * puts the previous licence check and root back. Most tests start from Link, which links the Doors
 * sheet of a workbook made by Book into a view and reads the stored ViewLink back. The test then
 * changes the workbook or the drawing and checks the drawn text notes, the storage and the undo
 * history.
 */
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.UI;
using ScheduleLink.Core.Excel;
using ScheduleLink.Core.Layout;
using ScheduleLink.Revit.Checks;
using ScheduleLink.Revit.Commands;
using ScheduleLink.Revit.Drawing;
using ScheduleLink.Revit.Editing;
using ScheduleLink.Revit.Linking;
using ScheduleLink.Revit.Logic;
using ScheduleLink.Revit.Storage;
using ScheduleLink.Tests.Licensing;
using ScheduleLink.Ui.Diagnostics;
using ScheduleLink.Ui.Editing;
using ScheduleLink.Ui.Hosting;
using ScheduleLink.Ui.Licensing;
using ScheduleLink.Ui.Links;
using ScheduleLink.Ui.Settings;

namespace ScheduleLink.Tests.Revit;

/// <summary>
/// The Revit jobs below their windows, on the stand-in: the add-in's own classes joined as its
/// commands join them. Revit's external events and the licence check are process-wide, so the
/// Revit tests run one at a time, behind a check on a temporary licence folder.
/// </summary>
[Collection("Revit")]
public class RevitJobTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own temp folder, which holds the project, the workbooks, the
    /// licence folder and the app root.
    /// </summary>
    private readonly string _folder = TestFiles.TempFolder();
    private readonly Application _revit = new();
    private readonly Document _doc;
    private readonly UIApplication _ui;
    /// <summary>
    /// The process-wide check and root are captured at construction so that Dispose can restore
    /// them after the constructor replaces them.
    /// </summary>
    private readonly ILicenseCheck _licence = License.Current;
    private readonly string _root = AppPaths.Root;

    public RevitJobTests()
    {
        // The project file lives in the test's own folder, so tests never share a model.
        _doc = Document.NewProject(_revit, "Project", Path.Combine(_folder, "Project.rvt"));
        _ui = new UIApplication(_revit);
        _revit.OpenDocument(_doc);
        // Licensed as of Day0, so commands pass the check unless a test swaps in a later day.
        License.Current = Check(LicenseServiceTests.Day0);
        // Anything resolved from AppPaths.Root during the test lands inside the test folder.
        AppPaths.Root = Path.Combine(_folder, "app");
    }

    public void Dispose()
    {
        License.Current = _licence;
        AppPaths.Root = _root;
    }

    /// <summary>
    /// The licence folder sits inside the test folder, the service and the clock are both fixed to
    /// day, and the offline predicate is always true, so this check never reaches the network.
    /// </summary>
    private FileLicenseCheck Check(DateTime day) =>
        new(() => LicenseServiceTests.Service(Path.Combine(_folder, "licence"), day), offline: () => true, today: () => day);

    // Link Schedules without the sheet check: LinkService.Link as the command calls it.
    internal static ViewLink Link(Document doc, string path)
    {
        // LinkService reports problems into this result instead of throwing, so the assertion
        // joins them into its failure message.
        var result = new HostResult();
        // Link returns the view it drew into. The stored link is then read back from that view.
        var view = new LinkService(doc).Link(new LinkRequest(path, new LinkOptions { SheetName = "Doors" }, false), result);
        Assert.True(result.Ok, string.Join(" ", result.Problems));
        // Reading the link back from storage gives the LinkId and the Drawn element list that the
        // tests compare against.
        return LinkStorage.Read(view!)!;
    }

    private ViewLink Link(string path) => Link(_doc, path);

    /// <summary>
    /// Rewrites the same book.xlsx each time, so a second call with another width is how a test
    /// changes the workbook under an existing link. The Doors sheet always has the header row Mark
    /// and Width, then rows D1 and D2.
    /// </summary>
    internal static string Book(string folder, string width = "900") =>
        TestFiles.Workbook(folder, "Doors", [["Mark", "Width"], ["D1", width], ["D2", "1000"]]);

    private string Book(string width = "900") => Book(_folder, width);

    /// <summary>
    /// Collects the text notes owned by one view, in collector order.
    /// </summary>
    internal static List<string> Texts(Document doc, ElementId viewId) =>
        new FilteredElementCollector(doc, viewId).OfClass(typeof(TextNote)).Cast<TextNote>().Select(t => t.Text).ToList();

    /// <summary>
    /// Single throws unless exactly one drawn note carries the text, so callers pick values that
    /// appear once, such as 900 or 1000.
    /// </summary>
    private TextNote Drawn(ViewLink link, string text) =>
        link.Drawn.Select(_doc.GetElement).OfType<TextNote>().Single(t => t.Text == text);

    [Fact]
    public void A_linked_table_is_drawn_in_a_drafting_view_and_its_link_is_read_back_from_storage()
    {
        var link = Link(Book());

        var read = Assert.Single(LinkStorage.ReadAll(_doc));
        Assert.Equal(link.LinkId, read.LinkId);
        Assert.IsType<ViewDrafting>(read.View);
        // Six notes for the six cells, compared in the order the collector returns them.
        Assert.Equal(new[] { "Mark", "Width", "D1", "900", "D2", "1000" }, Texts(_doc, read.View.Id));
        Assert.NotEmpty(new FilteredElementCollector(_doc, read.View.Id).OfClass(typeof(DetailCurve)));
        // Ordering both id lists by value makes the comparison independent of the order each side
        // lists them in.
        Assert.Equal(link.Drawn.OrderBy(i => i.Value), LinkStorage.OwnedElements(_doc, read).OrderBy(i => i.Value));
    }

    [Fact]
    public void Word_notes_become_one_text_note_carrying_its_link_and_a_reload_brings_the_new_text()
    {
        var path = TestFiles.Document(_folder, "GENERAL NOTES", "1. Verify all dimensions on site.");
        // The new project must hold exactly one floor plan view; Single fails otherwise.
        var floorPlan = new FilteredElementCollector(_doc).OfClass(typeof(View)).Cast<View>().Single(v => v.ViewType == ViewType.FloorPlan);
        var result = new HostResult();

        var note = new NotesService(_doc).LinkAt(floorPlan, XYZ.Zero,
            new WordNotesRequest(path, new WordNotesOptions(), NotesPlacement.ViewOrModel, null), result);

        Assert.True(result.Ok, string.Join(" ", result.Problems));
        Assert.NotNull(note);
        Assert.Contains("Verify all dimensions on site.", note!.Text);
        var link = Assert.Single(WordNotesStorage.ReadAll(_doc));
        Assert.Equal(note.Id, link.Note.Id);

        // Rewriting notes.docx with an added paragraph is the change the reload has to pick up.
        TestFiles.Document(_folder, "GENERAL NOTES", "1. Verify all dimensions on site.", "2. Do not scale.");
        var reload = new NotesService(_doc).Reload([link]);

        Assert.True(reload.Ok, string.Join(" ", reload.Problems));
        Assert.Contains("Do not scale.", note.Text);
        // Only one text note in the whole model after the reload shows that the note was updated,
        // not duplicated.
        Assert.Single(new FilteredElementCollector(_doc).OfClass(typeof(TextNote)));
    }

    // RevitLinks.ReloadAsOne without its wait cursor (WPF): LinkService.Reload in one undo step.
    [Fact]
    public void Reload_replaces_only_the_addins_elements_keeps_the_viewport_corner_and_is_one_undo_step()
    {
        var link = Link(Book());
        Outline before;
        DetailCurve mine;
        // Places the view on a sheet so the viewport box can be compared later. It also adds a
        // detail curve the add-in does not own, to check that the reload leaves it alone.
        using (var tx = new Transaction(_doc, "Place and draw"))
        {
            tx.Start();
            var sheet = ViewSheet.Create(_doc, TitleBlockType().Id);
            before = Viewport.Create(_doc, sheet.Id, link.View.Id, new XYZ(1, 1, 0)).GetBoxOutline();
            mine = _doc.Create.NewDetailCurve(link.View, Line.CreateBound(new XYZ(0, -2, 0), new XYZ(1, -2, 0)));
            tx.Commit();
        }
        // The longer value widens the table, and with it the viewport box, once the table is
        // redrawn.
        Book("A much wider value than before");
        // The undo count and the old element ids are taken before the reload so both can be
        // compared afterwards.
        var undo = _doc.UndoHistory.Count;
        var old = link.Drawn.ToList();

        var result = Transactions.OneUndo(_doc, "Schedule Link: Reload", false, () => new LinkService(_doc).Reload([link]));

        Assert.True(result.Ok, string.Join(" ", result.Problems));
        Assert.Contains("A much wider value than before", Texts(_doc, link.View.Id));
        Assert.True(mine.IsValidObject);
        Assert.All(old, id => Assert.Null(_doc.GetElement(id)));
        var after = new FilteredElementCollector(_doc).OfClass(typeof(Viewport)).Cast<Viewport>().Single().GetBoxOutline();
        // The right edge must move, compared to six decimals, while the left edge and the top stay
        // put: the viewport keeps its top-left corner.
        Assert.NotEqual(before.MaximumPoint.X, after.MaximumPoint.X, 6);
        Assert.Equal((before.MinimumPoint.X, before.MaximumPoint.Y), (after.MinimumPoint.X, after.MaximumPoint.Y));
        // Exactly one new undo entry, carrying the name passed to OneUndo.
        Assert.Equal(["Schedule Link: Reload"], _doc.UndoHistory.Skip(undo));
    }

    [Fact]
    public void Unlink_through_manage_links_keeps_the_drawing_and_forgets_the_link()
    {
        var link = Link(Book());
        var host = new RevitLinkHost(_ui, _doc);
        var record = Assert.Single(host.ReadLinks());

        // Unlink takes the record ids that ReadLinks returned.
        var result = host.Unlink([record.Id]);

        Assert.True(result.Ok, string.Join(" ", result.Problems));
        Assert.Empty(LinkStorage.ReadAll(_doc));
        // No drawn element still carries a link id once the link is forgotten.
        Assert.All(link.Drawn, id => Assert.Null(LinkStorage.LinkIdOf(_doc.GetElement(id))));
    }

    [Fact]
    public void Relink_through_manage_links_redraws_the_same_view_from_the_other_workbook()
    {
        var link = Link(Book());
        // A second workbook with a different sheet and a different shape. Relinking to it replaces
        // the table content in the same view.
        var other = TestFiles.Workbook(_folder, "Windows", [["Mark", "Height"], ["W1", "1200"]], "other.xlsx");
        var host = new RevitLinkHost(_ui, _doc);

        var result = host.Relink(Assert.Single(host.ReadLinks()).Id, other, new LinkOptions { SheetName = "Windows" });

        Assert.True(result.Ok, string.Join(" ", result.Problems));
        // The Doors rows are gone and the Windows rows are drawn in the original link.View.
        Assert.Equal(["Mark", "Height", "W1", "1200"], Texts(_doc, link.View.Id));
        Assert.Equal(other, Assert.Single(LinkStorage.ReadAll(_doc)).Link.FullPath);
    }

    // What ArrangeService.Apply does for a table that goes to an overflow sheet, by the public
    // pieces it joins (Run and Apply themselves name the arrange windows).
    [Fact]
    public void An_arrange_plan_saves_its_area_on_the_title_block_type_and_redraws_a_sheet_table_on_a_new_sheet()
    {
        var path = Book();
        var titleType = TitleBlockType();
        ViewSheet sheet;
        using (var tx = new Transaction(_doc, "Sheet"))
        {
            tx.Start();
            sheet = ViewSheet.Create(_doc, titleType.Id);
            tx.Commit();
        }
        var service = new LinkService(_doc);
        var result = new HostResult();
        // LinkOnSheet draws the table directly on the sheet, which makes it a table that
        // LinkStorage.OnSheet finds for that sheet.
        Assert.NotNull(service.LinkOnSheet(new LinkRequest(path, new LinkOptions { SheetName = "Doors" }, false, true),
            sheet, new XYZ(0.5, 2, 0), result));
        var table = Assert.Single(LinkStorage.OnSheet(_doc, sheet));
        // The plan box takes most of the packing area. The table does not fit beside it on the
        // first page, so the layout puts it on the second page, read below as Pages[1].
        var area = new SheetPackingArea(new LayoutRect(1, 1, 10, 8));
        var full = new ArrangeBox("plan", "Plan", new LayoutRect(1.5, 1.5, 9, 6.5));
        var layout = new ArrangePreview(area, [full], [new ArrangeTable("table", table.Name, 3, 1)], 0.25, PackCorner.TopLeft, true).Layout;
        var placement = Assert.Single(layout.Pages[1].Placements);
        // The table is prepared before the transaction starts. Inside the transaction, only
        // TakeOff and DrawPrepared change the table.
        var prepared = service.PrepareTable(table.Name, table.Link, table.Options, result);

        ViewSheet next;
        using (var tx = new Transaction(_doc, "Schedule Link: Arrange"))
        {
            // Quiet hooks the transaction before it starts, as in the other transactions here that
            // use it.
            Transactions.Quiet(tx);
            tx.Start();
            ArrangeAreaStorage.Write(titleType, area);
            next = ViewSheet.Create(_doc, titleType.Id);
            // TakeOff removes the table from the old sheet before it is drawn on the new one. Both
            // happen in one transaction, so the move commits or rolls back as a whole.
            Assert.True(service.TakeOff(table, result));
            // The table keeps its storage holder and LinkId. Its position on the new sheet comes
            // from the page-two placement bounds.
            service.DrawPrepared((DataStorage)table.Holder, table.LinkId, prepared!, next,
                new SheetFrame(0, 2.5).TopLeftFeet(placement.Bounds), new TextTypes(_doc), new LineStyles(_doc), result);
            Assert.Equal(TransactionStatus.Committed, tx.Commit());
        }

        Assert.True(result.Ok, string.Join(" ", result.Problems));
        Assert.Equal(area.Allowed, ArrangeAreaStorage.Read(titleType)!.Allowed);
        Assert.Empty(LinkStorage.OnSheet(_doc, sheet));
        Assert.Equal(table.LinkId, Assert.Single(LinkStorage.OnSheet(_doc, next)).LinkId);
        Assert.Contains("D1", Texts(_doc, next.Id));
        Assert.DoesNotContain("D1", Texts(_doc, sheet.Id));
    }

    // The direct edit typed into a drawn value, as EditCellWindow writes it and the edit host
    // redraws: the cell it shows, written to the workbook, then the table reloaded.
    [Fact]
    public void A_value_typed_into_a_drawn_cell_is_written_to_the_workbook_and_the_table_redrawn_from_it()
    {
        var path = Book();
        var link = Link(path);
        // TargetOf finds the link and cell behind the note showing 900, the Width of D1.
        var target = RevitEdits.TargetOf(_doc, Drawn(link, "900"))!;
        var record = target.Link!.ToRecord();
        // EditSource.Check resolves the record's workbook against the model's paths before the
        // cell is described.
        var check = EditSource.Check(record, HostPaths.For(_doc));
        Assert.True(CellReference.TryParse(target.Cell!, out var cell));
        var info = CellEdits.Describe(check, cell, out var problem);
        Assert.Null(problem);

        // Writes 950 into the workbook first. The reload then draws from the file, so the new
        // value can reach the view only through the workbook.
        var written = CellEdits.Write(record, info!, DirectEditText.CellValue("950"));
        var redrawn = RevitEdits.Reload(_doc, target);

        Assert.True(written.Ok);
        Assert.True(redrawn.Ok, string.Join(" ", redrawn.Problems));
        Assert.Contains("950", Texts(_doc, link.View.Id));
        Assert.DoesNotContain("900", Texts(_doc, link.View.Id));
        // The sheet XML is read straight from the zip to confirm that the value reached the file.
        Assert.Contains("950", TestFiles.Entry(path, "xl/worksheets/sheet1.xml"));
    }

    [Fact]
    public void Word_notes_edited_through_their_source_are_written_to_the_document_and_the_note_redrawn()
    {
        var path = TestFiles.Document(_folder, "GENERAL NOTES", "1. Verify all dimensions on site.");
        var floorPlan = new FilteredElementCollector(_doc).OfClass(typeof(View)).Cast<View>().Single(v => v.ViewType == ViewType.FloorPlan);
        var note = new NotesService(_doc).LinkAt(floorPlan, XYZ.Zero,
            new WordNotesRequest(path, new WordNotesOptions(), NotesPlacement.ViewOrModel, null), new HostResult())!;
        var target = RevitEdits.TargetOf(_doc, note)!;
        var record = target.Notes!.ToRecord();
        var info = NotesEdits.DescribeWord(EditSource.Check(record, HostPaths.For(_doc)), out var problem);
        Assert.Null(problem);

        // Writes the note's existing lines with one more line added at the end.
        var written = NotesEdits.Write(record, info, [.. info.Lines, "Do not scale."], true);
        var redrawn = RevitEdits.Reload(_doc, target);

        Assert.True(written.Ok);
        Assert.True(redrawn.Ok, string.Join(" ", redrawn.Problems));
        Assert.Contains("Do not scale.", note.Text);
    }

    [Fact]
    public void A_column_border_dragged_right_is_written_as_a_wider_column_and_the_table_redrawn_wider()
    {
        var path = Book();
        var link = Link(path);
        // X returns the right-most vertical border: among lines whose two ends share an X within
        // 1e-9, it takes the largest X.
        double X(ViewLink l) => l.Drawn.Select(_doc.GetElement).OfType<DetailCurve>()
            .Select(c => (Line)c.GeometryCurve).Where(c => Math.Abs(c.GetEndPoint(0).X - c.GetEndPoint(1).X) < 1e-9)
            .Select(c => c.GetEndPoint(0).X).Max();
        var right = X(link);
        var record = link.ToRecord();
        var check = EditSource.Check(record, HostPaths.For(_doc));
        var drawing = SourceDrawing.Build(check, out _)!;

        // The drawn X is in Revit's feet and times 12 gives inches, so the drag runs from the
        // current border to one inch further right.
        var proposal = ColumnWidthPlanner.Plan(drawing.Sheet, drawing.Layout, drawing.Plan, record.Options,
            right * 12, right * 12 + 1, out var problem);
        Assert.Null(problem);
        Assert.True(ColumnWidthPlanner.Write(record, check.Path, drawing.Sheet.Name, proposal).Ok);
        var redrawn = RevitEdits.Reload(_doc, RevitEdits.TargetOf(_doc, Drawn(link, "900"))!);

        Assert.True(redrawn.Ok, string.Join(" ", redrawn.Problems));
        // The link is read again because the reload draws new elements. The border must now lie
        // more than 0.05 ft, about 0.6 inch, right of where it was.
        Assert.True(X(LinkStorage.Read(link.Drafting)!) > right + 0.05);
    }

    [Fact]
    public void Tools_hidden_in_the_saved_settings_hide_their_ribbon_panel()
    {
        // The settings are saved before Ribbon.Build so that building the panels can read them.
        new UserSettings { HiddenRibbonTools = ["arrange", "quickArrange"] }.Save();
        var controlled = new UIControlledApplication(new Application());

        Ribbon.Build(controlled);

        // Hiding arrange and quickArrange hides the Arrange panel, while the Update panel stays
        // visible.
        Assert.False(controlled.Panels.Single(p => p.Name == "Arrange").Visible);
        Assert.True(controlled.Panels.Single(p => p.Name == "Update").Visible);
    }

    [Fact]
    public void A_refused_licence_stops_a_command_before_it_changes_the_model()
    {
        var link = Link(Book());
        Book("950");
        // The Day0 check passes, so the later refusal comes only from the 60 days added.
        Assert.True(Check(LicenseServiceTests.Day0).Check(LicenseCheckPoint.Startup, "Startup").Allowed);
        License.Current = Check(LicenseServiceTests.Day0.AddDays(60));
        var message = string.Empty;

        var outcome = new ReloadAllCommand().Execute(new ExternalCommandData(_ui), ref message, new ElementSet());

        // The refusal goes to the licence prompt, a WPF window that can't open here; the command
        // never reaches the trial reminder or its own work.
        Assert.Equal(Result.Cancelled, outcome);
        var log = File.ReadAllText(Log.CurrentFile);
        Assert.Contains("LicensePrompt.Show", log);
        Assert.DoesNotContain("ShowTrialReminder", log);
        // The old 900 is still drawn although the workbook now says 950, so the reload never ran.
        Assert.Contains("900", Texts(_doc, link.View.Id));
    }

    [Fact]
    public void Opening_a_model_whose_workbook_changed_offers_a_reload_and_a_read_only_model_is_not_checked()
    {
        Link(Book());
        Book("950");
        var controlled = new UIControlledApplication(_revit);
        // The monitor is attached to the controlled application's document events and detached at
        // the end of the test.
        using var monitor = new OutOfDateMonitor();
        monitor.Attach(controlled);
        // A read-only model queues no external event when it is opened.
        _doc.IsReadOnly = true;
        controlled.ControlledApplication.RaiseDocumentOpened(_doc);
        Assert.Equal(0, _ui.RunExternalEvents());

        _doc.IsReadOnly = false;
        controlled.ControlledApplication.RaiseDocumentOpened(_doc);
        // A writable model queues one event when it is opened.
        Assert.Equal(1, _ui.RunExternalEvents());

        // The file check runs in the background and raises the event again with its offer.
        Assert.True(SpinWait.SpinUntil(() => _ui.RunExternalEvents() == 1, TimeSpan.FromSeconds(10)));
        monitor.Detach(controlled);
    }

    [Fact]
    public void An_up_to_date_model_prints_without_a_question_and_a_playing_journal_is_never_asked()
    {
        Link(Book());
        var controlled = new UIControlledApplication(_revit);
        using var monitor = new OutOfDateMonitor();
        monitor.Attach(controlled);

        // With the workbook unchanged, printing is not held up and nothing is logged under
        // DocumentPrinting.
        Assert.False(controlled.ControlledApplication.RaiseDocumentPrinting(_doc));
        Book("950");
        // The workbook now differs, but with a journal playing, the check before exporting is
        // skipped and logged instead of asking.
        _revit.JournalPlaying = true;
        Assert.False(controlled.ControlledApplication.RaiseFileExporting(_doc));

        var log = File.ReadAllText(Log.CurrentFile);
        Assert.DoesNotContain("DocumentPrinting", log);
        Assert.Contains("before exporting skipped for Project: a journal is playing", log);
        monitor.Detach(controlled);
    }

    [Fact]
    public void Typing_into_a_drawn_value_is_caught_for_the_edit_and_the_addins_own_changes_are_not()
    {
        var link = Link(Book());
        var controlled = new UIControlledApplication(_revit);
        using var monitor = new DirectEditMonitor();
        monitor.Attach(controlled);
        _ui.ActiveUIDocument.ActiveView = link.View;
        void Type(string transaction, string text)
        {
            using var tx = new Transaction(_doc, transaction);
            tx.Start();
            Drawn(link, "1000").Text = text;
            tx.Commit();
        }

        // A change made under a transaction named like the add-in's own queues nothing. The same
        // kind of change under another name, such as Edit Text, queues one event.
        Type("Schedule Link: Redraw", "1000");
        Assert.Equal(0, _ui.RunExternalEvents());
        Type("Edit Text", "1200");
        Assert.Equal(1, _ui.RunExternalEvents());
        monitor.Detach(controlled);
    }

    // What DirectEditMonitor does with an edit that is refused or cancelled: the table is redrawn
    // from its workbook over the typing.
    [Fact]
    public void A_direct_edit_that_is_not_written_is_put_back_from_the_workbook()
    {
        var link = Link(Book());
        var note = Drawn(link, "900");
        var tracker = new ChangeTracker();
        // Primes the tracker with the note's current text and position as cell B2, the Width of
        // D1, so that TextChanged can report the typed change against it.
        tracker.Reset(note.OwnerViewId.Value, [new TrackedElement(note.Id.Value, TrackedKind.Cell, link.LinkId, "B2", note.Text, note.Coord.X, note.Coord.Y)]);
        using (var tx = new Transaction(_doc, "Edit Text"))
        {
            tx.Start();
            note.Text = "950";
            tx.Commit();
        }

        // Restore redraws from the workbook, so 900 comes back and the typed 950 is gone.
        RevitEdits.Restore(_doc, RevitEdits.TargetOf(_doc, note)!, tracker.TextChanged(note.Id.Value, note.Text)!);

        Assert.Contains("900", Texts(_doc, link.View.Id));
        Assert.DoesNotContain("950", Texts(_doc, link.View.Id));
    }

    [Fact]
    public void A_requested_view_opens_when_revit_runs_the_external_event()
    {
        var link = Link(Book());
        using var opener = new ViewOpener();

        // Request only queues the change; the active view stays as it was until RunExternalEvents
        // runs the queued event.
        opener.Request(_doc, link.View.Id, "A101");
        Assert.NotEqual(link.View.Id, _ui.ActiveUIDocument.ActiveView.Id);
        _ui.RunExternalEvents();

        Assert.Equal(link.View.Id, _ui.ActiveUIDocument.ActiveView.Id);
    }

    [Fact]
    public void An_error_rolls_the_transaction_back_with_its_message_and_a_warning_is_deleted()
    {
        // A warning posted in a quieted transaction is deleted, and the commit goes through.
        using (var warned = new Transaction(_doc, "Schedule Link: warned"))
        {
            Transactions.Quiet(warned);
            warned.Start();
            DraftingViews.Create(_doc, "Kept");
            _doc.PostFailure(FailureSeverity.Warning, "Just a warning.");
            Assert.Equal(TransactionStatus.Committed, warned.Commit());
        }

        using var failed = new Transaction(_doc, "Schedule Link: failed");
        // Quiet returns a capture of the failures, which NotCommitted later turns into the
        // message.
        var capture = Transactions.Quiet(failed);
        failed.Start();
        DraftingViews.Create(_doc, "Gone");
        _doc.PostFailure(FailureSeverity.Error, "Something is wrong.");

        Assert.Equal(TransactionStatus.RolledBack, failed.Commit());
        Assert.Contains("Something is wrong.", Transactions.NotCommitted(capture, "Doors", "nothing changed"));
        // Only the view from the committed transaction is left, and its name reads back
        // upper-cased as KEPT.
        Assert.Equal("KEPT", Assert.Single(new FilteredElementCollector(_doc).OfClass(typeof(ViewDrafting))).Name);
        Assert.Empty(_doc.Warnings);
    }

    /// <summary>
    /// The new project must hold exactly one family symbol, which is used as the title block type.
    /// </summary>
    private FamilySymbol TitleBlockType() =>
        new FilteredElementCollector(_doc).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>().Single();
}
