using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using ScheduleLink.AutoCad.Commands;
using ScheduleLink.AutoCad.Drawing;
using ScheduleLink.AutoCad.Logic;
using ScheduleLink.AutoCad.Storage;
using ScheduleLink.Core.Layout;
using ScheduleLink.Ui.Diagnostics;
using ScheduleLink.Ui.Hosting;
using ScheduleLink.Ui.Links;
using ScheduleLink.Ui.Settings;
using ScheduleLink.Ui.Windows;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Windows;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace ScheduleLink.AutoCad.Linking;

/// <summary>
/// Arranges the linked schedules and notes on the current layout inside an
/// area the user chooses. References already on the layout are moved, and
/// linked blocks with no reference yet are inserted. What does not fit goes
/// to new layouts or to new drawings.
/// </summary>
public sealed class ArrangeService
{
    private const string RefPrefix = "ref:";
    private const string BlockPrefix = "block:";
    private readonly Document _doc;
    private readonly nint _owner;

    // True for Quick Arrange: no windows, and what does not fit goes on
    // further sheets without a question.
    private bool _quick;

    // True when the call is part of a Link Check.
    private bool _linkCheck;

    // The candidate ids to arrange (the Link Check's blocks or the picked
    // references); null means all of them.
    private HashSet<string> _onlyIds;

    // The first window's state, kept when files were dropped on it, with
    // the ids of the blocks linked from them, so it is shown again as it was.
    private (ArrangeRequest Request, IReadOnlyList<string> Added)? _firstWindowAgain;

    // The answer of a Link Check that arranged nothing: Back when the
    // preview was left through Back, Linked when there was nothing to
    // check, otherwise Cancelled.
    private LinkCheckOutcome _linkOutcome = LinkCheckOutcome.Cancelled;

    public ArrangeService(Document doc, nint owner)
    {
        _doc = doc;
        _owner = owner;
    }

    private Database Db => _doc.Database;
    private Editor Ed => _doc.Editor;

    public HostResult Run(Func<string, int> intVariable) => Run(intVariable, null);

    /// <summary>
    /// Quick Arrange: the saved settings are used, no window is shown, and
    /// what does not fit goes on without a question.
    /// </summary>
    public HostResult RunQuick(Func<string, int> intVariable)
    {
        _quick = true;
        return Run(intVariable, null);
    }

    /// <summary>
    /// The Link Check's version: only the given linked blocks are arranged,
    /// and the area comes from the title block where it can.
    /// </summary>
    public LinkCheckOutcome RunLinkCheck(IReadOnlyList<ObjectId> blockIds,
                                         Func<string, int> intVariable,
                                         HostResult result)
    {
        if (blockIds is null) throw new ArgumentNullException(nameof(blockIds));
        _linkCheck = true;
        // Link Check ids carry the block prefix, so they match candidates that are linked blocks
        // with no reference yet, not placed references.
        _onlyIds = new HashSet<string>(
            blockIds.Select(id => BlockPrefix + id.Handle.Value.ToString("X", CultureInfo.InvariantCulture)),
            StringComparer.Ordinal);
        var r = Run(intVariable, null);
        // The Link Check counts its own successes, so the arranged count is zeroed before merging
        // to keep it out of the caller's total.
        if (r is not null) r.Succeeded = 0;
        if (r is not null) result.Merge(r);
        // A null result means nothing was arranged; the outcome then tells whether the preview was
        // left through Back, the check was skipped, or it was cancelled.
        return r is null ? _linkOutcome : LinkCheckOutcome.Linked;
    }

