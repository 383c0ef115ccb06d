using System.Collections.Concurrent;
using System.IO;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using ScheduleLink.Core.Layout;
using ScheduleLink.Revit.Drawing;
using ScheduleLink.Revit.Logic;
using ScheduleLink.Revit.Storage;
using ScheduleLink.Revit.Worksharing;
using ScheduleLink.Ui.Diagnostics;
using ScheduleLink.Ui.Hosting;
using ScheduleLink.Ui.Links;
using ScheduleLink.Ui.Settings;
using ScheduleLink.Ui.Windows;
using System;

namespace ScheduleLink.Revit.Linking;

/// <summary>
/// Arrange on Sheet: gathers the linked schedules, tables and Word notes for a
/// sheet, lets the user choose them and the area they may use, previews the
/// arrangement, and then moves them there, carrying what does not fit onto new
/// sheets.
/// </summary>
public sealed partial class ArrangeService
{
    private const string ViewPrefix = "view:";
    private const string NotePrefix = "note:";
    private const string TablePrefix = "table:";
    // The prefix lives here once, so the stored ids and the picker ids always agree.
    private const string UnplacedPrefix = "unplaced:";
    private readonly UIDocument _uidoc;
    private readonly IntPtr _owner;
    private readonly Dictionary<string, ViewLink> _tableLinks = new(StringComparer.Ordinal);
    private readonly Dictionary<string, UnplacedTable> _unplaced = new(StringComparer.Ordinal);
    private readonly Dictionary<string, LinkService.PreparedTable> _prepared = new(StringComparer.Ordinal);
    private readonly List<(ElementId Id, string Number)> _newSheets = new();
    private bool _quick;
    // A link check arranges only the tables just read in and reports how that went.
    private bool _linkCheck;
    private LinkCheckOutcome _linkOutcome = LinkCheckOutcome.Cancelled;
    // The ids a run is limited to, and the first window's choices to show again
    // after files were dropped on it.
    private HashSet<string>? _onlyIds;
    private (ArrangeRequest Request, IReadOnlyList<string> Added)? _firstWindowAgain;

    public ArrangeService(UIDocument uidoc, IntPtr owner)
    {
        _uidoc = uidoc;
        _owner = owner;
    }

    private Document Doc => _uidoc.Document;

    /// <summary>
    /// The sheets a run that had to move a tall table onto sheets of their own
    /// created, in the order they were made, with the number each one got.
    /// </summary>
    public IReadOnlyList<(ElementId Id, string Number)> NewSheets => _newSheets;

    public HostResult? Run() => Run(null);

    // Quick Arrange: the selected linked schedules, or those picked with a
    // window, arranged on the open sheet without the arrange window.
    public HostResult? RunQuick()
    {
        _quick = true;
        return Run(null);
    }

    /// <summary>
    /// Arranges the tables the given requests link onto the open sheet, inside
    /// its title block, and reports the outcome.
    /// </summary>
    public LinkCheckOutcome RunLinkCheck(IReadOnlyList<LinkRequest> requests, HostResult result)
    {
        if (requests == null) throw new ArgumentNullException(nameof(requests));
        var ids = LinkRequests(requests, result, out var names);
        // Nothing was linked, so there is nothing to roll back; the command reports the problems.
        if (ids.Count == 0) return LinkCheckOutcome.Linked;

        // Only what was just read in is arranged; nothing already on the sheet
        // moves, so a busy sheet can still be checked for these tables.
        _linkCheck = true;
        // Setting the id filter before Run makes the catalogue step take exactly these ids,
        // ignoring the user's selection.
        _onlyIds = new HashSet<string>(ids, StringComparer.Ordinal);
        var arranged = Run(null);
        // Succeeded is zeroed before merging so the check's own tally is not inflated by the
        // arrangement's placement count; problems and notes still carry over.
        if (arranged is not null) { arranged.Succeeded = 0; result.Merge(arranged); }

        // A completed run keeps what was linked and placed; a null result from Run means the run
        // ended before drawing anything, and the check reports the outcome it recorded.
        return arranged is not null ? LinkCheckOutcome.Linked : _linkOutcome;
    }

