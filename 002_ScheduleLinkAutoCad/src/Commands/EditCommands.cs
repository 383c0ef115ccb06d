using System;
using ScheduleLink.AutoCad.Editing;
using ScheduleLink.Ui.Windows;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Application;

namespace ScheduleLink.AutoCad.Commands;

/// <summary>
/// Pick a linked thing and edit it in Excel.
/// </summary>
public static class EditCommands
{
    /// <summary>Type SCHEDEDITCELL: pick a linked schedule value (or its note) and edit it in Excel.</summary>
    public static void EditCell(CommandContext context)
    {
        PickAndEdit(context, "Edit Cell", "Click a value in a linked schedule, or the notes under it");
    }

    /// <summary>Type SCHEDEDITNOTES: pick a linked schedule's notes block or linked Word notes and edit it in Excel.</summary>
    public static void EditNotes(CommandContext context)
    {
        PickAndEdit(context, "Edit Notes", "Select the notes under a linked schedule, or linked Word notes");
    }

    /// <summary>Type SCHEDEDITAT: pick a point and edit the linked thing there.</summary>
    public static void EditAt(CommandContext context)
    {
        var editor = context.Editor;
        var picked = editor.GetPoint(new Autodesk.AutoCAD.EditorInput.PromptPointOptions(
            "\nClick a value in a linked schedule, or the notes under it: ") { AllowNone = false });
        if (picked.Status != Autodesk.AutoCAD.EditorInput.PromptStatus.OK)
        {
            return;
        }
        // the picked point in world coordinates, for the hit test
        var mapping = editor.CurrentUserCoordinateSystem;
        // The prompt returns the point in the current UCS; the hit test needs world coordinates.
        var world = picked.Value.TransformBy(mapping);
        // a small window around the pick, never of zero size
        var side = Math.Max(AcadEdits.PickTolerance(), 1e-9);
        // The window is built around the point as prompted, in the same coordinates the editor
        // selects in, and only block references are kept.
        var picks = editor.SelectCrossingWindow(
            picked.Value - new Autodesk.AutoCAD.Geometry.Vector3d(side, side, 0),
            picked.Value + new Autodesk.AutoCAD.Geometry.Vector3d(side, side, 0),
            new Autodesk.AutoCAD.EditorInput.SelectionFilter(new[]
            {
                new Autodesk.AutoCAD.DatabaseServices.TypedValue(
                    (int)Autodesk.AutoCAD.DatabaseServices.DxfCode.Start, "INSERT")
            }));
        // An empty or failed selection means no block is near the pick.
        if (picks.Status != Autodesk.AutoCAD.EditorInput.PromptStatus.OK || picks.Value == null)
        {
            context.Say("There is no linked schedule value or notes at that point.");
            return;
        }
        // The crossing selection only finds candidates; the hit test decides which linked value or
        // notes lie at the world point.
        var target = AcadEdits.HitAt(context.Document, picks.Value.GetObjectIds(), world, side, true);
        if (target == null)
        {
            context.Say("There is no linked schedule value or notes at that point.");
            return;
        }
        AcadEdits.Edit(context.Document, target);
    }

    /// <summary>Type SCHEDCOLWIDTH: select a column border of a linked schedule, pick its new position.</summary>
    public static void ColumnWidth(CommandContext context)
    {
        var editor = context.Editor;
        // the guide window lists both steps while the prompts run
        BlockTarget target;
        Autodesk.AutoCAD.EditorInput.PromptPointResult moved;
        using (var guide = PickGuide.Show(context.Owner, "Column Width",
            new[]
            {
                "Select a column border (a vertical line of the table)",
                "Pick where the border goes"
            }, "Press Esc to cancel."))
        {
            Autodesk.AutoCAD.EditorInput.PromptNestedEntityResult picked;
            // The prompt repeats until a vertical line of a linked schedule is picked or the user
            // cancels.
            while (true)
            {
                picked = editor.GetNestedEntity(new Autodesk.AutoCAD.EditorInput.PromptNestedEntityOptions(
                    "\nSelect a column border of a linked schedule: ") { AllowNone = false });
                if (picked.Status != Autodesk.AutoCAD.EditorInput.PromptStatus.OK)
                {
                    return;
                }
                target = AcadEdits.TargetOf(context.Document,
                    picked.ObjectId, picked.GetContainers(), picked.Transform);
                if (target != null && target.IsVerticalLine)
                {
                    break;
                }
                context.Say("That is not a column border of a linked schedule. " +
                    "Select one of the vertical lines between two columns, or press Esc to stop.");
            }
            // The guide moves to its second step only after a valid border is picked.
            guide.Step(1);
            // The rubber band starts at the picked point on the border.
            moved = editor.GetPoint(new Autodesk.AutoCAD.EditorInput.PromptPointOptions(
                "\nPick the new position of the border: ")
            { BasePoint = picked.PickedPoint, UseBasePoint = true });
        }
        // The guide is closed before the result is checked, so a cancel leaves no window open.
        if (moved.Status != Autodesk.AutoCAD.EditorInput.PromptStatus.OK)
        {
            return;
        }
        var mapping = editor.CurrentUserCoordinateSystem;
        // UCS to world, then world into the block's own coordinates, so X compares with the
        // border's start X in the same space.
        var world = moved.Value.TransformBy(mapping).TransformBy(target.ToWorld.Inverse());
        // Only the X values matter; the new width follows from moving the border sideways.
        AcadEdits.ColumnWidth(context.Document, target.Link, target.Start.X, world.X);
    }

    /// <summary>One nested-entity pick under a guide window, then the edit of what was picked.</summary>
    private static void PickAndEdit(CommandContext context, string title, string step)
    {
        var editor = context.Editor;
        BlockTarget? target;
        using (PickGuide.Show(context.Owner, title, new[] { step }, "Press Esc to cancel."))
        {
            var picked = editor.GetNestedEntity(new Autodesk.AutoCAD.EditorInput.PromptNestedEntityOptions(
                "\n" + step + ": ") { AllowNone = false });
            if (picked.Status != Autodesk.AutoCAD.EditorInput.PromptStatus.OK)
            {
                return;
            }
            // The target is looked up while the guide is still shown; a null result is reported
            // after the guide closes.
            target = AcadEdits.TargetOf(context.Document, picked.ObjectId, picked.GetContainers(), picked.Transform);
        }
        // Null means the picked entity is not part of a linked schedule or linked Word notes.
        if (target == null)
        {
            context.Say("That is not part of a linked schedule or linked Word notes (it may have been unlinked, " +
                "or added in the Block Editor).");
            return;
        }
        AcadEdits.Edit(context.Document, target);
    }
}