    private HostResult Run(Func<string, int> intVariable, ArrangeResume? resume)
    {
        if (intVariable("TILEMODE") == 1)
        {
            Ed.WriteMessage("\nArrange on Sheet works on a layout. Switch to a layout tab first.");
            return null;
        }

        // Picks and insertions below go into paper space; with a viewport active they would land
        // in model space through it.
        if (intVariable("CVPORT") != 1) Ed.SwitchToPaperSpace();

        // The pick-first selection is the choice, except on a resumed turn
        // or in a Link Check.
        var worklist = resume is null && !_linkCheck
            ? LinkCommands.PickFirst(Ed)
            : new List<ObjectId>();

        // Quick Arrange with nothing selected asks for the block references
        // to arrange.
        if (_quick && worklist.Count == 0 && intVariable("TILEMODE") != 1)
        {
            var filter = new SelectionFilter(new[] { new TypedValue(0, "INSERT") });
            PromptSelectionResult sel;
            // The guide stays up while the selection is made.
            using (PickGuide.Show(_owner, "Quick Arrange",
                       ArrangeTexts.QuickSteps, "Esc cancels with no changes."))
                sel = Ed.GetSelection(new PromptSelectionOptions
                {
                    MessageForAdding = "\nSelect the schedules to arrange (window over them), then press Enter: ",
                }, filter);
            // A cancelled or empty selection ends Quick Arrange with nothing changed.
            if (sel.Status != PromptStatus.OK || sel.Value is null) return null;
            worklist = sel.Value.GetObjectIds().ToList();
        }

        var linkService = new LinkService(_doc);
        var units = DrawingUnits.For((int)Db.Insunits);
        // Drawings whose units cannot be turned into inches are refused, because sizes are laid
        // out true to printed size.
        if (units.Refusal is not null)
        {
            Ed.WriteMessage("\n" + units.Refusal);
            return null;
        }
        var links = linkService.ReadAll();
        var layoutName = LayoutManager.Current.CurrentLayout;
        var spaceId = Db.CurrentSpaceId;
        // ToDictionary throws on a duplicate BlockId, so each linked block is expected to appear
        // once among the links.
        var linkedByBlock = links.ToDictionary(l => l.BlockId, l => l);

        List<ArrangeCandidate> candidates;
        TitleBlockInfo titleBlock;
        SheetPackingArea? area;
        // The document is locked because the command may run from a modeless context; the
        // transaction only reads, so committing changes nothing.
        using (_doc.LockDocument())
        using (var tr = Db.TransactionManager.StartTransaction())
        {
            candidates = Candidates(tr, spaceId, links);
            titleBlock = FindTitleBlock(tr, spaceId, linkedByBlock, layoutName);
            area = ArrangeAreaStorage.Read(tr, Db, titleBlock.Key);
            tr.Commit();
        }
        if (candidates.Count == 0)
        {
            Ed.WriteMessage("\nThere are no linked schedules or notes on this layout, and no linked schedules waiting to be placed.");
            return null;
        }

        // A selection limits the arrangement to the picked references.
        if (_onlyIds is null && worklist.Count > 0)
            _onlyIds = new HashSet<string>(
                worklist.Select(id => RefPrefix + id.Handle.Value.ToString("X", CultureInfo.InvariantCulture)),
                StringComparer.Ordinal);
        if (_onlyIds is not null)
        {
            var pickedIds = _onlyIds;
            var picked = candidates.Where(c => pickedIds.Contains(c.Id)).ToList();
            // When none of the picked objects is a candidate, a normal run falls back to all
            // candidates and the window shows them all.
            if (picked.Count > 0)
            {
                candidates = picked;
            }
            else if (_linkCheck)
            {
                // Nothing of the sheet's to check after all: the check is skipped and what was
                // linked stays.
                _linkOutcome = LinkCheckOutcome.Linked;
                return null;
            }
            else if (_quick)
            {
                Ed.WriteMessage("\nNone of the selected objects is a linked schedule on this sheet. Select linked schedules, then Quick Arrange again.");
                return null;
            }
        }

        var settings = UserSettings.Load();

        ArrangeRequest request;
        if (resume is not null)
        {
            // A resumed turn keeps the previous request, with the blocks linked from dropped files
            // added.
            request = resume.WithAdded();
        }
        else if (_quick || _linkCheck)
        {
            // No window: the saved settings give the corner, gap and border.
            request = new ArrangeRequest(candidates.Select(c => c.Id).ToList(),
                settings.ArrangeFromTopRight
                    ? PackCorner.TopRight : PackCorner.TopLeft,
                settings.ArrangeGapInches, area is not null,
                settings.ArrangeBorderInches, ArrangeAreaMode.Rectangle);
        }
        else
        {
            // Files dropped on the first window are linked, and the window
            // is shown again with what it held.
            var firstWindowAgain = _firstWindowAgain;
            // The kept state is used once; clearing it stops a later run from reopening a stale
            // window.
            _firstWindowAgain = null;
            var arrangeWindow = new ArrangeWindow(_owner, settings, candidates,
                titleBlock.Description, area is not null, true,
                firstWindowAgain?.Request, firstWindowAgain?.Added);
            AcadApp.ShowModalWindow(_owner, arrangeWindow, false);
            if (arrangeWindow.DroppedFiles.Count > 0)
            {
                var linkResult = new HostResult();
                var snapshot = arrangeWindow.Snapshot();
                // Dropped files are linked first, then the whole run starts again so the new
                // blocks become candidates; the window comes back with its earlier settings.
                _firstWindowAgain = (snapshot, LinkDropped(arrangeWindow.DroppedFiles, linkResult));
                // In a Link Check the newly linked blocks join the limited set, or they would be
                // filtered out on the rerun.
                _onlyIds?.UnionWith(_firstWindowAgain.Value.Added);
                return Merged(linkResult, Run(intVariable));
            }
            if (arrangeWindow.DialogResult != true || arrangeWindow.Request is null)
                return null;
            request = arrangeWindow.Request;
        }

        // The title block's insertion point is the origin for all layout coordinates, so the
        // stored area follows the title block; without one the origin is 0,0.
        var frame = new ArrangeFrame(titleBlock.OriginX, titleBlock.OriginY, units.UnitsPerInch);

        // The stored area is used only when the title block has one.
        var effectiveMode = request.AreaMode == ArrangeAreaMode.Saved && area is null
            ? ArrangeAreaMode.Rectangle
            : request.AreaMode;
        var newArea = effectiveMode == ArrangeAreaMode.Saved;
        var priorArea = resume?.Area;
        while (true)
        {
            SheetPackingArea chosen;
            bool areaIsNew;
            // A resumed turn reuses the area already chosen, once; priorArea is then cleared so a
            // later Back choice asks again.
            if (priorArea is not null)
            {
                chosen = priorArea;
                areaIsNew = resume!.NewArea;
                priorArea = null;   // later turns ask again
            }
            else if (newArea)
            {
                // area is not null here, because Saved survives only when an area was stored.
                chosen = area!;
                areaIsNew = false;
            }
            else if (_linkCheck && LinkArea(frame, titleBlock)
                                 is { } connectedArea)
            {
                chosen = connectedArea;
                areaIsNew = false;
            }
            else
            {
                var drawn = effectiveMode == ArrangeAreaMode.Polyline
                    ? PolylineArea(frame)
                    : effectiveMode == ArrangeAreaMode.Corners
                        ? CornersArea(frame)
                        : DragArea(frame);
                if (drawn is null)
                {
                    if (!_linkCheck)
                        Ed.WriteMessage("\nArrange on Sheet cancelled; nothing was changed.");
                    return null;
                }
                chosen = drawn;
                // A drawn area is written under the title block key when applied, so Saved
                // can reuse it; in a Link Check it is not stored.
                areaIsNew = !_linkCheck;  // a drawn area is stored for the title block
            }
            var mergedResult = new HostResult();
            // Measuring happens on each turn, because a resumed or repeated turn may have new
            // candidates or a changed sheet.
            var measured = Measure(spaceId, frame, titleBlock, request, mergedResult);
            if (measured.Tables.Count == 0)
            {
                mergedResult.Problem("Nothing was arranged: none of the chosen tables could be measured on this layout.");
                return mergedResult;
            }
            // The true argument lets the preview spread what does not fit over further pages; 50
            // is passed as it stands.
            var page = new ArrangePreview(chosen, measured.Existing, measured.Tables, request.GapInches, request.Corner, !_linkCheck, 50, request.BorderInches);
            page.LinkMode = _linkCheck;

            // What does not fit is asked about before the preview.
            var missed = page.Layout.Pages.Skip(1).Sum(p => p.Placements.Count);
            AreaFullAnswer? fullAnswer = null;
            var drawingPlan = DrawingPlan(titleBlock);
            if (missed > 0 && _quick)
            {
                // Quick Arrange asks nothing: what does not fit goes on new
                // drawings, or on new layouts when that is refused.
                fullAnswer = new AreaFullAnswer
                {
                    Continue = true,
                    NewDrawing = drawingPlan.Refusal is null,
                    DrawingName = drawingPlan.FirstName,
                    Number = drawingPlan.NewNumber,
                };
            }
            else if (missed > 0)
            {
                var question = new AreaFullQuestion
                {
                    Count = missed, SheetWord = "layout", SheetName = layoutName,
                    Reasons = page.MissedReasons(), AutoCad = true,
                    NoNewDrawing = drawingPlan.Refusal,
                    DrawingFile = drawingPlan.FileName, DrawingName = drawingPlan.FirstName,
                    DrawingExists = drawingPlan.Exists,
                    OldNumber = drawingPlan.OldNumber, NewNumber = drawingPlan.NewNumber,
                };
                var asked = new AreaFullWindow(_owner, question);
                AcadApp.ShowModalWindow(_owner, asked, false);
                fullAnswer = asked.Answer;
                // Without an answer to go on, the preview places only what fits.
                if (fullAnswer is null || !fullAnswer.Continue)
                    page = new ArrangePreview(chosen, measured.Existing, measured.Tables,
                        request.GapInches, request.Corner, false, 50, request.BorderInches);
            }

            var newDrawings = fullAnswer is { Continue: true, NewDrawing: true };
            var layoutNames = LayoutNames(layoutName);
            // The drawing names are worked out only when new drawings were chosen; the
            // null-forgiving operator holds because newDrawings implies an answer.
            var drawingNames = newDrawings ? drawingPlan.Names(fullAnswer!.DrawingName) : null;
            // Page index 0 is the current layout; further pages are numbered from 1, matching
            // LayoutNames and Names, which index from 1.
            Func<int, string> pageNames = i => newDrawings ? drawingNames!(i).Name : layoutNames(i);
            page.NewSheetName = pageNames;

            if (_quick)
            {
                // Quick Arrange has no preview to show that nothing fits, so it reports the
                // reasons instead of applying an empty layout.
                if (page.Layout.All.Count() == 0)
                {
                    // Nothing could be placed
                    mergedResult.Problem("Nothing was arranged: " +
                                  string.Join(" ", page.MissedReasons()));
                    return mergedResult;
                }
                try
                {
                    Apply(spaceId, layoutName, frame, titleBlock, chosen, areaIsNew,
                          page, measured, layoutNames, mergedResult, drawingNames, drawingPlan);
                    mergedResult.Note(ArrangeTexts.QuickNote(areaIsNew));
                }
                catch (Exception ex) when (LinkService.IsAutoCadProblem(ex))
                {
                    Log.Error("Quick Arrange", ex);
                    // Apply commits each page in its own transaction, so a failure part way leaves
                    // earlier pages changed; the message points to U.
                    mergedResult.Problem($"Arrange stopped: {ex.Message} (use U to undo what was moved)");
                }
                return mergedResult;
            }

            var preview = new ArrangePreviewWindow(_owner, page,
                measured.Outline,
                i => i == 0 ? layoutName : (newDrawings ? "+ new drawing " : "+ new layout ") + pageNames(i),
                _linkCheck);
            AcadApp.ShowModalWindow(_owner, preview, false);
            if (preview.Choice == ArrangePreviewChoice.LinkFiles)
            {
                var linkResult = new HostResult();
                var more = LinkDropped(preview.DroppedFiles, linkResult);
                // Dropped files start a new turn with the same area, the current request and
                // any files dropped on the preview.
                return Merged(linkResult, Run(intVariable, new ArrangeResume(request, chosen, areaIsNew, more)));
            }
            // In a Link Check Back goes back to the link window, without arranging.
            if (preview.Choice == ArrangePreviewChoice.Back && _linkCheck)
            {
                _linkOutcome = LinkCheckOutcome.Back;
                return null;
            }
            if (preview.Choice == ArrangePreviewChoice.Back)
            {
                // Back drops the stored area and loops back to ask for an area again, dragged as
                // a rectangle.
                newArea = false;          // the stored area is not used again
                if (effectiveMode == ArrangeAreaMode.Saved)
                    effectiveMode = ArrangeAreaMode.Rectangle; // back to dragging an area
                continue;
            }
            if (preview.Choice != ArrangePreviewChoice.Arrange)
            {
                if (!_linkCheck)
                    Ed.WriteMessage("\nArrange on Sheet cancelled; nothing was changed.");
                return null;
            }
            // The settings file is written only when remembering the page changed something.
            if (ArrangeMemory.Remember(settings, page))
                settings.Save();
            if (_linkCheck)
            {
                var placeWaiting = LinkSchedulesTexts.Waiting(page);
                if (placeWaiting is not null) mergedResult.Note(placeWaiting);
            }

            try
            {
                Apply(spaceId, layoutName, frame, titleBlock, chosen, areaIsNew,
                      page, measured, layoutNames, mergedResult, drawingNames, drawingPlan);
            }
            catch (Exception ex) when (LinkService.IsAutoCadProblem(ex))
            {
                Log.Error("Arrange on Sheet", ex);
                mergedResult.Problem($"Arrange stopped: {ex.Message} (use U to undo what was moved)");
            }
            return mergedResult;
        }
    }

