/*
 * Creates, refreshes, repoints and removes text notes whose contents come from Word documents, and
 * reports every outcome into a HostResult instead of throwing. Link and LinkAt check that the
 * target view suits the placement, then call Prepare to read the document into a plan. They then
 * check that the view can be edited and hand off to Create, which writes the note and its stored
 * record in one transaction. Reload, Relink and Unlink run each link through Guard, so a Revit
 * failure on one link is recorded and the rest still run. ReloadOne changes the NotesLink object
 * in memory and puts back its old values whenever the model change does not commit.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ScheduleLink.Revit.Drawing;
using ScheduleLink.Revit.Logic;
using ScheduleLink.Revit.Storage;
using ScheduleLink.Revit.Worksharing;
using ScheduleLink.Core.Links;
using ScheduleLink.Ui.Diagnostics;
using ScheduleLink.Ui.Drawing;
using ScheduleLink.Ui.Hosting;
using ScheduleLink.Ui.Links;
using ScheduleLink.Ui.Windows;

namespace ScheduleLink.Revit.Linking;

/// <summary>
/// Links notes from a Word document into a view or sheet as a text note, and
/// reloads, relinks and unlinks them. Every model change goes through a
/// transaction, and OriginalPaths decides what to do with each link whose
/// document is missing from this project's folder.
/// </summary>
public sealed class NotesService
{
    /// <summary>
    /// The project every transaction, text type lookup and storage write in this class acts on.
    /// </summary>
    private readonly Document _doc;

    /// <summary>Resolves the place the notes live.</summary>
    private readonly LinkPathResolver _resolver = new(drives: null);

    /// <summary>What to do with each link whose document is missing from this project's folder.</summary>
    public OriginalPathChoice OriginalPaths { get; set; } = new();

    public NotesService(Document doc) => _doc = doc;

    /// <summary>
    /// Worked out again on each read, so stored links are made and resolved against the document's
    /// path at the time of the call.
    /// </summary>
    private string DocPath => HostPaths.For(_doc);

    /// <summary>How the two sheet-or-view choices read, plus what kind of view is open.</summary>
    public static NotesPlacementChoices Choices(UIDocument uidoc)
    {
        // The two flags never both hold: a sheet sets only onSheet, and a null view or an
        // unsuitable view leaves both false.
        View view = uidoc.ActiveView;
        bool onSheet = view is ViewSheet;
        // For an active floor plan named Level 1, this gives ViewText "In the active view (Level
        // 1)", ViewAvailable true, SheetAvailable false, and the hint about opening a sheet; view!
        // is sound here because inView is only true for a non-null view.
        bool inView = view is not null && !onSheet && CanHostText(view);
        return new NotesPlacementChoices
        {
            SheetText = "On the active sheet",
            ViewText = "In the active view" + (inView ? " (" + view!.Name + ")" : string.Empty),
            SheetAvailable = onSheet,
            ViewAvailable = inView,
            Hint = onSheet ? "To place the notes in a view instead, open that view first."
                : inView ? "To place the notes on a sheet, open the sheet first."
                : "Open a sheet or a plan, section or drafting view first.",
        };
    }

    /// <summary>True when a view is one the notes can be put on.</summary>
    public static bool CanHostText(View view) => !view.IsTemplate
        && view.ViewType is ViewType.FloorPlan
            or ViewType.CeilingPlan
            or ViewType.Section
            or ViewType.Detail
            or ViewType.Elevation
            or ViewType.DraftingView
            or ViewType.Legend
            or ViewType.EngineeringPlan
            or ViewType.AreaPlan;

    /// <summary>
    /// Asks for a click where the notes go, then links them there. Null when
    /// nothing was linked.
    /// </summary>
    public TextNote? Link(UIDocument uidoc, nint owner, WordNotesRequest request,
        HostResult result)
    {
        string name = Path.GetFileName(request.Path);
        View? view = uidoc.ActiveView;
        // Sheet placement needs the active view to be a sheet, and view placement needs a view
        // that is not a sheet and passes CanHostText; with view placement chosen while a sheet is
        // open, the message reads "open the view first".
        if (view is null || (request.Placement == NotesPlacement.Sheet
            ? view is not ViewSheet : view is ViewSheet || !CanHostText(view)))
        {
            result.Problem(name + ": not linked; open the "
                + (request.Placement == NotesPlacement.Sheet ? "sheet" : "view") + " first.");
            return null;
        }
        // The document is read before the ownership check and the click, so a missing, unreadable
        // or empty document is reported without asking the user to click.
        if (!Prepare(request.Path, request.Options, name, result, out SourceSnapshot? snapshot,
            out WordNotesPlan? plan))
        {
            return null;
        }

        // Any entry in blocked stops the link before a transaction starts, and each one is
        // reported as its own problem line.
        var blocked = EditGuard.Prepare(_doc, new[] { view.Id }, EditGuard.Describer(_doc));
        if (blocked.Count > 0)
        {
            foreach (string line in OwnershipReport.Lines(name, blocked))
            {
                result.Problem("Not linked. " + line);
            }
            return null;
        }

        XYZ point;
        // The guide window stays up only while the point is picked; the using block closes it on a
        // click, on Esc and on either handled exception.
        using (PickGuide.Show(owner, "Link Word Notes",
            new[] { "Click where the top-left corner of the notes goes" },
            "Press Esc to cancel."))
        {
            try
            {
                point = uidoc.Selection.PickPoint(
                    "Click where the top-left corner of the notes goes (Esc to cancel)");
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                // Esc is recorded as a note rather than a problem, because cancelling is a normal
                // choice.
                result.Note(name + ": not linked. You pressed Esc at the click, "
                    + "so nothing was changed.");
                return null;
            }
            catch (Autodesk.Revit.Exceptions.InvalidOperationException ex)
            {
                // An InvalidOperationException from the pick is reported as a view that cannot
                // take a click, and the message asks for a work plane or another view.
                result.Problem(name + ": this view cannot be clicked in (" + ex.Message
                    + "). Set a work plane or use another view.");
                return null;
            }
        }
        // Both out values are non-null here, because Prepare only returns true after setting them.
        return Create(view, point, request, name, snapshot!, plan!, result);
    }

    /// <summary>
    /// Links the notes at a given point in a given view, without asking for a click.
    /// </summary>
    public TextNote? LinkAt(View view, XYZ point, WordNotesRequest request, HostResult result)
    {
        string name = Path.GetFileName(request.Path);
        // Runs the same placement test as Link, but the caller supplies the view and point, so no
        // click is asked for and no null check is made on the view.
        if (request.Placement == NotesPlacement.Sheet ? view is not ViewSheet
            : view is ViewSheet || !CanHostText(view))
        {
            result.Problem(name + ": not linked; open the "
                + (request.Placement == NotesPlacement.Sheet ? "sheet" : "view") + " first.");
            return null;
        }
        if (!Prepare(request.Path, request.Options, name, result, out SourceSnapshot? snapshot,
            out WordNotesPlan? plan))
        {
            return null;
        }
        var blocked = EditGuard.Prepare(_doc, new[] { view.Id }, EditGuard.Describer(_doc));
        if (blocked.Count > 0)
        {
            foreach (string line in OwnershipReport.Lines(name, blocked))
            {
                result.Problem("Not linked. " + line);
            }
            return null;
        }
        return Create(view, point, request, name, snapshot!, plan!, result);
    }

    /// <summary>
    /// Creates the note and writes its stored record inside one transaction, so both are committed
    /// together or neither stays in the model.
    /// </summary>
    private TextNote? Create(View view, XYZ point, WordNotesRequest request, string file,
        SourceSnapshot snapshot, WordNotesPlan plan, HostResult result)
    {
        using var guard = new Transaction(_doc, "Schedule Link: Link Word Notes " + plan.Name);
        // The failures gathered here are only read when Commit does not commit, to explain why.
        var failures = Transactions.Quiet(guard);
        try
        {
            guard.Start();
            ElementId type = new TextTypes(_doc).For(0.125);
            var overflow = new List<string>();
            // The width is given in inches but passed in feet; for example, if InchesPerFoot is
            // 12, a 6 inch width becomes 0.5 feet. Lines that do not fit are collected in overflow
            // rather than stopping the link.
            TextNote note = NoteTexts.Create(_doc, view, point, request.Options.WidthInches / PaperGeometry.InchesPerFoot,
                type, plan.Paragraphs, overflow);
            // Each new link gets a fresh Guid, and the snapshot's fingerprint is stored so a later
            // reload can tell whether the document has changed.
            WordNotesStorage.Write(new NotesLink(note, Guid.NewGuid(), plan.Name,
                _resolver.CreateLink(request.Path, DocPath), request.Options, snapshot.Fingerprint),
                AddinInfo.Version);
            // If the commit fails, the overflow lines are dropped and only the commit failure is
            // reported.
            if (guard.Commit() != TransactionStatus.Committed)
            {
                string message = Transactions.NotCommitted(failures, file,
                    "Link did not change the model");
                Log.Warn(message);
                result.Problem(message);
                return null;
            }
            // Overflow lines are reported as problems, yet the link still counts as succeeded,
            // because the note was created.
            foreach (string line in overflow)
            {
                result.Problem(file + ": " + line);
            }
            result.Succeeded++;
            Log.Info("Linked Word notes " + request.Path + " as a text note in " + view.Name);
            return note;
        }
        catch (Exception ex) when (LinkService.IsRevitProblem(ex))
        {
            // The rollback only runs for a transaction that started but has not ended; after
            // Commit the transaction has already ended.
            if (guard.HasStarted() && !guard.HasEnded())
            {
                guard.RollBack();
            }
            Log.Error("Link Word notes " + request.Path, ex);
            result.Problem(file + ": " + ex.Message);
            return null;
        }
    }

    /// <summary>Reloads each note from its document.</summary>
    public HostResult Reload(IEnumerable<NotesLink> links)
    {
        // All links share one result, and each runs inside Guard, so a Revit failure on one link
        // is reported and the loop goes on to the next.
        var result = new HostResult();
        foreach (NotesLink link in links)
        {
            Guard(link, result, () => ReloadOne(link, relink: null, result));
        }
        return result;
    }

    /// <summary>Points one note at a different document and reloads it from there.</summary>
    public HostResult Relink(NotesLink link, string newPath, WordNotesOptions options)
    {
        var result = new HostResult();
        // The tuple tells ReloadOne to use the new path and options instead of resolving the
        // stored link.
        Guard(link, result, () => ReloadOne(link, (newPath, options), result));
        return result;
    }

    /// <summary>Unlinks each note, one transaction apiece.</summary>
    public HostResult Unlink(IEnumerable<NotesLink> links)
    {
        var result = new HostResult();
        foreach (NotesLink link in links)
        {
            Guard(link, result, () =>
            {
                // Only the note itself is checked for ownership; a blocked note is reported and
                // skipped without starting a transaction.
                var blocked = EditGuard.Prepare(_doc, new[] { link.Note.Id },
                    EditGuard.Describer(_doc));
                if (blocked.Count > 0)
                {
                    foreach (string line in OwnershipReport.Lines(link.Name, blocked))
                    {
                        result.Problem(line);
                    }
                    return;
                }
                using var guard = new Transaction(_doc, "Schedule Link: Unlink " + link.Name);
                var failures = Transactions.Quiet(guard);
                guard.Start();
                // The removal runs inside the transaction, so it is undone if the commit fails.
                WordNotesStorage.Remove(link.Note);
                if (guard.Commit() == TransactionStatus.Committed)
                {
                    result.Succeeded++;
                }
                else
                {
                    result.Problem(Transactions.NotCommitted(failures, link.Name,
                        "Unlink did not change the model"));
                }
            });
        }
        return result;
    }

    /// <summary>
    /// A null relink means a plain reload from the stored link. A value for relink means the note
    /// moves to the given path and options.
    /// </summary>
    private void ReloadOne(NotesLink link, (string Path, WordNotesOptions Options)? relink,
        HostResult result)
    {
        string name = link.Name;
        // Options passed with a relink take the place of the stored options; a plain reload keeps
        // the stored ones.
        WordNotesOptions options = relink?.Options ?? link.Options;
        string path;
        StoredLink stored;
        if (relink is { } pick)
        {
            path = pick.Path;
            // A relink always builds a fresh stored link from the new path, relative to the
            // project's path.
            stored = _resolver.CreateLink(path, DocPath);
        }
        else
        {
            LinkResolution resolved = _resolver.Resolve(link.Link, DocPath);
            switch (resolved.Status)
            {
                case LinkStatus.FoundOnlyAtOriginalPath:
                    // The prompt is passed as a callback, so OriginalPaths settles whether to ask
                    // the user. If it refuses, the link is skipped before its document is read.
                    if (!OriginalPaths.Decide(() => ConfirmOriginalPath(name, resolved.Path!)))
                    {
                        result.Problem(name + ": skipped; the document is missing from this "
                            + "project's folder.");
                        return;
                    }
                    // The existing stored link is kept as it is, so the record still points at the
                    // original path rather than being rewritten.
                    stored = link.Link;
                    break;
                case LinkStatus.NotFound:
                    // A document that cannot be found stops this link before any read, and the
                    // message points the user to Relink.
                    result.Problem($"{name}: {Path.GetFileName(resolved.Path!)} was not found at "
                        + $"{resolved.Path}. Use Manage Links > Relink.");
                    return;
                default:
                    // Every other status rebuilds the stored link from the path that was found,
                    // relative to the project.
                    stored = _resolver.CreateLink(resolved.Path!, DocPath);
                    break;
            }
            path = resolved.Path!;
        }
        if (!Prepare(path, options, name, result, out SourceSnapshot? snapshot,
            out WordNotesPlan? plan))
        {
            return;
        }
        var blocked = EditGuard.Prepare(_doc, new[] { link.Note.Id },
            EditGuard.Describer(_doc));
        if (blocked.Count > 0)
        {
            foreach (string line in OwnershipReport.Lines(name, blocked))
            {
                result.Problem(line);
            }
            return;
        }
        using var guard = new Transaction(_doc, "Schedule Link: Reload " + name);
        var failures = Transactions.Quiet(guard);
        // The link object is changed before the commit, so its old values are kept here and put
        // back if the commit fails or a Revit problem is thrown.
        StoredLink oldLink = link.Link;
        WordNotesOptions oldOptions = link.Options;
        FileFingerprint oldFingerprint = link.Fingerprint;
        string oldName = link.Name;
        try
        {
            guard.Start();
            var overflow = new List<string>();
            // The new paragraphs replace the note's text in place, so the note keeps its element
            // id.
            NoteTexts.Apply(link.Note, plan!.Paragraphs, overflow);
            link.Link = stored;
            link.Options = options;
            link.Fingerprint = snapshot!.Fingerprint;
            // Only a relink takes the name from the new document; a plain reload keeps the name
            // the link already has.
            if (relink is not null)
            {
                link.Name = plan.Name;
            }
            // The record is written after every field has been updated, so the stored copy carries
            // the new link, options and fingerprint.
            WordNotesStorage.Write(link, AddinInfo.Version);
            if (guard.Commit() != TransactionStatus.Committed)
            {
                link.Link = oldLink;
                link.Options = oldOptions;
                link.Fingerprint = oldFingerprint;
                link.Name = oldName;
                string message = Transactions.NotCommitted(failures, name,
                    "Reload did not change the drawing");
                Log.Warn(message);
                result.Problem(message);
                return;
            }
            foreach (string line in overflow)
            {
                result.Problem(name + ": " + line);
            }
            // Passing the old and new fingerprints lets the report count whether the document had
            // changed, and a relink is counted as its own case.
            ReloadReport.Count(result, oldFingerprint, snapshot.Fingerprint, relink is not null);
            ReloadReport.NoteIfOpen(result, path, null, OpenNoteMemory.Session);
            Log.Info("Reloaded Word notes " + name + " from " + path);
        }
        catch (Exception ex) when (LinkService.IsRevitProblem(ex))
        {
            // A model failure rolls the change back, so don't change the
            // record either.
            if (guard.HasStarted() && !guard.HasEnded())
            {
                guard.RollBack();
            }
            // The in-memory record is put back to match the rolled-back model, then the exception
            // is rethrown so Guard logs it and reports it.
            link.Link = oldLink;
            link.Options = oldOptions;
            link.Fingerprint = oldFingerprint;
            link.Name = oldName;
            throw;
        }
    }

    /// <summary>
    /// Only exceptions that IsRevitProblem accepts are caught; any other exception leaves Guard and
    /// ends the caller's loop.
    /// </summary>
    private static void Guard(NotesLink link, HostResult result, Action action)
    {
        try
        {
            action();
        }
        catch (Exception ex) when (LinkService.IsRevitProblem(ex))
        {
            Log.Error("Word notes " + link.Name, ex);
            result.Problem(link.Name + ": " + ex.Message);
        }
    }

    /// <summary>
    /// Returns true only for a readable document with at least one note. On the exception paths
    /// both out values stay null, while an empty plan sets both of them and still returns false.
    /// </summary>
    internal static bool Prepare(string path, WordNotesOptions options, string name,
        HostResult result, out SourceSnapshot? snapshot, out WordNotesPlan? plan)
    {
        snapshot = null;
        plan = null;
        try
        {
            // Reads the document in up to three attempts, for a document that another program may
            // have open.
            snapshot = SourceSnapshot.Read(path, attempts: 3);
            using Stream text = snapshot.OpenStream();
            // The using declaration closes the stream when the try block exits, whether the read
            // succeeds or throws.
            var document = new Core.Word.WordNotesReader().Read(text,
                new Core.Word.WordReadOptions
                {
                    IncludeLinesAboveFirstNote = options.IncludeLinesAboveFirstNote,
                });
            plan = WordNotesPlan.From(document, path);
            if (plan.IsEmpty)
            {
                result.Problem(name + ": " + Path.GetFileName(path) + " has no notes to draw.");
                return false;
            }
            return true;
        }
        catch (FileNotFoundException)
        {
            // FileNotFoundException derives from IOException, so it must be caught before the
            // general I/O handler below; otherwise a missing file would be reported as one that
            // could not be opened.
            result.Problem(name + ": " + Path.GetFileName(path) + " was not found.");
        }
        catch (Core.Word.WordReadException ex)
        {
            result.Problem(name + ": " + Path.GetFileName(path)
                + " could not be read (" + ex.Message + ").");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only I/O and access failures are written to the log; a missing or unreadable
            // document is just reported.
            Log.Error("Reading " + path, ex);
            result.Problem(name + ": " + Path.GetFileName(path)
                + " could not be opened (" + ex.Message + ").");
        }
        // Reached only after one of the handled exceptions, and each of them has already added a
        // problem to the result.
        return false;
    }

    /// <summary>
    /// Shows the prompt over the Revit window and passes its nullable answer on to
    /// OriginalPaths.Decide, which makes the choice.
    /// </summary>
    private static string? ConfirmOriginalPath(string name, string path) =>
        OriginalPathPrompt.Ask(
            ThemedTaskDialog.RevitWindow(), "Word document", "project's", name, path);
}
