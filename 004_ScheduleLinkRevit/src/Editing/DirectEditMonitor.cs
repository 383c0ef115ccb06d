using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using ScheduleLink.Revit.Logic;
using ScheduleLink.Revit.Storage;
using ScheduleLink.Ui.Diagnostics;
using ScheduleLink.Ui.Windows;

namespace ScheduleLink.Revit.Editing;

/// <summary>
/// Watches the drawn tables and written notes for edits the user makes in Revit,
/// and treats each one as intent to change Excel or Word.
/// </summary>
/// <remarks>
/// A view's snapshot is taken when the view is activated and after anything this
/// add-in draws or writes. The rest of the time the add-in does not own Revit's
/// thread, so <see cref="Execute"/> is the only place the edit is acted on;
/// the handler only queues the change and raises the request.
///
/// Which drawn elements the link owns is matched against the ids it recorded when
/// it drew them and the link id stamped on them (<see cref="Schemas.Element"/>).
/// An element in the view that the link did not draw is left alone and is not
/// part of any snapshot.
/// </remarks>
public sealed class DirectEditMonitor : IExternalEventHandler, IDisposable
{
    private readonly ExternalEvent _event;
    private bool _disposed;
    private readonly List<(Document Document, ChangeTracker Link)> _trackers = new();
    private readonly ConcurrentQueue<Batch> _pending = new();

    /// <summary>
    /// Reload and sync mark a tracker as receiving another user's work between their start and end
    /// events; the handlers below consult this gate before treating any change as the user's own.
    /// </summary>
    private readonly WorksharingGate _worksharing = new(null);

    /// <summary>
    /// Creates the handler.
    /// </summary>
    public DirectEditMonitor()
    {
        _event = ExternalEvent.Create(this);
    }

    /// <summary>Starts watching.</summary>
    public void Attach(UIControlledApplication app)
    {
        app.ViewActivated += OnViewActivated;
        app.ControlledApplication.DocumentChanged += OnDocumentChanged;
        app.ControlledApplication.DocumentClosing += OnDocumentClosing;
        app.ControlledApplication.DocumentReloadingLatest += OnReloadingLatest;
        app.ControlledApplication.DocumentReloadedLatest += OnReloadedLatest;
        app.ControlledApplication.DocumentSynchronizingWithCentral += OnSynchronizing;
        app.ControlledApplication.DocumentSynchronizedWithCentral += OnSynchronized;
    }

    /// <summary>Stops watching.</summary>
    public void Detach(UIControlledApplication app)
    {
        app.ViewActivated -= OnViewActivated;
        app.ControlledApplication.DocumentChanged -= OnDocumentChanged;
        app.ControlledApplication.DocumentClosing -= OnDocumentClosing;
        app.ControlledApplication.DocumentReloadingLatest -= OnReloadingLatest;
        app.ControlledApplication.DocumentReloadedLatest -= OnReloadedLatest;
        app.ControlledApplication.DocumentSynchronizingWithCentral -= OnSynchronizing;
        app.ControlledApplication.DocumentSynchronizedWithCentral -= OnSynchronized;
    }

    public string GetName() => "Schedule Link direct edit";

    // -- Snapshots --------------------------------------------------------

    /// <summary>
    /// Records what the active view holds.
    /// </summary>
    private void OnViewActivated(object? sender, ViewActivatedEventArgs e)
    {
        try
        {
            var doc = e.Document;
            if (doc is null || doc.IsFamilyDocument || doc.IsReadOnly || doc.IsLinked) return;

            Snapshot(doc, e.CurrentActiveView);
        }
        catch (Exception ex)
        {
            Log.Error("ViewActivated (direct edit)", ex);
        }
    }

    /// <summary>Work another user makes in this model arrives in a reload or a sync, each announcing itself before it starts and again when it has finished.</summary>
    private void OnReloadingLatest(object? sender, DocumentReloadingLatestEventArgs e)
        => WorksharingStarts(e.Document, "Reload Latest");