    /// <summary>
    /// What one measuring pass found: sizes to pack, where each table now is, and the fixed parts
    /// to avoid.
    /// </summary>
    private sealed class Measured
    {
        public LayoutRect? Outline { get; set; }
        public List<ArrangeTable> Tables { get; } = new();
        /// <summary>
        /// For each candidate id: the reference to move (null for a block placed fresh), the block
        /// definition to insert (null for a placed reference), its current bounds, and the offset
        /// from the extents' top left to the insertion point.
        /// </summary>
        public Dictionary<string, (ObjectId Block, ObjectId RecordId, LayoutRect Bounds, Vector3d Offset)> Current { get; }
            = new(StringComparer.Ordinal);
        public List<ArrangeBox> Existing { get; } = new();
    }

    private Measured Measure(ObjectId spaceId,
                             ArrangeFrame frame,
                             TitleBlockInfo titleBlock,
                             ArrangeRequest request,
                             HostResult result)
    {
        var measured = new Measured();
        // Ids handled by a reference, to exclude from the obstacle list
        var moving = new HashSet<ObjectId>();

        using (_doc.LockDocument())
        using (var tr = Db.TransactionManager.StartTransaction())
        {
            // Opened for write only to append the temporary references; the transaction is
            // aborted, so the space is left unchanged.
            var space = (BlockTableRecord)tr.GetObject(spaceId, OpenMode.ForWrite);

            // A temporary reference is inserted for each linked block, so
            // it is measured through its transform like any placed copy.
            foreach (var handle in request.Ids)
            {
                BlockReference? r;
                if (handle.StartsWith(BlockPrefix, StringComparison.Ordinal))
                {
                    var blockId = Db.GetObjectId(false,
                        new Handle(long.Parse(handle.Substring(BlockPrefix.Length),
                            NumberStyles.HexNumber, CultureInfo.InvariantCulture)), 0);
                    r = new BlockReference(Point3d.Origin, blockId);
                    r.SetDatabaseDefaults(Db);
                    space.AppendEntity(r);
                    tr.AddNewlyCreatedDBObject(r, true);
                }
                else
                {
                    var refId = Db.GetObjectId(false,
                        new Handle(long.Parse(handle.Substring(RefPrefix.Length),
                            NumberStyles.HexNumber, CultureInfo.InvariantCulture)), 0);
                    r = tr.GetObject(refId, OpenMode.ForRead) as BlockReference;
                }
                // A reference id that no longer opens as a block reference is skipped without a
                // report.
                if (r is null) continue;

                var extents = Extents(r);
                var title = NameOf(tr, r);
                if (extents is null)
                {
                    result.Problem($"{title}: its size could not be read; not moved.");
                    continue;
                }
                var ex = extents.Value;
                var bounds = frame.ToArrange(ex.MinPoint.X, ex.MinPoint.Y,
                                             ex.MaxPoint.X, ex.MaxPoint.Y);
                // Zero-size tables cannot be packed and are dropped without a note.
                if (bounds.Width <= 0 || bounds.Height <= 0)
                    continue;

                var isBlock = handle.StartsWith(BlockPrefix, StringComparison.Ordinal);
                measured.Tables.Add(new ArrangeTable(
                    handle, title, bounds.Width, bounds.Height,
                    !isBlock, false, null));
                // Re-measuring the same id overwrites its entry rather than throwing.
                measured.Current[handle] = (
                    isBlock ? ObjectId.Null : r.ObjectId,
                    isBlock ? r.BlockTableRecord : ObjectId.Null,
                    bounds,
                    // From the top left corner of the extents to the
                    // insertion point.
                    r.Position - new Point3d(
                        ex.MinPoint.X, ex.MaxPoint.Y, r.Position.Z));
                // Placed references are left out of the obstacles, since they are what moves.
                if (!isBlock) moving.Add(r.ObjectId);
            }

            // What is already on the sheet, and the title block's outline
            measured.Existing.AddRange(Existing(tr, spaceId, frame, moving, titleBlock.RefId));
            if (!titleBlock.RefId.IsNull)
                if (tr.GetObject(titleBlock.RefId, OpenMode.ForRead) is Entity tb
                    && Extents(tb) is { } tbe)
                    measured.Outline = frame.ToArrange(tbe.MinPoint.X, tbe.MinPoint.Y,
                                                       tbe.MaxPoint.X, tbe.MaxPoint.Y);

            // The temporary references go with the aborted transaction.
            tr.Abort();
        }
        return measured;
    }

    /// <summary>
    /// The area inside the title block, less keep-outs around its visible
    /// texts, for a Link Check.
    /// </summary>
    private SheetPackingArea? LinkArea(ArrangeFrame frame, TitleBlockInfo titleBlock)
    {
        var tbRef = titleBlock.RefId;
        if (tbRef.IsNull) return null;
        using (_doc.LockDocument())
        using (var tr = Db.TransactionManager.StartTransaction())
        {
            Extents3d box;
            // A title block that is not a block reference, or whose extents cannot be read, gives
            // no area, and the caller asks the user instead.
            if (tr.GetObject(titleBlock.RefId, OpenMode.ForRead) is not BlockReference tb
                || Extents(tb) is not { } e)
                return null;
            else
                box = e;
            var area = frame.ToArrange(box.MinPoint.X, box.MinPoint.Y,
                                       box.MaxPoint.X, box.MaxPoint.Y);

            // Visible attributes, and the texts of the block definition.
            var text = new List<LayoutRect>();
            void AddText(Extents3d x) =>
                text.Add(frame.ToArrange(x.MinPoint.X, x.MinPoint.Y,
                                         x.MaxPoint.X, x.MaxPoint.Y));
            foreach (ObjectId id in tb.AttributeCollection)
            {
                if (tr.GetObject(id, OpenMode.ForRead) is AttributeReference ar
                    && !ar.Invisible && Extents(ar) is { } e2)
                    AddText(e2);
            }
            if (tr.GetObject(tb.BlockTableRecord, OpenMode.ForRead)
                is BlockTableRecord def)
                foreach (ObjectId id in def)
                {
                    if (tr.GetObject(id, OpenMode.ForRead) is not Entity en)
                        continue;
                    // Non-constant attribute definitions are skipped, since their visible text
                    // comes from the references' attributes read above.
                    if (en is AttributeDefinition { Constant: false })
                        continue;
                    if (en is DBText or MText && Extents(en) is { } e3)
                    {
                        // Definition texts are in block coordinates and are moved to the sheet
                        // through the reference's transform before becoming keep-outs.
                        e3.TransformBy(tb.BlockTransform);
                        AddText(e3);
                    }
                }
            tr.Commit();
            // Each text gets a keep-out margin of 1 around it, and the area is what remains inside
            // the title block.
            return LinkCheckArea.Inside(area, LinkCheckArea.TextKeepOuts(text, 1));
        }
    }

    /// <summary>
    /// The names for new layouts in order, skipping the ones already taken.
    /// </summary>
    private Func<int, string> LayoutNames(string source)
    {
        // Every existing layout name is collected so that a new name never clashes.
        var existing = new List<string>();
        using (_doc.LockDocument())
        using (var tr = Db.TransactionManager.StartTransaction())
        {
            var layouts = (DBDictionary)tr.GetObject(Db.LayoutDictionaryId, OpenMode.ForRead);
            foreach (DBDictionaryEntry entry in layouts)
                existing.Add(entry.Key);
            tr.Commit();
        }

        var names = new List<string>();
        return i =>
        {
            // Names are made lazily and cached; asking for page 3 first also makes the names for
            // pages 1 and 2, so each name follows the one before it.
            while (names.Count < i)
            {
                // Each name is counted on from the one before it.
                var next = ArrangeKeys.NextLayoutName(
                    names.Count == 0 ? source : names[names.Count - 1], existing);
                // Each name made is added to the taken list, so the next one cannot repeat it.
                existing.Add(next);
                names.Add(next);
            }
            // Pages are numbered from 1; i = 0 would index -1 and throw.
            return names[i - 1];
        };
    }

