/*
 * Two commands link schedules. Each shows its dialog and returns Cancelled unless the dialog is
 * confirmed with a request. It then either hands the request to SheetLinking to draw the tables
 * straight onto a picked sheet, or links drafting views inside one undoable transaction and, if
 * asked, places them on a sheet. A single HostResult gathers dialog skips, link failures and
 * placement problems for the closing notice. The sheet and point are picked before the transaction
 * opens, so nothing in the model changes while the user is picking.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ScheduleLink.Revit.Drawing;
using ScheduleLink.Revit.Linking;
using ScheduleLink.Ui.Hosting;
using ScheduleLink.Ui.Links;
using ScheduleLink.Ui.Settings;
using ScheduleLink.Ui.Windows;

namespace ScheduleLink.Revit.Commands;

/// <summary>Links one schedule.</summary>
[Transaction(TransactionMode.Manual)]
public sealed class LinkCommand : CommandBase
{
    protected override string Name => "Link";

    protected override Result Run(CommandContext context)
    {
        var document = context.Document;
        // The catalog is replaced from this document's line styles before the window is created.
        StyleCatalog.Current = new StyleCatalog(false, LineStyles.OfferedNames(document), LineStyles.Names(document));

        var settings = UserSettings.Load();
        var canPlace = SheetPlacement.CanPlace(context.UiDocument);

        var window = new LinkWindow(context.Owner, settings, canPlace,
            drawOnSheet: DrawOnChoice.For(canPlace, settings.DrawOnSheet));
        var shown = window.ShowDialog();
        // Closing the dialog without confirming, or confirming without a request, ends the command
        // with no change to the model.
        if (shown != true || window.Request is null) return Result.Cancelled;

        var request = window.Request;
        // Drawing on a sheet skips drafting views entirely: the single request goes in as a
        // one-item list, with a gap of 0 because there is no second table to space from.
        if (request.DrawOnSheet)
            return SheetLinking.Run(context, new[] { request },
                0,
                "Schedule Link: Link " + Path.GetFileNameWithoutExtension(request.Path),
                new HostResult());

        var result = new HostResult();
        // A null pick is passed on to PlaceOrExplain when the user did not ask for placement.
        var pick = request.PlaceOnSheet
            ? SheetPlacement.PickPlace(context.UiDocument, 1, result, context.Owner)
            : null;

        ViewDrafting? view;
        // Linking and placement share one undo entry named after the file name without its
        // extension, and the transaction runs even in workshared models.
        using (WaitCursor.Show())
            view = Transactions.OneUndo(document,
                "Schedule Link: Link " + Path.GetFileNameWithoutExtension(request.Path),
                alsoWhenWorkshared: true, () =>
                {
                    var made = new LinkService(document).Link(request, result);
                    // Placement is attempted only when linking produced a view; otherwise the view
                    // stays null and the command returns Cancelled.
                    if (made is not null)
                        SheetPlacement.PlaceOrExplain(document, pick,
                            new[] { made }, 0,
                            result);
                    return made;
                });

        context.Notice(result, "Linked");
        return view is null ? Result.Cancelled : Result.Succeeded;
    }
}

/// <summary>Links several schedules at once.</summary>
[Transaction(TransactionMode.Manual)]
public sealed class LinkMultipleCommand : CommandBase
{
    protected override string Name => "Link Multiple";

    protected override Result Run(CommandContext context)
    {
        var settings = UserSettings.Load();
        var canPlace = SheetPlacement.CanPlace(context.UiDocument);
        var window = new LinkMultipleWindow(context.Owner, settings, canPlace,
            DrawOnChoice.For(canPlace, settings.DrawOnSheet));
        var shown = window.ShowDialog();
        if (shown != true || window.Request is null) return Result.Cancelled;

        var request = window.Request;
        var result = new HostResult();
        // Items the dialog skipped are recorded as problems first, so they show in the same notice
        // as link failures.
        foreach (var part in window.Skipped) result.Problem(part);

        if (request.DrawOnSheet)
            return SheetLinking.Run(context, request.Items, request.GapInches,
                "Schedule Link: Link Multiple", result);

        // The pick is sized by the number of requested items, not by how many will later link
        // successfully.
        var pick = request.PlaceOnSheet
            ? SheetPlacement.PickPlace(context.UiDocument, request.Items.Count, result, context.Owner)
            : null;

        var views = new List<ViewDrafting>();
        using (WaitCursor.Show())
            Transactions.OneUndo(context.Document, "Schedule Link: Link Multiple",
                alsoWhenWorkshared: true, () =>
            {
                var service = new LinkService(context.Document);
                foreach (var item in request.Items)
                {
                    // A failing item does not stop the loop; only the views actually made are
                    // placed.
                    var view = service.Link(item, result);
                    if (view is not null) views.Add(view);
                }
                SheetPlacement.PlaceOrExplain(context.Document, pick, views,
                    request.GapInches, result);
                return views.Count;
            });

        context.Notice(result, "Linked");
        // One linked view is enough for Succeeded, even if other items failed.
        return views.Count > 0 ? Result.Succeeded : Result.Cancelled;
    }
}

/* Draws the tables on one sheet: pick the sheet and point, then each table goes below the last. */
internal static class SheetLinking
{
    public static Result Run(CommandContext context, IReadOnlyList<LinkRequest> items,
        double gapInches, string undoName, HostResult result)
    {
        var document = context.Document;
        var pick = SheetPlacement.PickPlace(context.UiDocument, items.Count, result,
            context.Owner, drawOnSheet: true);
        // A skipped pick returns at once with no notice, while a pick that lacks a sheet or point
        // still shows whatever the result has gathered.
        if (pick.Skipped) return Result.Cancelled;
        if (pick.Sheet is null || pick.Point is null)
        {
            context.Notice(result, "Linked");
            return Result.Cancelled;
        }
        var sheet = pick.Sheet;

        using (WaitCursor.Show())
            Transactions.OneUndo(document, undoName, alsoWhenWorkshared: true, () =>
            {
                var service = new LinkService(document);
                var at = (pick.Point.X, pick.Point.Y);
                foreach (var one in items)
                {
                    // Each table is drawn at the current point; the point moves below it, by the
                    // gap, only when the table was drawn, so a failed table leaves its spot to the
                    // next one.
                    var next = service.LinkOnSheet(one, sheet, new XYZ(at.X, at.Y, 0), result);
                    if (next is not null)
                        at = ScheduleLink.Revit.Logic.SheetTables.Below(at, next.Value, gapInches);
                }
                return result.Succeeded;
            });

        // The sheet number is attached so the notice says where the tables went.
        result.Where = "on " + sheet.SheetNumber;
        context.Notice(result, "Linked");
        return result.Succeeded > 0 ? Result.Succeeded : Result.Cancelled;
    }
}
