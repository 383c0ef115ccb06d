using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ScheduleLink.Core.Excel;
using ScheduleLink.Core.Links;
using ScheduleLink.Revit.Checks;
using ScheduleLink.Revit.Drawing;
using ScheduleLink.Revit.Linking;
using ScheduleLink.Revit.Storage;
using ScheduleLink.Ui.Drawing;
using ScheduleLink.Ui.Hosting;
using ScheduleLink.Ui.Links;

namespace ScheduleLink.Tests.Revit;

/// <summary>
/// The Revit jobs below their windows, on the stand-in: the add-in's own classes joined as its
/// commands join them. Text is measured with the built-in measurer, since the add-in's
/// FontSupport needs WPF.
/// </summary>
public class RevitJobTests
{
    private readonly string _folder = TestFiles.TempFolder();
    private readonly Application _revit = new();
    private readonly Document _doc;
    private readonly UIApplication _ui;

    public RevitJobTests()
    {
        _doc = Document.NewProject(_revit, "Project", Path.Combine(_folder, "Project.rvt"));
        _ui = new UIApplication(_revit);
        _revit.OpenDocument(_doc);
    }

    // What LinkService.Link does after reading the workbook: a drafting view, the table drawn in
    // it by TableDrawer, and the link stored on the view, in one quiet transaction.
    private ViewLink Link(string path)
    {
        var options = new LinkOptions { SheetName = "Doors" };
        var plan = new DrawingPlanBuilder().Build(new WorkbookReader().ReadSheet(path, "Doors"), options);
        using var tx = new Transaction(_doc, "Schedule Link: Link Doors");
        Transactions.Quiet(tx);
        tx.Start();
        var view = DraftingViews.Create(_doc, plan.Name, path);
        var linkId = Guid.NewGuid();
        var drawn = new TableDrawer(_doc, new TextTypes(_doc), new LineStyles(_doc)).Draw(view, plan, linkId);
        var link = new ViewLink(view, linkId, new LinkPathResolver().CreateLink(path, _doc.PathName), options,
            FileFingerprint.Capture(path), drawn);
        LinkStorage.Write(link, "1.0.0");
        Assert.Equal(TransactionStatus.Committed, tx.Commit());
        return link;
    }

    private string Book() => Ui.BorderedBook.Write(_folder, "Doors", [["Mark", "Width"], ["D1", "900"], ["D2", "1000"]]);

    [Fact]
    public void J1_a_linked_table_is_drawn_in_a_drafting_view_and_its_link_is_read_back_from_storage()
    {
        var link = Link(Book());

        var read = Assert.Single(LinkStorage.ReadAll(_doc));
        Assert.Equal(link.LinkId, read.LinkId);
        Assert.IsType<ViewDrafting>(read.View);
        var texts = new FilteredElementCollector(_doc, read.View.Id).OfClass(typeof(TextNote)).Cast<TextNote>()
            .Select(t => t.Text).ToList();
        Assert.Equal(new[] { "Mark", "Width", "D1", "900", "D2", "1000" }, texts);
        Assert.NotEmpty(new FilteredElementCollector(_doc, read.View.Id).OfClass(typeof(DetailCurve)));
        Assert.Equal(link.Drawn.OrderBy(i => i.Value), LinkStorage.OwnedElements(_doc, read).OrderBy(i => i.Value));
    }

    [Fact]
    public void J2_J4_word_notes_become_one_text_note_carrying_its_link_and_a_reload_brings_the_new_text()
    {
        var path = TestFiles.Document(_folder, "GENERAL NOTES", "1. Verify all dimensions on site.");
        var floorPlan = new FilteredElementCollector(_doc).OfClass(typeof(View)).Cast<View>().Single(v => v.ViewType == ViewType.FloorPlan);
        var result = new HostResult();

        var note = new NotesService(_doc).LinkAt(floorPlan, XYZ.Zero,
            new WordNotesRequest(path, new WordNotesOptions(), NotesPlacement.ViewOrModel, null), result);

        Assert.True(result.Ok, string.Join(" ", result.Problems));
        Assert.NotNull(note);
        Assert.Contains("Verify all dimensions on site.", note!.Text);
        var link = Assert.Single(WordNotesStorage.ReadAll(_doc));
        Assert.Equal(note.Id, link.Note.Id);

        TestFiles.Document(_folder, "GENERAL NOTES", "1. Verify all dimensions on site.", "2. Do not scale.");
        var reload = new NotesService(_doc).Reload([link]);

        Assert.True(reload.Ok, string.Join(" ", reload.Problems));
        Assert.Contains("Do not scale.", note.Text);
        Assert.Single(new FilteredElementCollector(_doc).OfClass(typeof(TextNote)));
    }

    [Fact]
    public void J5_unlink_through_manage_links_keeps_the_drawing_and_forgets_the_link()
    {
        var link = Link(Book());
        var host = new RevitLinkHost(_ui, _doc);
        var record = Assert.Single(host.ReadLinks());

        var result = host.Unlink([record.Id]);

        Assert.True(result.Ok, string.Join(" ", result.Problems));
        Assert.Empty(LinkStorage.ReadAll(_doc));
        Assert.All(link.Drawn, id => Assert.Null(LinkStorage.LinkIdOf(_doc.GetElement(id))));
    }

    [Fact]
    public void J20_a_requested_view_opens_when_revit_runs_the_external_event()
    {
        var link = Link(Book());
        using var opener = new ViewOpener();

        opener.Request(_doc, link.View.Id, "A101");
        Assert.NotEqual(link.View.Id, _ui.ActiveUIDocument.ActiveView.Id);
        _ui.RunExternalEvents();

        Assert.Equal(link.View.Id, _ui.ActiveUIDocument.ActiveView.Id);
    }

    [Fact]
    public void J21_an_error_rolls_the_transaction_back_with_its_message_and_a_warning_is_deleted()
    {
        using (var warned = new Transaction(_doc, "Schedule Link: warned"))
        {
            Transactions.Quiet(warned);
            warned.Start();
            DraftingViews.Create(_doc, "Kept");
            _doc.PostFailure(FailureSeverity.Warning, "Just a warning.");
            Assert.Equal(TransactionStatus.Committed, warned.Commit());
        }

        using var failed = new Transaction(_doc, "Schedule Link: failed");
        var capture = Transactions.Quiet(failed);
        failed.Start();
        DraftingViews.Create(_doc, "Gone");
        _doc.PostFailure(FailureSeverity.Error, "Something is wrong.");

        Assert.Equal(TransactionStatus.RolledBack, failed.Commit());
        Assert.Contains("Something is wrong.", Transactions.NotCommitted(capture, "Doors", "nothing changed"));
        Assert.Equal("KEPT", Assert.Single(new FilteredElementCollector(_doc).OfClass(typeof(ViewDrafting))).Name);
        Assert.Empty(_doc.Warnings);
    }
}