    private void Apply(ObjectId spaceId,
                       string layoutName,
                       ArrangeFrame frame,
                       TitleBlockInfo titleBlock,
                       SheetPackingArea area,
                       bool newArea,
                       ArrangePreview preview,
                       Measured measured,
                       Func<int, string> layoutNames,
                       HostResult result,
                       Func<int, (string Name, string Number)>? drawingNames = null,
                       NewDrawingPlan? drawingPlan = null)
    {
        var layout = preview.Layout;
        var layerWarnings = new List<string>();

        // First page: what was left out is erased, references are moved and
        // linked blocks without one are inserted
        var doc = _doc.LockDocument();
        try
        {
            using (var tr = Db.TransactionManager.StartTransaction())
            {
                // The drawn area is saved in the same transaction as the moves, so it is kept only
                // if they commit.
                if (newArea) ArrangeAreaStorage.Write(tr, Db, titleBlock.Key, area);
                var space = (BlockTableRecord)tr.GetObject(spaceId, OpenMode.ForWrite);

                var withdrawn = new List<string>();
                foreach (var id in layout.LeftOut)
                {
                    // Only placed references are erased; a left-out block without a reference
                    // simply stays unplaced.
                    if (measured.Current.TryGetValue(id, out var cur)
                        && !cur.Block.IsNull)
                    {
                        // Opened with erased objects allowed and locked layers overridden, so
                        // references on locked layers can still be moved or erased.
                        var r = (BlockReference)tr.GetObject(cur.Block, OpenMode.ForWrite, false, true);
                        withdrawn.Add(preview.Table(id).Name);
                        r.Erase();
                    }
                }
                if (withdrawn.Count > 0)
                    result.Note(ArrangeTexts.TakenOffNote(withdrawn));

                foreach (var p in layout.Pages[0].Placements)
                {
                    var cur = measured.Current[p.Id];
                    var (left, top) = frame.TopLeft(p.Bounds);
                    if (cur.Block.IsNull)
                    {
                        Insert(tr, space, cur.RecordId,
                               new Point3d(left, top, 0) + cur.Offset, layerWarnings);
                    }
                    else
                    {
                        var br = (BlockReference)tr.GetObject(cur.Block, OpenMode.ForWrite, false, true);
                        var (fromLeft, fromTop) = frame.TopLeft(cur.Bounds);
                        var move = new Vector3d(left - fromLeft, top - fromTop, 0);
                        // Moves shorter than 1e-9 are skipped, so a table already in place is not
                        // touched.
                        if (move.Length > 1e-9)
                            br.TransformBy(Matrix3d.Displacement(move));
                    }
                }

                tr.Commit();
            }
        }
        finally
        {
            doc?.Dispose();
        }
        // The first page counts as succeeded once its transaction commits.
        result.Succeeded += layout.Pages[0].Placements.Count;

        foreach (var page in layout.Pages.Skip(1))
        {
            // Empty overflow pages make no layout or drawing.
            if (page.Placements.Count == 0) continue;
            if (drawingNames is not null && drawingPlan is not null)
            {
                // Each further page goes to a drawing file of its own.
                var (name, number) = drawingNames(page.Index);
                try
                {
                    var file = NewDrawing(drawingPlan, name, number, layoutName, titleBlock,
                                          page, measured, frame, layerWarnings);
                    result.Succeeded += page.Placements.Count;
                    result.Note(ArrangeTexts.ContinuedNote(
                        $"{name}.dwg", page.Placements.Count, false, string.Empty, false, "drawing"));
                    // A returned text means the drawing was written but the references here could
                    // not be erased; it is reported as a problem.
                    if (file is not null) result.Problem(file);
                }
                catch (Exception ex) when (LinkService.IsAutoCadProblem(ex)
                                           || ex is System.IO.IOException
                                           || ex is UnauthorizedAccessException)
                {
                    Log.Error($"Arrange on Sheet: new drawing {name}", ex);
                    result.Problem(ArrangeTexts.NewDrawingFailed(name, page.Placements.Count, ex.Message));
                }
                continue;
            }

            // Each overflow page gets its own layout, created and committed before its tables are
            // moved onto it.
            var newLayout = NewLayout(layoutName, titleBlock, layoutNames(page.Index));
            var newSpace = SpaceOf(newLayout);

            doc = _doc.LockDocument();
            try
            {
                using (var tr = Db.TransactionManager.StartTransaction())
                {
                    var space = (BlockTableRecord)tr.GetObject(newSpace, OpenMode.ForWrite);
                    foreach (var p in page.Placements)
                    {
                        var cur = measured.Current[p.Id];
                        var (left, top) = frame.TopLeft(p.Bounds);
                        if (cur.Block.IsNull)
                        {
                            Insert(tr, space, cur.RecordId,
                                   new Point3d(left, top, 0) + cur.Offset, layerWarnings);
                        }
                        else
                        {
                            // The reference is copied to the new layout and
                            // the original erased.
                            var map = new IdMapping();
                            // The reference is cloned into the new layout's space; a reference
                            // cannot simply change owners.
                            Db.DeepCloneObjects(new ObjectIdCollection { cur.Block }, newSpace, map, false);
                            var newId = map[cur.Block].Value;
                            var original = (BlockReference)tr.GetObject(cur.Block, OpenMode.ForWrite, false, true);
                            var r = (BlockReference)tr.GetObject(newId, OpenMode.ForWrite, false, true);
                            var target = new Point3d(left, top, original.Position.Z) + cur.Offset;
                            // The clone keeps the original position, so it is displaced to the
                            // target; its Z stays that of the original.
                            r.TransformBy(Matrix3d.Displacement(target - r.Position));
                            original.Erase();
                        }
                    }
                    tr.Commit();
                }
            }
            finally
            {
                doc?.Dispose();
            }
            result.Succeeded += page.Placements.Count;
            result.Note(ArrangeTexts.ContinuedNote(newLayout, page.Placements.Count, false, string.Empty, false, "layout"));
        }

        // The same layer warning can arise once per insert, so duplicates are dropped.
        foreach (var note in layerWarnings.Distinct())
            result.Problem(note);

        foreach (var id in layout.TooLarge)
            result.Problem($"{preview.WhyNotHere(id)}; {(measured.Current[id].Block.IsNull ? "not placed." : "not moved.")}");
        foreach (var id in layout.NotPlaced)
            result.Problem($"{preview.WhyNotHere(id)}{(measured.Current[id].Block.IsNull ? "; not placed." : "; left where it was.")}");
    }

    /// <summary>
    /// Inserts a reference to a linked block on the schedule layer, with
    /// by-layer color, linetype and lineweight.
    /// </summary>
    private void Insert(Transaction tr, BlockTableRecord space, ObjectId blockId,
                        Point3d position, List<string> layerWarnings,
                        Database? into = null)
    {
        var target = into ?? Db;
        // The schedule layer is made in the target database when missing; problems with it are
        // collected as warnings.
        var layerId = ScheduleLayer.Ensure(tr, target, layerWarnings);

        var r = new BlockReference(position, blockId);
        r.SetDatabaseDefaults(target);
        r.LayerId = layerId;
        // The reference follows its layer.
        r.ColorIndex = 256;
        r.Linetype = "ByLayer";
        r.LineWeight = LineWeight.ByLayer;

        space.AppendEntity(r);
        tr.AddNewlyCreatedDBObject(r, true);
    }

    /// <summary>
    /// The layout area to use this time: two corners, then any number of
    /// keep-out boxes dragged the same way.
    /// </summary>
    private SheetPackingArea? DragArea(ArrangeFrame frame)
    {
        using var guide = PickGuide.Show(_owner, "Arrange on Sheet", ArrangeSteps.Steps,
                                         "Esc cancels with no changes.");
        var start = Corners("\nFirst corner of the area the tables may use: ", "\nOpposite corner: ",
                            false, out _, frame);
        if (start is null) return null;

        var skip = new List<LayoutRect>();
        while (true)
        {
            // The guide shows step 1 before the first keep-out and step 2 after.
            guide.Step(skip.Count == 0 ? 1 : 2);
            var box = Corners("\nFirst corner of a keep-out area, or press Enter to check the arrangement: ",
                              "\nOpposite corner: ", true, out var done, frame);
            if (done) break;
            // Esc during the keep-outs cancels the whole area, not just that box.
            if (box is null) return null;
            // Keep-outs with no width or height are ignored.
            if (box.Value.Width > 0 && box.Value.Height > 0) skip.Add(box.Value);
        }

        guide.Step(3);
        // A main area with no width or height counts as cancelled.
        return (start.Value.Width <= 0 || start.Value.Height <= 0)
            ? null : new SheetPackingArea(start.Value, skip);
    }

