using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using ScheduleLink.Core.Excel;
using ScheduleLink.Core.Links;
using ScheduleLink.Revit.Drawing;
using ScheduleLink.Revit.Logic;
using ScheduleLink.Revit.Storage;
using ScheduleLink.Revit.Worksharing;
using ScheduleLink.Ui.Drawing;
using ScheduleLink.Ui.Hosting;
using ScheduleLink.Ui.Links;
using ScheduleLink.Ui.Windows;
using Log = ScheduleLink.Ui.Diagnostics.Log;

namespace ScheduleLink.Revit.Linking;

// Schedule Link: a live link is a schedule drawn in a drafting view or on a sheet, plus the
// settings and source path needed to draw it again.
public sealed class LinkService
{
    private readonly Document _doc;
    private readonly LinkPathResolver _resolver = new();
    private readonly WorkbookReader _reader = new();
    private readonly DrawingPlanBuilder _builder = new(measurerFor: FontSupport.MeasurerFor);

    public LinkService(Document doc) => _doc = doc;

    // Whether a workbook found only at its original path may be used. Shared across the
    // selection of one command so that asking once answers for all of them.
    public OriginalPathChoice OriginalPaths { get; set; } = new OriginalPathChoice();

    private string DocPath => HostPaths.For(_doc);

    // Returns the first view created so the host can open it.
    public ViewDrafting? Link(LinkRequest request, HostResult result)
    {
        var fileName = Path.GetFileName(request.Path);
        if (!Prepare(request.Path, request.Options, fileName, result, out var snapshot, out var pieces))
        {
            return null;
        }

        var textTypes = new TextTypes(_doc);
        var lineStyles = new LineStyles(_doc);

        // Every view of one schedule carries this group, so Reload and Manage Links can bring the
        // whole set back together however they find it.
        var group = request.Options.Split.IsActive ? Guid.NewGuid().ToString("N") : string.Empty;

        using var transaction = new Transaction(_doc, "Schedule Link: Link " + pieces[0].Plan.Name);
        // The capture is what lets NotCommitted explain why Revit refused the commit.
        var capture = Transactions.Quiet(transaction);
        try
        {
            transaction.Start();

            // The path is recorded once and shared by every part, so all parts of a split schedule
            // point at the same source.
            var stored = _resolver.CreateLink(request.Path, DocPath);
            ViewDrafting? first = null;
            foreach (var piece in pieces)
            {
                var view = DraftingViews.Create(_doc, piece.Plan.Name, request.Path);
                var linkId = Guid.NewGuid();
                var drawn = new TableDrawer(_doc, textTypes, lineStyles).Draw(view, piece.Plan, linkId);

                var link = new ViewLink(view, linkId, stored,
                                        PieceOptions(request.Options, group, piece.Index),
                                        snapshot.Fingerprint, drawn);
                LinkStorage.Write(link, AddinInfo.Version);
                // Only the first part's view is returned for the host to open; later parts are
                // left closed.
                first ??= view;
            }

            if (transaction.Commit() != TransactionStatus.Committed)
            {
                var failureMessage = Transactions.NotCommitted(capture, fileName, "Link did not change the model");
                Log.Warn(failureMessage);
                result.Problem(failureMessage);
                return null;
            }

            // Line styles that could not be created, reported once however many tables needed them.
            foreach (var problem in lineStyles.Problems.Distinct())
            {
                result.Problem(problem);
            }

            result.Succeeded++;

            if (pieces.Count > 1)
            {
                // Only the first part goes on a sheet; say so, since the others might otherwise
                // look as if something went wrong.
                result.Note($"{pieces[0].Plan.Name[..pieces[0].Plan.Name.LastIndexOf(" PART ", StringComparison.Ordinal)]}: " +
                            $"{pieces.Count} parts were created, each in its own drafting view. " +
                            "Only part 1 is placed on a sheet; place the others where you want them.");
            }

            Log.Info($"Linked {request.Path} [{request.Options.SheetName}] as {pieces.Count} view(s), " +
                     $"first {first?.Name}");
            return first;
        }
        catch (Exception ex) when (IsRevitProblem(ex))
        {
            if (transaction.HasStarted() && !transaction.HasEnded())
            {
                transaction.RollBack();
            }

            Log.Error("Link " + request.Path, ex);
            result.Problem(fileName + ": " + ex.Message);
        }

        return null;
    }

    // The sheet link: draws the table straight onto a sheet, down from the picked top-left
    // corner. Returns the block's height.
    public double? LinkOnSheet(LinkRequest request, ViewSheet sheet, XYZ topLeft, HostResult result)
    {
        var fileName = Path.GetFileName(request.Path);
        if (!Prepare(request.Path, request.Options, fileName, result, out var snapshot, out var pieces))
        {
            return null;
        }

        var textTypes = new TextTypes(_doc);
        var lineStyles = new LineStyles(_doc);

        // A split table is drawn as one block from the point the user picked; each part is
        // placed at its own offset from that point.
        var group = request.Options.Split.IsActive ? Guid.NewGuid().ToString("N") : string.Empty;
        // Worked out before the transaction, one offset per piece, in the same order as pieces.
        var offsets = SplitPlacement.Offsets(pieces, SheetTables.SplitGapInches);

        using var transaction = new Transaction(_doc, "Schedule Link: Link " + pieces[0].Plan.Name);
        var capture = Transactions.Quiet(transaction);
        try
        {
            transaction.Start();

            var stored = _resolver.CreateLink(request.Path, DocPath);
            List<string> problems = [];

            for (var i = 0; i < pieces.Count; i++)
            {
                var piece = pieces[i];
                var (offsetX, offsetY) = offsets[i];
                // Each part is placed relative to the picked corner, so a later Reload can work
                // the corner back out from any part.
                var planted = SheetTables.Offset((topLeft.X, topLeft.Y), offsetX, offsetY);

                DrawOnSheet(sheet, piece.Plan, piece.Plan.Name, planted, stored,
                            PieceOptions(request.Options, group, piece.Index),
                            snapshot.Fingerprint, textTypes, lineStyles, problems);
            }

            if (transaction.Commit() != TransactionStatus.Committed)
            {
                var failureMessage = Transactions.NotCommitted(capture, fileName, "Link did not change the model");
                Log.Warn(failureMessage);
                result.Problem(failureMessage);
                return null;
            }

            // Drawer problems come first and line-style problems after, with repeats dropped.
            foreach (var problem in problems.Concat(lineStyles.Problems).Distinct())
            {
                result.Problem(problem);
            }

            result.Succeeded++;

            if (pieces.Count > 1)
            {
                result.Note($"{SplitNames.BaseName(pieces[0].Plan.Name)}: " +
                            $"{pieces.Count} parts were drawn on the sheet, row parts one under the other " +
                            "and column parts side by side.");
            }

            Log.Info($"Linked {request.Path} [{request.Options.SheetName}] on sheet {sheet.SheetNumber} " +
                     $"as {pieces.Count} table(s)");
            // The height of the whole block of parts, not just part 1, so the host can place
            // anything that follows beneath it.
            return SplitPlacement.TotalHeight(pieces, SheetTables.SplitGapInches);
        }
        catch (Exception ex) when (IsRevitProblem(ex))
        {
            if (transaction.HasStarted() && !transaction.HasEnded())
            {
                transaction.RollBack();
            }

            Log.Error("Link on sheet " + request.Path, ex);
            result.Problem(fileName + ": " + ex.Message);
            return null;
        }
    }