    /// <inheritdoc cref="OnReloadingLatest"/>
    private void OnReloadedLatest(object? sender, DocumentReloadedLatestEventArgs e)
        => WorksharingEnds(e.Document, "Reload Latest");

    /// <inheritdoc cref="OnReloadingLatest"/>
    private void OnSynchronizing(object? sender, DocumentSynchronizingWithCentralEventArgs e)
        => WorksharingStarts(e.Document, "Synchronize with Central");

    /// <inheritdoc cref="OnReloadingLatest"/>
    private void OnSynchronized(object? sender, DocumentSynchronizedWithCentralEventArgs e)
        => WorksharingEnds(e.Document, "Synchronize with Central");

    private void WorksharingStarts(Document? doc, string what)
    {
        try
        {
            if (doc is null) return;
            // A tracker is created here when none exists yet, so a sync that starts before any
            // view was activated still has something to mark. Without it, the matching end event
            // would have nothing to clear.
            _worksharing.Begin(Find(doc) ?? Add(doc));
        }
        catch (Exception ex)
        {
            Log.Error($"{what} start (direct edit)", ex);
        }
    }

    private void WorksharingEnds(Document? doc, string what)
    {
        try
        {
            if (doc is null) return;
            // End must run before the re-snapshot below. Otherwise the tracker would still count
            // as foreign while its new baseline is taken.
            var tracker = Find(doc) ?? Add(doc);
            _worksharing.End(tracker);

            // The snapshot was taken before their changes arrived.
            if (tracker.ViewId is { } id && doc.GetElement(Ids.From(id)) is View view)
                Snapshot(doc, view);
        }
        catch (Exception ex)
        {
            Log.Error($"{what} end (direct edit)", ex);
        }
    }

    /// <summary>
    /// The model goes away with its snapshot.
    /// </summary>
    private void OnDocumentClosing(object? sender, DocumentClosingEventArgs e)
    {
        try
        {
            // The gate is told to forget each tracker before the tracker is dropped. Otherwise an
            // entry for a closed model would stay in the gate.
            foreach (var t in _trackers.Where(t => t.Document.Equals(e.Document)))
                _worksharing.Forget(t.Link);
            _trackers.RemoveAll(t => t.Document.Equals(e.Document));
        }
        catch (Exception ex)
        {
            Log.Error("DocumentClosing (direct edit)", ex);
        }
    }

    private void Snapshot(Document? doc, View? view)
    {
        // Every snapshot replaces the tracker for this document. A document seen for the first
        // time gets an empty tracker.
        var link = Find(doc!) ?? Add(doc!);

        // With no view, or a template, nothing is compared, so the baseline is emptied rather than
        // left holding an earlier view.
        if (view is null || view.IsTemplate)
        {
            link.Clear();
            return;
        }

        var items = new List<TrackedElement>();

        // A drafting view holds at most one link. A sheet gathers every linked drafting view
        // placed on it, plus the links stored on the sheet itself.
        if (view is ViewDrafting drafting && LinkStorage.Read(drafting) is { } viewLink)
        {
            AddDrawn(doc!, viewLink, items);
        }
        else if (view is ViewSheet sheet)
        {
            foreach (var vpId in sheet.GetAllViewports())
            {
                var vp = doc!.GetElement(vpId) as Viewport;
                if (vp is null) continue;
                var d = doc!.GetElement(vp.ViewId) as ViewDrafting;
                if (d is null) continue;
                var l = LinkStorage.Read(d);
                if (l is not null) AddDrawn(doc!, l, items);
            }

            foreach (var l in LinkStorage.OnSheet(doc!, sheet)) AddDrawn(doc!, l, items);
        }

        // Word-source text. The document-level flag lets an ordinary drafting view cost
        // nothing: one filter pass the first time, a boolean read afterwards.
        if (link.DocumentHasWordNotes is null)
        {
            link.DocumentHasWordNotes = new FilteredElementCollector(doc!)
                .OfClass(typeof(TextNote))
                .WherePasses(new ExtensibleStorageFilter(WordNotesStorage.NotesSchemaGuid))
                .Any();
        }

        if (link.DocumentHasWordNotes == true)
            foreach (var note in new FilteredElementCollector(doc!, view.Id)
                .OfClass(typeof(TextNote))
                .WherePasses(new ExtensibleStorageFilter(WordNotesStorage.NotesSchemaGuid))
                .Cast<TextNote>())
            {
                var n = WordNotesStorage.Read(note);
                if (n is not null)
                    items.Add(new(Ids.Of(note.Id), TrackedKind.WordNotes, n.LinkId, string.Empty,
                        note.Text, note.Coord.X, note.Coord.Y)
                    {
                        Formatted = Formatted(note),
                    });
            }

        // Reset makes these items the whole baseline for this view. An element missing from the
        // list is not compared again until the next snapshot.
        link.Reset(Ids.Of(view.Id), items);
    }