    /// <summary>
    /// Links the schedule files dropped on a window and returns the ids of
    /// the blocks made for them, so they can be arranged. One file opens the
    /// linking window, several open the window for many files; what is
    /// refused is reported, not inserted.
    /// </summary>
    private List<string> LinkDropped(IReadOnlyList<string> files, HostResult result)
    {
        var handles = new List<string>();
        var settings = UserSettings.Load();
        var linkService = new LinkService(_doc);
        var requests = new List<LinkRequest>();

        if (files.Count == 1)
        {
            StyleCatalog.Current = LinkCommands.LayerCatalog(_doc);
            var ask = new LinkWindow(_owner, settings, canPlaceOnSheet: false,
                                     path: files[0]);
            AcadApp.ShowModalWindow(_owner, ask, false);
            // A closed linking window links nothing, and the arrangement goes on with what it had.
            if (ask.DialogResult != true || ask.Request is null) return handles;
            requests.Add(ask.Request);
        }
        else
        {
            var asked = new LinkMultipleWindow(_owner, settings, canPlaceOnSheet: false, files: files);
            AcadApp.ShowModalWindow(_owner, asked, false);
            if (asked.DialogResult != true || asked.Request is null) return handles;
            foreach (var skipped in asked.Skipped) result.Problem(skipped);
            requests.AddRange(asked.Request.Items);
        }

        var chosenUnits = linkService.Units(result);
        // Without units chosen, no file is linked.
        if (chosenUnits is null) return handles;

        // Linking several files can take a while.
        var names = new List<string>();
        using (WaitCursor.Show())
            foreach (var request in requests)
            {
                var linked = linkService.Link(request, chosenUnits, null, result);
                if (linked is not null)
                {
                    handles.Add(BlockPrefix + linked.BlockId.Handle.Value.ToString("X", CultureInfo.InvariantCulture));
                    names.Add(linked.Name);
                }
            }
        if (names.Count > 0)
            result.Note(ArrangeTexts.LinkedForArrange(names));
        return handles;
    }

    /// <summary>
    /// The arranged result is merged into the linking result so notes of both are kept; a null
    /// arranged result leaves only the linking result.
    /// </summary>
    private static HostResult Merged(HostResult linked, HostResult arranged)
    {
        if (arranged is not null) linked.Merge(arranged);
        return linked;
    }

    /// <summary>
    /// The layout area to use this time, clicked corner by corner, with
    /// keep-out shapes clicked the same way. Ortho is on while clicking.
    /// </summary>
    private SheetPackingArea? CornersArea(ArrangeFrame frame)
    {
        using var guide = PickGuide.Show(_owner, "Arrange on Sheet",
            ArrangeSteps.CornerSteps(true), ArrangeSteps.CornerHint(true));
        // The user's ortho setting is restored in the finally, whatever the outcome.
        var ortho = AcadApp.GetSystemVariable("ORTHOMODE");
        try
        {
            AcadApp.SetSystemVariable("ORTHOMODE", (short)1);
            IReadOnlyList<ShapePoint>? first;
            bool finished;
            do first = ClickShape("\nFirst corner of the area the tables may use: ", false, out finished, frame);
            while (first is { Count: 0 });   // a shape with no area: ask again
            // Enter before the first corner of the main area counts as cancelling.
            if (first is null || finished) return null;

            var shapes = new List<IReadOnlyList<ShapePoint>>();
            while (true)
            {
                guide.Step(shapes.Count == 0 ? 1 : 2);
                var shape = ClickShape(
                    "\nFirst corner of a keep-out area, or press Enter to check the arrangement: ",
                    true, out var done, frame);
                if (done) break;
                if (shape is null) return null;
                if (shape.Count > 0) shapes.Add(shape);
            }

            guide.Step(3);
            return SheetPackingArea.FromShapes(first, null, shapes);
        }
        finally
        {
            AcadApp.SetSystemVariable("ORTHOMODE", ortho);
            // Lines drawn with DrawVector are temporary graphics, removed only by a regen.
            Ed.Regen(); // clears the lines drawn while clicking
        }
    }

    /// <summary>
    /// One corner at a time until Enter, Close or a click back on the first
    /// corner, once the shape has at least three. Returns null when
    /// cancelled (with <paramref name="finished"/> set when Enter came
    /// before the first corner), and no points when the shape has no area.
    /// </summary>
    private IReadOnlyList<ShapePoint>? ClickShape(string first, bool allowNone,
                                                   out bool finished, ArrangeFrame frame)
    {
        finished = false;
        var ucs = Ed.CurrentUserCoordinateSystem;
        ShapePoint ToShape(Point3d ucsPoint)
        {
            // Picked points are converted from the UCS to world coordinates before the layout
            // frame applies.
            var w = ucsPoint.TransformBy(ucs);   // pick points are in the UCS
            return frame.ToArrangePoint(w.X, w.Y);
        }

        var result = Ed.GetPoint(new PromptPointOptions(first) { AllowNone = allowNone });
        if (result.Status == PromptStatus.None && allowNone)
        {
            finished = true;
            return null;
        }
        if (result.Status != PromptStatus.OK) return null;

        var worldPoints = new List<Point3d> { result.Value };
        var shape = new List<ShapePoint> { ToShape(result.Value) };
        while (true)
        {
            var canClose = shape.Count >= 3;
            var prompt = new PromptPointOptions(string.Empty)
            {
                UseBasePoint = true,
                BasePoint = worldPoints[worldPoints.Count - 1],
                AllowNone = canClose,
            };
            if (canClose) prompt.SetMessageAndKeywords("\nNext corner or [Close]: ", "Close");
            else prompt.Message = "\nNext corner: ";

            var more = Ed.GetPoint(prompt);
            if (more.Status is PromptStatus.Keyword or PromptStatus.None)
            {
                // Enter or Close ends the shape only once it has three corners; before that it is
                // ignored and the prompt repeats.
                if (canClose) break;
                continue;
            }
            if (more.Status != PromptStatus.OK) return null;

            var corner = ToShape(more.Value);
            // A click within 0.0625 of the first corner closes the shape, without adding that
            // corner.
            if (ScheduleLink.Core.Layout.AreaShape.ClosesAt(shape, corner, 0.0625))
                break;   // clicked back on the start: like Enter

            // A line from the last corner shows the shape as it grows.
            Ed.DrawVector(worldPoints[worldPoints.Count - 1], more.Value, 1, true);
            worldPoints.Add(more.Value);
            shape.Add(corner);
        }

        var closed = ScheduleLink.Core.Layout.AreaShape.Close(shape);
        if (ScheduleLink.Core.Layout.AreaShape.IsValid(closed)) return closed;
        Ed.WriteMessage("\nThat shape has no area. Click at least three corners that are not in one line.");
        // An empty list, not null, means no area, so callers can ask again instead of cancelling.
        return Array.Empty<ShapePoint>();
    }

    /// <summary>
    /// The usable area read from a closed polyline on the layout, with arcs
    /// followed as straight lines between their ends, then any keep-out
    /// boxes dragged after it. Nothing is changed.
    /// </summary>
    private SheetPackingArea? PolylineArea(ArrangeFrame frame)
    {
        using var guide = PickGuide.Show(_owner, "Arrange on Sheet", ArrangeSteps.Steps,
            "Esc cancels with no changes.");

        var options = new PromptEntityOptions("\nSelect a closed polyline around the area the tables may use: ");
        options.SetRejectMessage("\nThat is not a polyline.");
        options.AddAllowedClass(typeof(Polyline), true);
        var sel = Ed.GetEntity(options);
        if (sel.Status != PromptStatus.OK) return null;

        List<ShapePoint> points;
        bool curved = false;
        // An open-close transaction only reads the polyline; nothing is changed.
        using (var tr = Db.TransactionManager.StartOpenCloseTransaction())
        {
            var poly = (Polyline)tr.GetObject(sel.ObjectId, OpenMode.ForRead);
            // A polyline not flagged closed is still taken when its ends meet within 1e-6.
            if (!poly.Closed && poly.StartPoint.DistanceTo(poly.EndPoint) > 1e-6)
            {
                Ed.WriteMessage("\nThat polyline is not closed. Close it (PEDIT, Close) or click the corners instead. Nothing was changed.");
                return null;
            }
            points = new List<ShapePoint>();
            for (int i = 0; i < poly.NumberOfVertices; i++)
            {
                var v = poly.GetPoint3dAt(i);
                points.Add(frame.ToArrangePoint(v.X, v.Y));
                // Only vertices are kept, so bulges become straight edges; the user is told when
                // any exist.
                if (System.Math.Abs(poly.GetBulgeAt(i)) > 1e-9) curved = true;
            }
        }

        var shape = ScheduleLink.Core.Layout.AreaShape.Close(points);
        if (!ScheduleLink.Core.Layout.AreaShape.IsValid(shape))
        {
            Ed.WriteMessage("\nThat polyline encloses no area. Nothing was changed.");
            return null;
        }
        if (curved)
            Ed.WriteMessage("\nThe polyline's arcs are followed as straight lines between their ends.");

        var skip = new List<LayoutRect>();
        while (true)
        {
            guide.Step(skip.Count == 0 ? 1 : 2);
            var box = Corners("\nFirst corner of a keep-out area, or press Enter to check the arrangement: ",
                              "\nOpposite corner: ", true, out var done, frame);
            if (done) break;
            if (box is null) return null;
            if (box.Value.Width > 0 && box.Value.Height > 0) skip.Add(box.Value);
        }

        guide.Step(3);
        return SheetPackingArea.FromShapes(shape, skip, null);
    }

