/*
 * Two commands reload stored links. ReloadCommand works out which table links and Word notes the
 * selection points at, and falls back to the active view or sheet when the selection points at
 * none. ReloadAllCommand takes every stored link and note. Both pass their lists to
 * RevitLinks.ReloadAsOne under one undo name and succeed only if at least one item reloaded.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ScheduleLink.Revit.Linking;
using ScheduleLink.Revit.Storage;
using ScheduleLink.Ui.Hosting;

namespace ScheduleLink.Revit.Commands;

/// <summary>Reloads the links the selection points at, or all of them on the active view.</summary>
[Transaction(TransactionMode.Manual)]
public sealed class ReloadCommand : CommandBase
{
    protected override string Name => "Reload";

    protected override Result Run(CommandContext context)
    {
        var document = context.Document;
        var all = LinkStorage.ReadAll(document);
        var allWords = WordNotesStorage.ReadAll(document);

        var page = all.Where(l => !l.OnSheet).ToDictionary(l => l.View.Id);
        // Each element drawn for an on-sheet link maps back to that link; if two links share an
        // element, the later one wins.
        var onSheet = new Dictionary<ElementId, ViewLink>();
        foreach (var link in all.Where(l => l.OnSheet))
            foreach (var one in link.Drawn) onSheet[one] = link;
        var notes = allWords.ToDictionary(n => n.Note.Id);

        var views = new List<ViewLink>();
        var notesToReload = new List<NotesLink>();
        // Each selected id is matched in turn against notes, then elements drawn on sheets, then
        // viewports or drafting views; the Contains checks keep a link from being queued twice
        // when several of its elements are selected.
        foreach (var id in context.UiDocument.Selection.GetElementIds())
        {
            var element = document.GetElement(id);
            if (notes.TryGetValue(id, out var noted))
            {
                if (!notesToReload.Contains(noted)) notesToReload.Add(noted);
                continue;
            }
            if (onSheet.TryGetValue(id, out var hit))
            {
                if (!views.Contains(hit)) views.Add(hit);
                continue;
            }

            // A viewport resolves to the view it shows, and a drafting view resolves to itself;
            // anything else becomes the invalid id, which matches no page entry.
            var viewId = element is Viewport viewport ? viewport.ViewId
                      : element is ViewDrafting ? id
                      : ElementId.InvalidElementId;
            if (page.TryGetValue(viewId, out var byView) && !views.Contains(byView)) views.Add(byView);
        }

        // Fallback: use the link whose own view is active, or, on a sheet, every link placed on
        // that sheet number; notes owned by the active view are added in either case.
        if (views.Count == 0 && notesToReload.Count == 0)
        {
            var active = context.UiDocument.ActiveView;
            if (active is not null && page.TryGetValue(active.Id, out var open)) views.Add(open);
            else if (active is ViewSheet sheet)
                views.AddRange(all.Where(l => l.Placements.Contains(sheet.SheetNumber)));
            if (active is not null)
                notesToReload.AddRange(allWords.Where(x => x.Note.OwnerViewId == active.Id));
        }

        if (views.Count == 0 && notesToReload.Count == 0)
        {
            ThemedTaskDialog.Show(PopupTexts.NothingToReload());
            return Result.Cancelled;
        }

        var result = RevitLinks.ReloadAsOne(document, "Schedule Link: Reload", views, notesToReload);
        // The flag tells the notice whether Word notes were part of the reload.
        context.Notice(result, "Reloaded", notesToReload.Count > 0);
        return result.Succeeded > 0 ? Result.Succeeded : Result.Cancelled;
    }
}

/// <summary>Reloads every link in the model.</summary>
[Transaction(TransactionMode.Manual)]
public sealed class ReloadAllCommand : CommandBase
{
    protected override string Name => "Reload All";

    protected override Result Run(CommandContext context)
    {
        var links = LinkStorage.ReadAll(context.Document);
        var notes = WordNotesStorage.ReadAll(context.Document);
        // A model with neither links nor notes gets a popup instead of an empty reload.
        if (links.Count == 0 && notes.Count == 0)
        {
            ThemedTaskDialog.Show(PopupTexts.NoLinks());
            return Result.Cancelled;
        }

        /* Everything at once: the tables and the Word notes together. */
        var result = RevitLinks.ReloadAsOne(context.Document, "Schedule Link: Reload All", links, notes);
        context.Notice(result, "Reloaded", notes.Count > 0);
        return result.Succeeded > 0 ? Result.Succeeded : Result.Cancelled;
    }
}