    private HostResult? Run(ArrangeResume? resume)
    {
        // The sheet the arrangement goes on.
        if ((_quick || _linkCheck) && _uidoc.ActiveView is not ViewSheet)
        {
            ThemedTaskDialog.Show(new PopupMessage(PopupKind.Error, "Open a sheet first",
                "Quick Arrange arranges the schedules on the sheet in view. Open the sheet, then Quick Arrange again."));
            return null;
        }

        var sheet = _uidoc.ActiveView as ViewSheet;
        if (sheet is null)
        {
            var picked = PickSheet();
            if (picked is null) return null;
            _uidoc.ActiveView = picked;
            sheet = picked;
        }

        var titleBlock = TitleBlock(sheet);
        var titleBlockType = titleBlock is null ? null : Doc.GetElement(titleBlock.GetTypeId()) as FamilySymbol;
        var stored = titleBlockType is null ? null : ArrangeAreaStorage.Read(titleBlockType);
        var titleBlockName = titleBlockType is null
            ? "this sheet (it has no title block)"
            : ArrangeTexts.TitleBlockName(titleBlockType.FamilyName, titleBlockType.Name);

        // What can be arranged: linked views not placed on another sheet, linked
        // tables on this sheet or not drawn yet, and this sheet's Word notes.
        var links = LinkStorage.ReadAll(Doc);
        var views = links.Where(l => !l.OnSheet).ToList();
        var tables = links.Where(l => l.OnSheet && l.Sheet.Id == sheet.Id).ToList();
        var notes = WordNotesStorage.ReadAll(Doc).Where(n => n.Note.OwnerViewId == sheet.Id).ToList();

        // One viewport per linked view, the one on this sheet first.
        var viewportOf = new FilteredElementCollector(Doc)
            .OfClass(typeof(Viewport)).Cast<Viewport>()
            .GroupBy(v => v.ViewId)
            .ToDictionary(g => g.Key, g => g.OrderBy(v => v.SheetId == sheet.Id ? 0 : 1).First());
        var candidates = new List<ArrangeCandidate>();
        foreach (var l in views)
        {
            if (viewportOf.TryGetValue(l.View.Id, out var existing))
            {
                // A view with a viewport on another sheet is skipped, since arranging would pull
                // it off that sheet.
                if (existing.SheetId != sheet.Id) continue;
                candidates.Add(new ArrangeCandidate(ViewPrefix + l.View.Id, l.View.Name,
                    LinkKind.ExcelSchedule, true, null, l.Link.FullPath));
            }
            else candidates.Add(new ArrangeCandidate(ViewPrefix + l.View.Id, l.View.Name,
                LinkKind.ExcelSchedule, false, null, l.Link.FullPath));
        }

        // A table on this sheet that owns no elements yet and is held in a DataStorage has never
        // been drawn, so it is handled as unplaced rather than moved.
        var unplacedTables = tables.Where(t => LinkStorage.OwnedElements(Doc, t).Count == 0
            && t.Holder is DataStorage).ToList();
        tables = tables.Except(unplacedTables).ToList();
        foreach (var t in tables)
            candidates.Add(new ArrangeCandidate(TablePrefix + t.Holder.Id, t.Name,
                LinkKind.ExcelSchedule, true, null, t.Link.FullPath));
        foreach (var n in notes)
            candidates.Add(new ArrangeCandidate(NotePrefix + n.Note.Id, n.Name, LinkKind.WordNotes, true, null,
                n.Link.FullPath));
        // Tables that are not drawn yet: the stored unplaced ones, and those on
        // this sheet that own no elements.
        _unplaced.Clear();
        // Unplaced tables come both from storage and from undrawn tables on this sheet; keying by
        // holder id means a duplicate holder keeps only the last entry.
        foreach (var u in LinkStorage.Unplaced(Doc).Concat(unplacedTables.Select(t
                     => new UnplacedTable((DataStorage)t.Holder, t.LinkId, t.Name, t.Link, t.Options, t.Fingerprint))))
        {
            _unplaced[UnplacedPrefix + u.Holder.Id] = u;
            candidates.Add(new ArrangeCandidate(UnplacedPrefix + u.Holder.Id, u.Name,
                LinkKind.ExcelSchedule, false, null, u.Link.FullPath));
        }
        if (candidates.Count == 0)
        {
            ThemedTaskDialog.Show(PopupTexts.NothingToArrange());
            return null;
        }

        // The selection narrows the catalogue. Quick Arrange asks for a window
        // over the schedules when nothing linked is selected; a link check takes
        // only what it has just read in.
        if (resume is null)
        {
            // A link check ignores the current selection entirely, so an empty list stands in for
            // it.
            ICollection<ElementId> selection = _linkCheck ? new List<ElementId>() : _uidoc.Selection.GetElementIds();
            // Quick Arrange falls back to a window pick both when nothing is selected and when the
            // selection holds nothing linked.
            if (_quick && (selection.Count == 0 || LinkStorage.SelectedLinkIds(Doc, selection).Count == 0))
            {
                try
                {
                    using (PickGuide.Show(_owner, "Quick Arrange", ArrangeTexts.QuickSteps, "Esc cancels with no changes."))
                    {
                        selection = _uidoc.Selection.PickElementsByRectangle("Window over the schedules to arrange")
                            .Select(e => e.Id).ToList();
                    }
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return null; }
            }
            // Link ids are compared case-insensitively because they are matched as "D"-formatted
            // GUID strings.
            var pickedLinks = new HashSet<string>(LinkStorage.SelectedLinkIds(Doc, selection), StringComparer.OrdinalIgnoreCase);
            var pickedNotes = new HashSet<ElementId>(selection);
            // A link check arranges what it has just read in, never what it happens
            // to be stored against.
            var chosen = _onlyIds is not null
                ? candidates.Where(c => _onlyIds.Contains(c.Id)).ToList()
                : candidates.Where(c => (c.Id.StartsWith(ViewPrefix, StringComparison.Ordinal)
                        && views.Any(v => ViewPrefix + v.View.Id == c.Id && pickedLinks.Contains(v.LinkId.ToString("D"))))
                    || (c.Id.StartsWith(TablePrefix, StringComparison.Ordinal)
                        && tables.Any(t => TablePrefix + t.Holder.Id == c.Id && pickedLinks.Contains(t.LinkId.ToString("D"))))
                    || (c.Id.StartsWith(NotePrefix, StringComparison.Ordinal)
                        && notes.Any(n => NotePrefix + n.Note.Id == c.Id && pickedNotes.Contains(n.Note.Id))))
                    .ToList();
            // The first narrowing is kept in _onlyIds so a rerun after dropped files keeps the
            // same choice and can add the new ids to it.
            if (_onlyIds is null && chosen.Count > 0)
                _onlyIds = new HashSet<string>(chosen.Select(c => c.Id), StringComparer.Ordinal);
            // When nothing selected matches, the full catalogue stays on offer to the arrange
            // window; only a link check or quick run stops here.
            if (chosen.Count > 0) candidates = chosen;
            else if (_linkCheck) return null;
            else if (_quick)
            {
                ThemedTaskDialog.Show(new PopupMessage(PopupKind.Error, "Nothing to arrange",
                    "None of the selected objects is a linked schedule on this sheet. Select linked schedules, then Quick Arrange again."));
                return null;
            }
        }
        var settings = UserSettings.Load();
        ArrangeRequest request;
        // A resumed run reuses the earlier request with the newly linked ids added, so the window
        // is not shown again.
        if (resume is not null) request = resume.WithAdded();
        // A link check takes the catalogue as it is: the tables just read in and
        // nothing else, whatever the sheet happens to hold already.
        else if (_quick || _linkCheck)
            request = new ArrangeRequest(
                candidates.Select(c => c.Id).ToList(),
                settings.ArrangeFromTopRight ? PackCorner.TopRight : PackCorner.TopLeft,
                settings.ArrangeGapInches,
                // A quick run takes the stored area when there is one; with none
                // stored the area is dragged.
                stored is not null, settings.ArrangeBorderInches, ArrangeAreaMode.Rectangle);
        else
        {
            // After files were dropped on it, the window opens again with the
            // choices it had and the tables just linked.
            var again = _firstWindowAgain;
            // The remembered choices are used once; clearing them first keeps a later rerun from
            // reopening with stale ones.
            _firstWindowAgain = null;
            var window = new ArrangeWindow(_owner, settings, candidates, titleBlockName, stored is not null, false,
                again?.Request, again?.Added);
            var shown = window.ShowDialog() == true;
            if (window.DroppedFiles.Count > 0)
            {
                var linked = new HostResult();
                _firstWindowAgain = (window.Snapshot(), LinkDropped(window.DroppedFiles, linked));
                // Tables linked from dropped files join the limit set, otherwise the rerun's
                // catalogue filter would drop them.
                _onlyIds?.UnionWith(_firstWindowAgain.Value.Added);
                // The rerun starts from scratch so the catalogue is rebuilt with the newly linked
                // tables; its result is merged behind the linking messages.
                return Merged(linked, Run(null));
            }
            if (!shown || window.Request is null) return null;
            request = window.Request;
        }

        var frame = Frame(sheet, titleBlock);
        var result = new HostResult();
        var wanted = new HashSet<string>(request.Ids, StringComparer.Ordinal);
        var chosenViews = views.Where(v => wanted.Contains(ViewPrefix + v.View.Id)).ToList();
        var chosenNotes = notes.Where(n => wanted.Contains(NotePrefix + n.Note.Id)).ToList();
        var chosenTables = tables.Where(t => wanted.Contains(TablePrefix + t.Holder.Id))
            .ToDictionary(t => TablePrefix + t.Holder.Id, t => LinkStorage.OwnedElements(Doc, t),
                StringComparer.Ordinal);
        var tableNames = tables.ToDictionary(t => TablePrefix + t.Holder.Id, t => t.Name,
            StringComparer.Ordinal);
        _tableLinks.Clear();
        foreach (var t in tables) _tableLinks[TablePrefix + t.Holder.Id] = t;
        foreach (var u in _unplaced) tableNames[u.Key] = u.Value.Name;
        var pickedTables = _unplaced.Where(u => wanted.Contains(u.Key)).ToList();
        var linker = new LinkService(Doc);
        // Tables read from their workbooks in this run, kept so none is read twice.
        _prepared.Clear();
        // With no stored area, keeping it falls back to dragging one.
        var mode = request.AreaMode == ArrangeAreaMode.Saved && stored is null
            ? ArrangeAreaMode.Rectangle : request.AreaMode;
        var keepStored = mode == ArrangeAreaMode.Saved;
        // An area handed back by a resumed run is used once, before anything is drawn.
        SheetPackingArea? resumedArea = resume?.Area;

        while (true)
        {
            // Each pass takes an area, measures, lays out and previews; picking
            // again starts a new pass with a newly drawn area.
            SheetPackingArea area;
            var newArea = false;
            if (resumedArea is not null)
            {
                area = resumedArea;
                // Whether the resumed area still needs saving is carried over from the pass that
                // drew it.
                newArea = resume!.NewArea;
                resumedArea = null;
            }
            else if (keepStored) area = stored!;
            else
            {
                // A link check uses the area inside the title block when the sheet
                // has one, so nothing spills onto other sheets.
                var titleArea = _linkCheck ? LinkArea(sheet, frame, titleBlock) : null;
                if (titleArea is not null) area = titleArea;
                else
                {
                    var drawn = mode == ArrangeAreaMode.Corners ? CornersArea(sheet, frame) : DragArea(frame);
                    if (drawn is null) return null;
                    area = drawn;
                    // A link check's area is never saved on the title block type, so it is not
                    // marked new.
                    newArea = !_linkCheck;
                }
            }
            // Everything the run may change must be editable by this user.
            var existingIds = new List<ElementId> { sheet.Id };
            // The title block type is only written to when a new area is saved, so it needs to be
            // editable only then.
            if (newArea && titleBlockType is not null) existingIds.Add(titleBlockType.Id);
            existingIds.AddRange(chosenViews.Where(l => viewportOf.ContainsKey(l.View.Id))
                .Select(l => viewportOf[l.View.Id].Id));
            existingIds.AddRange(chosenNotes.Select(n => n.Note.Id));
            existingIds.AddRange(chosenTables.Values.SelectMany(ids => ids));
            existingIds.AddRange(_tableLinks.Where(t => chosenTables.ContainsKey(t.Key))
                .Select(t => t.Value.Holder.Id));
            existingIds.AddRange(pickedTables.Select(u => u.Value.Holder.Id));

            // Any element this user cannot edit stops the run before anything is measured or
            // drawn, so no partial change is made.
            var ownership = EditGuard.Prepare(Doc, existingIds, EditGuard.Describer(Doc));
            if (ownership.Count > 0)
            {
                foreach (var line in OwnershipReport.Lines($"Sheet {sheet.SheetNumber}", ownership))
                    result.Problem("Nothing was arranged. " + line);
                return result;
            }

            var measured = Measure(sheet, frame, chosenViews, chosenNotes, chosenTables,
                tableNames, viewportOf, result);
            // Unplaced tables are read once per run; a Repick pass reuses the reading in _prepared
            // instead of opening the workbook again.
            foreach (var u in pickedTables)
            {
                if (!_prepared.ContainsKey(u.Key))
                {
                    var read = linker.PrepareTable(u.Value.Name, u.Value.Link, u.Value.Options, result);
                    if (read is not null) _prepared[u.Key] = read;
                }
                // A table whose workbook could not be read is left out of the layout; the read
                // problem is already in the result.
                if (!_prepared.TryGetValue(u.Key, out var prepared)) continue;
                // An unplaced table has no position yet, so it is sized from its prepared plan at
                // the origin and is not on the sheet now.
                Add(measured, u.Key, u.Value.Name, new LayoutRect(0, 0, prepared.Plan.Width, prepared.Plan.Height),
                    false);
            }
            if (measured.Tables.Count == 0)
            {
                result.Problem("Nothing was arranged: none of the chosen tables could be measured on this sheet.");
                return result;
            }

            var preview = new ArrangePreview(area, measured.Existing, measured.Tables,
                request.GapInches, request.Corner,
                titleBlockType is not null && !_linkCheck,
                50, request.BorderInches);
            preview.LinkMode = _linkCheck;
            // Every placement past the first page would go onto a new sheet; a nonzero count means
            // the area is full.
            var moved = preview.Layout.Pages.Skip(1).Sum(p => p.Placements.Count);
            AreaFullAnswer? answer = null;
            // A quick run files the tables the area has no room for onto new sheets
            // without asking.
            if (moved > 0 && _quick)
            {
                answer = new AreaFullAnswer
                {
                    Continue = true,
                    Number = PageNumbers(sheet).Invoke(1),
                    SheetName = sheet.Name
                };
            }
            else if (moved > 0)
            {
                var question = new AreaFullQuestion
                {
                    Count = moved, SheetWord = "sheet", SheetName = sheet.SheetNumber,
                    Reasons = preview.MissedReasons(),
                    NewNumber = PageNumbers(sheet).Invoke(1), NewSheetName = sheet.Name,
                    UsedNumbers = SheetNumbersInModel()
                };
                var overflow = new AreaFullWindow(_owner, question);
                overflow.ShowDialog();
                answer = overflow.Answer;
                // Declining new sheets lays out again with new sheets turned off, so what does not
                // fit is reported instead of moved.
                if (answer is null || !answer.Continue)
                    preview = new ArrangePreview(area, measured.Existing, measured.Tables,
                        request.GapInches, request.Corner,
                        false, 50, request.BorderInches);
            }
            var take = answer is not null && answer.Continue;
            // An empty name from the answer falls back to this sheet's name.
            var newSheetName = take && answer!.SheetName.Length > 0 ? answer!.SheetName : sheet.Name;

            // The title block's outline, shown around the area in the preview.
            BoundingBoxXYZ? titleOutline = titleBlock?.get_BoundingBox(sheet);
            LayoutRect? titleRect = titleOutline is null
                ? null
                : frame.ToArrange(titleOutline.Min.X, titleOutline.Min.Y, titleOutline.Max.X, titleOutline.Max.Y);

            // The number the user chose, if any, becomes the first new sheet number; later pages
            // follow on from it.
            var pageNumbers = PageNumbers(sheet, take ? answer!.Number : null);
            preview.NewSheetName = i => pageNumbers(i);
            // A quick run that fits nothing has nothing to show: there is no window.
            if (_quick && !preview.Layout.All.Any())
            {
                result.Problem("Nothing was arranged: " + string.Join(" ", preview.MissedReasons()));
                return result;
            }
            if (_quick) result.Note(ArrangeTexts.QuickNote(newArea));
            var confirm = _quick
                ? null
                : new ArrangePreviewWindow(_owner, preview, titleRect,
                    i => i == 0 ? sheet.SheetNumber : "+ new sheet " + pageNumbers(i), _linkCheck);
            confirm?.ShowDialog();

            if (confirm is not null && confirm.Choice == ArrangePreviewChoice.LinkFiles)
            {
                // Nothing has been drawn yet, so the picker saw the sheet exactly
                // as it was; only the tables it brings in are new.
                var repickResult = new HostResult();
                var chosenIds = LinkDropped(confirm.DroppedFiles, repickResult);
                // Nothing has been drawn yet, so the run restarts with the same request and area
                // plus the newly linked ids.
                return Merged(repickResult, Run(new ArrangeResume(request, area, newArea, chosenIds)));
            }
            // A link check has no area to pick again, so Back goes back to the workbooks.
            if (confirm is not null && confirm.Choice == ArrangePreviewChoice.Back && _linkCheck)
            {
                _linkOutcome = LinkCheckOutcome.Back;
                return null;
            }
            if (confirm is not null && confirm.Choice == ArrangePreviewChoice.Back)
            {
                // Picking again always draws a new area.
                keepStored = false;
                // Dropping Saved here keeps the next pass from reusing the stored area it
                // just rejected.
                if (mode == ArrangeAreaMode.Saved) mode = ArrangeAreaMode.Rectangle;
                continue;
            }
            // Any other choice, including closing the preview, ends the run with no change.
            if (confirm is not null && confirm.Choice != ArrangePreviewChoice.Arrange) return null;

            // Settings are saved only after a preview the user confirmed, and only when
            // remembering changed something.
            if (confirm is not null && ArrangeMemory.Remember(settings, preview)) settings.Save();
            if (_linkCheck)
            {
                var waiting = LinkSchedulesTexts.Waiting(preview);
                if (waiting is not null) result.Note(waiting);
            }
            if (newArea && titleBlockType is null)
                result.Problem("The area was not saved: this sheet has no title block to save it on.");

            // Linked tables going onto new sheets are read from their workbooks
            // before anything changes.
            var unread = new List<string>();
            // Tables moving to new sheets are redrawn from their workbooks; reading all of them
            // first means a read failure stops the run before any transaction starts.
            foreach (var placement in preview.Layout.Pages.Skip(1).SelectMany(p => p.Placements)
                         .Where(p => p.Id.StartsWith(TablePrefix, StringComparison.Ordinal)))
            {
                if (_prepared.ContainsKey(placement.Id)) continue;
                if (!_tableLinks.TryGetValue(placement.Id, out var link)) continue;
                var prepared = linker.PrepareTable(link.Name, link.Link, link.Options, result);
                if (prepared is not null) _prepared[placement.Id] = prepared;
                else unread.Add(link.Name);
            }
            if (unread.Count > 0)
            {
                result.Problem(ArrangeTexts.CannotMoveUnread(unread));
                return result;
            }

            var failures = new FailureCapture();
            var applied = new HostResult();
            // One undo for the move and every table a new sheet gets.
            using var group = new TransactionGroup(Doc, "Schedule Link: Arrange on Sheet");
            group.Start();
            try
            {
                Apply(sheet, frame, titleBlockType, area, newArea, preview.Layout, measured.Current,
                    chosenViews, chosenNotes, chosenTables, tableNames, viewportOf, pageNumbers,
                    applied, failures, newSheetName, linker);
                // A group that fails to assimilate is handled the same way as a step that failed
                // to commit.
                if (group.Assimilate() != TransactionStatus.Committed) throw new StepNotCommittedException();
                result.Merge(applied);
            }
            catch (StepNotCommittedException)
            {
                // After a rollback, the new sheets listed are gone too, so the list is cleared.
                if (group.HasStarted() && !group.HasEnded()) group.RollBack(); _newSheets.Clear();
                var message = ScheduleLink.Revit.Drawing.Transactions.NotCommitted(failures,
                    $"Sheet {sheet.SheetNumber}", "Arrange on Sheet did not change the sheet");
                Log.Warn(message);
                result.Problem(message);
                result.Succeeded = 0;
            }
            catch (Exception ex) when (LinkService.IsRevitProblem(ex))
            {
                if (group.HasStarted() && !group.HasEnded()) group.RollBack(); _newSheets.Clear();
                Log.Error("Arrange on Sheet", ex);
                result.Problem("Nothing was arranged: " + ex.Message);
                result.Succeeded = 0;
            }
            // Each pass returns here; only Repick loops back for another pass.
            return result;
        }
    }