    private LayoutRect? Corners(string first,
                                string second,
                                bool allowNone,
                                out bool finished,
                                ArrangeFrame frame)
    {
        finished = false;
        var result = Ed.GetPoint(new PromptPointOptions(first) { AllowNone = allowNone });
        if (result.Status == PromptStatus.None && allowNone)
        {
            finished = true;
            return null;
        }
        if (result.Status != PromptStatus.OK) return null;
        var corner = Ed.GetCorner(
            new PromptCornerOptions(second, result.Value));
        if (corner.Status != PromptStatus.OK) return null;

        // Both corners are turned from the UCS to world coordinates before the layout frame
        // applies.
        var ucs = Ed.CurrentUserCoordinateSystem;
        var from = result.Value.TransformBy(ucs);
        var to = corner.Value.TransformBy(ucs);
        return frame.ToArrange(from.X, from.Y, to.X, to.Y);
    }

    private List<ArrangeCandidate> Candidates(Transaction tr,
                                               ObjectId spaceId,
                                               List<ScheduleLink.AutoCad.Storage.BlockLink> links)
    {
        var candidates = new List<ArrangeCandidate>();
        foreach (var link in links)
        {
            // The references on this layout are offered, and a linked block
            // with no reference anywhere (notes aside) can be placed fresh.
            var def = (BlockTableRecord)tr.GetObject(link.BlockId, OpenMode.ForRead);
            // Erased references are left out, and references in any space count, so a block placed
            // on another layout is not offered fresh here.
            var onSheet = def.GetBlockReferenceIds(true, false)
                .Cast<ObjectId>()
                .Select(id => tr.GetObject(id, OpenMode.ForRead) as BlockReference)
                .Where(r => r is not null)
                .Select(r => r!)
                .ToList();
            var here = onSheet.Where(r => r.OwnerId == spaceId).ToList();
            // Several references to one block on this layout are told apart by a copy number, for
            // example "(copy 2)".
            for (int i = 0; i < here.Count; i++)
                candidates.Add(new ArrangeCandidate(
                    RefPrefix + here[i].Handle.Value.ToString("X", CultureInfo.InvariantCulture),
                    ScheduleLink.AutoCad.Logic.BlockNames.Title(link.Name) + (here.Count > 1 ? " (copy " + (i + 1).ToString(CultureInfo.InvariantCulture) + ")" : string.Empty),
                    link.Kind, true, null, sourcePath: link.Data.FullPath));
            // Linked word notes are never offered for fresh placement.
            if (onSheet.Count == 0 && !link.IsWordNotes)
                candidates.Add(new ArrangeCandidate(
                    BlockPrefix + def.Handle.Value.ToString("X", CultureInfo.InvariantCulture),
                    ScheduleLink.AutoCad.Logic.BlockNames.Title(link.Name), link.Kind, false, null, sourcePath: link.Data.FullPath));
        }
        return candidates;
    }

    /// <summary>
    /// The title block of the current layout: the largest block reference
    /// that is not a linked block. Without one, the layout itself gives the
    /// key the arrange area is stored under.
    /// </summary>
    private TitleBlockInfo FindTitleBlock(Transaction tr,
                                           ObjectId spaceId,
                                           Dictionary<ObjectId, ScheduleLink.AutoCad.Storage.BlockLink> linked,
                                           string layoutName)
    {
        var space = (BlockTableRecord)tr.GetObject(spaceId, OpenMode.ForRead);
        BlockReference? best = null;
        double bestArea = 0;
        foreach (ObjectId id in space)
        {
            if (tr.GetObject(id, OpenMode.ForRead) is not BlockReference br) continue;
            // Dynamic inserts point to an anonymous record, so the dynamic record is the one
            // matched against linked blocks.
            var key = br.IsDynamicBlock ? br.DynamicBlockTableRecord : br.BlockTableRecord;
            if (linked.ContainsKey(key)) continue;        // a schedule or note
            var e = Extents(br);
            if (e is null) continue;
            // An annotation part can be tiny; the sheet's own title block
            // covers most of the area.
            var area = (e.Value.MaxPoint.X - e.Value.MinPoint.X)
                     * (e.Value.MaxPoint.Y - e.Value.MinPoint.Y);
            // Only a strictly larger area replaces the best, so the first of equal ones wins.
            if (area > bestArea) { bestArea = area; best = br; }
        }

        // No title block: the layout's name is the key.
        if (best is null)
            return new TitleBlockInfo(ArrangeKeys.ForLayout(layoutName),
                "layout " + layoutName + " (no title block found)",
                0, 0, ObjectId.Null);

        var defName = ((BlockTableRecord)tr.GetObject(
            best.IsDynamicBlock ? best.DynamicBlockTableRecord : best.BlockTableRecord,
            OpenMode.ForRead)).Name;
        return new TitleBlockInfo(ArrangeKeys.ForTitleBlock(defName), "title block " + defName,
                                  best.Position.X, best.Position.Y, best.ObjectId);
    }

    private sealed class TitleBlockInfo
    {
        public TitleBlockInfo(string key, string description, double originX, double originY, ObjectId refId)
        {
            Key = key; Description = description; OriginX = originX; OriginY = originY; RefId = refId;
        }
        public string Key { get; }
        public string Description { get; }
        public double OriginX { get; }
        public double OriginY { get; }
        public ObjectId RefId { get; }
    }

    /// <summary>
    /// The fixed parts the new places have to stay clear of: visible
    /// entities on this sheet other than what is moving and the title
    /// block, as far as the obstacle rules keep them clear.
    /// </summary>
    private static List<ArrangeBox> Existing(Transaction tr,
                                             ObjectId spaceId,
                                             ArrangeFrame frame,
                                             HashSet<ObjectId> moving,
                                             ObjectId titleBlock)
    {
        var boxes = new List<ArrangeBox>();
        var space = (BlockTableRecord)tr.GetObject(spaceId, OpenMode.ForRead);
        foreach (ObjectId id in space)
        {
            // Moving references and the title block are not obstacles.
            if (moving.Contains(id) || id == titleBlock) continue;
            var entity = tr.GetObject(id, OpenMode.ForRead) as Entity;
            if (entity is null || !entity.Visible) continue;
            // The paper space viewport itself is not an obstacle.
            if (entity is Viewport vp8 && vp8.Number == 1) continue;
            var kind = KindOf(entity);
            // Off or frozen layers are passed to the obstacle rules, which decide whether hidden
            // parts keep clear.
            if (!ArrangeObstacles.KeepClear(kind, LayerHidden(tr, entity))) continue;
            if (Extents(entity) is not { } e) continue;
            boxes.Add(new ArrangeBox(
                id.Handle.Value.ToString("X", CultureInfo.InvariantCulture),
                ArrangeObstacles.Describe(kind,
                    entity is BlockReference known ? NameOf(tr, known) : null),
                frame.ToArrange(e.MinPoint.X, e.MinPoint.Y, e.MaxPoint.X, e.MaxPoint.Y)));
        }
        return boxes;
    }

    /// <summary>
    /// The kind of an existing part, for the obstacle rules.
    /// </summary>
    private static LayoutObjectKind KindOf(Entity entity) => entity switch
    {
        BlockReference => LayoutObjectKind.Block,
        Viewport => LayoutObjectKind.Viewport,
        DBText or MText => LayoutObjectKind.Text,
        Curve => LayoutObjectKind.Line,
        _ => LayoutObjectKind.Other,
    };

    private static bool LayerHidden(Transaction tr, Entity entity)
    {
        try
        {
            return tr.GetObject(entity.LayerId, OpenMode.ForRead) is LayerTableRecord layer
                && (layer.IsOff || layer.IsFrozen);
        }
        catch (Autodesk.AutoCAD.Runtime.Exception)
        {
            // A layer that cannot be read counts as visible.
            return false;
        }
    }

