/*
 * Checks the rules that stop or limit LinkService.Reload: a deleted workbook, an element checked
 * out by another user, separate undo entries in a workshared model, and a drawn element placed in
 * a group. Each test builds its own project in a temp folder and reuses the static Link, Book and
 * Texts helpers from RevitJobTests. Where the reload may not proceed, each test checks that the
 * old 900 is still drawn.
 */
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using ScheduleLink.Revit.Drawing;
using ScheduleLink.Revit.Linking;
using ScheduleLink.Revit.Storage;

namespace ScheduleLink.Tests.Revit;

/// <summary>The rules a Revit reload rests on: a workbook that is gone, and a workshared model.</summary>
[Collection("Revit")]
public class RevitRuleTests
{
    private readonly string _folder = TestFiles.TempFolder();
    private readonly Document _doc;

    public RevitRuleTests()
    {
        var revit = new Application();
        _doc = Document.NewProject(revit, "Project", Path.Combine(_folder, "Project.rvt"));
        revit.OpenDocument(_doc);
    }

    [Fact]
    public void A_workbook_that_is_gone_is_reported_and_the_drawing_and_its_link_are_kept()
    {
        var link = RevitJobTests.Link(_doc, RevitJobTests.Book(_folder));
        File.Delete(link.Link.FullPath);

        var result = new LinkService(_doc).Reload([link]);

        Assert.Contains("was not found", Assert.Single(result.Problems));
        // A missing file is reported as one problem, not thrown. No link counts as succeeded, and
        // the stored path is kept as it was.
        Assert.Equal(0, result.Succeeded);
        Assert.Contains("900", RevitJobTests.Texts(_doc, link.View.Id));
        Assert.Equal(link.Link.FullPath, Assert.Single(LinkStorage.ReadAll(_doc)).Link.FullPath);
    }

    [Fact]
    public void In_a_workshared_model_a_drawing_another_user_holds_is_not_redrawn_and_they_are_named()
    {
        var link = RevitJobTests.Link(_doc, RevitJobTests.Book(_folder));
        RevitJobTests.Book(_folder, "950");
        _doc.IsWorkshared = true;
        // One drawn element checked out by another user is enough to skip the redraw, and the
        // reported problem names that user.
        _doc.SetCheckout(link.Drawn[0], "Alex");

        var result = Transactions.OneUndo(_doc, "Schedule Link: Reload", false, () => new LinkService(_doc).Reload([link]));

        Assert.Contains("checked out by Alex", Assert.Single(result.Problems));
        Assert.Contains("900", RevitJobTests.Texts(_doc, link.View.Id));
    }

    [Fact]
    public void In_a_workshared_model_each_reloaded_schedule_is_its_own_undo_entry()
    {
        var link = RevitJobTests.Link(_doc, RevitJobTests.Book(_folder));
        RevitJobTests.Book(_folder, "950");
        _doc.IsWorkshared = true;
        var undo = _doc.UndoHistory.Count;

        var result = Transactions.OneUndo(_doc, "Schedule Link: Reload", false, () => new LinkService(_doc).Reload([link]));

        Assert.True(result.Ok, string.Join(" ", result.Problems));
        // In a workshared model, OneUndo yields one entry per reloaded link, suffixed with DOORS.
        Assert.Equal(["Schedule Link: Reload DOORS"], _doc.UndoHistory.Skip(undo));
    }

    [Fact]
    public void A_drawn_element_the_user_grouped_stops_the_reload_and_nothing_is_deleted()
    {
        var link = RevitJobTests.Link(_doc, RevitJobTests.Book(_folder));
        RevitJobTests.Book(_folder, "950");
        // Grouping a drawn element makes the reload fail before anything is deleted, so every old
        // id still resolves.
        _doc.Group([link.Drawn[0]], "Mine");

        var result = new LinkService(_doc).Reload([link]);

        Assert.False(result.Ok);
        Assert.All(link.Drawn, id => Assert.NotNull(_doc.GetElement(id)));
        Assert.Contains("900", RevitJobTests.Texts(_doc, link.View.Id));
    }
}