    /// <summary>
    /// Reads each chosen item's outline on the sheet and gathers what else is
    /// already there. A schedule that has no viewport yet is placed for the
    /// reading in a transaction that is rolled back.
    /// </summary>
    private Measured Measure(ViewSheet sheet, SheetFrame frame, List<ViewLink> chosenViews,
        List<NotesLink> chosenNotes, Dictionary<string, IList<ElementId>> chosenTables,
        Dictionary<string, string> tableNames, Dictionary<ElementId, Viewport> viewportOf, HostResult result)
    {
        var measured = new Measured();
        var moving = new HashSet<ElementId>();

        // A view with no viewport yet has no size on the sheet, so it is placed temporarily just
        // to read its outline.
        var unplaced = chosenViews.Where(v => !viewportOf.ContainsKey(v.View.Id)).ToList();
        if (unplaced.Count > 0)
        {
            using var tx = new Transaction(Doc, "Schedule Link: Measure (rolled back)");
            // Quiet is applied before Start so no warnings reach the user for a transaction that
            // is always rolled back.
            ScheduleLink.Revit.Drawing.Transactions.Quiet(tx);
            tx.Start();
            try
            {
                ElementId? titleTypeId = null;
                foreach (var l in unplaced)
                {
                    if (!Viewport.CanAddViewToSheet(Doc, sheet.Id, l.View.Id))
                    {
                        result.Problem($"{l.View.Name}: cannot be placed on this sheet.");
                        continue;
                    }

                    var viewport = Viewport.Create(Doc, sheet.Id, l.View.Id,
                        new XYZ(frame.OriginX, frame.OriginY, 0));
                    // The viewport type found for the first view is reused for the rest;
                    // InvalidElementId records that none was found, so the lookup is not repeated.
                    titleTypeId ??= SheetPlacement.NoTitleTypeId(Doc, viewport) ?? ElementId.InvalidElementId;
                    if (titleTypeId != ElementId.InvalidElementId) viewport.ChangeTypeId(titleTypeId);
                    // Regenerating makes the box outline reflect the new viewport and its type.
                    Doc.Regenerate();
                    var outline = viewport.GetBoxOutline();
                    Add(measured, ViewPrefix + l.View.Id,
                        l.View.Name, frame.ToArrange(outline.MinimumPoint.X, outline.MinimumPoint.Y,
                            outline.MaximumPoint.X, outline.MaximumPoint.Y), false);
                }
                // Rolled back: the placement is undone and nothing is saved.
            }
            finally
            { if (tx.HasStarted() && !tx.HasEnded()) { tx.RollBack(); } }
        }

        foreach (var l in chosenViews.Where(v => viewportOf.ContainsKey(v.View.Id)))
        {
            var viewport = viewportOf[l.View.Id];
            // A viewport deleted since it was collected is skipped rather than read.
            if (!viewport.IsValidObject) continue;
            var outline = viewport.GetBoxOutline();
            Add(measured, ViewPrefix + l.View.Id, l.View.Name,
                frame.ToArrange(outline.MinimumPoint.X, outline.MinimumPoint.Y,
                        outline.MaximumPoint.X, outline.MaximumPoint.Y),
                    viewport.SheetId == sheet.Id);
            // Items that will move are excluded from the obstacles collected at the end.
            moving.Add(viewport.Id);
        }

        foreach (var n in chosenNotes)
        {
            var box = n.Note.get_BoundingBox(sheet);
            if (box is null) continue;
            Add(measured, NotePrefix + n.Note.Id, n.Name,
                frame.ToArrange(box.Min.X, box.Min.Y, box.Max.X, box.Max.Y), true, true);
            moving.Add(n.Note.Id);
        }

        foreach (var chosen in chosenTables)
        {
            // The bounds begin inverted so the first element box sets them; if no element has a
            // box they stay inverted and the table is skipped.
            double minX = double.MaxValue;
            double minY = double.MaxValue;
            double maxX = double.MinValue;
            double maxY = double.MinValue;
            foreach (var id in chosen.Value)
            {
                moving.Add(id);
                var box = (Doc.GetElement(id))?.get_BoundingBox(sheet);
                if (box is null) continue;
                minX = Math.Min(minX, box.Min.X);
                minY = Math.Min(minY, box.Min.Y);
                maxX = Math.Max(maxX, box.Max.X);
                maxY = Math.Max(maxY, box.Max.Y);
            }

            // A part of a split schedule stays on its sheet, so the preview says so
            // too.
            var splitPart = _tableLinks.TryGetValue(chosen.Key, out var held) && held.Options.IsPiece;
            // A table with no readable extent is not measured, so it is left out of the layout.
            if (minX < maxX && minY < maxY)
                Add(measured, chosen.Key, tableNames[chosen.Key],
                    frame.ToArrange(minX, minY, maxX, maxY), true, splitPart,
                    splitPart ? tableNames[chosen.Key] +
                        " is one part of a split schedule, and its parts stay together on their sheet." : null);
        }

        // Existing is collected after every moving id is known, so nothing being arranged counts
        // as an obstacle to itself.
        measured.Existing.AddRange(Existing(sheet, frame, moving));
        return measured;
    }