    /// <summary>
    /// Where new drawings go: the folder and name of this drawing, and the
    /// drawing number found in the title block's attributes. An unsaved
    /// drawing gets a refusal instead.
    /// </summary>
    private NewDrawingPlan DrawingPlan(TitleBlockInfo titleBlock)
    {
        // A new drawing goes beside this one, so an unsaved drawing without a folder is refused.
        if (!_doc.IsNamedDrawing || string.IsNullOrEmpty(Db.Filename))
            return new NewDrawingPlan(null, string.Empty, string.Empty, null,
                "A new drawing goes in the same folder as this one, and this drawing has not been saved yet. Save it, then arrange again, or continue on a new layout.");

        var directory = System.IO.Path.GetDirectoryName(Db.Filename) ?? string.Empty;
        var name = System.IO.Path.GetFileNameWithoutExtension(Db.Filename);

        // The drawing number is looked for among the title block's texts.
        var numbers = new List<string>();
        ObjectId drawingBlock = titleBlock.RefId;
        if (!drawingBlock.IsNull)
        {
            using var open = Db.TransactionManager.StartOpenCloseTransaction();
            if (open.GetObject(drawingBlock, OpenMode.ForRead) is BlockReference block)
                foreach (ObjectId id in block.AttributeCollection)
                    if (open.GetObject(id, OpenMode.ForRead) is AttributeReference text)
                        numbers.Add(text.TextString);
        }
        // Attribute values are searched for the drawing number, using the file name as a guide;
        // null means none was found.
        string? old = OverflowNames.SheetNumberIn(numbers, name);
        return new NewDrawingPlan(directory, name, System.IO.Path.GetFileName(Db.Filename), old, null);
    }

    /// <summary>
    /// Writes one page to a new drawing next to the current one: a copy of
    /// this drawing that keeps only this layout, with the layout's viewport
    /// and title block (its drawing number changed when a new one was
    /// given) and the page's tables on it. The moved references are then
    /// erased here; returns a note when that failed.
    /// </summary>
    private string? NewDrawing(NewDrawingPlan plan, string fileName, string? number, string layoutName,
                               TitleBlockInfo titleBlock, ArrangePage page, Measured measured,
                               ArrangeFrame frame, List<string> layerWarnings)
    {
        var path = System.IO.Path.Combine(plan.Folder, fileName + ".dwg");
        // An existing file is never overwritten; the page fails with this error instead.
        if (System.IO.File.Exists(path))
            throw new System.IO.IOException($"{fileName}.dwg is already in the folder.");
        string titleBlockName = string.Empty;
        Point3d titleBlockPosition = Point3d.Origin;
        Handle? titleBlockHandle = null;
        Point3d? viewportCenter = null;
        double viewportWidth = 0, viewportHeight = 0;
        using (_doc.LockDocument())
        {
            // The title block and first viewport are described by handle, name, position and size,
            // because ids differ in the copy.
            using (var read = Db.TransactionManager.StartOpenCloseTransaction())
            {
                // The title block and the layout's first viewport are found
                // again in the copy by what is read here.
                if (!titleBlock.RefId.IsNull
                    && read.GetObject(titleBlock.RefId, OpenMode.ForRead) is BlockReference titleBlockRef)
                {
                    titleBlockName = EffectiveName(read, titleBlockRef);
                    titleBlockPosition = titleBlockRef.Position;
                    titleBlockHandle = titleBlockRef.Handle;
                }

                var layouts = (DBDictionary)read.GetObject(Db.LayoutDictionaryId, OpenMode.ForRead);
                if (layouts.Contains(layoutName)
                    && read.GetObject(layouts.GetAt(layoutName), OpenMode.ForRead) is Layout layout)
                {
                    var viewports = layout.GetViewports();
                    if (viewports.Count > 0
                        && read.GetObject(viewports[0], OpenMode.ForRead) is Viewport viewport)
                    {
                        viewportCenter = viewport.CenterPoint;
                        viewportWidth = viewport.Width;
                        viewportHeight = viewport.Height;
                    }
                }
            }

            // Wblock copies the whole drawing; the other layouts, entities and unused linked
            // blocks are removed below.
            var copy = Db.Wblock();
            try
            {
                // Only this layout stays in the copy.
                var previous = HostApplicationServices.WorkingDatabase;
                try
                {
                    // DeleteLayout acts on the working database, so the copy is made working for
                    // the deletes and the previous one restored after.
                    HostApplicationServices.WorkingDatabase = copy;
                    var others = new List<string>();
                    using (var tr = copy.TransactionManager.StartTransaction())
                    {
                        var layouts = (DBDictionary)tr.GetObject(copy.LayoutDictionaryId, OpenMode.ForRead);
                        foreach (DBDictionaryEntry entry in layouts)
                            if (!string.Equals(entry.Key, "Model", StringComparison.OrdinalIgnoreCase)
                                && !string.Equals(entry.Key, layoutName, StringComparison.Ordinal))
                                others.Add(entry.Key);
                        tr.Commit();
                    }
                    // Names are collected first and layouts deleted after the transaction, since
                    // deleting while enumerating the dictionary is not allowed.
                    foreach (var other in others)
                        LayoutManager.Current.DeleteLayout(other);
                }
                finally
                {
                    HostApplicationServices.WorkingDatabase = previous;
                }

                using (var tr = copy.TransactionManager.StartTransaction())
                {
                    var layouts = (DBDictionary)tr.GetObject(copy.LayoutDictionaryId, OpenMode.ForRead);
                    var layout = (Layout)tr.GetObject(layouts.GetAt(layoutName), OpenMode.ForRead);
                    var paper = (BlockTableRecord)tr.GetObject(layout.BlockTableRecordId, OpenMode.ForWrite);

                    var frames = new List<ObjectId>();
                    foreach (ObjectId id in paper)
                        frames.Add(id);
                    var matchingView = frames
                        .Select(id => tr.GetObject(id, OpenMode.ForRead))
                        .OfType<Viewport>()
                        .FirstOrDefault(v => !viewportCenter.HasValue
                            || (v.CenterPoint.DistanceTo(viewportCenter.Value) < 1e-6
                                && Math.Abs(v.Width - viewportWidth) < 1e-6
                                && Math.Abs(v.Height - viewportHeight) < 1e-6));
                    var viewportId = matchingView?.ObjectId ?? ObjectId.Null;

                    // The copied title block: by the current drawing's handle
                    // at the same position, else by its name and position.
                    var drawingBlock = ObjectId.Null;
                    if (titleBlockHandle.HasValue && copy.TryGetObjectId(titleBlockHandle.Value, out var drawingBlockId)
                        && frames.Contains(drawingBlockId))
                    {
                        if (tr.GetObject(drawingBlockId, OpenMode.ForRead) is BlockReference drawingBlockRef
                            && drawingBlockRef.Position.DistanceTo(titleBlockPosition) < 1e-6)
                            drawingBlock = drawingBlockId;
                    }
                    // The fallback by name and position applies only when the handle match failed
                    // and a name was read.
                    drawingBlock = drawingBlock.IsNull && titleBlockName.Length > 0
                        ? frames.Select(id => tr.GetObject(id, OpenMode.ForRead))
                            .OfType<BlockReference>()
                            .FirstOrDefault(b => b.Position.DistanceTo(titleBlockPosition) < 1e-6
                                                  && string.Equals(EffectiveName(tr, b), titleBlockName, StringComparison.OrdinalIgnoreCase))
                            ?.ObjectId ?? ObjectId.Null
                        : drawingBlock;

                    // Everything else on the layout is erased; the title
                    // block gets the new drawing number where it had the old.
                    foreach (ObjectId id in frames)
                    {
                        var entity = (Entity)tr.GetObject(id, OpenMode.ForRead);
                        if (id == viewportId) continue;
                        if (id == drawingBlock && entity is BlockReference copiedBlock)
                        {
                            // Without an old number or a new one, the title block is kept
                            // unchanged.
                            if (plan.OldNumber is null || number is null) continue;
                            foreach (ObjectId attributeId in copiedBlock.AttributeCollection)
                                if (tr.GetObject(attributeId, OpenMode.ForRead) is AttributeReference attribute
                                    && string.Equals(attribute.TextString.Trim(), plan.OldNumber, StringComparison.OrdinalIgnoreCase))
                                {
                                    var writable = (AttributeReference)tr.GetObject(attributeId, OpenMode.ForWrite, false, true);
                                    writable.TextString = number;
                                }
                            continue;
                        }
                        entity = (Entity)tr.GetObject(id, OpenMode.ForWrite, false, true);
                        entity.Erase();
                    }
                    tr.Commit();
                }

                // The page's tables are cloned into the copy and placed as
                // on the first page.
                using (var build = copy.TransactionManager.StartTransaction())
                {
                    var layouts = (DBDictionary)build.GetObject(copy.LayoutDictionaryId, OpenMode.ForRead);
                    var spaceId = ((Layout)build.GetObject(layouts.GetAt(layoutName), OpenMode.ForRead)).BlockTableRecordId;
                    var space = (BlockTableRecord)build.GetObject(spaceId, OpenMode.ForWrite);
                    foreach (var placement in page.Placements)
                    {
                        var currentPlacement = measured.Current[placement.Id];
                        var (left, top) = frame.TopLeft(placement.Bounds);
                        var position = new Point3d(left, top, 0) + currentPlacement.Offset;
                        var map = new IdMapping();
                        if (currentPlacement.Block.IsNull)
                        {
                            // A block with no reference is cloned as a definition into the copy's
                            // block table, then inserted there; an existing record of the same
                            // name is kept.
                            Db.WblockCloneObjects(
                                new ObjectIdCollection { currentPlacement.RecordId }, copy.BlockTableId,
                                map, DuplicateRecordCloning.Ignore, false);
                            Insert(build, space, map[currentPlacement.RecordId].Value,
                                   position, layerWarnings, copy);
                        }
                        else
                        {
                            // A placed reference is cloned straight into the copy's layout space,
                            // with the definitions it needs.
                            Db.WblockCloneObjects(
                                new ObjectIdCollection { currentPlacement.Block }, spaceId,
                                map, DuplicateRecordCloning.Ignore, false);
                            var clone = (BlockReference)build.GetObject(map[currentPlacement.Block].Value, OpenMode.ForWrite, false, true);
                            // The clone keeps its Z and moves to the target X and Y.
                            clone.TransformBy(Matrix3d.Displacement(
                                new Point3d(position.X, position.Y, clone.Position.Z) - clone.Position));
                        }
                    }
                    build.Commit();
                }

                // Linked blocks left without a reference in the copy are
                // purged from it.
                using (var done = copy.TransactionManager.StartTransaction())
                {
                    var orphans = new ObjectIdCollection();
                    foreach (var link in ScheduleLink.AutoCad.Storage.LinkStorage.ReadAll(done, copy))
                    {
                        var def = (BlockTableRecord)done.GetObject(link.BlockId, OpenMode.ForRead);
                        // Links whose blocks ended up with no reference in the copy are purged, so
                        // the new file carries only its own tables.
                        if (def.GetBlockReferenceIds(true, false).Count == 0)
                            orphans.Add(link.BlockId);
                    }
                    if (orphans.Count > 0)
                    {
                        // Purge keeps only the ids that are safe to erase, so only those are
                        // erased.
                        copy.Purge(orphans);
                        foreach (ObjectId id in orphans)
                            done.GetObject(id, OpenMode.ForWrite).Erase();
                    }
                    done.Commit();
                }
                // Saving comes before erasing here, so tables are removed from this drawing only
                // after the new file exists.
                copy.SaveAs(path, Autodesk.AutoCAD.DatabaseServices.DwgVersion.Current);
            }
            finally
            {
                copy?.Dispose();
            }
        }

        // The moved references are erased from the current drawing.
        try
        {
            // The erase is a separate step; a failure here leaves the tables in both drawings and
            // is returned as a note instead of thrown.
            using var doc = _doc.LockDocument();
            using var tr = Db.TransactionManager.StartTransaction();
            foreach (var placement in page.Placements)
            {
                var current = measured.Current[placement.Id];
                if (!current.Block.IsNull)
                    ((BlockReference)tr.GetObject(current.Block, OpenMode.ForWrite, false, true)).Erase();
            }
            tr.Commit();
            return null;
        }
        catch (Exception ex) when (LinkService.IsAutoCadProblem(ex))
        {
            Log.Error($"Arrange on Sheet: removing the moved tables after {fileName}", ex);
            return ArrangeTexts.MovedButNotRemoved(fileName, ex.Message);
        }
    }

