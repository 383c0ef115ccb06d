/*
 * Links a spreadsheet sheet or a Word document to an AutoCAD drawing as a block definition, and
 * later reloads, relinks, unlinks or takes back those blocks. Each public operation first reads
 * the source into plans through Prepare or PrepareNotes, outside any transaction. Only after that
 * does it lock the document and open a transaction to create or redraw definitions, write link
 * data through LinkStorage, and optionally insert references. A split sheet is handled as a group:
 * SplitReconciler matches the new pieces to the existing part blocks and decides whether each part
 * is updated, created, marked stale or reported. Problems and notes go into a HostResult instead
 * of being thrown, and OriginalPaths carries one remembered answer across the links of a batch.
 */
using System;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using ScheduleLink.AutoCad.Drawing;
using ScheduleLink.AutoCad.Logic;
using ScheduleLink.AutoCad.Hosting;
using ScheduleLink.AutoCad.Storage;
using ScheduleLink.Core.Excel;
using ScheduleLink.Core.Links;
using Core = ScheduleLink.Core;
using Acad = Autodesk.AutoCAD;
using ScheduleLink.Ui;
using ScheduleLink.Ui.Diagnostics;
using ScheduleLink.Ui.Drawing;
using ScheduleLink.Ui.Hosting;
using ScheduleLink.Ui.Links;
using ScheduleLink.Ui.Windows;

namespace ScheduleLink.AutoCad.Linking
{
    /// <summary>
    /// Reads a schedule and puts it back onto the drawing as MTEXT. The drawing is only
    /// touched at the end of each operation, inside its own transaction, so a workbook that
    /// cannot be opened leaves the document exactly as it was.
    /// </summary>
    public sealed class LinkService
    {
        /// <summary>
        /// Gap between stacked parts of a split sheet, in inches. Link multiplies it by
        /// UnitsPerInch and the placement scale to get drawing units, and SplitPlacement also uses
        /// it for the offsets and the total height.
        /// </summary>
        private const double SplitGapInches = 0.5;
        /// <summary>
        /// Builds the stored full and relative paths from a source path and DocPath, and resolves a
        /// stored link back to a file when reloading.
        /// </summary>
        private readonly LinkPathResolver _resolver = new LinkPathResolver(null, null);
        /// <summary>
        /// Reads one named sheet from the workbook stream that Prepare opens.
        /// </summary>
        private readonly WorkbookReader _reader = new WorkbookReader(null, null);
        /// <summary>
        /// The builder is handed FontSupport.MeasurerFor as a delegate and turns a sheet plus
        /// options into the PlanPiece list that the drawing code consumes.
        /// </summary>
        private readonly DrawingPlanBuilder _builder =
            new DrawingPlanBuilder(null, null, FontSupport.MeasurerFor);
        /// <summary>
        /// Every write below locks this document and starts its transactions on this document's
        /// database.
        /// </summary>
        private readonly Document _doc;

        /// <summary>
        /// Shared by ResolveSource and ReloadNotes so that one batch asks the original-path
        /// question at most as often as Decide allows. Reload resets it at its start; Relink and
        /// RelinkNotes do not.
        /// </summary>
        public OriginalPathChoice OriginalPaths { get; } = new OriginalPathChoice();

        public LinkService(Document doc) => _doc = doc;

        /// <summary>
        /// Read through the document on each use rather than cached.
        /// </summary>
        private Database Db => _doc.Database;

        /// <summary>The drawing's full path, or null while the drawing has no name.</summary>
        public string DocPath
        {
            get
            {
                // Both checks must pass, so a drawing marked as named but with an empty Name also
                // gives null.
                return _doc.IsNamedDrawing && !string.IsNullOrEmpty(_doc.Name) ? _doc.Name : null;
            }
        }

        /// <summary>
        /// Reads every link in the drawing with one transaction.
        /// </summary>
        public System.Collections.Generic.List<BlockLink> ReadAll()
        {
            // The lock is held only for the read. The returned list is plain data that callers
            // keep after the lock is released.
            using (_doc.LockDocument())
            {
                return ReadUnlocked(Db);
            }
        }

        /// <remarks>
        /// Reads a drawing's links without locking the document. The caller must hold the
        /// document lock.
        /// </remarks>
        public static System.Collections.Generic.List<BlockLink> ReadUnlocked(
            Autodesk.AutoCAD.DatabaseServices.Database db)
        {
            // An open-close transaction can run while another transaction on the database is open.
            // EraseUnplacedTwins depends on this, because it calls ReadAll from inside Link's
            // transaction.
            using (var tr = db.TransactionManager.StartOpenCloseTransaction())
            {
                var links = LinkStorage.ReadAll(tr, db);
                // Committed even though nothing is written, so the read ends normally instead of
                // being aborted on dispose.
                tr.Commit();
                return links;
            }
        }

        public UnitsChoice Units(HostResult result)
        {
            // Maps the drawing's INSUNITS value to a UnitsChoice that carries either a refusal, a
            // warning, or neither.
            var choice = DrawingUnits.For((int)Db.Insunits);
            if (choice.Refusal != null)
            {
                result.Problem(choice.Refusal);
                // A refusal is reported and null is returned, so callers must check for null
                // before passing units to Link or LinkNotes.
                return null;
            }
            if (choice.Warning != null)
            {
                // A warning is reported but does not stop the link; the choice is still returned.
                result.Problem(choice.Warning);
            }
            return choice;
        }

        /// <summary>
        /// Creates one block definition per plan piece and inserts each one when a placement is
        /// given. It returns a LinkedBlock for the first piece that carries every created id and
        /// every replaced block, or null on failure.
        /// </summary>
        public LinkedBlock Link(LinkRequest request, UnitsChoice units, Placement placement, HostResult result)
        {
            // The bare file name is used in messages and in each definition's Comments.
            var file = System.IO.Path.GetFileName(request.Path);
            SourceSnapshot snapshot;
            System.Collections.Generic.IReadOnlyList<PlanPiece> pieces;
            // The workbook is read before the lock or the transaction; a failure here returns null
            // with the drawing untouched.
            if (!Prepare(request.Path, request.Options, file, result, out snapshot, out pieces))
            {
                return null;
            }
            try
            {
                using (_doc.LockDocument())
                using (var tr = Db.TransactionManager.StartTransaction())
                {
                    // Makes sure the registered application name exists before any link data is
                    // written in this transaction.
                    LinkStorage.EnsureRegApp(tr, Db);
                    // Collects warnings from the layer setup and from every part's drawing; they
                    // are reported once each after the loop.
                    var problems = new System.Collections.Generic.List<string>();
                    var layer = ScheduleLayer.Ensure(tr, Db, problems);
                    // Computed once and shared by every part, so all parts of one link store the
                    // same full and relative paths.
                    var stored = _resolver.CreateLink(request.Path, DocPath);
                    // Runs before any new definition is created, so a name freed by renaming an
                    // erased twin is available to FreeBlockName.
                    var replaced = EraseUnplacedTwins(tr, request);
                    // Every part of one link shares the group, so reconcile can find them again; part
                    // is only worth a number when there are several.
                    var group = request.Options.Split.IsActive ? Guid.NewGuid().ToString("N") : string.Empty;
                    // One (x, y) offset in inches per piece, indexed like pieces. Item1 runs along
                    // the placement's X axis and Item2 down its Y axis.
                    var offsets = SplitPlacement.Offsets(pieces, SplitGapInches);

                    // Only the first piece becomes the returned LinkedBlock; the other parts are
                    // reachable through its AllBlockIds.
                    LinkedBlock first = null;
                    var all = new System.Collections.Generic.List<ObjectId>();
                    for (int i = 0; i < pieces.Count; i++)
                    {
                        var piece = pieces[i];
                        string blockName;
                        // Each part gets its own cloned options with the shared group and its own
                        // part number, so the parts differ only in SplitPart and in the plan
                        // drawn.
                        var blockId = CreatePartBlock(tr, piece, PieceOptions(request.Options, group, piece.Index),
                            file, units.UnitsPerInch, stored, snapshot, problems, out blockName);
                        // With no placement the definitions are still created and committed but
                        // never inserted; the LinkedBlock then records false for being placed.
                        if (placement != null)
                        {
                            // Parts are stacked down the placement's Y axis, a gap apart.
                            var point = placement.TopLeft
                                + placement.XAxis * (offsets[i].Item1 * units.UnitsPerInch * placement.Scale)
                                - placement.YAxis * (offsets[i].Item2 * units.UnitsPerInch * placement.Scale);
                            // Example: an offset of (0, 4) inches with 25.4 units per inch and
                            // scale 2 puts the part 203.2 units from TopLeft against the Y axis.
                            Insert(tr, blockId, layer, placement, point);
                        }
                        if (first == null)
                        {
                            // Height covers every piece plus the gaps between them, not just the
                            // first part.
                            first = new LinkedBlock(blockId, blockName,
                                SplitPlacement.TotalHeight(pieces, SplitGapInches), placement != null);
                        }
                        all.Add(blockId);
                    }
                    if (first != null)
                    {
                        // AllBlockIds and Replaced are attached only to the first block; Discard
                        // reads both from it to take the whole link back.
                        first.AllBlockIds = all;
                        first.Replaced = replaced;
                    }
                    // Distinct keeps a warning raised by several parts, such as a layer or style
                    // problem, from being reported once per part.
                    foreach (var warning in System.Linq.Enumerable.Distinct(problems))
                    {
                        result.Problem(warning);
                    }
                    // The erased twins, new definitions and inserts all commit together. Succeeded
                    // counts one per link, however many parts it has.
                    tr.Commit();
                    result.Succeeded++;
                    Log.Info($"Linked {request.Path} [{request.Options.SheetName}] as {pieces.Count} " +
                             $"block(s), first {first?.Name}");
                    return first;
                }
            }
            catch (System.Exception ex) when (IsAutoCadProblem(ex))
            {
                // Only exceptions that IsAutoCadProblem accepts are caught. The transaction was
                // disposed without commit, so the erased twins and any partly created blocks are
                // rolled back. Other exception types propagate to the caller.
                Log.Error("Link " + request.Path, ex);
                result.Problem(file + ": " + ex.Message);
                return null;
            }
        }