    private static void Add(Measured m, string id, string name, LayoutRect rect, bool onSheetNow,
        bool staysOnSheet = false, string? staysReason = null)
    {
        // The negated checks also reject NaN sizes, not only zero or negative ones.
        if (!(rect.Width > 0) || !(rect.Height > 0)) return;
        m.Tables.Add(new ArrangeTable(id, name, rect.Width, rect.Height, onSheetNow, staysOnSheet, staysReason));
        // The current rectangle is kept so MoveTo can shift the item from exactly where it was
        // measured.
        m.Current[id] = rect;
    }

    // Readings taken for this run: the full outline of each chosen schedule on
    // the sheet, plus everything else already there that the new tables must
    // go around. Measured before anything moves, so a preview and the move
    // that follows it work from the same numbers.
    private sealed class Measured
    {
        public List<ArrangeTable> Tables { get; } = new();
        public Dictionary<string, LayoutRect> Current { get; } = new(StringComparer.Ordinal);
        public List<ArrangeBox> Existing { get; } = new();
    }

    private sealed class StepNotCommittedException : Exception
    {
    }

    // Every sheet number in the model.
    private HashSet<string> SheetNumbersInModel() =>
        new(new FilteredElementCollector(Doc).OfClass(typeof(ViewSheet))
            .Cast<ViewSheet>().Select(v => v.SheetNumber), StringComparer.OrdinalIgnoreCase);

