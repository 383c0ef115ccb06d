using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using ScheduleLink.Revit.Editing;
using ScheduleLink.Revit.Storage;
using ScheduleLink.Ui.Hosting;
using ScheduleLink.Ui.Windows;

namespace ScheduleLink.Revit.Commands;

/// <summary>Edits one cell: a drawn value, or the notes of a link.</summary>
[Transaction(TransactionMode.Manual)]
public sealed class EditCellCommand : CommandBase
{
    protected override string Name => "Edit Cell";

    protected override Result Run(CommandContext context) =>
        EditPicks.Run(context, Name, "Click a value in a linked schedule, or the notes under it");
}

/// <summary>
/// Opens the notes editor, so Edit Cell is not the only path to notes.
/// </summary>
[Transaction(TransactionMode.Manual)]
public sealed class EditNotesCommand : CommandBase
{
    protected override string Name => "Edit Notes";

    protected override Result Run(CommandContext context) =>
        EditPicks.Run(context, Name, "Click the notes under a linked schedule, or linked Word notes");
}

/// <summary>Drags one column border of a linked schedule to a new position.</summary>
[Transaction(TransactionMode.Manual)]
public sealed class ColumnWidthCommand : CommandBase
{
    protected override string Name => "Column Width";

    protected override Result Run(CommandContext context)
    {
        // The links in the active view: the drafting view's own, or every one placed on the sheet.
        UIDocument uidoc = context.UiDocument;
        View active = uidoc.ActiveView;
        ViewLink[] links = active switch
        {
            ViewDrafting drafting when LinkStorage.Read(drafting) is { } linked => [linked],
            ViewSheet { } sheet => [.. LinkStorage.OnSheet(context.Document, sheet)],
            _ => Array.Empty<ViewLink>(),
        };
        // Picking with no links would offer nothing to click, so the command stops before the pick
        // starts.
        if (links.Length == 0)
        {
            ThemedTaskDialog.Show(PopupTexts.OpenDraftingViewFirst());
            return Result.Cancelled;
        }

        // The BorderLineFilter admits only a line that belongs to a schedule's table grid, so a
        // click that would change nothing starts nothing.
        Element drawn;
        XYZ target;
        using (var guide = PickGuide.Show(context.Owner, Name,
                   ["Click a column border (a vertical line of the table)", "Click where the border goes"],
                   "Only a border takes the click: it lights up under the pointer. Press Esc to cancel."))
        {
            try
            {
                Reference reference = uidoc.Selection.PickObject(
                    ObjectType.Element, new BorderLineFilter(links), PickTexts.ColumnBorderPrompt(links.Length == 1 ? links[0].Name : null));
                drawn = context.Document.GetElement(reference.ElementId);
                // The guide moves to its second step only after the border pick succeeded.
                guide.Step(1);
                target = uidoc.Selection.PickPoint("Click the new position of the border (Esc to cancel)");
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return Result.Cancelled; }
        }
        // Only a vertical line gives fromX, the border's current x; anything else ends the command
        // quietly.
        if (drawn is not CurveElement line || !Ids.IsVertical(line, out double fromX)) return Result.Cancelled;
        if (RevitEdits.TargetOf(context.Document, drawn) is not { } dragTarget) return Result.Cancelled;
        // Only the new x is used, since a column border moves horizontally; any outcome but Written
        // reports Cancelled.
        return RevitEdits.ColumnWidth(context.App, context.Document, dragTarget, fromX, target.X) != EditEnd.Written
            ? Result.Cancelled
            : Result.Succeeded;
    }
}