        /// <summary>Erases earlier links of the same sheet that were never inserted, and returns what
        /// it erased so <see cref="Discard"/> can bring them back.</summary>
        private System.Collections.Generic.List<(ObjectId, string)> EraseUnplacedTwins(
            Autodesk.AutoCAD.DatabaseServices.Transaction tr, LinkRequest request)
        {
            // Each entry pairs the erased definition's id with its name before renaming, which is
            // what Discard needs to put it back.
            var replaced = new System.Collections.Generic.List<(ObjectId, string)>();
            // ReadAll takes its own lock and open-close transaction. Each definition is then
            // reopened through the caller's transaction, so the rename and erase belong to that
            // transaction.
            foreach (var link in ReadAll())
            {
                // Skips entries whose id is no longer a block definition or whose definition is
                // already erased.
                if (tr.GetObject(link.BlockId, OpenMode.ForRead)
                          as Autodesk.AutoCAD.DatabaseServices.BlockTableRecord is not { IsErased: false } definition)
                {
                    continue;
                }
                var options = link.Options;
                // Passes the old link's path, its sheet, whether it is Word notes or already part
                // of a split group, and how many direct references insert it, along with the new
                // request's path, sheet and split state; the definition is removed only when
                // Replaces returns true.
                if (UnplacedTwins.Replaces(link.Data.FullPath, options.SheetName,
                    link.IsWordNotes || options.SplitGroup.Length > 0,
                    definition.GetBlockReferenceIds(directOnly: true, forceValidity: false).Count,
                    request.Path, request.Options.SheetName, request.Options.Split.IsActive))
                {
                    // Renamed before it is erased, so the new block can take its name.
                    definition.UpgradeOpen();
                    // Recorded before the rename below, so Discard restores the name the user saw.
                    replaced.Add((definition.ObjectId, definition.Name));
                    // Adds "~replaced~" and the first 8 of the 32 hex digits of a new GUID, so
                    // several replaced definitions never collide and the plain name becomes free.
                    definition.Name = definition.Name + "~replaced~" + Guid.NewGuid().ToString("N").Substring(0, 8);
                    // Erased inside the caller's transaction, so if Link fails later this erase
                    // and the rename are undone with it.
                    definition.Erase();
                    Log.Info("Replaced the never inserted link " + link.Name
                             + " (" + link.Data.FullPath + ") with a new link of the same sheet.");
                }
            }
            return replaced;
        }

        /// <summary>
        /// The options of one part of a split sheet; an unsplit sheet has no part number.
        /// </summary>
        private static LinkOptions PieceOptions(LinkOptions options, string group, int part)
        {
            // The caller's options are cloned so that setting group and part for one piece does
            // not leak into the request or into other pieces.
            var copy = options.Clone();
            copy.SplitGroup = group;
            // An empty group, which Link uses for an unsplit sheet, always gets part 0, whatever
            // index the piece has.
            copy.SplitPart = group.Length > 0 ? part : 0;
            // A freshly built part matches the current sheet, so any stale flag copied from older
            // options is cleared.
            copy.SplitStale = false;
            return copy;
        }

        /// <summary>
        /// Creates one part's block definition, draws it and writes its link data, without
        /// inserting it.
        /// </summary>
        private ObjectId CreatePartBlock(
            Autodesk.AutoCAD.DatabaseServices.Transaction tr, PlanPiece piece, LinkOptions options,
            string file, double unitsPerInch, StoredLink stored, SourceSnapshot snapshot,
            System.Collections.Generic.ICollection<string> problems, out string name)
        {
            var plan = piece.Plan;
            // Text styles are prepared for this plan's font before anything is drawn with it.
            var styles = new TextStyles(tr, Db, plan.FontName);
            var blockTable = (Autodesk.AutoCAD.DatabaseServices.BlockTable)
                tr.GetObject(Db.BlockTableId, OpenMode.ForRead);
            // Passing the database and source path lets the naming take into account which
            // workbook existing links of the same title come from.
            name = FreeBlockName(tr, blockTable, plan.Name, db: Db, sourcePath: stored.FullPath);
            // The table is opened for write only after FreeBlockName has finished reading it.
            blockTable.UpgradeOpen();
            // The definition uses the drawing's own INSUNITS, with uniform scaling and explode
            // allowed; Comments records the source file name.
            var definition = new Autodesk.AutoCAD.DatabaseServices.BlockTableRecord
            {
                Name = name,
                Origin = Point3d.Origin,
                Units = Db.Insunits,
                BlockScaling = BlockScaling.Uniform,
                Explodable = true,
                Comments = "Schedule Link: " + file,
            };
            // Adding to the table and registering with the transaction are both needed; without
            // the second call the new record is not committed with the transaction.
            var blockId = blockTable.Add(definition);
            tr.AddNewlyCreatedDBObject(definition, true);

            // A new link id per part. Every entity drawn is tagged with it, and OwnedEntities
            // later uses it to find this part's output again.
            var blockLinkId = Guid.NewGuid();
            var drawer = new BlockDrawer(tr, Db, styles, problems);
            // BlockGeometry converts inches to drawing units with this drawing's units per inch,
            // and Draw returns the ids of the entities it added.
            var drawn = drawer.Draw(definition, plan, blockLinkId, new BlockGeometry(unitsPerInch));
            // UnitsPerInch is stored with the record so that later redraws keep the scale the
            // block was first drawn at, even if the drawing's units change.
            var linkData = new LinkData
            {
                LinkId = blockLinkId,
                FullPath = stored.FullPath,
                RelativePath = stored.RelativePath,
                Options = options.Serialize(),
                Fingerprint = FingerprintText.Format(snapshot.Fingerprint),
                UnitsPerInch = unitsPerInch,
            };
            // Writes the link record and the list of drawn ids onto the definition. Until this
            // point the block carries no link data.
            LinkStorage.Write(tr, definition, linkData, drawn);
            return blockId;
        }