    // The numbers for the new sheets a run makes: the first is the one given, if
    // any; the rest follow on from it, or from this sheet's number, skipping
    // every number already in the model. A number once given stays the same.
    private Func<int, string> PageNumbers(ViewSheet sheet, string? first = null)
    {
        var used = SheetNumbersInModel();
        var numbers = new List<string>();
        if (!string.IsNullOrWhiteSpace(first))
        {
            numbers.Add(first!.Trim());
            // The given number is marked used so generated numbers never repeat it.
            used.Add(first.Trim());
        }

        // Numbers are generated lazily and cached, so asking for page 3 before page 2 still gives
        // consistent numbers, and repeated calls return the same number. Indexes start at 1.
        return i =>
        {
            while (numbers.Count < i)
            {
                // Each number follows on from the previous generated one, or from this sheet's
                // number for the first, skipping every number already used.
                var number = SheetNumbers.Next(numbers.Count == 0 ? sheet.SheetNumber : numbers[numbers.Count - 1], used);
                used.Add(number);
                numbers.Add(number);
            }
            return numbers[i - 1];
        };
    }

    // Saves a newly drawn area, takes off what was left out and lays out the
    // first page in one transaction, then builds each further page on a new
    // sheet of its own.
    private void Apply(ViewSheet sheet, SheetFrame frame, FamilySymbol? titleBlockType, SheetPackingArea area,
        bool newArea, ArrangeLayout layout, Dictionary<string, LayoutRect> current, List<ViewLink> chosenViews,
        List<NotesLink> chosenNotes, Dictionary<string, IList<ElementId>> chosenTables,
        Dictionary<string, string> tableNames, Dictionary<ElementId, Viewport> viewportOf,
        Func<int, string> pageNumbers, HostResult result, FailureCapture failures,
        string? newSheetName = null, LinkService? service = null)
    {
        service ??= new LinkService(Doc);
        var textTypes = new TextTypes(Doc);
        var lineStyles = new LineStyles(Doc);
        using (var tx = new Transaction(Doc, "Schedule Link: Arrange"))
        {
            ScheduleLink.Revit.Drawing.Transactions.Quiet(tx, failures);
            tx.Start();
            // A newly drawn area is kept on the title block type for later runs.
            if (newArea && titleBlockType is not null) ArrangeAreaStorage.Write(titleBlockType, area);

            // What the arrangement leaves out comes off the sheet.
            var leftOut = new List<string>();
            foreach (var id in layout.LeftOut)
            {
                if (_tableLinks.TryGetValue(id, out var stored))
                {
                    // A table that cannot be taken off aborts the whole transaction, so no
                    // half-cleared sheet is left behind.
                    if (!service.TakeOff(stored, result))
                        throw new InvalidOperationException($"{stored.Name} could not be taken off the sheet.");
                    leftOut.Add(stored.Name);
                    continue;
                }

                // Only viewports on this sheet are deleted for left-out ids; notes and views
                // elsewhere are kept.
                if (!id.StartsWith(ViewPrefix, StringComparison.Ordinal)) continue;
                if (!viewportOf.TryGetValue(ViewIdOf(id), out var viewport)) continue;
                if (!viewport.IsValidObject || viewport.SheetId != sheet.Id) continue;
                leftOut.Add(NameOf(id, chosenViews, chosenNotes, tableNames));
                Doc.Delete(viewport.Id);
                // Removing the entry keeps later steps from touching the deleted viewport.
                viewportOf.Remove(ViewIdOf(id));
            }
            if (leftOut.Count > 0) result.Note(ArrangeTexts.TakenOffNote(leftOut));

            ElementId? newTitleTypeId = null;

            foreach (var placement in layout.Pages[0].Placements)
            {
                // An unplaced table is drawn only if its workbook reading was kept; otherwise it
                // falls through to MoveTo.
                if (_unplaced.TryGetValue(placement.Id, out var onSheet)
                    && _prepared.TryGetValue(placement.Id, out var prepared))
                {
                    service.DrawPrepared(onSheet.Holder, onSheet.LinkId, prepared, sheet,
                        frame.TopLeftFeet(placement.Bounds), textTypes, lineStyles, result);
                    continue;
                }

                if (placement.Id.StartsWith(ViewPrefix, StringComparison.Ordinal)
                    && !viewportOf.ContainsKey(ViewIdOf(placement.Id)))
                {
                    // Placed straight at the grid origin, the same way the
                    // measuring viewport was, then moved to its target.
                    var fresh = Viewport.Create(Doc, sheet.Id, ViewIdOf(placement.Id),
                        new XYZ(frame.OriginX, frame.OriginY, 0));
                    newTitleTypeId ??= SheetPlacement.NoTitleTypeId(Doc, fresh) ?? ElementId.InvalidElementId;
                    if (newTitleTypeId != ElementId.InvalidElementId) fresh.ChangeTypeId(newTitleTypeId);
                    viewportOf[ViewIdOf(placement.Id)] = fresh;
                    // Regenerating before reading the outline gives the size the viewport has
                    // after its type change.
                    Doc.Regenerate();
                    var outline = fresh.GetBoxOutline();
                    MoveViewport(fresh, frame.ToArrange(outline.MinimumPoint.X, outline.MinimumPoint.Y,
                            outline.MaximumPoint.X, outline.MaximumPoint.Y), placement.Bounds, frame);
                    continue;
                }

                MoveTo(sheet, frame, placement.Id, current[placement.Id], placement.Bounds,
                    viewportOf, chosenTables);
            }

            // A failed commit throws, so the caller rolls back the whole group.
            Commit(tx);
            result.Succeeded += layout.Pages[0].Placements.Count;
        }

        // Counts for the note each new sheet gets.
        var arranged = layout.Pages[0].Placements.Count;
        // Only pages that hold anything count as later pages.
        var pagesAfter = layout.Pages.Skip(1).Count(p => p.Placements.Count > 0);
        // Whether anything came off the sheet being arranged.
        var createdForThisArea = false;

        // One transaction per new sheet, all inside the caller's group, so the
        // whole run stays a single undo.
        foreach (var page in layout.Pages.Skip(1))
        {
            if (page.Placements.Count == 0) continue;

            // Without a title block there is nothing to make a new sheet from.
            if (titleBlockType is null) continue;

            using var newSheetTx = new Transaction(Doc, "Schedule Link: Arrange on a new sheet");
            ScheduleLink.Revit.Drawing.Transactions.Quiet(newSheetTx, failures);
            newSheetTx.Start();
            var newSheet = ViewSheet.Create(Doc, titleBlockType!.Id);
            // SheetNumber is set before Name; the number comes from pageNumbers, so it repeats no
            // sheet number in the model.
            newSheet.SheetNumber = pageNumbers(page.Index); ((Element)newSheet).Name = newSheetName ?? sheet.Name;
            // The editable parameters follow the sheet the tables came off.
            CopySheetParameters(sheet, newSheet, result);
            // Regenerating after creation gives the new title block its place, so the frame is
            // built from its real position.
            Doc.Regenerate();
            var newFrame = Frame(newSheet, TitleBlock(newSheet));
            // The first moved viewport's type is used for the rest on this sheet.
            ElementId? laterTitleTypeId = null;
            var placed = 0;
            foreach (var placement in page.Placements)
            {
                if (_unplaced.TryGetValue(placement.Id, out var unplacedView)
                    && _prepared.TryGetValue(placement.Id, out var prepared))
                {
                    service.DrawPrepared(unplacedView.Holder, unplacedView.LinkId, prepared, newSheet,
                        newFrame.TopLeftFeet(placement.Bounds), textTypes, lineStyles, result);
                    placed++;
                    continue;
                }

                // A linked table already on a sheet is taken off there and drawn
                // again from the reading taken in this run.
                if (_tableLinks.TryGetValue(placement.Id, out var tableView))
                {
                    if (_prepared.TryGetValue(placement.Id, out var redrawn)
                        && tableView.Holder is DataStorage stored
                        && service.TakeOff(tableView, result))
                    {
                        service.DrawPrepared(stored, tableView.LinkId, redrawn, newSheet,
                            newFrame.TopLeftFeet(placement.Bounds), textTypes, lineStyles, result);
                        result.Note(ArrangeTexts.RedrawnFromWorkbook(tableView.Name, newSheet.SheetNumber,
                            Math.Abs(redrawn.Plan.Width - placement.Bounds.Width) > 0.0625
                            || Math.Abs(redrawn.Plan.Height - placement.Bounds.Height) > 0.0625));
                        if (tableView.Sheet?.Id == sheet.Id) createdForThisArea = true;
                        placed++;
                        continue;
                    }

                    // Any failure to move a table aborts the new sheet's transaction and with it
                    // the group.
                    throw new InvalidOperationException(tableView.Name + " could not be moved to the new sheet.");
                }

                // Only views can move to a new sheet; Word notes are reported instead.
                if (!placement.Id.StartsWith(ViewPrefix, StringComparison.Ordinal))
                {
                    result.Problem(NameOf(placement.Id, chosenViews, chosenNotes, tableNames)
                        + ": did not fit; Word notes stay on their sheet.");
                    continue;
                }

                var viewId = ViewIdOf(placement.Id);
                if (viewportOf.TryGetValue(viewId, out var vp) && vp.IsValidObject)
                {
                    if (vp.SheetId == sheet.Id) createdForThisArea = true;
                    // The type is read before the viewport is deleted, which is the only point
                    // where it is still readable.
                    laterTitleTypeId ??= vp.GetTypeId();
                    Doc.Delete(vp.Id);
                }

                var fresh = Viewport.Create(Doc, newSheet.Id, viewId,
                    new XYZ(newFrame.OriginX, newFrame.OriginY, 0));
                if (laterTitleTypeId is not null && laterTitleTypeId != ElementId.InvalidElementId)
                    fresh.ChangeTypeId(laterTitleTypeId);
                viewportOf[viewId] = fresh;
                Doc.Regenerate();
                var freshOutline = fresh.GetBoxOutline();
                MoveViewport(fresh, newFrame.ToArrange(freshOutline.MinimumPoint.X, freshOutline.MinimumPoint.Y,
                    freshOutline.MaximumPoint.X, freshOutline.MaximumPoint.Y), placement.Bounds, newFrame);
                placed++;
            }

            Commit(newSheetTx);
            result.Succeeded += placed;
            // True only when nothing stayed on the first sheet and everything fitted on one new
            // sheet.
            var oneThisSize = arranged == 0 && pagesAfter == 1 && placed == page.Placements.Count;
            result.Note(ArrangeTexts.ContinuedNote(newSheet.SheetNumber, placed, oneThisSize, sheet.SheetNumber, !createdForThisArea, "sheet"));
            // Only sheets that received something are reported as new sheets.
            if (placed > 0) _newSheets.Add((newSheet.Id, newSheet.SheetNumber));
        }

        foreach (var id in layout.TooLarge)
            result.Problem(NameOf(id, chosenViews, chosenNotes, tableNames) + ": larger than the arrange area; "
                + (WasOnSheet(id, viewportOf) ? "not moved." : "not placed."));
        foreach (var id in layout.NotPlaced)
            result.Problem(NameOf(id, chosenViews, chosenNotes, tableNames) + ": did not fit; "
                + (WasOnSheet(id, viewportOf) ? "left where it was." : "not placed."));
    }