/// <summary>Both edit commands' picking.</summary>
internal static class EditPicks
{
    /// <summary>
    /// Takes the one drawn text already selected, or asks for a pick: a drawn text, or a linked
    /// viewport on a sheet, read as the value under the click.  Then opens the editor on it.
    /// </summary>
    public static Result Run(CommandContext context, string title, string step)
    {
        UIDocument uidoc = context.UiDocument;
        Document doc = context.Document;
        var filter = new DrawnTextFilter();
        List<Element> selected = uidoc.Selection.GetElementIds()
            .Select(doc.GetElement)
            .Where(e => e is not null && filter.AllowElement(e))
            .ToList();
        // Two or more selected texts are ambiguous, so the user is asked to pick instead.
        Element picked = selected.Count == 1 ? selected[0] : null;

        if (picked is null)
        {
            using (PickGuide.Show(context.Owner, title, [step], "Press Esc to cancel."))
            {
                try
                {
                    Reference reference = uidoc.Selection.PickObject(
                        ObjectType.Element, new DrawnTextOrLinkedViewportFilter(), step + " (Esc to cancel)");
                    picked = doc.GetElement(reference.ElementId);
                    if (picked is Viewport viewport)
                    {
                        var drafting = doc.GetElement(viewport.ViewId) as ViewDrafting;
                        picked = ValueUnder(doc, viewport, reference.GlobalPoint, out bool mapped);
                        // When the point was mapped but matched no text, the click missed; picking
                        // again in the view would not help.
                        if (picked is null && mapped && drafting is not null)
                        {
                            ThemedTaskDialog.Show(PopupTexts.NothingUnderClick(CellPick.NothingUnderClick(drafting.Name)));
                            return Result.Cancelled;
                        }
                        // The click could not be placed in the view: pick again inside the view itself.
                        if (picked is null && drafting is not null)
                        {
                            // Switching the active view changes what the user sees after the
                            // command as well.
                            uidoc.ActiveView = drafting;
                            reference = uidoc.Selection.PickObject(
                                ObjectType.Element, filter, step + " in '" + drafting.Name + "' (Esc to cancel)");
                            picked = doc.GetElement(reference.ElementId);
                        }
                    }
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return Result.Cancelled; }
                catch (Autodesk.Revit.Exceptions.InvalidOperationException)
                {
                    // Revit throws this when the pick cannot run at all in the current view.
                    ThemedTaskDialog.Show(PopupTexts.NothingToPick());
                    return Result.Cancelled;
                }
            }
        }

        DrawnTarget editTarget = picked is null ? null : RevitEdits.TargetOf(doc, picked);
        if (editTarget is null)
        {
            ThemedTaskDialog.Show(PopupTexts.NotLinked());
            return Result.Cancelled;
        }
        return RevitEdits.Edit(context.App, doc, editTarget, null, null) != EditEnd.Written
            ? Result.Cancelled
            : Result.Succeeded;
    }

    /// <summary>
    /// The drawn text under a click on a linked viewport: the sheet point is mapped into the drafting
    /// view and matched against the text notes drawn there.
    /// </summary>
    /// <param name="mapped">True when the sheet point could be mapped into the viewport's view.</param>
    internal static Element ValueUnder(Document doc, Viewport viewport, XYZ sheetPoint, out bool mapped)
    {
        mapped = false;
        Element view = sheetPoint is null ? null : doc.GetElement(viewport.ViewId);
        if (view is not ViewDrafting drafting) return null;
        Transform onSheet;
        try
        {
            onSheet = viewport.GetProjectionToSheetTransform();
            IList<TransformWithBoundary> models = drafting.GetModelToProjectionTransforms();
            // Only a single model-to-projection transform is folded in; with several, the sheet
            // mapping alone is used.
            if (models.Count == 1) onSheet = onSheet.Multiply(models[0].GetModelToProjectionTransform());
        }
        catch (Autodesk.Revit.Exceptions.ApplicationException) { return null; }
        // The sheet point takes the transform's own Z, so the inverse maps it onto the view's
        // plane.
        XYZ model = onSheet.Inverse.OfPoint(new XYZ(sheetPoint.X, sheetPoint.Y, onSheet.Origin.Z));
        mapped = true;
        // Read the schedule's drawn texts from every text note in the view itself.
        var ownView = new DrawnTextFilter();
        var drawn = new FilteredElementCollector(doc, drafting.Id)
            .OfClass(typeof(TextNote)).Where(ownView.AllowElement)
            .Select(e => (e, box: e.get_BoundingBox(drafting))).Where(x => x.box is not null).ToList();
        int? hit = CellPick.Choose(drawn.Select(x => new PickBox(x.box!.Min.X, x.box.Min.Y, x.box.Max.X, x.box.Max.Y)).ToList(),
                                   model.X, model.Y, 0.125 / 24 * Math.Max(1, drafting.Scale));
        return hit is { } index ? drawn[index].e : null;
    }
}

/// <summary>
/// The filter behind the edit commands' pick: any drawn text, or a viewport showing a linked
/// drafting view.
/// </summary>
internal sealed class DrawnTextOrLinkedViewportFilter : ISelectionFilter
{
    private readonly DrawnTextFilter _text = new();

    public bool AllowElement(Element elem)
    {
        if (_text.AllowElement(elem)) return true;
        try
        {
            // Strict: a viewport an upgrade left without a view is not one this word edits.
            return elem is Viewport viewport
                   && elem.Document.GetElement(viewport.ViewId) is ViewDrafting drafting
                   && LinkStorage.Read(drafting) is not null;
        }
        catch (Exception) { return false; }
    }

    /// <summary>
    /// Only whole elements are picked, so no sub-element reference is accepted.
    /// </summary>
    public bool AllowReference(Reference reference, XYZ position) => false;
}