    // Draws one piece's plan on a sheet, at a corner, and records the link on a new holder. The
    // corner is given explicitly rather than read back from what was drawn, so the block
    // is exactly where the user asked for it.
    private ViewLink DrawOnSheet(
        ViewSheet sheet, DrawingPlan plan, string name, (double X, double Y) corner,
        StoredLink stored, LinkOptions options, FileFingerprint fingerprint,
        TextTypes textTypes, LineStyles lineStyles, List<string> problems)
    {
        // A table on a sheet has no view of its own, so its link record lives on a new holder
        // element.
        var holder = DataStorage.Create(_doc);
        var linkId = Guid.NewGuid();
        var drawer = new TableDrawer(_doc, textTypes, lineStyles);
        var ids = drawer.Draw(sheet, plan, linkId, new XYZ(corner.X, corner.Y, 0));

        problems.AddRange(drawer.Problems.Select(p => name + ": " + p));

        // The anchor is one drawn element plus its offset from the corner, so the corner can be
        // found again after the table is moved.
        var (anchorId, offsetX, offsetY) = LinkStorage.Anchor(_doc, ids);
        var view = new ViewLink(holder, sheet, name,
            new SheetTablePlace(corner.X, corner.Y, offsetX, offsetY),
            anchorId, linkId, stored, options, fingerprint, ids);
        LinkStorage.Write(view, AddinInfo.Version);
        return view;
    }

    // Everything about one Arrange selection that can be settled without the model, done
    // before the single transaction so a workbook that cannot be read, or a path the user
    // declines, costs nothing. Returns null when the table should be left out.
    public PreparedTable? PrepareTable(string name, StoredLink link, LinkOptions options,
        HostResult result)
    {
        // Resolving reads only the stored record and the disk; the model is not changed here.
        var resolved = _resolver.Resolve(link, DocPath);
        StoredLink stored;
        switch (resolved.Status)
        {
            case LinkStatus.FoundOnlyAtOriginalPath:
                if (!OriginalPaths.Decide(() => ConfirmOriginalPath(name, resolved.Path)))
                {
                    result.Problem(name + ": skipped; the workbook is missing from this project's folder.");
                    return null;
                }

                // Keep exactly what was stored, like Reload does.
                stored = link;
                break;
            case LinkStatus.NotFound:
                result.Problem(
                    $"{name}: {Path.GetFileName(resolved.Path)} was not found at {resolved.Path}. " +
                    "Use Manage Links > Relink.");
                return null;
            default:
                // A link that resolved normally is written out again from its resolved path
                // relative to this document.
                stored = _resolver.CreateLink(resolved.Path, DocPath);
                break;
        }

        if (!Prepare(resolved.Path, options, name, result, out var snapshot, out var pieces))
        {
            return null;
        }

        // A part whose number is beyond the new piece count is not found, which drops it here.
        var piece = options.IsPiece
            ? pieces.FirstOrDefault(p => p.Index == options.SplitPart)   // gone if the count shrank
            : pieces[0];
        // A part already marked stale is also left out, even when its number is still in range.
        if (piece is null || options.SplitStale)
        {
            result.Problem(name +
                ": this part of the split schedule is no longer needed, so it is not drawn.");
            return null;
        }

        return new PreparedTable(name, piece.Plan, snapshot.Fingerprint, stored, options);
    }

    // Draws one prepared table on the sheet at a corner and records it. Runs inside the
    // host's arrange transaction, so one undo removes the whole selection.
    public ViewLink DrawPrepared(
        DataStorage holder, Guid linkId, PreparedTable table, ViewSheet sheet,
        (double X, double Y) corner, TextTypes textTypes, LineStyles lineStyles, HostResult result)
    {
        var drawer = new TableDrawer(_doc, textTypes, lineStyles);
        var ids = drawer.Draw(sheet, table.Plan, linkId, new XYZ(corner.X, corner.Y, 0));

        // Anything the drawer could not handle, under this table's name.
        foreach (var problem in drawer.Problems)
        {
            result.Problem(table.Name + ": " + problem);
        }

        var (anchorId, offsetX, offsetY) = LinkStorage.Anchor(_doc, ids);
        var view = new ViewLink(holder, sheet, table.Name,
            new SheetTablePlace(corner.X, corner.Y, offsetX, offsetY),
            anchorId, linkId, table.Stored, table.Options, table.Fingerprint, ids);
        LinkStorage.Write(view, AddinInfo.Version);
        return view;
    }