    // Whether an item sat on a sheet before the run: unplaced tables did not,
    // views only when they have a viewport.
    private static bool WasOnSheet(string id, Dictionary<ElementId, Viewport> viewportOf) =>
        !id.StartsWith(UnplacedPrefix, StringComparison.Ordinal)
        && (!id.StartsWith(ViewPrefix, StringComparison.Ordinal) || viewportOf.ContainsKey(ViewIdOf(id)));

    private static void Commit(Transaction tx)
    {
        if (tx.Commit() != TransactionStatus.Committed)
            throw new StepNotCommittedException();
    }

    // The area dragged on the sheet, then any keep-out areas dragged inside it.
    private SheetPackingArea? DragArea(SheetFrame frame)
    {
        using var guide = PickGuide.Show(_owner, "Arrange on Sheet", ArrangeSteps.Steps, "Esc cancels with no changes.");
        LayoutRect outer;
        try
        {
            var box = _uidoc.Selection.PickBox(PickBoxStyle.Enclosing, "Drag the area the tables may use (Esc to cancel)");
            outer = frame.ToArrange(box.Min.X, box.Min.Y, box.Max.X, box.Max.Y);
        }
        catch (Autodesk.Revit.Exceptions.OperationCanceledException)
        {
            return null;
        }
        // A box with no area ends the pick as if cancelled.
        if (outer.Width <= 0 || outer.Height <= 0) return null;

        var keepOuts = new List<LayoutRect>();
        while (true)
        {
            guide.Step(keepOuts.Count == 0 ? 1 : 2);
            var dialog = new ThemedTaskDialog(PopupTexts.KeepOuts(keepOuts.Count)) { AllowCancellation = true };
            dialog.AddCommandLink(TaskDialogCommandLinkId.CommandLink1, "Drag a keep-out area", null);
            dialog.AddCommandLink(TaskDialogCommandLinkId.CommandLink2, "Check the arrangement (Enter)", null);
            dialog.DefaultButton = TaskDialogResult.CommandLink2;
            var choice = dialog.Show();
            if (choice == TaskDialogResult.CommandLink2) break;
            if (choice != TaskDialogResult.CommandLink1) return null;

            guide.Step(1);
            try
            {
                var box = _uidoc.Selection.PickBox(PickBoxStyle.Enclosing, "Drag a keep-out area (Esc to cancel)");
                var keepOut = frame.ToArrange(box.Min.X, box.Min.Y, box.Max.X, box.Max.Y);
                // A keep-out with no area is dropped and the user is asked again.
                if (keepOut.Width > 0 && keepOut.Height > 0) keepOuts.Add(keepOut);
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                return null;
            }
        }
        guide.Step(3);
        return new SheetPackingArea(outer, keepOuts);
    }