    /// <summary>The note's formatting, or none when it cannot be read.</summary>
    /// <remarks>
    /// Reading it can fail, and a failure of that kind must cost only the comparison.
    /// </remarks>
    private static FormattedText? Formatted(TextNote note)
    {
        try { return note.GetFormattedText(); }
        catch (Exception ex) when (ex is Autodesk.Revit.Exceptions.ApplicationException
                                        or InvalidOperationException)
        {
            return null;
        }
    }

    private static void AddDrawn(Document doc, ViewLink link, List<TrackedElement> items)
    {
        // The recorded ids go into a set, so the check for each collected element costs a lookup
        // instead of a scan.
        var owned = new HashSet<ElementId>(link.Drawn);

        // An element counts as drawn by this link only when its id was recorded
        // and its stamp carries the link's id.
        var schema = Schemas.Element;

        foreach (var el in new FilteredElementCollector(doc, link.View.Id)
            .WherePasses(new ExtensibleStorageFilter(Schemas.ElementSchemaGuid)))
        {
            // The recorded-id test runs before the stamp is read. An element copied with its
            // stamp, but never recorded, is skipped cheaply.
            if (!owned.Contains(el.Id)) continue;
            var entity = el.GetEntity(schema);
            if (entity is null || !entity.IsValid() ||
                entity.Get<Guid>("LinkId") != link.LinkId) continue;
            var cell = entity.Get<string>("Cell") ?? string.Empty;
            if (el is TextNote note)
            {
                items.Add(new(Ids.Of(note.Id), TrackedKind.Cell, link.LinkId, cell,
                    note.Text, note.Coord.X, note.Coord.Y)
                {
                    Formatted = Formatted(note),
                });
            }
            else if (el is CurveElement line && Ids.IsVertical(line, out var x))
                items.Add(new(Ids.Of(line.Id), TrackedKind.BorderLine, link.LinkId, string.Empty,
                    string.Empty, x, 0));
        }
    }

    private ChangeTracker? Find(Document doc)
    {
        foreach (var (d, link) in _trackers)
            if (d.Equals(doc)) return link;
        return null;
    }

    private ChangeTracker Add(Document doc)
    {
        var link = new ChangeTracker();
        _trackers.Add((doc, link));
        return link;
    }

    // -- Change handler -----------------------------------------------------

