/*
 * Links Word notes at a picked point and re-runs the arrangement of existing links. LinkWordNotes
 * reads TILEMODE, CVPORT and the annotation scale, shows a modal dialog, gets units from
 * LinkService, moves the drawing into paper or model space to match the chosen placement, then
 * picks the top-left corner under a guide window before linking. Arrange and QuickArrange hand all
 * work to ArrangeService and report only when it returns a result.
 */
using System;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using ScheduleLink.AutoCad.Linking;
using ScheduleLink.AutoCad.Logic;
using ScheduleLink.Ui.Hosting;
using ScheduleLink.Ui.Settings;
using ScheduleLink.Ui.Windows;

namespace ScheduleLink.AutoCad.Commands;

// The commands that link something other than a table (Word notes), and the ones
// that bring existing links back together (Arrange, Quick Arrange).
public static class NotesAndArrangeCommands
{
    public static void LinkWordNotes(CommandContext context)
    {
        var tilemode = CommandContext.IntVariable("TILEMODE");
        var cvport = CommandContext.IntVariable("CVPORT");
        var scale = context.Database.Cannoscale;
        // With no annotation scale set, notes default to scale 1.0; otherwise the scale comes from
        // the paper-to-drawing unit ratio.
        var annotationScale = scale == null
            ? 1.0
            : DrawingScale.FromAnnotationScale(scale.PaperUnits, scale.DrawingUnits);

        var choices = new NotesPlacementChoices
        {
            SheetText = "Paper space of this layout (full size)",
            ViewText = "Model space, at this scale:",
            SheetAvailable = tilemode == 0,
            ViewAvailable = true,
            ViewNeedsScale = true,
            DefaultScale = DrawingScale.Format(annotationScale),
            ScaleIsValid = text => text.Length == 0 || DrawingScale.TryParse(text, out _),
            Hint = tilemode == 0 ? null : "Switch to a layout to place the notes in paper space.",
        };

        var dialog = new WordNotesWindow(context.Owner, UserSettings.Load(), choices, null, null, false, null);
        var ok = Application.ShowModalWindow(context.Owner, dialog, false);
        if (ok != true || dialog.Request == null) return;
        var request = dialog.Request;

        var result = new HostResult();
        var service = new LinkService(context.Document);
        var units = service.Units(result);
        // A null unit lookup stops the command before any picking, and the notice reports whatever
        // the result collected.
        if (units == null)
        {
            context.Notice(result, "Linked", "set of Word notes", "sets of Word notes");
            return;
        }

        double? previewScale = null;
        Placement anchor;
        var sheet = request.Placement == NotesPlacement.Sheet;
        if (sheet)
        {
            // A paper-space insertion point is meaningless anywhere else, so bring
            // the drawing to paper space first - then pick where on the sheet they go.
            if (cvport != 1) context.Editor.SwitchToPaperSpace();
        }
        else
        {
            // The preview draws at the scale the notes are then placed at.
            previewScale = string.IsNullOrWhiteSpace(request.ScaleText)
                ? annotationScale
                : DrawingScale.TryParse(request.ScaleText, out var parsed) ? parsed : annotationScale;
            // Only a layout with paper space active (CVPORT 1) needs switching; model space or the
            // Model tab already fits.
            if (tilemode == 0 && cvport == 1) ToModelSpace(context);
        }

        // The guide window is disposed as soon as the pick ends, whether a point was picked or
        // not.
        using (var guide = PickGuide.Show(context.Owner, "Link Word Notes",
            new[] { "Pick the top-left corner of the notes" },
            "Press Esc to cancel; nothing is linked."))
        {
            anchor = LinkCommands.PickWithGuide(context, "top-left corner of the notes", guide, previewScale);
        }
        // A null anchor means the pick was cancelled, so nothing is linked.
        if (anchor == null)
        {
            context.Say("Link Word Notes cancelled; nothing was linked.");
            return;
        }
        service.LinkNotes(request, units, anchor, result);
        context.Notice(result, "Linked", "set of Word notes", "sets of Word notes");
    }

    public static void Arrange(CommandContext context)
    {
        var result = new ArrangeService(context.Document, context.Owner).Run(CommandContext.IntVariable);
        // A null result leaves nothing to report, so no notice is shown.
        if (result != null) context.Notice(result, "Arranged", "table", "tables");
    }

    // Same rearrangement, but asked nothing.
    public static void QuickArrange(CommandContext context)
    {
        var result = new ArrangeService(context.Document, context.Owner)
            .RunQuick(CommandContext.IntVariable);
        if (result != null) context.Notice(result, "Arranged", "table", "tables");
    }

    private static void ToModelSpace(CommandContext context)
    {
        // If the editor cannot enter a viewport, the AutoCAD exception is caught and the Model
        // layout is made current instead.
        try { context.Editor.SwitchToModelSpace(); }
        catch (Autodesk.AutoCAD.Runtime.Exception) { LayoutManager.Current.CurrentLayout = "Model"; }

        // Still in paper space: switch to the Model layout instead.
        if (CommandContext.IntVariable("TILEMODE") == 0 && CommandContext.IntVariable("CVPORT") == 1)
            LayoutManager.Current.CurrentLayout = "Model";
    }
}
