using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using ScheduleLink.AutoCad.Commands;
using ScheduleLink.AutoCad.Hosting;
using ScheduleLink.AutoCad.Linking;
using ScheduleLink.AutoCad.Logic;
using ScheduleLink.AutoCad.Storage;
using ScheduleLink.Ui.Editing;
using ScheduleLink.Ui.Hosting;
using ScheduleLink.Ui.Windows;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace ScheduleLink.AutoCad.Editing;

/// <summary>One drawn entity of a linked block, with what it shows.</summary>
public sealed class BlockTarget
{
    internal BlockTarget(BlockLink link, string cell, bool isVerticalLine, Point3d start, Matrix3d toWorld)
    {
        Link = link;
        Cell = cell;
        IsVerticalLine = isVerticalLine;
        Start = start;
        ToWorld = toWorld;
    }

    public BlockLink Link { get; }

    /// <summary>The cell the entity shows, or "" for a drawn line.</summary>
    public string Cell { get; }

    /// <summary>A vertical line of the table: a column border.</summary>
    public bool IsVerticalLine { get; }

    /// <summary>A line's start point, in the block's own coordinates.</summary>
    public Point3d Start { get; }

    /// <summary>From the block's own coordinates to world.</summary>
    public Matrix3d ToWorld { get; }
}

/// <summary>
/// Direct editing: a picked value, notes or column border of a linked block, written to its source
/// and redrawn from it.
/// </summary>
public static class AcadEdits
{
    /// <summary>The pick box in drawing units of the current view; 0 with no view.</summary>
    public static double PickTolerance() =>
        NestedHitTest.Tolerance(CommandContext.IntVariable("PICKBOX"),
            AcadApp.GetSystemVariable("VIEWSIZE") is double height ? height : 0,
            AcadApp.GetSystemVariable("SCREENSIZE") is Point2d screen ? screen.Y : 0);

    /// <summary>What a nested pick is, or null when Schedule Link does not own it.</summary>
    public static BlockTarget? TargetOf(Document doc, ObjectId id, ObjectId[] containers, Matrix3d transform)
    {
        var links = new LinkService(doc).ReadAll();
        using (var tr = doc.Database.TransactionManager.StartOpenCloseTransaction())
        {
            var entity = tr.GetObject(id, OpenMode.ForRead) as Entity;
            var link = entity == null ? null : links.FirstOrDefault(l => l.BlockId == entity.OwnerId);
            var target = link == null ? null : Target(entity!, link, transform);
            tr.Commit();
            return target;
        }
    }

    /// <summary>
    /// The linked value or notes under a world point among the given block references, or null.
    /// With <paramref name="valuesOnly"/> the drawn lines are not hit.
    /// </summary>
    public static BlockTarget? HitAt(Document doc, IReadOnlyList<ObjectId> references, Point3d world, double tolerance, bool valuesOnly)
    {
        var links = new LinkService(doc).ReadAll();
        using (var tr = doc.Database.TransactionManager.StartOpenCloseTransaction())
        {
            BlockTarget? hit = null;
            foreach (var referenceId in references)
            {
                if (!(tr.GetObject(referenceId, OpenMode.ForRead) is BlockReference reference)) continue;
                var blockId = reference.IsDynamicBlock ? reference.DynamicBlockTableRecord : reference.BlockTableRecord;
                var link = links.FirstOrDefault(l => l.BlockId == blockId);
                if (link == null) continue;

                // The point and the tolerance are taken into the block's own coordinates, where
                // the drawn entities lie.
                var toBlock = reference.BlockTransform.Inverse();
                var local = world.TransformBy(toBlock);
                var entities = new List<Entity>();
                var candidates = new List<HitCandidate>();
                foreach (var id in link.Drawn)
                {
                    var entity = tr.GetObject(id, OpenMode.ForRead) as Entity;
                    if (entity is Line line && !valuesOnly)
                    {
                        candidates.Add(new HitCandidate(entities.Count, HitShape.Segment,
                            line.StartPoint.X, line.StartPoint.Y, line.EndPoint.X, line.EndPoint.Y));
                    }
                    else if (entity is DBText || entity is MText)
                    {
                        var box = entity.GeometricExtents;
                        candidates.Add(new HitCandidate(entities.Count, HitShape.SolidFill,
                            box.MinPoint.X, box.MinPoint.Y, box.MaxPoint.X, box.MaxPoint.Y));
                    }
                    else continue;
                    entities.Add(entity);
                }
                var index = NestedHitTest.Pick(candidates, local.X, local.Y,
                    tolerance * Vector3d.XAxis.TransformBy(toBlock).Length);
                if (index >= 0 && (hit = Target(entities[index], link, reference.BlockTransform)) != null) break;
            }
            tr.Commit();
            return hit;
        }
    }

    /// <summary>Edits the picked value, or Word notes, through its source; a drawn line is refused.</summary>
    public static void Edit(Document doc, BlockTarget target)
    {
        var host = Host(doc, target.Link);
        if (target.Link.IsWordNotes)
            EditWorkflow.EditWordNotes(host, target.Link.ToEditRecord());
        else if (target.Cell.Length == 0)
            EditWorkflow.Refuse(host, "Edit Cell", new EditProblem(
                "That is a line, not a value", "Pick a value in the table, or the notes under it."));
        else
            EditWorkflow.EditValue(host, target.Link.ToEditRecord(), target.Cell, null);
    }

    /// <summary>Moves a column border from one x to another, both in the block's own units.</summary>
    public static void ColumnWidth(Document doc, BlockLink link, double fromX, double toX)
    {
        // The block is drawn in drawing units, the edit workflow works in inches.
        EditWorkflow.ColumnWidth(Host(doc, link), link.ToEditRecord(),
            fromX / link.Data.UnitsPerInch, toX / link.Data.UnitsPerInch);
    }

    private static BlockTarget? Target(Entity entity, BlockLink link, Matrix3d toWorld)
    {
        // Only what the link drew and still tags as its own is a target.
        var cell = LinkStorage.CellOf(entity, link.Data.LinkId);
        if (cell == null || !link.Drawn.Contains(entity.ObjectId)) return null;
        var line = entity as Line;
        // The same tolerance the column grips use, scaled with the drawing units.
        var tol = 1e-06 * Math.Max(1, link.Data.UnitsPerInch);
        var vertical = line != null && Math.Abs(line.StartPoint.X - line.EndPoint.X) <= tol
            && Math.Abs(line.StartPoint.Y - line.EndPoint.Y) > tol;
        return new BlockTarget(link, cell, vertical, line?.StartPoint ?? Point3d.Origin, toWorld);
    }

    private static EditHost Host(Document doc, BlockLink link)
        => new EditHost(HostUi.MainHandle, new LinkService(doc).DocPath,
            window => AcadApp.ShowModalWindow(HostUi.MainHandle, window, false),
            Dialogs.Show, () => Reload(doc, link), text => doc.Editor.WriteMessage("\n" + text))
        {
            HostWord = "AutoCAD",
        };

    /// <summary>Redraws the edited link, read afresh because an edit may have redrawn it already.</summary>
    private static HostResult Reload(Document doc, BlockLink link)
    {
        var service = new LinkService(doc);
        var fresh = service.ReadAll().FirstOrDefault(l => l.BlockId == link.BlockId);
        if (fresh != null) return service.Reload(new[] { fresh });
        var result = new HostResult();
        result.Problem(link.Name + " was deleted or unlinked.");
        return result;
    }
}