    // Take off: delete the drawn table and keep the Excel link record on its holder as a table
    // that is on no sheet. The caller tells the user what to do next.
    //
    // The deletion goes through the same group and cascade checks as Reload.
    public bool TakeOff(ViewLink link, HostResult result)
    {
        // Only a sheet table has a DataStorage holder; a drafting-view link cannot be taken off
        // this way and is refused.
        if (link.Holder is not DataStorage holder)
        {
            return false;
        }

        var drawn = LinkStorage.OwnedElements(_doc, link);
        // An empty drawing is allowed through so a table whose drawn elements are already gone can
        // still be taken off.
        if (drawn.Count > 0 && !DeleteOwnedOnly(drawn, link.LinkId, link.Name, result))
        {
            return false;
        }

        // Reuses the same holder and link id, so the record survives the take-off unchanged apart
        // from being unplaced.
        LinkStorage.WriteUnplaced(holder, link.LinkId, link.Name, link.Link,
                                  link.Options, link.Fingerprint, AddinInfo.Version);
        return true;
    }

    // Relink of a taken-off table: nothing is drawn, so only the holder's record of its source
    // changes, once the workbook has been read and the holder is free to edit.
    // The table STAYS taken off; drawing it again is the user's next step, through Arrange
    // on Sheet, and the message says as much.
    public HostResult RelinkUnplaced(UnplacedTable table, string newPath, LinkOptions options)
    {
        var result = new HostResult();
        var name = table.Name;

        if (table.Options.IsPiece)
        {
            // A part only makes sense together with the rest of its schedule, which is balanced
            // as a whole when the schedule is drawn.
            result.Problem($"{name}: a part of a split schedule that is on no sheet cannot be " +
                           "relinked on its own. Place it with Arrange on Sheet first.");
            return result;
        }

        // Checked before reading the workbook, so a holder someone else owns costs no file read.
        var blocked = EditGuard.Prepare(
            _doc, new List<ElementId> { table.Holder.Id }, EditGuard.Describer(_doc));
        if (blocked.Count > 0)
        {
            foreach (var line in OwnershipReport.Lines(name, blocked))
            {
                result.Problem(line);
            }

            return result;
        }

        // The workbook is read only to check it and take its fingerprint; the pieces are not used
        // because nothing is drawn.
        if (!Prepare(newPath, options, name, result, out var snapshot, out _))
        {
            return result;
        }

        using var transaction = new Transaction(_doc, "Schedule Link: Relink " + name);
        var capture = Transactions.Quiet(transaction);
        transaction.Start();

        LinkStorage.WriteUnplaced(table.Holder, table.LinkId, name,
                                  _resolver.CreateLink(newPath, DocPath),
                                  options, snapshot.Fingerprint, AddinInfo.Version);

        if (transaction.Commit() == TransactionStatus.Committed)
        {
            result.Succeeded++;
            result.Note($"{name}: relinked. It is on no sheet; Arrange on Sheet draws it " +
                        "where it goes.");
        }
        else
        {
            result.Problem(Transactions.NotCommitted(capture, name, "Link did not change the model"));
        }

        return result;
    }

    // Unlink of taken-off tables, which is plain holder deletion: they are not drawn anywhere,
    // so there is no cascade to check. The edit guard still applies - deleting a holder
    // someone else owns is no more acceptable than deleting their drawn table.
    public HostResult UnlinkUnplaced(IEnumerable<UnplacedTable> tables)
    {
        var result = new HostResult();
        var describe = EditGuard.Describer(_doc);
        var allowed = new List<UnplacedTable>();

        // Each table is checked on its own, so a blocked table is reported and the rest are still
        // unlinked together.
        foreach (var table in tables)
        {
            var blocked = EditGuard.Prepare(
                _doc, new List<ElementId> { table.Holder.Id }, describe);
            if (blocked.Count > 0)
            {
                foreach (var line in OwnershipReport.Lines(table.Name, blocked))
                {
                    result.Problem(line);
                }

                continue;
            }

            allowed.Add(table);
        }

        if (allowed.Count == 0)
        {
            return result;
        }

        using var transaction = new Transaction(_doc, "Schedule Link: Unlink");
        var capture = Transactions.Quiet(transaction);
        transaction.Start();

        foreach (var table in allowed)
        {
            // Deleting the holder removes the whole record; nothing is drawn, so there is nothing
            // to cascade.
            _doc.Delete(table.Holder.Id);
        }

        if (transaction.Commit() == TransactionStatus.Committed)
        {
            // Counted only on commit, and then all allowed tables count as one batch.
            result.Succeeded += allowed.Count;
        }
        else
        {
            result.Problem(Transactions.NotCommitted(capture, "Unlink", "Link did not change the model"));
        }

        return result;
    }

    // Arrange on Sheet for a workbook with no sheet open (or a sheet that is gone): the same
    // read and build as a drafting-view link, but each result is written as a taken-off holder
    // in ONE transaction, so a three-sheet pick is one undo. Returns the holders in piece
    // order - one per part - or an empty list when the link was not made, with the reason in
    // the result already.
    public IReadOnlyList<DataStorage> LinkUnplaced(LinkRequest request, HostResult result)
    {
        var fileName = Path.GetFileName(request.Path);
        List<DataStorage> holders = [];
        if (!Prepare(request.Path, request.Options, fileName, result, out var snapshot,
                     out var pieces))
        {
            return holders;
        }

        var group = request.Options.Split.IsActive ? Guid.NewGuid().ToString("N") : string.Empty;

        using var transaction = new Transaction(_doc, "Schedule Link: Link " + pieces[0].Plan.Name);
        var capture = Transactions.Quiet(transaction);
        try
        {
            transaction.Start();

            var stored = _resolver.CreateLink(request.Path, DocPath);
            foreach (var piece in pieces)
            {
                // Each part gets its own holder and link id but shares the group, so Arrange can
                // place them together later.
                var holder = DataStorage.Create(_doc);
                LinkStorage.WriteUnplaced(holder, Guid.NewGuid(), piece.Plan.Name, stored,
                                          PieceOptions(request.Options, group, piece.Index),
                                          snapshot.Fingerprint, AddinInfo.Version);
                holders.Add(holder);
            }

            if (transaction.Commit() != TransactionStatus.Committed)
            {
                result.Problem(Transactions.NotCommitted(capture, fileName,
                    "Link did not change the model"));
                // Cleared on failure, so an empty list always means no link was made.
                holders.Clear();
            }
            else
            {
                result.Succeeded++;
            }
        }
        catch (Exception ex) when (IsRevitProblem(ex))
        {
            if (transaction.HasStarted() && !transaction.HasEnded())
            {
                transaction.RollBack();
            }

            Log.Error("Link for Arrange " + request.Path, ex);
            result.Problem(fileName + ": " + ex.Message);
            holders.Clear();
        }

        return holders;
    }