        /// <summary>
        /// Reloads each selected link separately and returns one combined result. A failure on one
        /// link is reported and the loop moves on to the next.
        /// </summary>
        public HostResult Reload(System.Collections.Generic.IEnumerable<BlockLink> links)
        {
            var result = new HostResult();
            // Clears the remembered original-path answer, so a choice made in an earlier batch is
            // not reused silently.
            OriginalPaths.Reset();
            // Materialized once because the sequence is scanned by Any and then looped over.
            var all = links as System.Collections.Generic.IReadOnlyList<BlockLink> ?? new System.Collections.Generic.List<BlockLink>(links);
            // The whole drawing is read only when some selected link is a split part, because a
            // group may have members that are not in the selection.
            var split = System.Linq.Enumerable.Any(all, l => l.Options.IsPiece);
            var cluster = split ? ReadAll() : new System.Collections.Generic.List<BlockLink>();
            // Holds the split groups already reloaded; ordinal comparison matches GUID strings
            // exactly.
            var reloaded = new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);
            foreach (var link in all)
            {
                try
                {
                    // One pass over a group reconciles all of it, so each group is handled once.
                    if (!link.IsWordNotes && link.Options.IsPiece)
                    {
                        // Add returns false for the second and later members of a group, so
                        // ReloadGroup runs once per group, driven by whichever member comes first.
                        if (reloaded.Add(link.Options.SplitGroup))
                        {
                            ReloadGroup(link, cluster, null, result);
                        }
                        // Split parts never fall through to ReloadOne, whether their group was
                        // just handled or was handled earlier.
                        continue;
                    }
                    ReloadOne(link, null, result);
                }
                catch (System.Exception ex) when (IsAutoCadProblem(ex))
                {
                    // Only IsAutoCadProblem exceptions are caught here; others end the whole
                    // batch.
                    Log.Error("Reload " + link.Name, ex);
                    result.Problem(link.Name + ": " + ex.Message);
                }
            }
            return result;
        }

        /// <summary>
        /// Points a schedule at another workbook and redraws it with the given options.
        /// </summary>
        public HostResult Relink(BlockLink link, string newPath, LinkOptions options)
        {
            var result = new HostResult();
            try
            {
                if (!link.IsWordNotes && link.Options.IsPiece)
                {
                    // A split part relinks its whole group, using a fresh read of every link in
                    // the drawing so that members outside this one block are reconciled too.
                    ReloadGroup(link, ReadAll(), (newPath, options), result);
                }
                else
                {
                    ReloadOne(link, (newPath, options), result);
                }
            }
            catch (System.Exception ex) when (IsAutoCadProblem(ex))
            {
                Log.Error("Relink " + link.Name, ex);
                result.Problem(link.Name + ": " + ex.Message);
            }
            return result;
        }

        /// <summary>
        /// Takes back blocks that a link created and nothing inserts, and restores the blocks
        /// that link replaced.
        /// </summary>
        public void Discard(System.Collections.Generic.IEnumerable<LinkedBlock> blocks)
        {
            // Every erase and restore happens in one transaction; on a caught failure the whole
            // transaction rolls back and the failure is only logged.
            try
            {
                using (_doc.LockDocument())
                using (var tr = Db.TransactionManager.StartTransaction())
                {
                    // Materialized because the blocks are enumerated twice, once to erase and once
                    // to restore.
                    var created = System.Linq.Enumerable.ToList(blocks);
                    // Uses AllBlockIds when it has entries and otherwise falls back to the single
                    // BlockId; LinkNotes never assigns AllBlockIds in this code.
                    foreach (var blockId in System.Linq.Enumerable.SelectMany(created,
                        block => block.AllBlockIds.Count > 0
                            ? (System.Collections.Generic.IEnumerable<ObjectId>)block.AllBlockIds
                            : new[] { block.BlockId }))
                    {
                        // A null id or one that is already erased is skipped instead of being
                        // opened.
                        if (blockId.IsNull || blockId.IsErased)
                        {
                            continue;
                        }
                        var block = (Autodesk.AutoCAD.DatabaseServices.BlockTableRecord)
                            tr.GetObject(blockId, OpenMode.ForWrite);
                        // Only a block that nothing inserts is taken out.
                        if (block.GetBlockReferenceIds(true, false).Count == 0)
                        {
                            // Renamed before erasing with a "~discarded~" suffix and 8 hex digits,
                            // so the plain name is free again, for example for the replaced block
                            // restored below.
                            block.Name = block.Name + "~discarded~" + Guid.NewGuid().ToString("N").Substring(0, 8);
                            block.Erase();
                        }
                    }
                    // The block this created replaced another of the same source. Put it back, so
                    // the drawing never finishes with the old block erased and only a `~discarded~` one.
                    foreach (var (blockId, originalName) in System.Linq.Enumerable.SelectMany(created,
                        block => block.Replaced))
                    {
                        // Restores only blocks that are still erased; one that was already brought
                        // back is left alone.
                        if (blockId.IsNull || !blockId.IsErased)
                        {
                            continue;
                        }
                        var block = (Autodesk.AutoCAD.DatabaseServices.BlockTableRecord)
                            tr.GetObject(blockId, OpenMode.ForWrite, openErased: true);
                        // Erase(false) unerases the definition, and its original name is restored
                        // afterwards.
                        block.Erase(false);
                        block.Name = originalName;
                    }
                    tr.Commit();
                }
            }
            catch (System.Exception ex) when (IsAutoCadProblem(ex))
            {
                // No result object here: a failed take-back leaves the drawing as it was before
                // Discard and only writes a log entry.
                Log.Error("Link Schedules: taking out new links", ex);
            }
        }

        public HostResult Unlink(System.Collections.Generic.IEnumerable<BlockLink> links)
        {
            // Each link is unlinked in its own transaction, so a failure on one does not undo the
            // links already done.
            var result = new HostResult();
            foreach (var link in links)
            {
                try
                {
                    using (_doc.LockDocument())
                    using (var tr = Db.TransactionManager.StartTransaction())
                    {
                        var block = (Autodesk.AutoCAD.DatabaseServices.BlockTableRecord)
                            tr.GetObject(link.BlockId, OpenMode.ForWrite);
                        // The Unlink use makes a tag-scan recovery only log a line, with no
                        // command-line message.
                        foreach (var entity in OwnedEntities(tr, block, link, OwnershipUse.Unlink))
                        {
                            // Removes the link tag from each of this link's entities; the entities
                            // themselves stay in the block as ordinary geometry.
                            LinkStorage.Untag(entity);
                        }
                        // Removes the link record from the definition, after which ReadAll no
                        // longer lists this block.
                        LinkStorage.Remove(tr, block);
                        tr.Commit();
                        result.Succeeded++;
                        Log.Info("Unlinked block " + link.Name);
                    }
                }
                catch (System.Exception ex) when (IsAutoCadProblem(ex))
                {
                    Log.Error("Unlink " + link.Name, ex);
                    result.Problem(link.Name + ": " + ex.Message);
                }
            }
            return result;
        }