    /// <summary>
    /// Records edits as they arrive. Anything that cannot be clearly told apart from
    /// an update by this add-in is deliberately ignored.
    /// </summary>
    private void OnDocumentChanged(object? sender, DocumentChangedEventArgs e)
    {
        try
        {
            var doc = e.GetDocument();
            if (doc is null) return;

            var link = Find(doc);
            if (link is null) return;

            // A new text note may be a Word note, so the document-level answer
            // is asked again at the next snapshot.
            if (e.GetAddedElementIds(new ElementClassFilter(typeof(TextNote))).Count > 0)
                link.DocumentHasWordNotes = null;

            // With no tracked view there is no baseline to compare against.
            if (link.ViewId is null) return;

            // This add-in's own writes, and undo and redo, are not edits the user
            // made here; they only refresh the snapshot.
            if (ChangeTracker.IsOwnTransaction(e.GetTransactionNames()) ||
                e.Operation != UndoOperation.TransactionCommitted)
            {
                if (doc.GetElement(Ids.From(link.ViewId.Value)) is View v) Snapshot(doc, v);
                return;
            }

            // An empty baseline means this view has nothing the link drew, so no edit can be
            // matched.
            if (link.Count == 0) return;

            var names = e.GetTransactionNames();
            var foreign = _worksharing.IsForeign(link);

            // A change with no transaction name cannot be told apart from a teammate's work. It is
            // treated the same way and only refreshes the baseline.
            if (foreign || ChangeTracker.IsUnnamedChange(names))
            {
                if (!foreign)
                    Log.Info("Direct edit: a change with no transaction name was treated as "
                        + "another user's work (fallback); the snapshot was refreshed.");

                // Another user's work becomes the new baseline.
                if (doc.GetElement(Ids.From(link.ViewId.Value)) is View fv) Snapshot(doc, fv);
                return;
            }

            // Deleted ids leave the baseline first. A later comparison then never refers to an
            // element that no longer exists.
            foreach (var id in e.GetDeletedElementIds())
                link.Forget(Ids.Of(id));

            var changes = new List<DirectChange>();

            foreach (var id in e.GetModifiedElementIds())
            {
                var key = Ids.Of(id);
                if (!link.Contains(key)) continue;

                var el = doc.GetElement(id);
                DirectChange? found = null;

                if (el is TextNote note)
                {
                    found = link.TextChanged(key, note.Text);

                    // Keep the note's formatting with its new contents for the next comparison.
                    if (found is not null) link.Get(key)!.Formatted = Formatted(note);
                }
                else if (el is CurveElement line)
                {
                    // The first argument is the new X, or 0 when the line is no longer vertical.
                    // The second argument reports whether it still is vertical, so a line tilted
                    // off vertical is not taken as a plain move.
                    found = link.LineMoved(key, Ids.IsVertical(line, out var x) ? x : 0,
                        Ids.IsVertical(line, out _));
                }

                if (found is not null) changes.Add(found);
            }

            if (changes.Count == 0) return;

            // Changes that ChangeTracker.IsRigidMove accepts produce no batch and no prompt.
            if (ChangeTracker.IsRigidMove(changes)) return;

            // The document is not writable from inside this handler, so the rest of
            // the work is deferred to the external event. The view is read at that
            // point rather than here.
            _pending.Enqueue(new(doc, changes));
            _event.Raise();
        }
        catch (Exception ex)
        {
            Log.Error("DocumentChanged (direct edit)", ex);
        }
    }

    // -- External event and idle work ---------------------------------------

    /// <summary>
    /// Prompts for and applies whatever was queued. Runs on the Revit thread.
    /// </summary>
    public void Execute(UIApplication app)
    {
        // A single Raise can serve several queued batches, so the queue is drained completely on
        // each call.
        while (_pending.TryDequeue(out var batch))
        {
            try { Handle(app, batch); }
            catch (Exception ex) { Log.Error("Direct edit", ex); }
            finally
            {
                // The next change arrives relative to what is actually in the file,
                // which is the point reached by whatever was just finished.
                try
                {
                    var open = app.ActiveUIDocument;
                    if (open is not null && open.Document.Equals(batch.Document))
                        Snapshot(batch.Document, open.ActiveView);
                }
                catch (Exception ex)
                {
                    Log.Error("Direct edit snapshot", ex);
                }
            }
        }
    }