    // Links the files dropped on a window, and answers the ids of what was linked.
    private List<string> LinkDropped(IReadOnlyList<string> files, HostResult result)
    {
        var ids = new List<string>();
        var settings = UserSettings.Load();
        StyleCatalog.Current = new StyleCatalog(false, LineStyles.OfferedNames(Doc), LineStyles.Names(Doc));
        var requests = new List<LinkRequest>();
        if (files.Count == 1)
        {
            var window = new LinkWindow(_owner, settings, false, files[0], null, false,
                DrawOnChoice.For(true, settings.DrawOnSheet), null, false, null);
            if (window.ShowDialog() != true || window.Request is null) return ids;
            requests.Add(window.Request);
        }
        else
        {
            var window = new LinkMultipleWindow(_owner, settings, false,
                DrawOnChoice.For(true, settings.DrawOnSheet), files, false, null);
            if (window.ShowDialog() != true || window.Request is null) return ids;
            foreach (var skipped in window.Skipped) result.Problem(skipped);
            requests.AddRange(window.Request.Items);
        }

        ids.AddRange(LinkRequests(requests, result, out var names));
        if (names.Count > 0) result.Note(ArrangeTexts.LinkedForArrange(names));
        return ids;
    }

    // For a link check: the area inside the title block, when there is one.
    private static SheetPackingArea? LinkArea(ViewSheet sheet, SheetFrame frame, FamilyInstance? titleBlock)
    {
        var box = titleBlock?.get_BoundingBox(sheet);
        if (box is null) return null;
        return LinkCheckArea.Inside(frame.ToArrange(box.Min.X, box.Min.Y, box.Max.X, box.Max.Y), null);
    }

