using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ScheduleLink.Revit.Logic;
using ScheduleLink.Revit.Worksharing;
using ScheduleLink.Ui.Diagnostics;
using ScheduleLink.Ui.Drawing;
using ScheduleLink.Ui.Hosting;
using ScheduleLink.Ui.Windows;

namespace ScheduleLink.Revit.Drawing;

/// <summary>
/// Putting newly made schedule views straight onto a sheet: the pick of where
/// the first one's top-left goes, and the placing itself, in its own
/// transaction so a refusal costs nothing — the views were created in the one
/// this runs after them, and a sheet that will not take them must not be able
/// to take the creation back.
/// </summary>
/// <remarks>
/// One click places them all: the picked point becomes the first view's
/// top-left corner, and each next view is stacked beneath the one before it,
/// left edges lined up, in the order they are given. Each view keeps the size
/// Revit gave it; only where it sits is changed.
/// </remarks>
public static class SheetPlacement
{
    /// <summary>
    /// The name of the viewport type without a title, looked up among the
    /// types a viewport may take.
    /// </summary>
    public const string NoTitleType = "No Title";

    /// <summary>True when the active view is a sheet — the only place a schedule
    /// can be put.</summary>
    public static bool CanPlace(UIDocument uidoc) =>
        uidoc is not null && uidoc.ActiveView is ViewSheet;

    /// <summary>
    /// What the pick came to: Sheet is the active sheet and Point the model
    /// point the first view's top-left corner goes on; Skipped is a press of
    /// Escape over a sheet, which is the author's choice, where every other
    /// outcome is a reason the pick is gone.
    /// </summary>
    public sealed class Pick
    {
        internal Pick(ViewSheet sheet, XYZ point, bool skipped)
        {
            Sheet = sheet;
            Point = point;
            Skipped = skipped;
        }

        public ViewSheet Sheet { get; }
        public XYZ Point { get; }
        public bool Skipped { get; }
    }

    /// <summary>
    /// Where the first schedule goes: a click on the active sheet, with a
    /// guide shown while the click is awaited. A view that is not a sheet, or
    /// a sheet someone else holds, is reported and nothing is picked; Escape
    /// skips the placing, or cancels when drawing on the sheet.
    /// </summary>
    public static Pick PickPlace(
        UIDocument uidoc, int count, HostResult result,
        IntPtr owner = default, bool drawOnSheet = false)
    {
        if (uidoc.ActiveView is not ViewSheet sheet)
        {
            result.Problem(drawOnSheet
                ? "Nothing was linked: the active view is not a sheet."
                : "Not placed: the active view is not a sheet.");
            // A pick with no sheet and no point, and not skipped, means placing was never
            // possible; it is kept apart from Escape, which sets Skipped.
            return new Pick(null, null, false);
        }
        Document document = uidoc.Document;
        // The sheet is what gets written, so its owner is asked before the
        // guide goes up or a click is accepted; a sheet someone else holds
        // collects nothing, for either ask, and names the owner for telling.
        IReadOnlyList<BlockedElement> taken = EditGuard.Prepare(
            document, [sheet.Id], EditGuard.Describer(document));
        // Any element someone else holds stops the pick before the guide appears, so the user is
        // never asked to click a sheet that cannot be written.
        if (taken.Count > 0)
        {
            foreach (string line in OwnershipReport.Lines("Sheet " + sheet.SheetNumber, taken))
                result.Problem((drawOnSheet ? "Nothing was linked. " : "Not placed. ") + line);
            return new Pick(null, null, false);
        }

        string which = count == 1 ? "the schedule" : "the first schedule (the rest stack below it)";
        string cancel = drawOnSheet ? "Esc to cancel" : "Esc to skip placing";
        // The guide is disposed when the pick ends, whether by a click, Escape or an exception.
        using (PickGuide.Show(
            owner, count == 1 ? "Place the schedule" : "Place " + count + " schedules",
            [$"Click where the top-left corner of {which} goes"],
            drawOnSheet
                ? "Press Esc to cancel; nothing is linked."
                : "Press Esc to skip placing; the drafting views are still made."))
        {
            try
            {
                XYZ point = uidoc.Selection.PickPoint(
                    count == 1
                        ? $"Click where the top-left corner of the schedule goes ({cancel})"
                        : $"Click where the top-left corner of the first schedule goes ({cancel})");
                return new Pick(sheet, point, false);
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                // Escape keeps the sheet but returns no point; the caller then reports the placing
                // as skipped rather than failed.
                return new Pick(sheet, null, true);
            }
        }
    }

    /// <summary>
    /// What <see cref="PickPlace"/>'s result does with the just-made views: put
    /// them there, or say why not — never both, which would split the
    /// message in two.
    /// </summary>
    public static void PlaceOrExplain(Document doc, Pick pick,
        IReadOnlyList<ViewDrafting> views, double gapInches, HostResult result)
    {
        // With no views there is nothing to place or report, so no message is given at all.
        if (views.Count == 0) return;
        switch (PlacementDecision.For(
            pick is not null, pick?.Skipped ?? false,
            pick?.Sheet is not null && pick.Point is not null))
        {
            case PlacementStep.Place:
                // The Place step is reached only when both Sheet and Point are set, which is what
                // makes the null-forgiving reads here hold.
                PlaceStackAt(doc, pick!.Sheet!, views, pick.Point!, gapInches, result);
                break;
            case PlacementStep.NoteNotAsked:
                result.Note(PlacementText.NotPlacedInRevit(views.Select(v => v.Name).ToList()));
                break;
            case PlacementStep.NoteSkipped:
                result.Note(PlacementText.SkippedInRevit(views.Count));
                break;
        }
    }