    private void Handle(UIApplication app, Batch batch)
    {
        var doc = batch.Document;
        // By the time the event runs, the document may have been closed or become read-only.
        if (!doc.IsValidObject || doc.IsReadOnly) return;

        // Changes whose element has since disappeared, or that map to no table or notes target,
        // are dropped here.
        var matched = batch.Changes
            .Select(c => (Change: c, Target: doc.GetElement(Ids.From(c.Element.Id)) is { } el
                ? RevitEdits.TargetOf(doc, el) : null))
            .Where(t => t.Target is not null)
            .Select(t => (t.Change, Target: t.Target!))
            .ToList();
        if (matched.Count == 0) return;

        // Only act on the model in front. A second model open at the same time
        // is left where it is.
        var active = app.ActiveUIDocument?.Document;
        // A batch for a model that is not in front is discarded, not kept for later.
        if (active is null || !active.Equals(doc)) return;

        // Nothing is done while another user's work is arriving.
        var established = Find(doc);
        // Work that begins arriving between queuing and running also cancels the batch.
        if (established is not null && _worksharing.IsForeign(established)) return;

        // The first matched change alone decides the wording passed to the licence check.
        var headline = matched[0].Change;
        var noun = headline.IsBorderMove ? "Column Width"
            : matched[0].Target.Notes is not null ? "Edit Notes" : "Edit Cell";

        var verdict = Ui.Licensing.License.Current.Check(
            Ui.Licensing.LicenseCheckPoint.Command, noun);
        if (!verdict.Allowed)
        {
            ThemedTaskDialog.Show(Ui.Hosting.PopupTexts.EditNotLicensed(verdict.Message));
            // Several changes can belong to one target. Grouping by target name restores each
            // target once.
            foreach (var m in matched.GroupBy(m => m.Target.Name).Select(g => g.First()))
                RevitEdits.Restore(doc, m.Target, m.Change);
            return;
        }

        ResultNotice.ShowLicenseNotice(app.MainWindowHandle, verdict.Notice);

        if (matched.Count > 1)
        {
            var names = string.Join(", ", matched.Select(m => m.Target.Name).Distinct());
            var dialog = new ThemedTaskDialog(
                Ui.Hosting.PopupTexts.SeveralDirectEdits(matched.Count, names))
            {
                AllowCancellation = true,
            };
            dialog.AddCommandLink(TaskDialogCommandLinkId.CommandLink1, "Put them back now", "Redraw from Excel and Word.");
            dialog.AddCommandLink(TaskDialogCommandLinkId.CommandLink2, "Keep them for now", "They are replaced at the next Reload.");
            dialog.DefaultButton = TaskDialogResult.CommandLink1;

            var choice = dialog.Show();

            // Unless they are kept, every edited table is put back.
            if (choice != TaskDialogResult.CommandLink2)
                foreach (var m in matched.GroupBy(m => m.Target.Name).Select(g => g.First()))
                    RevitEdits.Restore(doc, m.Target, m.Change);
            return;
        }

        var (change, target) = matched[0];

        var outcome = change.IsBorderMove
            ? RevitEdits.ColumnWidth(app, doc, target, change.OldX, change.NewX!.Value)
            : RevitEdits.Edit(app, doc, target, DirectTyped(change), change);

        // Any outcome other than EditEnd.Written puts the drawn table or notes back.
        if (outcome != EditEnd.Written) RevitEdits.Restore(doc, target, change);
    }

    /// <summary>
    /// The value the user's keyboard is taken to have given the cell.
    /// </summary>
    /// <remarks>
    /// When the cell holds several lines, the edited line is put back among the
    /// others to make up the whole value.
    /// </remarks>
    private static string? DirectTyped(DirectChange change)
        => change.CellLines.Count <= 1
            ? ScheduleLink.Ui.Editing.DirectEditText.CellValue(change.NewText)
            : Ui.Editing.DirectEditText.CellFromLines(
                change.CellLines.Select(Ui.Editing.DirectEditText.CellValue).ToList(),
                change.LineIndex, change.NewText ?? string.Empty);

    /// <summary>Releases the external event.</summary>
    public void Dispose()
    {
        // Dispose can be called more than once. Only the first call releases the event.
        if (_disposed) return;
        _disposed = true;
        _event.Dispose();
    }

    private sealed class Batch(Document document, IReadOnlyList<DirectChange> changes)
    {
        public Document Document { get; } = document;
        public IReadOnlyList<DirectChange> Changes { get; } = changes;
    }
}