    // A copy of the options marked as one part of a split group; a table that is not split
    // gets no group and part 0.
    private static LinkOptions PieceOptions(LinkOptions options, string group, int part)
    {
        var copy = options.Clone();
        copy.SplitGroup = group;
        // A non-empty group means split; then the piece index is kept as the part number.
        copy.SplitPart = group.Length > 0 ? part : 0;
        // A fresh copy always starts as needed; only reconciliation may mark a part stale.
        copy.SplitStale = false;
        return copy;
    }

    // Read each workbook and redraw in place: the old table is removed and a new one is drawn
    // where it was.
    //
    // Every failure mode reports through HostResult and keeps going, so one broken link cannot
    // stop a schedule of fifty from being refreshed.
    public HostResult Reload(IEnumerable<ViewLink> links)
    {
        var result = new HostResult();

        var viewports = ViewportsByView();
        var textTypes = new TextTypes(_doc);
        var lineStyles = new LineStyles(_doc);

        // Every stored link in the model, read once for the whole run, so a split schedule can
        // find all of its parts.
        var stored = LinkStorage.ReadAll(_doc);

        HashSet<string> drawn = new(StringComparer.Ordinal);
        foreach (var link in links)
        {
            try
            {
                if (link.Options.IsPiece)
                {
                    // A group is reloaded only the first time any of its parts turns up, so
                    // choosing several parts of one schedule refreshes it once.
                    if (drawn.Add(link.Options.SplitGroup))
                    {
                        // A split schedule is refreshed as a whole, from any one of its views,
                        // because the pieces depend on each other and only a whole answer can
                        // say how many should exist or which ones are no longer needed.
                        ReloadGroup(link, stored, null, viewports, textTypes, lineStyles, result);
                    }
                }
                else
                {
                    ReloadOne(link, null, viewports, textTypes, lineStyles, result);
                }
            }
            catch (Exception ex) when (IsRevitProblem(ex))
            {
                Log.Error("Reload " + link.Name, ex);
                result.Problem(link.Name + ": " + ex.Message);
            }
        }

        // Line styles Revit could not create can come up once per table they were needed for.
        foreach (var problem in lineStyles.Problems.Distinct())
        {
            result.Problem(problem);
        }

        return result;
    }

    // Relink one table to a different workbook and sheet and redraw it there.
    public HostResult Relink(ViewLink link, string newPath, LinkOptions options)
    {
        var result = new HostResult();
        var textTypes = new TextTypes(_doc);
        var lineStyles = new LineStyles(_doc);

        try
        {
            if (link.Options.IsPiece)
            {
                // A part belongs to a schedule that is balanced as a whole: whether another part
                // is needed, or whether this one is no longer needed at all, depends on the new
                // source, so the whole schedule is reconciled against it.
                ReloadGroup(link, LinkStorage.ReadAll(_doc), (newPath, options),
                    ViewportsByView(), textTypes, lineStyles, result);
            }
            else
            {
                ReloadOne(link, (newPath, options), ViewportsByView(), textTypes, lineStyles, result);
            }
        }
        catch (Exception ex) when (IsRevitProblem(ex))
        {
            Log.Error("Relink " + link.Name, ex);
            result.Problem(link.Name + ": " + ex.Message);
        }

        foreach (var problem in lineStyles.Problems.Distinct())
        {
            result.Problem(problem);
        }

        return result;
    }

    // Delete the drawn table and the holder that remembers the Excel link, for every link the
    // edit guard lets through.
    public HostResult Unlink(IEnumerable<ViewLink> links)
    {
        var result = new HostResult();
        var describe = EditGuard.Describer(_doc);

        foreach (var link in links)
        {
            // Exactly what this link owns, leaving anything drawn beside it alone.
            var ownedId = LinkStorage.OwnedElements(_doc, link);

            // The drawn table and the holder.
            var scope = new List<ElementId>(ownedId) { link.Holder.Id };

            var blocked = EditGuard.Prepare(_doc, scope, describe);
            if (blocked.Count > 0)
            {
                foreach (var line in OwnershipReport.Lines(link.Name, blocked))
                {
                    result.Problem(line);
                }

                continue;
            }

            using var transaction = new Transaction(_doc, "Schedule Link: Unlink " + link.Name);
            var capture = Transactions.Quiet(transaction);
            try
            {
                transaction.Start();

                // Elements are untagged rather than deleted here; removing the link record is left
                // to LinkStorage.Remove.
                foreach (var id in ownedId)
                {
                    // An element that is already gone has nothing to untag.
                    var element = _doc.GetElement(id);
                    if (element is not null)
                    {
                        LinkStorage.Untag(element);
                    }
                }

                LinkStorage.Remove(_doc, link);

                if (transaction.Commit() != TransactionStatus.Committed)
                {
                    result.Problem(Transactions.NotCommitted(capture, link.Name, "Unlink did not change the model"));
                }
                else
                {
                    result.Succeeded++;
                }
            }
            catch (Exception ex) when (IsRevitProblem(ex))
            {
                if (transaction.HasStarted() && !transaction.HasEnded())
                {
                    transaction.RollBack();
                }

                Log.Error("Unlink " + link.Name, ex);
                result.Problem(link.Name + ": " + ex.Message);
            }
        }

        return result;
    }

    // relink: null to refresh from the source recorded on the element,
    // non-null to point the table at a different workbook/sheet.
    private void ReloadOne(ViewLink link, (string Path, LinkOptions Options)? relink,
        Dictionary<ElementId, List<Viewport>> viewports, TextTypes textTypes, LineStyles lineStyles, HostResult result)
    {
        var name = link.Name;

        if (!ResolveSource(link, relink, result, out var path, out var stored, out var options))
        {
            return;
        }

        if (!Prepare(path, options, name, result, out var snapshot, out var pieces))
        {
            return;
        }

        // A table that is not split always has exactly one piece to draw.
        Redraw(link, pieces[0].Plan, snapshot, path, stored, options, null, viewports, textTypes, lineStyles,
               result, relinked: relink is not null);
    }