    /// <summary>
    /// The first view goes where the pick came to, top-left corner there;
    /// each next goes directly under the one before it — with the given gap
    /// between them, in paper inches — its left edge on the picked point.
    /// </summary>
    public static void PlaceStackAt(Document doc, ViewSheet sheet,
        IReadOnlyList<ViewDrafting> views, XYZ point, double gapInches, HostResult result)
    {
        using var tx = new Transaction(doc, "Schedule Link: Place on Sheet");
        // The failure capture is attached before Start, so every failure Revit raises during the
        // transaction is recorded.
        FailureCapture failures = Transactions.Quiet(tx, null);
        tx.Start();
        double topY = point.Y;
        // Paper inches become feet, the model unit; a 0.25 inch gap is about 0.0208 ft.
        double gap = gapInches / PaperGeometry.InchesPerFoot;
        ElementId type = null;
        foreach (ViewDrafting view in views)
        {
            // A view already on a sheet is reported and skipped; the rest of the stack still goes
            // on, and topY does not move for the skipped view.
            if (!Viewport.CanAddViewToSheet(doc, sheet.Id, view.Id))
            {
                result.Problem($"{view.Name}: not placed (it is already on a sheet).");
                continue;
            }
            Viewport viewport = Viewport.Create(doc, sheet.Id, view.Id, new XYZ(point.X, topY, 0));

            // The first view's type is kept and the rest wear the same: the
            // stack should read as one block, and a viewport's No Title type is
            // found by its name, so it is looked up once, not once each.
            if (type is null)
                type = NoTitleTypeId(doc, viewport) ?? ElementId.InvalidElementId;
            // When no No Title type exists, InvalidElementId is kept as the result, so the lookup
            // is not repeated for every view.
            if (type != ElementId.InvalidElementId)
                viewport.ChangeTypeId(type);
            // Regenerating here makes the box outline below show the new type and position, not
            // the ones from before the change.
            doc.Regenerate();

            // Top-left corner goes to the point after Create, which places by the
            // view's centre; translating by the corner's remaining offset moves no
            // size — the box comes out as Revit made it.
            Outline outline = viewport.GetBoxOutline();
            var move = new XYZ(
                point.X - outline.MinimumPoint.X,
                topY - outline.MaximumPoint.Y,
                0);
            viewport.SetBoxCenter(viewport.GetBoxCenter() + move);

            // The next view's top is one box height plus the gap lower; with a box 0.5 ft tall and
            // a 0.02 ft gap, topY drops by 0.52.
            topY -= (outline.MaximumPoint.Y - outline.MinimumPoint.Y) + gap;
        }

        // A rollback only undoes the placing; the drafting views came from an earlier, committed
        // transaction and remain.
        if (tx.Commit() != TransactionStatus.Committed)
        {
            string problem = Transactions.NotCommitted(failures, "Sheet " + sheet.SheetNumber,
                "Place on Sheet did not change the sheet")
                + " The drafting view" + (views.Count == 1 ? " was" : "s were")
                + " still created.";
            Log.Warn(problem);
            result.Problem(problem);
        }
    }

    /// <summary>
    /// The no-title type of a viewport, wherever Revit lists it; found once per
    /// placement, not once each.
    /// </summary>
    public static ElementId NoTitleTypeId(Document doc, Viewport viewport) =>
        viewport.GetValidTypes().FirstOrDefault(id =>
            string.Equals(doc.GetElement(id)?.Name, NoTitleType, StringComparison.OrdinalIgnoreCase));

    /// <summary>Where each of the viewports' top-left corners is, by id.</summary>
    public static Dictionary<ElementId, XYZ> Corners(Document doc, IEnumerable<Viewport> viewports)
    {
        var corners = new Dictionary<ElementId, XYZ>();
        foreach (Viewport vp in viewports)
        {
            Outline outline = vp.GetBoxOutline();
            // The top-left corner is taken as min X together with max Y of the box, matching how
            // PlaceStackAt lines views up.
            corners[vp.Id] = new XYZ(outline.MinimumPoint.X, outline.MaximumPoint.Y, 0);
        }
        return corners;
    }

    /// <summary>
    /// Sets each of the viewports back to where <see cref="Corners"/> found it,
    /// top-left corner for top-left corner; a viewport no longer in the model
    /// is passed over.
    /// </summary>
    public static void Restore(Document doc, Dictionary<ElementId, XYZ> corners)
    {
        foreach (KeyValuePair<ElementId, XYZ> corner in corners)
        {
            if (doc.GetElement(corner.Key) is not Viewport vp) continue;
            Outline outline = vp.GetBoxOutline();
            var move = new XYZ(
                corner.Value.X - outline.MinimumPoint.X,
                corner.Value.Y - outline.MaximumPoint.Y,
                0);
            // Viewports already within 1e-9 ft of their place are left alone, so no change is
            // written for them.
            if (move.GetLength() > 1e-9) vp.SetBoxCenter(vp.GetBoxCenter() + move);
        }
    }

}
