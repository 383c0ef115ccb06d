/*
 * Drives LinkService and AutoCadLinkHost against the drawing that Sources opens, then reads the
 * drawing database back to see what linking, reloading, relinking and unlinking leave behind. The
 * Link helper is shared with RuleTests: it links the sheet named Doors of a workbook. Entities,
 * also shared, lists what a block definition holds. Each test builds its own Sources in a using
 * declaration, so its drawing and folder are discarded when it ends.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using ScheduleLink.AutoCad.Linking;
using ScheduleLink.AutoCad.Storage;
using ScheduleLink.Ui.Hosting;
using ScheduleLink.Ui.Links;

namespace ScheduleLink.AutoCad.Tests;

/// <summary>
/// Linking, reloading and managing links as the commands do it once their windows have answered:
/// through LinkService and AutoCadLinkHost on a drawing of the AutoCAD stand-in.
/// </summary>
public class LinkTests
{
    /// <summary>
    /// A header row and one data row; the tests expect the drawn text in row order: Mark, Width,
    /// D1, 36.
    /// </summary>
    private static readonly string[][] Doors = { new[] { "Mark", "Width" }, new[] { "D1", "36" } };

    /// <summary>
    /// Links the sheet named Doors with false as the last LinkRequest argument, units taken from
    /// service.Units(result), and a null placement when none is given; the first test shows that a
    /// null placement still yields a schedule block.
    /// </summary>
    internal static LinkedBlock Link(Sources s, string book, HostResult result, Placement? placement = null)
    {
        var service = new LinkService(s.Drawing);
        return service.Link(new LinkRequest(book, new LinkOptions { SheetName = "Doors" }, false), service.Units(result)!, placement!, result);
    }

    internal static List<Entity> Entities(Database db, ObjectId blockId)
    {
        var entities = new List<Entity>();
        // Nothing is written, so the transaction is disposed without a commit; entities come back
        // in the block's own iteration order, which the text-order assertions rely on.
        using (var tr = db.TransactionManager.StartOpenCloseTransaction())
            foreach (ObjectId id in (BlockTableRecord)tr.GetObject(blockId, OpenMode.ForRead))
                entities.Add((Entity)tr.GetObject(id, OpenMode.ForRead));
        return entities;
    }

    [Fact]
    public void A_linked_sheet_is_drawn_into_a_schedule_block_whose_link_record_reads_back()
    {
        using var s = new Sources();
        var book = s.Workbook("doors.xlsx", "Doors", Doors);

        // The returned block is compared with what ReadAll finds afterwards, so what is checked is
        // the record stored in the drawing, not the returned object.
        var block = Link(s, book, new HostResult());

        var link = Assert.Single(new LinkService(s.Drawing).ReadAll());
        Assert.Equal(block.BlockId, link.BlockId);
        Assert.Equal("SCHD-DOORS", link.Name);
        Assert.Equal(book, link.Data.FullPath);
        // With the workbook in the same folder as sheet.dwg, the relative path stored beside the
        // full path is just the file name.
        Assert.Equal("doors.xlsx", link.Data.RelativePath);
        Assert.Equal("Doors", link.Options.SheetName);
        var entities = Entities(s.Drawing.Database, link.BlockId);
        // Drawn must list every entity of the block in the same order, so a fresh link holds
        // nothing it doesn't track.
        Assert.Equal(link.Drawn, entities.Select(e => e.ObjectId));
        // Every drawn entity carries the link's tag; the reload test relies on this to keep
        // entities the user added.
        Assert.All(entities, e => Assert.True(LinkStorage.IsTagged(e, link.Data.LinkId)));
        // Each cell becomes one DBText in row order, and the grid is drawn with Line entities.
        Assert.Equal(new[] { "Mark", "Width", "D1", "36" }, entities.OfType<DBText>().Select(t => t.TextString));
        Assert.Contains(entities, e => e is Line);
    }

    [Fact]
    public void Word_notes_become_one_MText_in_a_notes_block_inserted_at_the_picked_point()
    {
        using var s = new Sources();
        var notes = s.Document("notes.docx", "1. Verify all dimensions on site.", "2. Doors are solid core.");
        var service = new LinkService(s.Drawing);
        var result = new HostResult();
        var modelSpace = s.Drawing.Database.CurrentSpaceId;

        // The Placement carries the model-space owner, the picked point, the three axes and a
        // scale of 48, matching the 1:48 scale string in the request.
        var block = service.LinkNotes(new WordNotesRequest(notes, new WordNotesOptions(), NotesPlacement.ViewOrModel, "1:48"),
            service.Units(result)!, new Placement(modelSpace, new Point3d(10, 20, 0), Vector3d.XAxis, Vector3d.YAxis, Vector3d.ZAxis, 48), result);

        // Notes blocks get a NOTES- prefix rather than the SCHD- prefix of sheet links.
        Assert.StartsWith("NOTES-", block.Name);
        // All paragraphs go into one MText, so the second paragraph's text is found in the single
        // body.
        var body = Assert.IsType<MText>(Assert.Single(Entities(s.Drawing.Database, block.BlockId)));
        Assert.Contains("solid core", body.Contents);
        // Model space holds only the inserted reference, and it sits at the picked point.
        var reference = Assert.IsType<BlockReference>(Assert.Single(Entities(s.Drawing.Database, modelSpace)));
        Assert.Equal(block.BlockId, reference.BlockTableRecord);
        Assert.Equal(new Point3d(10, 20, 0), reference.Position);
        // Transforming the unit X axis by the reference's transform and taking its length gives
        // the X scale; 48 to nine places shows the placement scale was applied.
        Assert.Equal(48, Vector3d.XAxis.TransformBy(reference.BlockTransform).Length, 9);
        // ReadAll returns notes links as well, marked by IsWordNotes.
        Assert.True(Assert.Single(service.ReadAll()).IsWordNotes);
    }

    [Fact]
    public void A_reload_redraws_only_the_links_own_entities_from_the_changed_sheet_and_rewrites_the_record()
    {
        using var s = new Sources();
        var book = s.Workbook("doors.xlsx", "Doors", Doors);
        var block = Link(s, book, new HostResult());
        var db = s.Drawing.Database;
        ObjectId added;
        // Unlike Entities, this transaction commits because the line is appended to the block
        // definition.
        using (var tr = db.TransactionManager.StartTransaction())
        {
            // Something the user drew into the block: it carries no tag of the link.
            var definition = (BlockTableRecord)tr.GetObject(block.BlockId, OpenMode.ForWrite);
            var mark = new Line(new Point3d(0, 1, 0), new Point3d(1, 1, 0));
            added = definition.AppendEntity(mark);
            tr.AddNewlyCreatedDBObject(mark, true);
            tr.Commit();
        }
        var service = new LinkService(s.Drawing);
        var before = Assert.Single(service.ReadAll());
        // The ids are copied to a list before the reload so they can be checked as erased
        // afterwards.
        var drawnBefore = before.Drawn.ToList();
        // Rewrites the same path with an extra row, so the fingerprint stored at link time no
        // longer matches.
        s.Workbook("doors.xlsx", "Doors", new[] { "Mark", "Width" }, new[] { "D1", "36" }, new[] { "D2", "42" });

        // Reloads every link ReadAll returns, which here is one.
        var result = service.Reload(service.ReadAll());

        Assert.Equal(1, result.Succeeded);
        var after = Assert.Single(service.ReadAll());
        var entities = Entities(db, block.BlockId);
        // The user's line is still in the block after the reload, while every entity drawn before
        // it is erased rather than reused.
        Assert.Contains(entities, e => e.ObjectId == added);
        Assert.All(drawnBefore, id => Assert.True(id.IsErased));
        Assert.Equal(new[] { "Mark", "Width", "D1", "36", "D2", "42" }, entities.OfType<DBText>().Select(t => t.TextString));
        // The new Drawn list is the block's entities minus the user's line, in block order, so the
        // record was rewritten with the fresh ids.
        Assert.Equal(entities.Where(e => e.ObjectId != added).Select(e => e.ObjectId), after.Drawn);
        // The record's fingerprint changes, so later checks compare against the reloaded file.
        Assert.NotEqual(before.Data.Fingerprint, after.Data.Fingerprint);
    }

    [Fact]
    public void Manage_links_relinks_through_the_host_and_unlink_leaves_an_ordinary_block()
    {
        using var s = new Sources();
        Link(s, s.Workbook("doors.xlsx", "Doors", Doors), new HostResult());
        // A second workbook with a different row, D9, shows that the relink redrew from the new
        // file.
        var other = s.Workbook("doors-rev-b.xlsx", "Doors", new[] { "Mark", "Width" }, new[] { "D9", "30" });
        var host = new AutoCadLinkHost(s.Drawing);
        // The host addresses links by this Id, and the same id still finds the link after the
        // relink.
        var id = Assert.Single(host.ReadLinks()).Id;

        var relinked = host.Relink(id, other, new LinkOptions { SheetName = "Doors" });

        Assert.Equal(1, relinked.Succeeded);
        Assert.Equal(other, Assert.Single(host.ReadLinks()).Link.FullPath);
        // The link as it is after the relink; its BlockId and LinkId are still used after the
        // unlink.
        var link = host.LinkOf(id)!;
        Assert.Contains("D9", Entities(s.Drawing.Database, link.BlockId).OfType<DBText>().Select(t => t.TextString));

        // Unlinking removes the record, so ReadLinks is empty, yet the block keeps its entities
        // with the link's tag removed, leaving an ordinary block.
        var unlinked = host.Unlink(new[] { id });

        Assert.Equal(1, unlinked.Succeeded);
        Assert.Empty(host.ReadLinks());
        var entities = Entities(s.Drawing.Database, link.BlockId);
        Assert.NotEmpty(entities);
        Assert.All(entities, e => Assert.False(LinkStorage.IsTagged(e, link.Data.LinkId)));
    }
}