    // Where one view's link points to and what options it is drawn with, from what is stored
    // on it and what a relink has been asked to store instead.
    //
    // A broken link is resolved through LinkPathResolver rather than reported straight away;
    // the stored record is then left exactly as it was, otherwise a project on a renamed or
    // moved share would lose the record to anyone who did not redo it the same way.
    private bool ResolveSource(
        ViewLink link, (string Path, LinkOptions Options)? relink, HostResult result,
        out string path, out StoredLink stored, out LinkOptions options)
    {
        var name = link.Name;
        options = relink?.Options ?? link.Options;

        // A relink skips resolving the old record, since the old source no longer matters.
        if (relink is not null)
        {
            // An explicit relink always stores exactly what was asked for.
            path = relink.Value.Path;
            stored = _resolver.CreateLink(path, DocPath);
            return true;
        }

        var resolved = _resolver.Resolve(link.Link, DocPath);
        switch (resolved.Status)
        {
            case LinkStatus.NotFound:
                result.Problem(
                    $"{name}: {Path.GetFileName(resolved.Path)} was not found at {resolved.Path}. " +
                    "Use Manage Links > Relink.");
                path = resolved.Path;
                // The record is left as it was so it is not lost when the workbook is missing.
                stored = link.Link;
                return false;
            case LinkStatus.FoundOnlyAtOriginalPath:
                if (!OriginalPaths.Decide(() => ConfirmOriginalPath(name, resolved.Path)))
                {
                    result.Problem(name + ": skipped; the workbook is missing from this project's folder.");
                    path = resolved.Path;
                    stored = link.Link;
                    return false;
                }

                // Keep exactly what was stored.
                stored = link.Link;
                break;
            default:
                stored = _resolver.CreateLink(resolved.Path, DocPath);
                break;
        }

        path = resolved.Path;
        return true;
    }

    // Refreshing a split schedule means balancing it as a whole: it may need more parts than it
    // started with, or fewer. Each existing view is only redrawn as the part the schedule now
    // says it is.
    private void ReloadGroup(ViewLink any, IReadOnlyList<ViewLink> all, (string Path, LinkOptions Options)? relink,
        Dictionary<ElementId, List<Viewport>> viewports, TextTypes textTypes, LineStyles lineStyles, HostResult result)
    {
        var group = any.Options.SplitGroup;

        // Every view of the group, in part order; the first part that is not stale speaks for
        // the group's source and for whether it is on a sheet.
        List<ViewLink> live = [.. all
            .Where(l => l.Options.SplitGroup == group)
            .OrderBy(l => l.Options.SplitPart)];
        // When every part is stale, the first in part order still speaks for the group, so the
        // list is never left without a representative.
        var representative = live.FirstOrDefault(m => !m.Options.SplitStale) ?? live[0];
        var baseName = SplitNames.BaseName(representative.Name);

        if (!ResolveSource(representative, relink, result, out var path, out var stored, out var options))
        {
            return;
        }

        if (!Prepare(path, options, baseName, result, out var snapshot, out var pieces))
        {
            return;
        }

        // Each part's offset from the corner of the whole block.
        var offsets = SplitPlacement.Offsets(pieces, SheetTables.SplitGapInches);

        // Where the whole block begins on the sheet, worked back from the lowest valid part that
        // is drawn, for drawing a new part where it belongs.
        (double X, double Y) first = default;
        if (representative.OnSheet)
        {
            // The lowest part still in range is the one that fixes the block's origin; a part past
            // the new count has no offset to subtract.
            var part1 = live
                .Where(m => !m.Options.SplitStale && m.Options.SplitPart >= 1
                                                  && m.Options.SplitPart <= pieces.Count)
                .OrderBy(m => m.Options.SplitPart)
                .FirstOrDefault() ?? representative;

            var here = LinkStorage.CurrentOrigin(_doc, part1);
            // Example: part 2 drawn at (10, 4) with offset (0, -3) puts the block's corner at (10,
            // 7); a new part 3 at offset (0, -6) then lands at (10, 1).
            var (atX, atY) = part1.Options.SplitPart >= 1 && part1.Options.SplitPart <= pieces.Count
                ? offsets[part1.Options.SplitPart - 1]
                : (0d, 0d);
            first = SheetTables.Offset(here, -atX, -atY);
        }

        List<int> created = [];
        // The reconciler is given each view's part number and stale flag in the order of live, and
        // the new piece count.
        foreach (var action in SplitReconciler.Reconcile(
                     live.Select(m => (m.Options.SplitPart, m.Options.SplitStale)).ToList(), pieces.Count))
        {
            switch (action.Action)
            {
                case PartAction.Update:
                    {
                        // An existing view that is still needed is redrawn as the part it now is,
                        // under a refreshed name.
                        var same = live[action.ExistingIndex];
                        // Parts are numbered from 1 while pieces and offsets are indexed from 0,
                        // hence the minus one.
                        var piece = pieces[action.Part - 1];
                        var newName = SplitNames.Refresh(same.Name, piece.Plan.Name, action.Part);

                        Redraw(same, piece.Plan, snapshot, path, stored,
                            PieceOptions(options, group, action.Part), newName,
                            viewports, textTypes, lineStyles, result, relinked: relink is not null);
                        break;
                    }

                case PartAction.Create:
                    {
                        var (partX, partY) = offsets[action.Part - 1];
                        // With no sheet, a null corner makes CreatePart put the new part in a
                        // drafting view of its own.
                        var onSheet = representative.OnSheet
                            ? SheetTables.Offset(first, partX, partY)
                            : (ValueTuple<double, double>?)null;

                        if (CreatePart(pieces[action.Part - 1], group, options, snapshot, stored,
                                       textTypes, lineStyles, result, representative.Sheet, onSheet))
                        {
                            // Only parts whose transaction committed are listed in the note, so a
                            // failed part is not announced as created.
                            created.Add(action.Part);
                        }

                        break;
                    }

                case PartAction.MarkStale:
                case PartAction.KeepStale:
                    // Only the part's stale flag is touched here; its drawing is left as it is.
                    MarkStale(live[action.ExistingIndex],
                              changeNow: action.Action == PartAction.MarkStale,
                              newCount: pieces.Count,
                              baseName,
                              result);
                    break;

                case PartAction.Duplicate:
                    result.Problem($"{baseName}: more than one {(representative.OnSheet ? "table" : "view")} is marked as " +
                                   $"part {action.Part}; the extra one {live[action.ExistingIndex].Name} was left alone.");
                    break;
            }
        }

        if (created.Count > 0)
        {
            result.Note(SplitReconciler.CreatedMessage(baseName, created));
        }
    }

