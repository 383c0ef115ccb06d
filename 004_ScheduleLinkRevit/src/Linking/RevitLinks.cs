using Autodesk.Revit.DB;
using ScheduleLink.Ui.Hosting;
using ScheduleLink.Revit.Drawing;
using ScheduleLink.Revit.Storage;
using ScheduleLink.Ui.Links;
using ScheduleLink.Ui.Windows;

namespace ScheduleLink.Revit.Linking;

/// <summary>
/// The small operations the window offers, combined with the regeneration
/// they need.
/// </summary>
public static class RevitLinks
{
    /// <summary>
    /// Unplaced tables are not listed here, and on-sheet links are not checked for placed elements.
    /// </summary>
    public static List<LinkRecord> Records(Document doc) =>
        LinkStorage.ReadAll(doc).Select(l => l.ToRecord())
            .Concat(WordNotesStorage.ReadAll(doc).Select(n => n.ToRecord()))
            .ToList();

    public static HostResult Reload(Document doc, ICollection<string> ids)
    {
        // The ids are link ids, so find them by link id directly.
        var set = new HashSet<string>(ids, StringComparer.OrdinalIgnoreCase);
        return ReloadAsOne(
            doc,
            "Schedule Link: Reload",
            LinkStorage.ReadAll(doc).Where(l => set.Contains(l.LinkId.ToString("D"))).ToList(),
            WordNotesStorage.ReadAll(doc).Where(n => set.Contains(n.Id)).ToList());
    }

    /// <summary>
    /// Only adds a message; whether it applies is decided from the worksharing state and the
    /// success flag.
    /// </summary>
    internal static void NoteUndo(Document doc, HostResult result)
    {
        if (ReloadReport.NeedsUndoNote(doc.IsWorkshared, result.Succeeded))
            result.Note("Workshared model: each reloaded schedule is its own Undo entry, so Undo " +
                        "takes back one schedule at a time.");
    }

    /// <summary>
    /// Reloads the given schedules and notes under a single undo entry.
    /// </summary>
    public static HostResult ReloadAsOne(
        Document doc, string undoName,
        IReadOnlyList<ViewLink> links, IReadOnlyList<NotesLink> notes)
    {
        using var _ = WaitCursor.Show();
        // The wait cursor is taken before the transaction so it stays up while the whole undo step
        // runs.
        return Transactions.OneUndo(doc, undoName, alsoWhenWorkshared: false, () =>
        {
            var service = new LinkService(doc);
            var result = service.Reload(links);
            // Given the schedule reload's path cache, so paths resolved for schedules are reused
            // for notes.
            result.Merge(new NotesService(doc) { OriginalPaths = service.OriginalPaths }.Reload(notes));
            NoteUndo(doc, result);
            return result;
        });
    }
}
