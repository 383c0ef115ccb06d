using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ScheduleLink.Revit.Drawing;
using ScheduleLink.Revit.Linking;
using ScheduleLink.Ui.Hosting;
using ScheduleLink.Ui.Settings;
using ScheduleLink.Ui.Windows;

namespace ScheduleLink.Revit.Commands;

/// <summary>Links several schedules in one pass; a check on a sheet may send them back to the dialog.</summary>
[Transaction(TransactionMode.Manual)]
public sealed class LinkSchedulesCommand : CommandBase
{
    protected override string Name => "Link Schedules";

    protected override Result Run(CommandContext context) => Run(context, null, null);

    /// <summary>
    /// The same dialog reopens with the previous paths and request when a sheet check asks for
    /// Recreate, so the user's choices carry over instead of starting blank.
    /// </summary>
    private static Result Run(CommandContext context,
        IReadOnlyList<string>? start, LinkSchedulesRequest? before)
    {
        var doc = context.Document;
        // The catalog is set before the dialog opens so its style lists reflect this document's
        // line styles.
        StyleCatalog.Current = new StyleCatalog(false, LineStyles.OfferedNames(doc), LineStyles.Names(doc));

        var settings = UserSettings.Load();
        var canPlace = SheetPlacement.CanPlace(context.UiDocument);

        var request = LinkSchedulesFlow.Show(context.Owner, settings, canPlace, true,
            window => window.ShowDialog() == true, start, before);
        if (request is null) return Result.Cancelled;

        var result = new HostResult();
        foreach (var name in request.Skipped) result.Problem(name);

        // Without a sheet check, all schedules are linked in one undo step and left unplaced; the
        // user is told which views still need placing.
        if (!request.CheckOnSheet)
        {
            var views = new List<ViewDrafting>();
            using (WaitCursor.Show())
                Transactions.OneUndo(doc, "Schedule Link: Link Schedules", alsoWhenWorkshared: true, () =>
                {
                    var service = new LinkService(doc);
                    foreach (var one in request.Items)
                    {
                        var view = service.Link(one, result);
                        if (view is not null) views.Add(view);
                    }
                    return views.Count;
                });

            if (views.Count > 0)
                result.Note(LinkSchedulesTexts.LinkedNotPlaced(views.Select(v => v.Name).ToList()));
            context.Notice(result, "Linked");
            // Cancelled is returned when no view was made, even if problems were reported, so
            // nothing is claimed as done.
            return views.Count > 0 ? Result.Succeeded : Result.Cancelled;
        }

        LinkCheckOutcome outcome;
        // The group lets a check that ends in Back or Cancelled roll back every change made
        // during it, so the model returns to its state before the dialog.
        using (var group = new TransactionGroup(doc, "Schedule Link: Link Schedules"))
        {
            group.Start();
            try
            {
                outcome = new ArrangeService(context.UiDocument, context.Owner)
                    .RunLinkCheck(request.Items, result);
            }
            catch
            {
                // The rollback runs before rethrowing so a failed check never leaves half its
                // changes in the model.
                if (group.HasStarted() && !group.HasEnded()) group.RollBack();
                throw;
            }
            // Only a Linked outcome keeps the changes, merged into one undo entry; any other outcome
            // discards them.
            if (outcome == LinkCheckOutcome.Linked) group.Assimilate();
            else if (group.HasStarted() && !group.HasEnded()) group.RollBack();
        }

        if (outcome == LinkCheckOutcome.Back)
            return Run(context, request.Paths, request);
        if (outcome == LinkCheckOutcome.Cancelled) return Result.Cancelled;

        context.Notice(result, "Linked");
        // A run with no successes still counts as succeeded when nothing went wrong either.
        return result.Succeeded > 0 || result.Problems.Count == 0 ? Result.Succeeded : Result.Cancelled;
    }
}
