/*
 * Serves the window's requests against one open Revit document. ReadLinks rebuilds three id-keyed
 * maps from storage: schedule links, tables on no sheet, and Word-note links. Later calls look ids
 * up in those maps, so ReadLinks must run first, because the maps start empty. Reload, Relink and
 * Unlink route each id to the service for its kind and merge the results. Ids whose element is no
 * longer valid are reported or skipped rather than acted on. Each public action runs through
 * Guard, so an exception comes back as a problem in the HostResult instead of escaping to the
 * window.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ScheduleLink.Ui.Hosting;
using ScheduleLink.Ui.Links;
using ScheduleLink.Ui.Windows;
using ScheduleLink.Revit.Drawing;
using ScheduleLink.Revit.Storage;
using ScheduleLink.Ui.Diagnostics;

namespace ScheduleLink.Revit.Linking;

/// <summary>
/// The window's view of Revit while it is open, offered through the port
/// so the window holds no Revit type.
/// Ids travel as strings; the element behind each is tracked between
/// reads, so one that has gone is reported rather than reloaded wrongly.
/// </summary>
public sealed class RevitLinkHost : ILinkHost
{
    readonly UIApplication _app;
    readonly Document _doc;
    readonly LinkService _service;
    readonly NotesService _notes;

    /// <summary>
    /// Keys are the link Guid in "D" format, matched without regard to case; note-link ids in
    /// _noteLinks are matched exactly (ordinal).
    /// </summary>
    Dictionary<string, ViewLink> _links = new(StringComparer.OrdinalIgnoreCase);
    Dictionary<string, UnplacedTable> _unplaced = new(StringComparer.OrdinalIgnoreCase);
    Dictionary<string, NotesLink> _noteLinks = new(StringComparer.Ordinal);

    public RevitLinkHost(UIApplication app, Document doc)
    {
        _app = app;
        _doc = doc;
        _service = new LinkService(doc);
        // The notes service gets the link service's OriginalPaths object, so the Reset in Reload
        // applies to both.
        _notes = new NotesService(doc) { OriginalPaths = _service.OriginalPaths };
    }

    public string HostName => AddinInfo.HostName;
    public nint OwnerWindow => _app.MainWindowHandle;
    public string DocumentPath => HostPaths.For(_doc);

    public View ViewOf(string linkId)
    {
        // Schedule links are tried first; the note map is consulted only when the id has no valid
        // schedule link.
        if (_links.TryGetValue(linkId, out var link) && link.IsValid)
            return link.View;
        return _noteLinks.TryGetValue(linkId, out var note) && note.Note.IsValidObject
            ? _doc.GetElement(note.Note.OwnerViewId) as View
            : null;
    }

    public IList<ElementId> TableOnSheet(string linkId) =>
        _links.TryGetValue(linkId, out var link) && link.OnSheet && link.IsValid
            ? LinkStorage.OwnedElements(_doc, link)
            : new List<ElementId>();

    public TextNote NoteOf(string linkId) =>
        _noteLinks.TryGetValue(linkId, out var link) && link.Note.IsValidObject
            ? link.Note : null;

    public IReadOnlyList<LinkRecord> ReadLinks()
    {
        _links = new Dictionary<string, ViewLink>(StringComparer.OrdinalIgnoreCase);
        foreach (var link in LinkStorage.ReadAll(_doc))
            _links[link.LinkId.ToString("D")] = link;
        _noteLinks = WordNotesStorage.ReadAll(_doc).ToDictionary(l => l.Id, StringComparer.Ordinal);
        _unplaced = LinkStorage.Unplaced(_doc).ToDictionary(u => u.LinkId.ToString("D"), StringComparer.OrdinalIgnoreCase);
        // A link marked as on a sheet that owns no elements there is listed as not placed rather
        // than as placed.
        return _links.Values.Select(l => l.OnSheet && LinkStorage.OwnedElements(_doc, l).Count == 0
                ? l.ToRecordNotPlaced() : l.ToRecord())
            .Concat(_noteLinks.Values.Select(n => n.ToRecord()))
            .Concat(_unplaced.Values.Select(u => u.ToRecord()))
            .ToList();
    }

    public HostResult Reload(IReadOnlyList<string> linkIds) => Guard("Reload", () =>
    {
        // Reset runs before the transaction opens, so each Reload starts from cleared original
        // paths.
        _service.OriginalPaths.Reset();
        using var _ = WaitCursor.Show();
        return Transactions.OneUndo(_doc, "Schedule Link: Reload", alsoWhenWorkshared: false, () =>
        {
            // Ids of notes and unplaced tables are filtered out before Find. For ["a","b"] where
            // "a" is a note and "b" was deleted, Find sees only "b" and returns one missing
            // message.
            var result = _service
                .Reload(Find(linkIds.Where(id => !_noteLinks.ContainsKey(id) && !_unplaced.ContainsKey(id)),
                    out var missing))
                .With(missing);
            // One on no sheet has nothing placed to redraw: say where Arrange
            // puts it, rather than reporting that it failed.
            foreach (var id in linkIds.Where(_unplaced.ContainsKey))
                result.Note($"{_unplaced[id].Name} is on no sheet, so there is nothing to redraw. " +
                            "Arrange on Sheet draws it where it goes.");
            // Note links whose TextNote is no longer valid are dropped silently, unlike schedules,
            // which produce a message.
            result.Merge(_notes.Reload(linkIds.Where(_noteLinks.ContainsKey).Select(id => _noteLinks[id])
                .Where(n => n.Note.IsValidObject)));
            RevitLinks.NoteUndo(_doc, result);
            return result;
        });
    });

    public HostResult RelinkWordNotes(string linkId, string newPath, WordNotesOptions options) =>
        Guard("Relink", () => _noteLinks.TryGetValue(linkId, out var link) && link.Note.IsValidObject
            ? _notes.Relink(link, newPath, options)
            : new HostResult().With(new[] { "The notes were deleted or changed since the list was read; check again." }));

    public HostResult Relink(string linkId, string newPath, LinkOptions options) => Guard("Relink", () =>
    {
        // An unplaced table with a valid holder is relinked without the OneUndo wrapper used
        // below. One whose holder is gone falls through to Find and gets the "schedule was
        // deleted" message.
        if (_unplaced.TryGetValue(linkId, out var unplaced) && unplaced.Holder.IsValidObject)
            return _service.RelinkUnplaced(unplaced, newPath, options);

        var link = Find(new[] { linkId }, out var missing).FirstOrDefault();
        return link == null ? new HostResult().With(missing)
            : Transactions.OneUndo(_doc, "Schedule Link: Relink " + link.Name,
                alsoWhenWorkshared: false, () => _service.Relink(link, newPath, options));
    });

    /// <summary>
    /// Unlike Reload, the three unlink calls run without a OneUndo wrapper at this level.
    /// </summary>
    public HostResult Unlink(IReadOnlyList<string> linkIds) => Guard("Unlink", () =>
    {
        var result = _service
            .Unlink(Find(linkIds.Where(id => !_noteLinks.ContainsKey(id) && !_unplaced.ContainsKey(id)),
                out var missing))
            .With(missing);
        result.Merge(_service.UnlinkUnplaced(
            linkIds.Where(_unplaced.ContainsKey).Select(id => _unplaced[id])
                .Where(u => u.Holder.IsValidObject)));
        result.Merge(_notes.Unlink(linkIds.Where(_noteLinks.ContainsKey).Select(id => _noteLinks[id])
            .Where(n => n.Note.IsValidObject)));
        return result;
    });

    /// <summary>
    /// Each id that is absent or invalid adds the same generic message, so the count of messages
    /// equals the count of missing ids.
    /// </summary>
    List<ViewLink> Find(IEnumerable<string> ids, out List<string> missing)
    {
        var found = new List<ViewLink>();
        missing = new List<string>();
        foreach (var id in ids)
            if (_links.TryGetValue(id, out var link) && link.IsValid)
                found.Add(link);
            else
                missing.Add("A schedule was deleted or changed since the list was read; check again.");
        return found;
    }

    /// <summary>
    /// Any exception is logged under the action name and turned into a result holding one problem,
    /// e.g. "Unlink failed: &lt;message&gt; (details in the log)".
    /// </summary>
    static HostResult Guard(string action, Func<HostResult> run)
    {
        try { return run(); }
        catch (Exception ex)
        {
            Log.Error(action, ex);
            var result = new HostResult();
            result.Problem($"{action} failed: {ex.Message} (details in the log)");
            return result;
        }
    }
}

static class HostResultExtensions
{
    /// <summary>
    /// Adds each string as a problem and returns the same result so it can be chained after a
    /// service call.
    /// </summary>
    public static HostResult With(this HostResult result, IEnumerable<string> problems)
    {
        foreach (var problem in problems) result.Problem(problem);
        return result;
    }
}