    // Draw a part the schedule now needs and does not have: on the sheet with the others when
    // the schedule is on one, otherwise in a drafting view of its own.
    private bool CreatePart(PlanPiece piece, string group, LinkOptions options, SourceSnapshot snapshot,
        StoredLink stored, TextTypes textTypes, LineStyles lineStyles, HostResult result,
        ViewSheet? sheet = null, (double X, double Y)? corner = null)
    {
        using var transaction = new Transaction(_doc, "Schedule Link: New part " + piece.Plan.Name);
        var capture = Transactions.Quiet(transaction);
        try
        {
            transaction.Start();

            List<string> problems = [];
            if (sheet is not null && corner is not null)
            {
                DrawOnSheet(sheet, piece.Plan, piece.Plan.Name, corner.Value, stored,
                            PieceOptions(options, group, piece.Index), snapshot.Fingerprint,
                            textTypes, lineStyles, problems);
            }
            else
            {
                var partView = DraftingViews.Create(_doc, piece.Plan.Name, null);
                var linkId = Guid.NewGuid();
                var drawn = new TableDrawer(_doc, textTypes, lineStyles).Draw(partView, piece.Plan, linkId);
                LinkStorage.Write(new ViewLink(partView, linkId, stored,
                                               PieceOptions(options, group, piece.Index),
                                               snapshot.Fingerprint, drawn), AddinInfo.Version);
            }

            if (transaction.Commit() == TransactionStatus.Committed)
            {
                foreach (var problem in problems)
                {
                    result.Problem(problem);
                }

                return true;
            }

            result.Problem(Transactions.NotCommitted(capture, piece.Plan.Name, "Link did not change the model"));
            return false;
        }
        catch (Exception ex) when (IsRevitProblem(ex))
        {
            if (transaction.HasStarted() && !transaction.HasEnded())
            {
                transaction.RollBack();
            }

            Log.Error("New part " + piece.Plan.Name, ex);
            result.Problem(piece.Plan.Name + ": " + ex.Message);
            return false;
        }
    }

    // Mark a part the schedule no longer needs as stale, and say so.
    private void MarkStale(ViewLink member, bool changeNow, int newCount, string baseName, HostResult result)
    {
        if (changeNow)
        {
            // The holder may belong to another user, so this is guarded like every other edit.
            var blocked = EditGuard.Prepare(
                _doc, new List<ElementId> { member.Holder.Id }, EditGuard.Describer(_doc));
            if (blocked.Count > 0)
            {
                foreach (var line in OwnershipReport.Lines(member.Name, blocked))
                {
                    result.Problem(line);
                }

                return;
            }

            using var transaction = new Transaction(_doc, "Schedule Link: Mark part stale " + member.Name);
            Transactions.Quiet(transaction);
            try
            {
                transaction.Start();
                member.Options.SplitStale = true;
                LinkStorage.Write(member, AddinInfo.Version);

                if (transaction.Commit() != TransactionStatus.Committed)
                {
                    // The flag is set on the shared options object before writing, so it is
                    // cleared again whenever the write does not commit, keeping memory and model
                    // in step.
                    member.Options.SplitStale = false;
                }
            }
            catch (Exception ex) when (IsRevitProblem(ex))
            {
                if (transaction.HasStarted() && !transaction.HasEnded())
                {
                    transaction.RollBack();
                }

                member.Options.SplitStale = false;
                Log.Error("Mark stale " + member.Name, ex);
            }
        }

        // The note is made whether or not the write went through, so a part refused by the guard
        // still returns early before this and says nothing more.
        if (changeNow)
        {
            result.Note(SplitReconciler.StaleMessage(baseName, member.Options.SplitPart, newCount));
        }
    }