        private void ReloadOne(BlockLink link, (string Path, LinkOptions Options)? relink, HostResult result)
        {
            var name = link.Name;
            // A record written in a newer format is refused before anything is read or drawn, so
            // an older add-in never rewrites it.
            if (LinkRecordCodec.IsNewer(link.Data))
            {
                result.Problem(name + ": linked by a newer version of Schedule Link (" +
                               link.Data.AddinVersion + "). Update Schedule Link to reload it.");
                return;
            }
            // Word notes go to ReloadNotes, and a relink with Excel options is refused because it
            // would point notes at a workbook.
            if (link.IsWordNotes)
            {
                if (relink != null)
                {
                    // A .docx is not an Excel sheet.
                    result.Problem(name + ": these are Word notes; relink them to a .docx.");
                    return;
                }
                ReloadNotes(link, null, result);
                return;
            }
            string path;
            StoredLink stored;
            LinkOptions options;
            // Resolves the path and stored paths; a refused or missing source has already been
            // reported when this returns false.
            if (!ResolveSource(link, relink, result, out path, out stored, out options))
            {
                return;
            }

            SourceSnapshot snapshot;
            System.Collections.Generic.IReadOnlyList<PlanPiece> pieces;
            // The workbook is read before the drawing is locked, so a read failure leaves this
            // block as it is.
            if (!Prepare(path, options, name, result, out snapshot, out pieces))
            {
                return;
            }
            // A link that is not split draws only the first piece. A null title keeps its block
            // name, and relinked marks the result counts as a relink.
            Redraw(link, pieces[0].Plan, snapshot, path, stored, options, null, result,
                relinked: relink != null);
        }

        /// <summary>
        /// What "here" means when a block is being resolved: for a relink, the path in the dialog
        /// and its options; for a reload, where the link points now and the options it was drawn with.
        /// </summary>
        private bool ResolveSource(BlockLink link, (string Path, LinkOptions Options)? relink,
            HostResult result, out string path, out StoredLink stored, out LinkOptions options)
        {
            var name = link.Name;
            // For a relink the dialog's options win; for a reload the options the block was drawn
            // with are used again.
            options = relink?.Options ?? link.Options;
            if (relink != null)
            {
                path = relink.Value.Path;
                // The relink path is taken as given and not checked here; a missing file surfaces
                // later as a Prepare problem.
                stored = _resolver.CreateLink(path, DocPath);
                return true;
            }

            // The stored link is resolved against the current drawing's path, which is null for an
            // unsaved drawing.
            var resolved = _resolver.Resolve(link.Link, DocPath);
            path = resolved.Path;
            switch (resolved.Status)
            {
                case LinkStatus.FoundOnlyAtOriginalPath:
                    // The stored paths are kept unchanged, so accepting the original path does not
                    // rewrite where the link points.
                    stored = link.Link;
                    // The answer is remembered, so a batch asks once rather than once per block.
                    if (!OriginalPaths.Decide(() => ConfirmOriginalPath("workbook", name, resolved.Path)))
                    {
                        result.Problem(name + ": skipped; the workbook is missing from this drawing's folder.");
                        return false;
                    }
                    break;
                // Nothing is redrawn; stored is still assigned because an out parameter must be
                // set on every return path.
                case LinkStatus.NotFound:
                    result.Problem(name + ": " + System.IO.Path.GetFileName(resolved.Path) +
                                   " was not found at " + resolved.Path +
                                   ". Use SCHEDMANAGE > Relink.");
                    stored = link.Link;
                    return false;
                default:
                    // Found by another route, so stored paths are rebuilt from the resolved path
                    // and the redraw writes the updated full and relative paths.
                    stored = _resolver.CreateLink(resolved.Path, DocPath);
                    break;
            }
            return true;
        }