    // The name of a block as it is shown on the sheet: a dynamic insert has
    // no name of its own.
    private static string EffectiveName(Transaction tr, BlockReference br)
    {
        ObjectId id = br.IsDynamicBlock ? br.DynamicBlockTableRecord : br.BlockTableRecord;
        return tr.GetObject(id, OpenMode.ForRead) is BlockTableRecord definition
            ? definition.Name : br.Name;
    }

    /// <summary>
    /// A layout of its own for a page the area could not take, after the
    /// source layout, with its settings and a copy of the title block.
    /// </summary>
    private string NewLayout(string source, TitleBlockInfo titleBlock, string name)
    {
        using (_doc.LockDocument())
        {
            LayoutManager manager = LayoutManager.Current;
            ObjectId createdId = manager.CreateLayout(name);
            using (var tr = Db.TransactionManager.StartTransaction())
            {
                var created = (Layout)tr.GetObject(createdId, OpenMode.ForWrite);
                var original = (Layout)tr.GetObject(manager.GetLayoutId(source), OpenMode.ForRead);
                // The source layout's settings.
                created.CopyFrom(original);
                // The new layout's tab comes right after the source layout.
                created.TabOrder = original.TabOrder + 1;

                // The title block is copied to the new layout.
                if (!titleBlock.RefId.IsNull)
                {
                    var drawingBlock = new ObjectIdCollection { titleBlock.RefId };
                    var map = new IdMapping();
                    // A copy of the title block is placed at the same position, so the new layout
                    // looks like the source sheet.
                    Db.DeepCloneObjects(drawingBlock, created.BlockTableRecordId, map, false);
                }

                tr.Commit();
            }
            return name;
        }
    }

    /// <summary>
    /// The paper space block table record of a layout, for
    /// <see cref="Apply"/>.
    /// </summary>
    private ObjectId SpaceOf(string layoutName)
    {
        using (_doc.LockDocument())
        using (var tr = Db.TransactionManager.StartTransaction())
        {
            var layout = (Layout)tr.GetObject(
                LayoutManager.Current.GetLayoutId(layoutName), OpenMode.ForRead);
            var id = layout.BlockTableRecordId;
            tr.Commit();
            return id;
        }
    }

    private static Extents3d? Extents(Entity e)
    {
        try { return e.GeometricExtents; }
        catch (Autodesk.AutoCAD.Runtime.Exception) { return null; }
    }

    private static string NameOf(Transaction tr, BlockReference br)
    {
        var id = br.IsDynamicBlock ? br.DynamicBlockTableRecord : br.BlockTableRecord;
        // A definition that cannot be read gives "a block" as the name.
        return tr.GetObject(id, OpenMode.ForRead) is BlockTableRecord definition
            ? definition.Name : "a block";
    }

    private sealed class NewDrawingPlan
    {
        public NewDrawingPlan(string? folder, string name, string fileName, string? oldNumber, string? refusal)
        {
            Folder = folder; Name = name; FileName = fileName;
            OldNumber = oldNumber; Refusal = refusal;

            // With a refusal, no first name or new number is worked out.
            if (refusal is null)
            {
                // The first new drawing's name, free in the folder.
                var (file, number) = OverflowNames.FreeDrawingName(
                    OverflowNames.NextDrawingName(name, oldNumber),
                    OverflowNames.NextNumber(oldNumber), Exists);
                FirstName = file;
                // Without a number in the title block there is none to change.
                NewNumber = oldNumber is null ? null : number;
            }
        }

        public string? Folder { get; }
        public string Name { get; }
        public string FileName { get; }
        public string? OldNumber { get; }
        public string? NewNumber { get; }
        public string? Refusal { get; }
        public string? FirstName { get; } = string.Empty;

        public bool Exists(string name)
            => Folder is not null && System.IO.File.Exists(System.IO.Path.Combine(Folder, name + ".dwg"));

        /// <summary>
        /// The file name and drawing number for each page: free in the
        /// folder and not used by an earlier page of this run.
        /// </summary>
        public Func<int, (string Name, string Number)> Names(string first)
        {
            var names = new List<(string, string?)>();
            var firstNumber = NewNumber;
            return i =>
            {
                while (names.Count < i)
                {
                    // The first page uses the name the user confirmed, with the number planned for
                    // it.
                    if (names.Count == 0) names.Add((first, OldNumber is null ? null : firstNumber));
                    else
                    {
                        var (lastName, lastNumber) = names[names.Count - 1];
                        // Names used by earlier pages in this run count as taken, even though
                        // their files do not exist yet.
                        var taken = new HashSet<string>(names.Select(x => x.Item1), StringComparer.OrdinalIgnoreCase);
                        var (file, number) = OverflowNames.FreeDrawingName(
                            OverflowNames.NextDrawingName(lastName, lastNumber),
                            OverflowNames.NextNumber(lastNumber), n => Exists(n) || taken.Contains(n));
                        names.Add((file, OldNumber is null ? null : number));
                    }
                }
                return names[i - 1];
            };
        }
    }
}