    private void Redraw(
        ViewLink link, DrawingPlan plan, SourceSnapshot snapshot, string path,
        StoredLink stored, LinkOptions options, string? newViewName,
        Dictionary<ElementId, List<Viewport>> viewports,
        TextTypes textTypes, LineStyles lineStyles, HostResult result, bool relinked = false)
    {
        var name = link.Name;
        var owned = LinkStorage.OwnedElements(_doc, link);
        // A table on a sheet has no viewports of its own, so only a drafting view's viewports are
        // guarded and moved back into place.
        var ownedViewports = link.OnSheet
            ? new List<Viewport>()
            : (viewports.TryGetValue(link.View.Id, out var viewportList) ? viewportList : new List<Viewport>());

        // The holder is guarded only for a sheet table, where it is a separate element; a drafting
        // view's link is stored on the view, which is already in the list.
        var blocked = EditGuard.Prepare(_doc,
            owned.Concat(new[] { link.View.Id })
                 .Concat(link.OnSheet ? new[] { link.Holder.Id } : Array.Empty<ElementId>())
                 .Concat(ownedViewports.Select(v => v.Id))
                 .ToList(),
            EditGuard.Describer(_doc));
        if (blocked.Count > 0)
        {
            foreach (var line in OwnershipReport.Lines(name, blocked))
            {
                result.Problem(line);
            }

            return;
        }

        // Where the view's viewports sit now, so they can be put back after the table changes size.
        var corners = SheetPlacement.Corners(_doc, ownedViewports);

        // A table on a sheet is drawn again from where its corner is now.
        (double X, double Y)? anchor = link.OnSheet ? LinkStorage.CurrentOrigin(_doc, link) : null;

        using var transaction = new Transaction(_doc, "Schedule Link: Reload " + name);
        var capture = Transactions.Quiet(transaction);

        // What the link held before, put back if the reload does not go through.
        var oldDrawn = link.Drawn;
        var oldFingerprint = link.Fingerprint;
        var oldStored = link.Link;
        var oldOptions = link.Options;
        var oldPlace = link.Place;
        var oldAnchor = link.AnchorId;
        var oldName = link.Name;

        // Only the in-memory link is restored; the model itself is reverted by the rollback. The
        // name is put back only on a sheet, where it lives on the link, because a drafting view's
        // name is reverted with the view.
        void RestoreOld()
        {
            link.Drawn = oldDrawn;
            link.Fingerprint = oldFingerprint;
            link.Link = oldStored;
            link.Options = oldOptions;
            link.Place = oldPlace;
            link.AnchorId = oldAnchor;
            if (link.OnSheet)
            {
                link.Name = oldName;
            }
        }

        try
        {
            transaction.Start();

            if (owned.Count > 0)
            {
                // Remove the old drawing first; this is refused when it would take anything
                // else with it.
                if (!DeleteOwnedOnly(owned, link.LinkId, name, result))
                {
                    // Rolling back here keeps the old drawing whole when its deletion was refused;
                    // the reason is already in the result.
                    transaction.RollBack();
                    return;
                }
            }

            var drawer = new TableDrawer(_doc, textTypes, lineStyles);
            if (anchor is not null)
            {
                link.Drawn = drawer.Draw(link.View, plan, link.LinkId,
                    new XYZ(anchor.Value.X, anchor.Value.Y, 0));

                var (anchorId, offsetX, offsetY) = LinkStorage.Anchor(_doc, link.Drawn);
                link.Place = new SheetTablePlace(anchor.Value.X, anchor.Value.Y,
                    offsetX, offsetY);
                link.AnchorId = anchorId;

                foreach (var problem in drawer.Problems)
                {
                    result.Problem(name + ": " + problem);
                }
            }
            else
            {
                link.Drawn = drawer.Draw(link.View, plan, link.LinkId);
            }
            link.Fingerprint = snapshot.Fingerprint;
            link.Link = stored;
            link.Options = options;

            if (newViewName is not null && link.OnSheet)
            {
                // On a sheet the name belongs to the link alone.
                link.Name = newViewName;
            }
            else if (newViewName is not null)
            {
                // A drafting view's name has to be unique among the other views.
                var taken = new FilteredElementCollector(_doc)
                    .OfClass(typeof(View))
                    .Cast<View>()
                    .Where(v => !v.IsTemplate && v.Id != link.View.Id)
                    .Select(v => v.Name)
                    .ToList();

                link.View.Name = ViewNames.Unique(ViewNames.Clean(newViewName), taken);
            }

            LinkStorage.Write(link, AddinInfo.Version);

            // Put the viewports back where their corners were before the table changed size.
            if (corners.Count > 0)
            {
                // Viewport outlines only reflect the new table after a regenerate, so moving them
                // back before it would work from the old size.
                _doc.Regenerate();
                SheetPlacement.Restore(_doc, corners);
            }

            if (transaction.Commit() == TransactionStatus.Committed)
            {
                // The old fingerprint is compared with the new one so the report can tell a
                // changed workbook from an unchanged one.
                ReloadReport.Count(result, oldFingerprint, snapshot.Fingerprint, relinked);
                ReloadReport.NoteIfOpen(result, path, null, OpenNoteMemory.Session, null);
                Log.Info($"Reloaded {(link.OnSheet ? "table on sheet " + link.Sheet!.SheetNumber + ": " : "view ")}{name} from {path}");
            }
            else
            {
                RestoreOld();

                string reloadFailureMessage = Transactions.NotCommitted(capture, name, "Reload did not change the drawing");
                Log.Warn(reloadFailureMessage);
                result.Problem(reloadFailureMessage);
            }
        }
        catch (Exception ex) when (IsRevitProblem(ex))
        {
            if (transaction.HasStarted() && !transaction.HasEnded())
            {
                transaction.RollBack();
            }

            RestoreOld();
            // The exception is rethrown after the link is restored so that Reload or Relink
            // reports it under the table's name and carries on with the next link.
            throw;
        }
    }

    // Deletes exactly the ids the link recorded - never a sweep of its holder. Anything in a
    // group is refused. The deletion is tried first in a sub-transaction: if it would take other
    // elements with it, those are described, and the deletion only goes ahead when none of them
    // is user content.
    private bool DeleteOwnedOnly(ICollection<ElementId> owned, Guid linkId, string name, HostResult result)
    {
        var grouped = new List<string>();
        var groupedCount = 0;
        foreach (var id in owned)
        {
            var el = _doc.GetElement(id);
            // Deleting a member of a group would change the group for every instance of it, so any
            // grouped element stops the whole deletion before anything is tried.
            if (el is not null && el.GroupId != ElementId.InvalidElementId)
            {
                groupedCount++;
                // A group that can no longer be found is listed under an empty name so the count
                // and the list stay the same length.
                grouped.Add(_doc.GetElement(el.GroupId)?.Name ?? string.Empty);
            }
        }
        if (groupedCount > 0)
        {
            var reason = CascadeCheck.GroupedMessage(name, groupedCount, grouped);
            Log.Warn(reason);
            result.Problem(reason);
            return false;
        }

        // The preview deletion runs in a sub-transaction so it can be rolled back when the cascade
        // reaches other elements; Revit reports every deleted id, including dependents, which is
        // the only way to learn what Delete would take with it.
        using var preview = new SubTransaction(_doc);
        preview.Start();
        var cascaded = _doc.Delete(owned);
        // Both sides are compared as plain numbers; the result holds only ids that were deleted
        // but never recorded as owned.
        var extra = CascadeCheck.Unexpected(
            owned.Select(id => id.IntegerValueCompat()),
            cascaded.Select(id => id.IntegerValueCompat()));
        if (extra.Count == 0)
        {
            preview.Commit();
            return true;
        }
        preview.RollBack();

        var items = extra.Select(id => Describe(ToElementId(id), linkId)).ToList();
        Log.Info($"Reload {name}: deleting the drawn table would also delete {items.Count} other element(s): " +
                 CascadeCheck.Describe(items));

        var userContent = CascadeCheck.UserContent(items);
        if (userContent.Count == 0)
        {
            // No user content was hit, so the same ids are deleted again for real after the
            // preview was rolled back; the extra elements are removed along with them.
            _doc.Delete(owned);
            return true;
        }

        var message = CascadeCheck.Message(name, userContent);
        Log.Warn(message);
        result.Problem(message);
        return false;
    }