    // Links each request: tables drawn on the sheet are stored unplaced, the
    // rest become drafting views in one undo. Answers the arrange ids and,
    // through names, what each one is called.
    private List<string> LinkRequests(IReadOnlyList<LinkRequest> requestList, HostResult result, out List<string> names)
    {
        var ids = new List<string>();
        var requests = requestList.ToList();
        names = new List<string>();
        var linkedNames = names;
        // A split schedule asked to be drawn on the sheet is linked in drafting views instead, so
        // its parts stay together.
        foreach (var split in requests.Where(r => r.DrawOnSheet && r.Options.Split.IsActive))
            result.Note(Path.GetFileName(split.Path) + ": a split schedule is linked in drafting views here, so its parts stay together.");
        var onSheet = requests.Where(r => r.DrawOnSheet && !r.Options.Split.IsActive).ToList();
        requests = requests.Where(r => !r.DrawOnSheet || r.Options.Split.IsActive).ToList();

        using (WaitCursor.Show())
        {
            foreach (var request in onSheet)
            {
                // A request may yield several holders; each becomes its own arrange id.
                foreach (var holder in new LinkService(Doc).LinkUnplaced(request, result))
                {
                    ids.Add(UnplacedPrefix + holder.Id);
                    linkedNames.Add(LinkStorage.ReadUnplaced(holder)?.Name ?? Path.GetFileName(request.Path));
                }
            }
        }

        using (WaitCursor.Show())
        {
            if (requests.Count > 0)
            {
                // All drafting-view links from the dropped files go into one undo step.
                ScheduleLink.Revit.Drawing.Transactions.OneUndo(Doc, "Schedule Link: Link the dropped files", true, () =>
                {
                    var service = new LinkService(Doc);
                    foreach (var request in requests)
                    {
                        var view = service.Link(request, result);
                        if (view is null) continue;
                        ids.Add(ViewPrefix + view.Id);
                        linkedNames.Add(view.Name);
                    }
                    return ids.Count;
                });
            }
        }
        return ids;
    }

    private static HostResult Merged(HostResult linked, HostResult? arranged)
    {
        if (arranged is not null) linked.Merge(arranged);
        return linked;
    }

    // The area and its keep-outs clicked corner by corner. The sides drawn while
    // clicking only guide the eye; they are rolled back at the end.
    private SheetPackingArea? CornersArea(ViewSheet sheet, SheetFrame frame)
    {
        using var guide = PickGuide.Show(_owner, "Arrange on Sheet", ArrangeSteps.CornerSteps(false), ArrangeSteps.CornerHint(false));
        // The guide sides are drawn inside this group and always rolled back, so clicking corners
        // leaves no trace in the model.
        using var outline = new TransactionGroup(Doc, "Schedule Link: area outline");
        outline.Start();
        try
        {
            IReadOnlyList<ShapePoint>? shape;
            do
            {
                shape = ClickShape(sheet, frame, "Click the first corner of the area the tables may use (Esc to cancel)");
            } while (shape is not null && shape.Count == 0);
            if (shape is null) return null;

            var keepOuts = new List<IReadOnlyList<ShapePoint>>();
            while (true)
            {
                guide.Step(keepOuts.Count == 0 ? 1 : 2);
                var dialog = new ThemedTaskDialog(PopupTexts.KeepOuts(keepOuts.Count)) { AllowCancellation = true };
                dialog.AddCommandLink(TaskDialogCommandLinkId.CommandLink1, "Click the corners of a keep-out area", null);
                dialog.AddCommandLink(TaskDialogCommandLinkId.CommandLink2, "Check the arrangement (Enter)", null);
                dialog.DefaultButton = TaskDialogResult.CommandLink2;
                var choice = dialog.Show();
                if (choice == TaskDialogResult.CommandLink2) break;
                if (choice != TaskDialogResult.CommandLink1) return null;

                guide.Step(1);
                var keepOut = ClickShape(sheet, frame, "Click the first corner of a keep-out area (Esc to cancel)");
                if (keepOut is null) return null;
                if (keepOut.Count != 0) keepOuts.Add(keepOut);
            }
            guide.Step(3);
            return SheetPackingArea.FromShapes(shape, null, keepOuts);
        }
        finally
        {
            if (outline.HasStarted() && !outline.HasEnded()) outline.RollBack();
        }
    }

    // One shape clicked corner by corner until the first corner is clicked again.
    // Answers null when cancelled and an empty list when the shape has no area.
    private IReadOnlyList<ShapePoint>? ClickShape(ViewSheet sheet, SheetFrame frame, string firstPrompt)
    {
        var points = new List<ShapePoint>();
        try
        {
            var first = _uidoc.Selection.PickPoint(firstPrompt);
            points.Add(frame.ToArrangePoint(first.X, first.Y));
            while (true)
            {
                var prompt = points.Count < 3
                    ? "Click the next corner (Esc to cancel)"
                    : "Click the next corner, or the first corner again to close it (Esc to cancel)";
                var clicked = _uidoc.Selection.PickPoint(prompt);
                var point = frame.ToArrangePoint(clicked.X, clicked.Y);
                // Clicking within 0.125 of the first corner closes the shape instead of adding a
                // corner.
                if (AreaShape.ClosesAt(points, point, 0.125)) break;
                // Each new corner is squared to the previous side before it is drawn and kept.
                var corner = AreaShape.Ortho(points, point, false);
                DrawSide(sheet, frame, points[points.Count - 1], corner);
                points.Add(corner);
            }
        }
        catch (Autodesk.Revit.Exceptions.OperationCanceledException)
        {
            return null;
        }

        var shape = AreaShape.Close(points);
        if (AreaShape.IsValid(shape)) return shape;
        ThemedTaskDialog.Show(new PopupMessage(PopupKind.Warning, "That shape has no area",
            "Click at least three corners that are not in one line."));
        // An empty list, unlike null, tells the caller to let the user try again.
        return Array.Empty<ShapePoint>();
    }

    // One side of a clicked shape, drawn on the sheet so the user sees it grow.
    // It is drawn inside CornersArea's group, which always rolls it back.
    private void DrawSide(ViewSheet sheet, SheetFrame frame, ShapePoint from, ShapePoint to)
    {
        var (fromX, fromY) = frame.ToFeet(from);
        var (toX, toY) = frame.ToFeet(to);
        var start = new XYZ(fromX, fromY, 0);
        var end = new XYZ(toX, toY, 0);
        if (start.DistanceTo(end) < Doc.Application.ShortCurveTolerance) return;

        using var tx = new Transaction(Doc, "Schedule Link: area outline");
        ScheduleLink.Revit.Drawing.Transactions.Quiet(tx);
        try
        {
            tx.Start();
            Doc.Create.NewDetailCurve(sheet, Line.CreateBound(start, end));
            tx.Commit();
        }
        catch (Exception ex) when (LinkService.IsRevitProblem(ex))
        {
            // A side that cannot be drawn only loses the guide; the clicks still count.
            if (tx.HasStarted() && !tx.HasEnded()) tx.RollBack();
            Log.Warn("Arrange area outline: " + ex.Message);
        }
    }
}