        /// <summary>
        /// A split schedule is reloaded as a group: one build, one reconciliation, one pass over the
        /// block names. <paramref name="any"/> is only where the file path and options come from;
        /// every member is redrawn or dealt with.
        /// </summary>
        private void ReloadGroup(BlockLink any, System.Collections.Generic.IReadOnlyList<BlockLink> all,
            (string Path, LinkOptions Options)? relink, HostResult result)
        {
            var group = any.Options.SplitGroup;
            // Collects this group's members ordered by part number. SplitReconciler receives them
            // in this same order, so its ExistingIndex values index this list.
            var members = System.Linq.Enumerable.ToList(System.Linq.Enumerable.OrderBy(System.Linq.Enumerable.Where(all, l => !l.IsWordNotes && l.Options.SplitGroup == group), l => l.Options.SplitPart));
            // A member that is not stale speaks for the group.
            var current = System.Linq.Enumerable.FirstOrDefault(members, m => !m.Options.SplitStale) ?? members[0];
            // The name without its part marker, used for every group message so the user sees one
            // schedule rather than its parts.
            var baseName = SplitNames.BaseName(current.Name);
            if (LinkRecordCodec.IsNewer(current.Data))
            {
                result.Problem(baseName + ": linked by a newer version of Schedule Link (" +
                               current.Data.AddinVersion + "). Update Schedule Link to reload it.");
                return;
            }
            string path;
            StoredLink stored;
            LinkOptions options;
            // Resolves against the representative member, so the whole group uses one path and one
            // set of options.
            if (!ResolveSource(current, relink, result, out path, out stored, out options))
            {
                return;
            }
            SourceSnapshot snapshot;
            System.Collections.Generic.IReadOnlyList<PlanPiece> pieces;
            if (!Prepare(path, options, baseName, result, out snapshot, out pieces))
            {
                return;
            }

            // Reconcile is given each member's part number and stale flag plus the new piece
            // count, and returns one action per part or per extra member.
            var plans = SplitReconciler.Reconcile(System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(members, m => (m.Options.SplitPart, m.Options.SplitStale))), pieces.Count);
            // Part numbers created in this pass, reported together in a single note after the
            // loop.
            var made = new System.Collections.Generic.List<int>();
            foreach (var plan in plans)
            {
                switch (plan.Action)
                {
                    case PartAction.Update:
                    {
                        var member = members[plan.ExistingIndex];
                        // Part numbers start at 1, so part 2 uses pieces[1].
                        var piece = pieces[plan.Part - 1];
                        // When Refresh returns null the block keeps its name; otherwise the
                        // piece's plan name is passed as the new title and Redraw picks a free
                        // name from it.
                        Redraw(member, piece.Plan, snapshot, path, stored,
                            PieceOptions(options, group, plan.Part),
                            SplitNames.Refresh(member.Name, "SCHD-" + piece.Plan.Name, plan.Part) == null
                                ? null : piece.Plan.Name, result);
                        break;
                    }
                    case PartAction.Create:
                        try
                        {
                            // Each new part has its own transaction, so one part that fails does
                            // not undo the parts already updated or created.
                            using (_doc.LockDocument())
                            using (var tr = Db.TransactionManager.StartTransaction())
                            {
                                LinkStorage.EnsureRegApp(tr, Db);
                                var problems = new System.Collections.Generic.List<string>();
                                string ignored;
                                // Uses the representative's stored units per inch, so a new part
                                // matches the scale of the existing parts. The block is defined
                                // but not inserted.
                                CreatePartBlock(tr, pieces[plan.Part - 1],
                                    PieceOptions(options, group, plan.Part),
                                    System.IO.Path.GetFileName(path), current.Data.UnitsPerInch,
                                    stored, snapshot, problems, out ignored);
                                tr.Commit();
                                foreach (var warning in System.Linq.Enumerable.Distinct(problems))
                                {
                                    result.Problem(baseName + ": " + warning);
                                }
                            }
                            // Only reached after a successful commit, so the note lists only parts
                            // that really exist.
                            made.Add(plan.Part);
                        }
                        catch (System.Exception ex) when (IsAutoCadProblem(ex))
                        {
                            Log.Error("New part " + baseName, ex);
                            result.Problem(string.Format(
                                "{0}: part {1} could not be created ({2}).", baseName, plan.Part, ex.Message));
                        }
                        break;
                    case PartAction.MarkStale:
                    case PartAction.KeepStale:
                    {
                        var member = members[plan.ExistingIndex];
                        if (plan.Action == PartAction.MarkStale)
                        {
                            // MarkStale rewrites the record only for a newly stale part; a part
                            // that is already stale is left as it is.
                            MarkStale(member);
                        }
                        // Whether a stale part is mentioned is up to SplitReconciler, so repeated
                        // reloads need not report the same part every time.
                        if (SplitReconciler.ReportStale(plan.Action))
                        {
                            result.Note(SplitReconciler.StaleMessage(baseName, member.Options.SplitPart,
                                pieces.Count));
                        }
                        break;
                    }
                    case PartAction.Duplicate:
                        // Two blocks claim the same part. Each part number ends with one
                        // owner, so leave the extra one alone and say so.
                        result.Problem(string.Format(
                            "{0}: more than one block is marked as part {1}; the extra one {2} was left alone.",
                            baseName, plan.Part, members[plan.ExistingIndex].Name));
                        break;
                }
            }
            // The shared message is reworded for AutoCAD; if it does not contain the replaced
            // phrase it passes through unchanged.
            if (made.Count > 0)
            {
                // The new parts are defined but not inserted.
                result.Note(SplitReconciler.CreatedMessage(baseName, made)
                    .Replace("not placed on any sheet", "not inserted; insert each new block with INSERT"));
            }
        }

        /// <summary>Marks a part the sheet no longer has as stale, leaving its block in place.</summary>
        private void MarkStale(BlockLink member)
        {
            // Only the link record changes; the block's entities and its drawn list are written
            // back as they were.
            try
            {
                using (_doc.LockDocument())
                using (var tr = Db.TransactionManager.StartTransaction())
                {
                    LinkStorage.EnsureRegApp(tr, Db);
                    var block = (Autodesk.AutoCAD.DatabaseServices.BlockTableRecord)
                        tr.GetObject(member.BlockId, OpenMode.ForWrite);
                    var options = member.Options;
                    // The stale flag is set on the member's options, serialized into its record
                    // and stored with LinkStorage.Write.
                    options.SplitStale = true;
                    member.Data.Options = options.Serialize();
                    LinkStorage.Write(tr, block, member.Data, member.Drawn);
                    tr.Commit();
                }
            }
            catch (System.Exception ex) when (IsAutoCadProblem(ex))
            {
                // A failure is only logged, so the group reload still goes on and reports the part
                // through the stale note.
                Log.Error("Mark stale " + member.Name, ex);
            }
        }

        /// <summary>
        /// Replaces one block's linked output with a new drawing of the plan, updates its link
        /// record, and refreshes every reference that shows it, all in one transaction.
        /// </summary>
        private void Redraw(BlockLink link, DrawingPlan plan, SourceSnapshot snapshot, string path, StoredLink stored,
            LinkOptions options, string newTitle, HostResult result, bool relinked = false)
        {
            var name = link.Name;
            // Read before the link data is rewritten.
            var previous = FingerprintText.Parse(link.Data.Fingerprint);
            // Locked only after the caller has finished reading the source, so the document stays
            // unlocked during file access.
            using (_doc.LockDocument())
            using (var tr = Db.TransactionManager.StartTransaction())
            {
                // The registered application is ensured before Write is called below.
                LinkStorage.EnsureRegApp(tr, Db);
                var block = (Autodesk.AutoCAD.DatabaseServices.BlockTableRecord)
                    tr.GetObject(link.BlockId, OpenMode.ForWrite);

                // Only this block's output goes; whatever else is in the block is left alone.
                foreach (var entity in OwnedEntities(tr, block, link))
                {
                    // Erased before the new drawing is added, so old and new output never coexist
                    // in the committed block.
                    entity.Erase();
                }

                // Renames only when a new title is given. The block's own name is left out of the
                // taken list, so it can keep its name if the title leads back to it.
                if (newTitle != null)
                {
                    var taken = new System.Collections.Generic.List<string>();
                    foreach (var id in (Autodesk.AutoCAD.DatabaseServices.SymbolTable)
                        tr.GetObject(Db.BlockTableId, OpenMode.ForRead))
                    {
                        if (id != link.BlockId
                            && tr.GetObject(id, OpenMode.ForRead)
                                    as Autodesk.AutoCAD.DatabaseServices.BlockTableRecord is { } other)
                        {
                            taken.Add(other.Name);
                        }
                    }
                    block.Name = BlockNames.For(newTitle, taken);
                }

                // Redrawn under the record's existing link id, so the new entities carry the same
                // tag as the old ones did.
                var styles = new TextStyles(tr, Db, plan.FontName);
                var problems = new System.Collections.Generic.List<string>();
                // Geometry uses the units per inch stored in the record, not the drawing's current
                // units, which keeps a reload at the original scale.
                var drawn = new BlockDrawer(tr, Db, styles, problems)
                    .Draw(block, plan, link.Data.LinkId, new BlockGeometry(link.Data.UnitsPerInch));
                foreach (var warning in problems)
                {
                    // Each drawing warning is prefixed with the block name so batch results show
                    // which block it came from.
                    result.Problem(name + ": " + warning);
                }

                // The record is updated only after the drawing succeeded inside this transaction,
                // so on failure record and geometry roll back together.
                link.Data.FullPath = stored.FullPath;
                link.Data.RelativePath = stored.RelativePath;
                link.Data.Options = options.Serialize();
                link.Data.Fingerprint = FingerprintText.Format(snapshot.Fingerprint);
                // Sets the format version to the current one for this kind, so a reloaded record
                // is stored in the current format.
                link.Data.FormatVersion = LinkRecordCodec.FormatFor(link.Data.Kind);
                LinkStorage.Write(tr, block, link.Data, drawn);
                // The in-memory BlockLink is brought up to date, so later calls on the same object
                // find the new entities.
                link.Drawn.Clear();
                link.Drawn.AddRange(drawn);

                // Inserted references are redrawn with the new geometry.
                foreach (var referenceId in block.GetBlockReferenceIds(false, false))
                {
                    // Passing false for directOnly includes nested references. Opening with
                    // forceOpenOnLockedLayer reaches references on locked layers, and the cast
                    // tolerates ids that are not references.
                    var reference = tr.GetObject(referenceId, OpenMode.ForWrite, false, true) as BlockReference;
                    reference?.RecordGraphicsModified(true);
                }

                tr.Commit();
            }

            // Compares the fingerprint read before the rewrite with the new one to tally this
            // reload, then lets ReloadReport add any note about the source file.
            ReloadReport.Count(result, previous, snapshot.Fingerprint, relinked);
            ReloadReport.NoteIfOpen(result, path, null, OpenNoteMemory.Session, null);
            Log.Info("Reloaded block " + name + " from " + path);
        }

        /// <summary>
        /// Creates one Word notes block holding a single MText and always inserts it, so unlike
        /// Link it needs a non-null placement.
        /// </summary>
        public LinkedBlock LinkNotes(WordNotesRequest request, UnitsChoice units, Placement placement, HostResult result)
        {
            var file = System.IO.Path.GetFileName(request.Path);
            SourceSnapshot snapshot;
            WordNotesPlan plan;
            // The document is read into a plan before the drawing is locked; a failure returns
            // null with the drawing unchanged.
            if (!PrepareNotes(request.Path, request.Options, file, result, out snapshot, out plan))
            {
                return null;
            }
            try
            {
                using (_doc.LockDocument())
                using (var tr = Db.TransactionManager.StartTransaction())
                {
                    LinkStorage.EnsureRegApp(tr, Db);
                    var problems = new System.Collections.Generic.List<string>();
                    var layerId = ScheduleLayer.Ensure(tr, Db, problems);
                    // A null font gives TextStyles no plan font; the notes text names its own font
                    // inside the MText contents.
                    var styles = new TextStyles(tr, Db, null);
                    var blockTable = (Autodesk.AutoCAD.DatabaseServices.BlockTable)
                        tr.GetObject(Db.BlockTableId, OpenMode.ForRead);
                    // The notes naming rule is used and no source lookup is passed, so existing
                    // links' sources play no part in the name.
                    var name = FreeBlockName(tr, blockTable, plan.Name, notes: true);
                    blockTable.UpgradeOpen();

                    var definition = new Autodesk.AutoCAD.DatabaseServices.BlockTableRecord
                    {
                        Name = name,
                        Origin = Point3d.Origin,
                        Units = Db.Insunits,
                        BlockScaling = BlockScaling.Uniform,
                        Explodable = true,
                        Comments = "Schedule Link Word notes: " + file,
                    };
                    var blockId = blockTable.Add(definition);
                    tr.AddNewlyCreatedDBObject(definition, true);

                    var blockLinkId = Guid.NewGuid();
                    // Geometry uses the units chosen for this drawing, and that value is also
                    // stored below for later reloads.
                    var geometry = new BlockGeometry(units.UnitsPerInch);
                    var drawer = new BlockDrawer(tr, Db, styles, null);
                    // The paragraphs become MText contents with a quarter-inch indent, width from
                    // the options, and text height of one eighth inch, all converted to drawing
                    // units.
                    var body = drawer.NotesMText(
                        MTextNotes.Contents(plan.Paragraphs, geometry.X(0.25), "Arial Narrow"),
                        Point3d.Origin,
                        geometry.X(request.Options.WidthInches),
                        geometry.TextHeight(0.125));
                    // The drawer has no problem list, so nothing is collected from it; the one
                    // body entity is tagged with the new link id.
                    var drawn = new System.Collections.Generic.List<ObjectId> { drawer.Add(definition, body, blockLinkId, string.Empty) };

                    var stored = _resolver.CreateLink(request.Path, DocPath);
                    var data = new LinkData
                    {
                        Kind = LinkKind.WordNotes,
                        LinkId = blockLinkId,
                        FullPath = stored.FullPath,
                        RelativePath = stored.RelativePath,
                        Options = request.Options.Serialize(),
                        Fingerprint = FingerprintText.Format(snapshot.Fingerprint),
                        UnitsPerInch = units.UnitsPerInch,
                    };
                    LinkStorage.Write(tr, definition, data, drawn);
                    // Inserted at TopLeft in the same transaction, so definition, record and
                    // reference commit together.
                    Insert(tr, blockId, layerId, placement, placement.TopLeft);
                    foreach (var warning in problems)
                    {
                        result.Problem(warning);
                    }
                    tr.Commit();
                    result.Succeeded++;
                    Log.Info("Linked Word notes " + request.Path + " as block " + name);
                    // Height 0 and placed true: notes are never split and are always inserted
                    // here.
                    return new LinkedBlock(blockId, name, 0, true);
                }
            }
            catch (System.Exception ex) when (IsAutoCadProblem(ex))
            {
                Log.Error("Link Word notes " + request.Path, ex);
                result.Problem(file + ": " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Points Word notes at another document and redraws them with the given options.
        /// </summary>
        public HostResult RelinkNotes(BlockLink link, string newPath, WordNotesOptions options)
        {
            var result = new HostResult();
            try
            {
                // An Excel schedule cannot take a .docx, so it is refused before any file is read.
                if (!link.IsWordNotes)
                {
                    result.Problem(link.Name + ": this is an Excel schedule; relink it to a workbook.");
                    return result;
                }
                ReloadNotes(link, (newPath, options), result);
            }
            catch (System.Exception ex) when (IsAutoCadProblem(ex))
            {
                Log.Error("Relink " + link.Name, ex);
                result.Problem(link.Name + ": " + ex.Message);
            }
            return result;
        }

        /// <summary>
        /// Rebuilds a notes block's text from its Word document, reusing the existing MText when
        /// there is one, and updates the stored record.
        /// </summary>
        private void ReloadNotes(BlockLink link, (string Path, WordNotesOptions Options)? relink, HostResult result)
        {
            var name = link.Name;
            // For a relink the dialog's options win; otherwise the options stored with the block
            // are used again.
            var options = relink?.Options ?? link.WordOptions;
            string path;
            StoredLink stored;
            if (relink != null)
            {
                path = relink.Value.Path;
                // The relink path is taken as given; a missing file shows up as a PrepareNotes
                // problem.
                stored = _resolver.CreateLink(path, DocPath);
            }
            else
            {
                var resolved = _resolver.Resolve(link.Link, DocPath);
                switch (resolved.Status)
                {
                    case LinkStatus.FoundOnlyAtOriginalPath:
                        if (!OriginalPaths.Decide(() =>
                            ConfirmOriginalPath("Word document", name, resolved.Path)))
                        {
                            result.Problem(name + ": skipped; the document is missing from this drawing's folder.");
                            return;
                        }
                        // The stored paths stay as they were after the user accepts the original
                        // path.
                        stored = link.Link;
                        break;
                    case LinkStatus.NotFound:
                        result.Problem(name + ": " + System.IO.Path.GetFileName(resolved.Path) +
                                       " was not found at " + resolved.Path + ". Use SCHEDMANAGE > Relink.");
                        // Missing documents stop here with a message telling the user how to
                        // relink them.
                        return;
                    default:
                        // Found by another route, so the stored full and relative paths are
                        // rebuilt from where the file was found.
                        stored = _resolver.CreateLink(resolved.Path, DocPath);
                        break;
                }
                path = resolved.Path;
            }

            SourceSnapshot snapshot;
            WordNotesPlan plan;
            // The document is read before the drawing is locked, so a failure leaves the block as
            // it is.
            if (!PrepareNotes(path, options, name, result, out snapshot, out plan))
            {
                return;
            }
            // The old fingerprint is read before the record is rewritten, for the change count at
            // the end.
            var previous = FingerprintText.Parse(link.Data.Fingerprint);
            using (_doc.LockDocument())
            using (var tr = Db.TransactionManager.StartTransaction())
            {
                LinkStorage.EnsureRegApp(tr, Db);
                var definition = (Autodesk.AutoCAD.DatabaseServices.BlockTableRecord)
                    tr.GetObject(link.BlockId, OpenMode.ForWrite);
                // Uses the stored units per inch, so the indent and sizes match the scale the
                // block was first drawn at.
                var geometry = new BlockGeometry(link.Data.UnitsPerInch);
                var text = MTextNotes.Contents(plan.Paragraphs, geometry.X(0.25), "Arial Narrow");
                var entities = OwnedEntities(tr, definition, link);
                // The first owned MText is treated as the notes body.
                var existing = System.Linq.Enumerable.OfType<MText>(entities).FirstOrDefault();
                var drawn = new System.Collections.Generic.List<ObjectId>();
                if (existing != null)
                {
                    // Only the contents are replaced; the existing MText keeps its position, width
                    // and other properties.
                    existing.Contents = text;
                    drawn.Add(existing.ObjectId);
                    // The notes body is kept; the rest of this link's output goes.
                    foreach (var other in entities.Where(e => !ReferenceEquals(e, existing)))
                    {
                        // Everything else this link owns in the block is erased, leaving a single
                        // notes body.
                        other.Erase();
                    }
                }
                else
                {
                    foreach (var entity in entities)
                    {
                        // Without an existing MText, all owned output is cleared and a new body is
                        // drawn with the current width option.
                        entity.Erase();
                    }
                    var styles = new TextStyles(tr, Db, null);
                    var drawer = new BlockDrawer(tr, Db, styles, null);
                    var body = drawer.NotesMText(text, Point3d.Origin, geometry.X(options.WidthInches),
                        geometry.TextHeight(0.125));
                    // The new body is tagged with the record's existing link id, so later reloads
                    // find it again.
                    drawn.Add(drawer.Add(definition, body, link.Data.LinkId, string.Empty));
                }
                link.Data.FullPath = stored.FullPath;
                link.Data.RelativePath = stored.RelativePath;
                link.Data.Options = options.Serialize();
                link.Data.Fingerprint = FingerprintText.Format(snapshot.Fingerprint);
                // Sets the format version to the current one for Word notes, so the reloaded
                // record is stored in the current format.
                link.Data.FormatVersion = LinkRecordCodec.FormatFor(link.Data.Kind);
                LinkStorage.Write(tr, definition, link.Data, drawn);
                link.Drawn.Clear();
                link.Drawn.AddRange(drawn);
                // Every reference, nested ones included, is marked as changed so it shows the new
                // text; locked layers are opened too.
                foreach (var referenceId in definition.GetBlockReferenceIds(false, false))
                {
                    (tr.GetObject(referenceId, OpenMode.ForWrite, false, forceOpenOnLockedLayer: true)
                        as BlockReference)?.RecordGraphicsModified(true);
                }
                tr.Commit();
            }
            // Counts the reload by comparing fingerprints, marking it as a relink when a new path
            // was given.
            ReloadReport.Count(result, previous, snapshot.Fingerprint, relink != null);
            ReloadReport.NoteIfOpen(result, path, null, OpenNoteMemory.Session, null);
            Log.Info("Reloaded Word notes " + name + " from " + path);
        }

        /// <summary>
        /// Reads the document into a plan before the drawing is touched; a document with no
        /// notes to draw is refused.
        /// </summary>
        private static bool PrepareNotes(string path, WordNotesOptions options, string name,
            HostResult result, out SourceSnapshot snapshot, out WordNotesPlan plan)
        {
            // Both out values are cleared first so every failing return leaves them null.
            snapshot = null;
            plan = null;
            try
            {
                // The snapshot supplies both the stream parsed below and the fingerprint stored
                // with the link.
                snapshot = SourceSnapshot.Read(path, null, 3);
                using (var stream = snapshot.OpenStream())
                {
                    // The only read option passed decides whether lines above the first note are
                    // included.
                    var document = new Core.Word.WordNotesReader(null).Read(stream,
                        new Core.Word.WordReadOptions
                        {
                            IncludeLinesAboveFirstNote = options.IncludeLinesAboveFirstNote,
                        });
                    plan = WordNotesPlan.From(document, path);
                    // An empty plan is refused, so no blank notes block is ever created or written
                    // over.
                    if (plan.IsEmpty)
                    {
                        result.Problem(name + ": " + System.IO.Path.GetFileName(path) +
                                       " has no notes to draw.");
                        return false;
                    }
                    return true;
                }
            }
            catch (System.IO.FileNotFoundException)
            {
                // FileNotFoundException derives from IOException, so it has to be caught before
                // the general I/O clause to get this shorter message.
                result.Problem(name + ": " + System.IO.Path.GetFileName(path) + " was not found.");
            }
            catch (Core.Word.WordReadException ex)
            {
                // A document that opens but cannot be parsed is reported with the reader's message
                // and is not logged.
                result.Problem(name + ": " + System.IO.Path.GetFileName(path) +
                               " could not be read (" + ex.Message + ").");
            }
            catch (System.Exception ex) when (ex is System.IO.IOException ||
                                              ex is System.UnauthorizedAccessException)
            {
                // Only I/O and access failures are logged; any other exception type propagates to
                // the caller.
                Log.Error("Reading " + path, ex);
                result.Problem(name + ": " + System.IO.Path.GetFileName(path) +
                               " could not be opened (" + ex.Message + ").");
            }
            return false;
        }

        /// <summary>
        /// Inserts a reference to an existing definition, for example one that Link created without
        /// a placement.
        /// </summary>
        public void InsertReference(ObjectId blockId, Placement placement)
        {
            using (_doc.LockDocument())
            using (var tr = Db.TransactionManager.StartTransaction())
            {
                // Layer problems are collected into a list that is thrown away, so they are not
                // reported from here.
                var layerId = ScheduleLayer.Ensure(tr, Db, new System.Collections.Generic.List<string>());
                Insert(tr, blockId, layerId, placement, placement.TopLeft);
                tr.Commit();
            }
        }

        /// <summary>
        /// This link's entities in the block, opened for write: those its record lists that carry
        /// its tag, or failing that, those in the block that carry the tag.
        /// </summary>
        private System.Collections.Generic.List<Entity> OwnedEntities(
            Autodesk.AutoCAD.DatabaseServices.Transaction tr,
            Autodesk.AutoCAD.DatabaseServices.BlockTableRecord btr,
            BlockLink link,
            OwnershipUse use = OwnershipUse.Replace)
        {
            // Filled first from the record's drawn list, then from a scan of the block if the list
            // gives nothing.
            var owned = new System.Collections.Generic.List<Entity>();
            foreach (var id in link.Drawn)
            {
                // Skips ids that are invalid, erased, or from another database, which could not be
                // opened through this transaction.
                if (!id.IsValid || id.IsErased || id.Database != btr.Database)
                {
                    continue;
                }
                // A listed id counts only if it still lives in this block and still carries this
                // link's tag.
                if (tr.GetObject(id, OpenMode.ForRead, false) is Entity entity
                    && entity.OwnerId == btr.ObjectId
                    && LinkStorage.IsTagged(entity, link.Data.LinkId))
                {
                    // The entity is reopened for write, including on locked layers, so callers can
                    // erase or untag it.
                    owned.Add((Entity)tr.GetObject(id, OpenMode.ForWrite, false, forceOpenOnLockedLayer: true));
                }
            }
            // When the drawn list yields anything, the block is not scanned and no recovery notice
            // is given.
            if (owned.Count > 0)
            {
                return owned;
            }

            // Fall back to every entity in the block that carries the tag.
            var tagged = new System.Collections.Generic.List<Autodesk.AutoCAD.DatabaseServices.ObjectId>();
            // The recovery scan looks at every live entity in the block and keeps those tagged
            // with this link's id.
            foreach (var id in btr)
            {
                if (id.IsErased)
                {
                    continue;
                }
                if (tr.GetObject(id, OpenMode.ForRead, false) is Entity entity
                    && LinkStorage.IsTagged(entity, link.Data.LinkId))
                {
                    tagged.Add(id);
                }
            }
            // owned is always empty at this point; OwnershipRecovery decides from the number
            // tagged whether the tagged entities are adopted.
            if (!OwnershipRecovery.ShouldAdopt(owned.Count, tagged.Count))
            {
                return owned;
            }
            foreach (var id in tagged)
            {
                owned.Add((Entity)tr.GetObject(id, OpenMode.ForWrite, false, forceOpenOnLockedLayer: true));
            }
            // During an unlink the adoption is only logged, with no warning and no command-line
            // message.
            if (use == OwnershipUse.Unlink)
            {
                Log.Info(OwnershipRecovery.AdoptedForUnlinkNotice(link.Name, tagged.Count));
                return owned;
            }
            // During a replace the adoption is logged as a warning and also shown on the command
            // line.
            var notice = OwnershipRecovery.AdoptedNotice(link.Name, tagged.Count);
            Log.Warn(notice);
            try
            {
                // A failure to write to the command line is swallowed, so the adopted entities are
                // still returned.
                _doc.Editor.WriteMessage("\nSchedule Link: " + notice);
            }
            catch (System.Exception ex) when (IsAutoCadProblem(ex))
            {
            }
            return owned;
        }

        private void Insert(Autodesk.AutoCAD.DatabaseServices.Transaction tr,
            ObjectId blockId, ObjectId layerId, Placement placement, Point3d topLeft)
        {
            // The target space comes from the placement, so the reference can go into model space
            // or a layout.
            var space = (Autodesk.AutoCAD.DatabaseServices.BlockTableRecord)tr.GetObject(placement.SpaceId, OpenMode.ForWrite);
            var reference = new BlockReference(topLeft, blockId);
            // Database defaults are applied first, so the explicit values set after them take
            // precedence.
            reference.SetDatabaseDefaults(Db);
            reference.Normal = placement.Normal;
            reference.Position = topLeft;
            // Rotation measured in the drawing's own plane, not assumed horizontal.
            reference.Rotation = placement.XAxis.AngleOnPlane(new Plane(Point3d.Origin, placement.Normal));
            // One placement scale for all three axes, matching the definition's uniform scaling.
            reference.ScaleFactors = new Scale3d(placement.Scale);
            reference.LayerId = layerId;
            // Colour index 256 is ByLayer; with linetype and lineweight also ByLayer, the
            // reference takes its look from the schedule layer.
            reference.ColorIndex = 256;
            reference.Linetype = "ByLayer";
            reference.LineWeight = LineWeight.ByLayer;
            // Appending to the space and registering with the transaction are both needed for the
            // new reference to commit.
            space.AppendEntity(reference);
            tr.AddNewlyCreatedDBObject(reference, true);
        }

        /// <summary>
        /// Picks a block name that is not in use yet. If the generated name is not a valid symbol
        /// name, it falls back to the name made from a null title.
        /// </summary>
        private static string FreeBlockName(Autodesk.AutoCAD.DatabaseServices.Transaction tr,
            Autodesk.AutoCAD.DatabaseServices.BlockTable bt, string title, bool notes = false,
            Autodesk.AutoCAD.DatabaseServices.Database db = null, string sourcePath = null)
        {
            // Names of every record reachable through the table form the set the new name must
            // avoid.
            var taken = new System.Collections.Generic.List<string>();
            foreach (var id in bt)
            {
                if (tr.GetObject(id, OpenMode.ForRead) is Autodesk.AutoCAD.DatabaseServices.BlockTableRecord btr)
                {
                    taken.Add(btr.Name);
                }
            }

            System.Func<string, string> sourceOf = null;
            // Source lookup is built only for spreadsheet links with both a database and a source
            // path; notes never use it.
            if (!notes && db != null && !string.IsNullOrEmpty(sourcePath))
            {
                // Keyed case-insensitively, and the first link found under a name wins when names
                // repeat.
                var sources = new System.Collections.Generic.Dictionary<string, string>(
                    StringComparer.OrdinalIgnoreCase);
                try
                {
                    foreach (var existing in LinkStorage.ReadAll(tr, db))
                    {
                        if (!sources.ContainsKey(existing.Name))
                        {
                            sources[existing.Name] = existing.Data.FullPath;
                        }
                    }
                }
                catch (System.Exception ex) when (!(ex is System.OutOfMemoryException))
                {
                    // A failure while reading links is logged and naming goes on with whatever
                    // sources were read before it; only OutOfMemoryException escapes.
                    Log.Error("Reading links for a block name", ex);
                }
                // Maps an existing block name to the workbook it links to, or null for a block
                // that carries no link.
                sourceOf = n => sources.TryGetValue(n, out var s) ? s : null;
            }
            var candidate = notes
                ? NotesBlockNames.For(title, taken)
                : BlockNames.For(title, taken, sourcePath, sourceOf);
            try
            {
                // ValidateSymbolName throws for a name AutoCAD will not accept, which sends the
                // call to the fallback below.
                SymbolUtilityServices.ValidateSymbolName(candidate, false);
                return candidate;
            }
            catch (Acad.Runtime.Exception)
            {
                // The fallback drops the title and the source lookup, leaving only the taken
                // names.
                return notes ? NotesBlockNames.For(null, taken) : BlockNames.For(null, taken);
            }
        }

        /// <summary>
        /// Reads the workbook and turns it into drawing plans. Nothing in the drawing has been
        /// changed yet when this returns, so a missing file or a locked workbook costs nothing.
        /// </summary>
        private bool Prepare(string path, LinkOptions options, string name, HostResult result,
            out SourceSnapshot snapshot, out System.Collections.Generic.IReadOnlyList<PlanPiece> pieces)
        {
            // Both out values are cleared first, so every failing return leaves them null and
            // callers check only the bool.
            snapshot = null;
            pieces = null;
            try
            {
                // The snapshot supplies the stream read below and the fingerprint stored with the
                // link afterwards.
                snapshot = SourceSnapshot.Read(path, null, 3);
                using (var stream = snapshot.OpenStream())
                {
                    // Reads only the sheet named in the options.
                    var sheet = _reader.ReadSheet(stream, options.SheetName);
                    // The options with a font this machine can use, and a message when it had to change.
                    string unknownFont;
                    // Returns options with a usable font; unknownFont carries a message when the
                    // font had to change, and that is reported without stopping the link.
                    var effective = FontSupport.Effective(options, out unknownFont);
                    if (unknownFont != null)
                    {
                        result.Problem(name + ": " + unknownFont);
                    }
                    // Pieces are built with the effective options, so the plans use the
                    // substituted font.
                    pieces = _builder.BuildPieces(sheet, effective);
                    // Every part drawn empty: one message, not one a part.
                    if (System.Linq.Enumerable.All(pieces, p => p.Plan.IsEmpty))
                    {
                        // All is true on an empty list too, so zero pieces is refused here as
                        // well. This keeps ReloadOne's pieces[0] from ever seeing an empty list.
                        result.Problem(name + ": the sheet has nothing to draw.");
                        return false;
                    }
                    // Distinct across pieces keeps a warning from repeating once per part.
                    foreach (var warning in System.Linq.Enumerable.Distinct(System.Linq.Enumerable.SelectMany(pieces, p => p.Plan.Warnings)))
                    {
                        result.Problem(name + ": " + warning);
                    }
                    // Notes are reported as notes rather than problems, also once each across
                    // pieces.
                    foreach (var note in System.Linq.Enumerable.Distinct(System.Linq.Enumerable.SelectMany(pieces, p => p.Notes)))
                    {
                        result.Note(name + ": " + note);
                    }
                    return true;
                }
            }
            catch (System.IO.FileNotFoundException)
            {
                // Caught before the general I/O clause, since FileNotFoundException derives from
                // IOException.
                result.Problem(name + ": " + System.IO.Path.GetFileName(path) + " was not found.");
            }
            catch (WorkbookReadException ex)
            {
                // The failure message text is built by ManageLinksTexts from the block name, file
                // name and exception.
                result.Problem(ManageLinksTexts.ReadFailure(name, System.IO.Path.GetFileName(path), ex));
            }
            catch (DrawingPlanException ex)
            {
                // A sheet that reads but cannot be planned is reported with the plan's own
                // message.
                result.Problem(name + ": " + ex.Message);
            }
            catch (System.Exception ex) when (ex is System.IO.IOException || ex is System.UnauthorizedAccessException)
            {
                // Only I/O and access failures are logged; any other exception type propagates to
                // the caller.
                Log.Error("Reading " + path, ex);
                result.Problem(name + ": " + System.IO.Path.GetFileName(path) + " could not be opened (" + ex.Message + ").");
            }
            // Reached after any caught failure; snapshot may already be set, but pieces stays
            // null.
            return false;
        }

        /// <summary>
        /// Asks whether to use a file that exists only at its original path, naming what kind of
        /// file it is and which block it belongs to.
        /// </summary>
        private static string ConfirmOriginalPath(string fileWord, string name, string path)
        {
            // Owned by AutoCAD's own window so the dialog cannot sit behind it.
            return OriginalPathPrompt.Ask(HostUi.MainHandle, fileWord, "drawing's", name, path);
        }

        /// <summary>
        /// The exception types that operations here treat as a per-link failure and report.
        /// FileNotFoundException counts as an IOException; anything else, such as a
        /// NullReferenceException, is not caught.
        /// </summary>
        internal static bool IsAutoCadProblem(System.Exception ex) =>
            ex is Acad.Runtime.Exception || ex is System.InvalidOperationException ||
            ex is System.ArgumentException || ex is System.IO.IOException ||
            ex is System.UnauthorizedAccessException;
    }
}