    private CascadeItem Describe(ElementId id, Guid linkId)
    {
        var el = _doc.GetElement(id);
        if (el is null)
        {
            // An id that no longer resolves is reported as already gone and built-in, so it never
            // counts as user content.
            return new CascadeItem(id.IntegerValueCompat(), "(gone)", null, true, false);
        }
        var category = el.Category;
        // An element with no category, or an internal one, is marked built-in so the cascade check
        // can tell it apart from user content.
        var builtIn = category is null || category.CategoryType == CategoryType.Internal;

        var is_ours = false;
        try
        {
            var entity = el.GetEntity(Schemas.Element);
            // Only an element stamped with this link's own id counts as ours; an element stamped
            // by another link is treated like anyone else's.
            is_ours = entity is not null && entity.IsValid() && entity.Get<Guid>("LinkId") == linkId;
        }
        catch (Exception ex) when (IsRevitProblem(ex))
        {
            is_ours = false;
        }

        return new CascadeItem(id.IntegerValueCompat(), el.GetType().Name, category?.Name, builtIn, is_ours);
    }

    // The cascade check works on plain numbers; this turns one back into an id.
    private static ElementId ToElementId(long value) => new(value);

    // Reads the workbook and builds the pieces to draw, reporting anything wrong under the
    // table's name.
    private bool Prepare(
        string path, LinkOptions options, string name, HostResult result,
        out SourceSnapshot? snapshot, out IReadOnlyList<PlanPiece>? pieces)
    {
        snapshot = null;
        pieces = null;

        try
        {
            snapshot = SourceSnapshot.Read(path);
            // The stream comes from the snapshot rather than the path, so the sheet is read from
            // the same file the fingerprint describes.
            using var stream = snapshot.OpenStream();
            var worksheet = _reader.ReadSheet(stream, options.SheetName);

            // Drawn with the font the preview uses; the note says when it had to fall back.
            var drawn = FontSupport.Effective(options, out var fontNote);
            if (fontNote is not null) { result.Problem(name + ": " + fontNote); }
            pieces = _builder.BuildPieces(worksheet, drawn);
            // Fails only when every piece is empty; some empty pieces alongside drawn ones are
            // allowed.
            if (pieces.All(p => p.Plan.IsEmpty))
            {
                result.Problem(name + ": the sheet has nothing to draw.");
                return false;
            }

            // Warnings shared by several pieces are reported once under the table's name.
            foreach (var problem in pieces.SelectMany(p => p.Plan.Warnings).Distinct())
            {
                result.Problem(name + ": " + problem);
            }

            // Notes from the build, each shown once.
            foreach (var note in pieces.SelectMany(p => p.Notes).Distinct())
            {
                result.Note(name + ": " + note);
            }

            return true;
        }
        catch (FileNotFoundException)
        {
            result.Problem($"{name}: {Path.GetFileName(path)} was not found.");
        }
        catch (WorkbookReadException ex)
        {
            result.Problem(ManageLinksTexts.ReadFailure(name, Path.GetFileName(path), ex));
        }
        catch (DrawingPlanException ex)
        {
            result.Problem($"{name}: {ex.Message}");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Error("Reading " + path, ex);
            result.Problem($"{name}: {Path.GetFileName(path)} could not be opened ({ex.Message}).");
        }

        return false;
    }

    // Asks before using the workbook at its original path rather than quietly "fixing" the
    // record; OriginalPaths remembers the answer for the rest of the command.
    private static string? ConfirmOriginalPath(string name, string path)
        => OriginalPathPrompt.Ask(ThemedTaskDialog.RevitWindow(), "workbook", "project's",
                                  name, path);

    // Every viewport in the model, by the view it shows.
    private Dictionary<ElementId, List<Viewport>> ViewportsByView()
    {
        Dictionary<ElementId, List<Viewport>> map = [];
        // Built once per command and passed down, so each reload does not scan the whole model
        // again.
        foreach (Viewport viewport in new FilteredElementCollector(_doc)
                     .OfClass(typeof(Viewport)).Cast<Viewport>())
        {
            if (!map.TryGetValue(viewport.ViewId, out var list))
            {
                map[viewport.ViewId] = list = new List<Viewport>();
            }

            list.Add(viewport);
        }

        return map;
    }

    /// <summary>
    /// Only Revit and file errors are caught by callers; anything else propagates out.
    /// </summary>
    internal static bool IsRevitProblem(Exception ex)
        => ex is Autodesk.Revit.Exceptions.ApplicationException or InvalidOperationException or ArgumentException
            or IOException or UnauthorizedAccessException;

    // What an Arrange selection settled about one table before the model was touched: its
    // name, the drawing to put there, and the source settings to stamp on it afterwards.
    // Pure data - PrepareTable never changes the model, so these can be read in one pass
    // and drawn in the next without the two passes needing to share anything.
    public sealed class PreparedTable
    {
        /// <summary>
        /// Internal so that only PrepareTable in this assembly creates one.
        /// </summary>
        internal PreparedTable(
            string name, DrawingPlan plan, FileFingerprint fingerprint,
            StoredLink stored, LinkOptions options)
        {
            Name = name;
            Plan = plan;
            Fingerprint = fingerprint;
            Stored = stored;
            Options = options;
        }

        public string Name { get; }
        public DrawingPlan Plan { get; }
        public FileFingerprint Fingerprint { get; }
        public StoredLink Stored { get; }
        public LinkOptions Options { get; }
    }
}
