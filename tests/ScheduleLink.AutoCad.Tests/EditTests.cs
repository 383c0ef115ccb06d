/*
 * Tests editing a schedule linked from a workbook and placed as a block reference, with each test
 * building its own Sources and placing a one-row doors sheet at twice its size at a fixed corner.
 * One test resolves a pick near a drawn value to its link and cell. Another turns a picked column
 * border and a new x into a width proposal, writes it to the workbook and reloads the link so the
 * block is redrawn. A third collects the grips added by the column overrule, and a fourth checks
 * that a double-click queues an edit macro and that a later start restores DBLCLKEDIT. The shared
 * application state is put back in finally blocks, because the tests run one after another against
 * it.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using ScheduleLink.AutoCad.Editing;
using ScheduleLink.AutoCad.Linking;
using ScheduleLink.AutoCad.Logic;
using ScheduleLink.Ui.Editing;
using ScheduleLink.Ui.Hosting;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace ScheduleLink.AutoCad.Tests;

/// <summary>
/// Editing a placed schedule: the pick through AcadEdits, the column grips and the double-click,
/// up to where the edit windows open; below them, the column width written to Excel and redrawn.
/// </summary>
public class EditTests
{
    /// <summary>
    /// The tests convert block x to world x as Corner.X + 2 * x, which holds because Placed uses
    /// unit axes and scale 2 at this point; for example, block x 1.5 lands at world x 103.
    /// </summary>
    private static readonly Point3d Corner = new Point3d(100, 50, 0);

    /// <summary>The doors schedule, linked and placed at twice its size; its reference.</summary>
    private static ObjectId Placed(Sources s, out LinkedBlock block)
    {
        // The workbook has a header row and one data row, so the value D1 sits in cell A2, as the
        // pick test expects.
        var book = s.Workbook("doors.xlsx", "Doors", new[] { "Mark", "Width" }, new[] { "D1", "36" });
        var modelSpace = s.Drawing.Database.CurrentSpaceId;
        block = LinkTests.Link(s, book, new HostResult(),
            new Placement(modelSpace, Corner, Vector3d.XAxis, Vector3d.YAxis, Vector3d.ZAxis, 2));
        // Assert.Single fails here unless the link put exactly one entity, the reference, into the
        // current space.
        return Assert.Single(LinkTests.Entities(s.Drawing.Database, modelSpace)).ObjectId;
    }

    /// <summary>The vertical lines of the block, left to right, with their x.</summary>
    private static List<Line> Borders(Sources s, LinkedBlock block) =>
        LinkTests.Entities(s.Drawing.Database, block.BlockId).OfType<Line>()
            .Where(l => Math.Abs(l.StartPoint.X - l.EndPoint.X) < 1e-9).OrderBy(l => l.StartPoint.X).ToList();

    /// <summary>A point of the block where the reference shows it.</summary>
    private static Point3d World(Sources s, ObjectId reference, Point3d inBlock)
    {
        // BlockTransform carries the placement, scale 2 included, so a point in block coordinates
        // comes back where the reference draws it.
        using (var tr = s.Drawing.Database.TransactionManager.StartOpenCloseTransaction())
            return inBlock.TransformBy(((BlockReference)tr.GetObject(reference, OpenMode.ForRead)).BlockTransform);
    }

    [Fact]
    public void A_pick_on_a_drawn_value_finds_its_link_and_cell()
    {
        using var s = new Sources();
        var reference = Placed(s, out var block);
        var d1 = LinkTests.Entities(s.Drawing.Database, block.BlockId).OfType<DBText>().Single(t => t.TextString == "D1");
        var world = World(s, reference, d1.Position);

        // The offset moves the point off the text's insertion point onto the drawn value itself.
        var target = AcadEdits.HitAt(s.Drawing, new[] { reference }, world + new Vector3d(0.1, 0.05, 0), AcadEdits.PickTolerance(), true);

        Assert.NotNull(target);
        Assert.Equal("A2", target!.Cell);
        Assert.Equal(block.BlockId, target.Link.BlockId);
        Assert.Equal("DOORS", target.Link.ToEditRecord().Name);
    }

    [Fact]
    public void A_picked_column_border_moved_half_an_inch_widens_the_column_in_Excel_and_the_reload_draws_it()
    {
        using var s = new Sources();
        var reference = Placed(s, out var block);
        var border = Borders(s, block)[1];
        var editor = s.Drawing.Editor;
        editor.Answers.Enqueue(new EntityPick(border.ObjectId, null, reference));
        var picked = editor.GetNestedEntity(new PromptNestedEntityOptions("\nSelect a column border of a linked schedule: "));
        var target = AcadEdits.TargetOf(s.Drawing, picked.ObjectId, picked.GetContainers(), picked.Transform);
        Assert.True(target!.IsVerticalLine);
        // One inch to the right on the sheet is half an inch in the block, placed at twice its size.
        var toX = new Point3d(Corner.X + 2 * border.StartPoint.X + 1, 0, 0).TransformBy(target.ToWorld.Inverse()).X;

        // The old x and toX are both divided by UnitsPerInch, so the planner receives the two
        // positions in the same measure.
        var record = target.Link.ToEditRecord();
        var source = EditSource.Check(record, s.Drawing.Name);
        var drawing = SourceDrawing.Build(source, out _)!;
        var proposal = ColumnWidthPlanner.Plan(drawing.Sheet, drawing.Layout, drawing.Plan, record.Options,
            target.Start.X / target.Link.Data.UnitsPerInch, toX / target.Link.Data.UnitsPerInch, out var problem);
        Assert.Null(problem);
        Assert.Equal(1, proposal.Column);
        Assert.True(ColumnWidthPlanner.Write(record, source.Path, drawing.Sheet.Name, proposal).Ok);
        var service = new LinkService(s.Drawing);
        // ReadAll finds the link in the drawing, and Succeeded being 1 means its reload redrew the
        // block from the widened workbook.
        Assert.Equal(1, service.Reload(service.ReadAll()).Succeeded);

        // A move of one inch on the sheet at scale 2 is 0.5 in the block; precision 1 compares the
        // values rounded to one decimal place.
        Assert.Equal(border.StartPoint.X + 0.5, Borders(s, block)[1].StartPoint.X, 1);
    }

    [Fact]
    public void Column_grips_sit_on_the_inner_borders_and_the_right_edge_of_a_placed_schedule()
    {
        using var s = new Sources();
        var reference = Placed(s, out var block);
        // Distinct keeps each border x once even where several vertical lines share it, and top is
        // the highest end of any vertical line.
        var borders = Borders(s, block).Select(l => l.StartPoint.X).Distinct().ToList();
        var top = Borders(s, block).Max(l => Math.Max(l.StartPoint.Y, l.EndPoint.Y));
        var grips = new ColumnGripOverrule();
        grips.Attach();
        try
        {
            var collected = new GripDataCollection();
            using (var tr = s.Drawing.Database.TransactionManager.StartOpenCloseTransaction())
                ((BlockReference)tr.GetObject(reference, OpenMode.ForRead)).GetGripPoints(collected, 1, 5, Vector3d.ZAxis, default);

            // The grip at Corner is the reference's own insertion grip and is left out; the others
            // must be one per border after the first, at the top. For example, a border at x 1.5
            // with top 0.5 gives the grip (103, 51, 0).
            var columnGrips = collected.Select(g => g.GripPoint).Where(p => !p.Equals(Corner));
            Assert.Equal(borders.Skip(1).Select(x => new Point3d(Corner.X + 2 * x, Corner.Y + 2 * top, 0)), columnGrips);
        }
        finally
        {
            // Detaching and disposing in finally keeps a failed assertion from leaving the
            // overrule attached for later tests.
            grips.Detach();
            grips.Dispose();
        }
    }

    [Fact]
    public void A_double_click_on_a_value_queues_the_edit_and_the_next_start_puts_back_DBLCLKEDIT_left_at_0()
    {
        using var s = new Sources();
        var reference = Placed(s, out var block);
        var d1 = LinkTests.Entities(s.Drawing.Database, block.BlockId).OfType<DBText>().Single(t => t.TextString == "D1");
        var world = World(s, reference, d1.Position) + new Vector3d(0.1, 0.05, 0);
        // The two editors stand for two sessions: crashed queues the edit and is never detached,
        // and next attaches as a fresh start would.
        var crashed = new DoubleClickEditor();
        var next = new DoubleClickEditor();
        crashed.Attach();
        try
        {
            s.Drawing.Editor.SetImpliedSelection(new[] { reference });
            AcadApp.RaiseBeginDoubleClick(world);
            // The double-click must send exactly one string, the edit macro at the clicked x and
            // y.
            Assert.Equal(CommandText.EditAtMacro(world.X, world.Y), Assert.Single(s.Drawing.SentStrings));
            Assert.Equal(0, Convert.ToInt32(AcadApp.GetSystemVariable("DBLCLKEDIT")));

            // The session ends before the queued edit runs; the next one starts.
            next.Attach();

            // Attaching next must put DBLCLKEDIT back to 1 and leave no pending-restore file in
            // the application folder.
            Assert.Equal(1, Convert.ToInt32(AcadApp.GetSystemVariable("DBLCLKEDIT")));
            Assert.Empty(Directory.GetFiles(Ui.Diagnostics.AppPaths.Root, "pending-restore*"));
        }
        finally
        {
            next.Dispose();
            crashed.Dispose();
            // DBLCLKEDIT is forced back to 1 whatever happened, because system variables are
            // shared by every test in the assembly.
            AcadApp.SetSystemVariable("DBLCLKEDIT", (short)1);
        }
    }
}
