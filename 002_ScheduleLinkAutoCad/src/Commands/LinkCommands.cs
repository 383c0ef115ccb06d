/*
 * Implements the AutoCAD commands that link Word and Excel sources into the drawing as blocks,
 * reload those blocks, and manage them. Each linking command builds a LinkService on the active
 * document and asks it for units first; when that gives null it stops and reports. It then links
 * each request and collects notes and problems in one HostResult, which context.Notice shows at
 * the end. Sheet placement goes through Pick and then PickWithGuide, which read TILEMODE and
 * CVPORT, ask for a scale where needed and then for a point, and return it in world coordinates.
 * The forms read the shared StyleCatalog.Current, so it is set before any form is shown.
 * LinkSchedules calls itself again when the user backs up from the check, and Manage can hand off
 * to GoTo, which switches layout and queues a zoom.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using ScheduleLink.AutoCad.Drawing;
using ScheduleLink.AutoCad.Linking;
using ScheduleLink.AutoCad.Logic;
using ScheduleLink.AutoCad.Storage;
using ScheduleLink.Core.Links;
using ScheduleLink.Ui.Hosting;
using ScheduleLink.Ui.Links;
using ScheduleLink.Ui.Settings;
using ScheduleLink.Ui.Windows;

namespace ScheduleLink.AutoCad.Commands
{
    /// <summary>The link commands: link schedules, link one, link several, reload the ones that
    /// need it, reload them all, and manage them.</summary>
    public static class LinkCommands
    {
        /// <summary>The catalogue of named base styles the form offers, from this drawing's
        /// layers.</summary>
        private static StyleCatalog LayerCatalog(CommandContext context) => LayerCatalog(context.Document);

        /// <summary>Walks every layer once; an empty list when the layers cannot be read.</summary>
        internal static StyleCatalog LayerCatalog(Document document)
        {
            // Any AutoCAD exception while reading layers is logged and gives an empty catalogue,
            // so the form still opens without named styles.
            try
            {
                // The transaction only reads layer names and is never committed, so the drawing is
                // left unchanged.
                using (OpenCloseTransaction tr = document.Database.TransactionManager.StartOpenCloseTransaction())
                    return new StyleCatalog(true, LineLayers.Names(tr, document.Database));
            }
            catch (Autodesk.AutoCAD.Runtime.Exception ex)
            {
                ScheduleLink.Ui.Diagnostics.Log.Error("Listing layers", ex);
                return new StyleCatalog(true, new string[0]);
            }
        }

        /// <summary>Link a Word document, an Excel region, or a saved table or range to this
        /// drawing.</summary>
        public static void LinkSchedules(CommandContext context)
        {
            // Null start and before give a fresh form with nothing carried over from an earlier
            // pass.
            LinkSchedules(context, null, null);
        }

        /// <summary>One pass at linking: the form, optionally already holding what an earlier pass
        /// chose, and whether the pass that built it is the one this one backs up from.</summary>
        private static void LinkSchedules(CommandContext context, IReadOnlyList<string> start, LinkSchedulesRequest before)
        {
            // Done once here rather than wherever a path text-box happens to take focus.
            StyleCatalog.Current = LayerCatalog(context);
            // TILEMODE 0 means a layout is current, so the link is made on a sheet.
            bool onSheet = CommandContext.IntVariable("TILEMODE") == 0;
            // The delegate opens each window modally in AutoCAD and counts only a true dialog
            // result as accepted; a null request means the user left the flow.
            var request = LinkSchedulesFlow.Show(
                context.Owner, UserSettings.Load(), onSheet, false,
                w => Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowModalWindow(context.Owner, w, false) == true,
                start, before);
            if (request == null) return;
            // Notes the form skipped become problems in the same result, so they appear in the
            // final notice alongside any link failures.
            ScheduleLink.Ui.Hosting.HostResult skipped = new ScheduleLink.Ui.Hosting.HostResult();
            foreach (string note in request.Skipped) skipped.Problem(note);
            LinkService service = new LinkService(context.Document);
            // Null units means nothing can be linked; the notice then shows only the problems
            // gathered so far.
            var units = service.Units(skipped);
            if (units == null) { context.Notice(skipped, "Linked"); return; }
            List<LinkedBlock> linked = new List<LinkedBlock>();
            using (WaitCursor.Show())
                foreach (LinkRequest item in request.Items)
                {
                    // A null placement links each block without inserting it; a failed link
                    // returns null, records its reason in skipped and is left out of the list.
                    LinkedBlock block = service.Link(item, units, null, skipped);
                    if (block != null) linked.Add(block);
                }
            // With nothing linked, or with no sheet check asked for, the result is reported at
            // once and the linked blocks are kept unplaced.
            if (linked.Count == 0 || !request.CheckOnSheet)
            {
                if (linked.Count > 0)
                    skipped.Note(PlacementText.NotPlacedInAutoCad(linked.Select(b => b.Name).ToList()));
                context.Notice(skipped, "Linked"); return;
            }
            LinkCheckOutcome outcome = LinkCheckOutcome.Cancelled;
            try
            {
                // A block with several ids adds all of them, and one with none adds its single
                // BlockId; for example, blocks with three ids and zero ids give four ids in all.
                List<ObjectId> blocks = linked.SelectMany(b => b.AllBlockIds.Count > 0
                    ? (IEnumerable<ObjectId>)b.AllBlockIds : new[] { b.BlockId }).ToList();
                // Every outcome but Linked discards what this pass linked, so a cancelled check or a
                // back-up leaves nothing behind; the finally block also discards them when the
                // check throws, because outcome is still Cancelled then.
                outcome = new ArrangeService(context.Document, context.Owner)
                    .RunLinkCheck(blocks, CommandContext.IntVariable, skipped);
            }
            finally { if (outcome != LinkCheckOutcome.Linked) service.Discard(linked); }
            // Linked is the only outcome that keeps the blocks, so the notice is shown only here.
            if (outcome == LinkCheckOutcome.Linked) { context.Notice(skipped, "Linked"); return; }
            // Backing up reopens the form with the earlier paths and request; the blocks from this
            // pass were already discarded in finally, and each back-up adds one level of
            // recursion.
            if (outcome == LinkCheckOutcome.Back) { LinkSchedules(context, request.Paths, request); return; }
            // Cancel shows no notice, so the problems are written to the command line one by one.
            context.Say("Link Schedules cancelled; nothing was linked or placed.");
            foreach (string problem in skipped.Problems) context.Say(problem);
        }

        /// <summary>Link a Word document or an Excel region to this drawing (one at a time).</summary>
        public static void Link(CommandContext context)
        {
            // Done once here rather than wherever a path text-box happens to take focus.
            StyleCatalog.Current = LayerCatalog(context);
            var owner = context.Owner;
            var window = new LinkWindow(owner, UserSettings.Load(), true);
            // Closing the window without accepting, or accepting with no request built, ends the
            // command before anything is read or linked.
            if (Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowModalWindow(context.Owner, window, false) != true || window.Request == null) return;
            LinkRequest request = window.Request;
            ScheduleLink.Ui.Hosting.HostResult result = new ScheduleLink.Ui.Hosting.HostResult();
            LinkService service = new LinkService(context.Document);
            var units = service.Units(result);
            if (units == null) { context.Notice(result, "Linked"); return; }
            // The point is asked only when the request wants sheet placement; a skipped pick gives
            // null, and the block is then linked without being placed.
            Placement sheet = request.PlaceOnSheet ? Pick(context, "top-left corner of the schedule") : null;
            LinkedBlock block;
            using (WaitCursor.Show()) block = service.Link(request, units, sheet, result);
            // The three branches separate a block that was placed, one that was meant to be placed
            // but was not, and one that was never meant to be placed.
            if (block != null && request.PlaceOnSheet && block.Placed) PlacedNote(result, new[] { block.Name });
            else if (block != null && request.PlaceOnSheet) result.Note(PlacementText.SkippedInAutoCad(new[] { block.Name }));
            else if (block != null) result.Note(PlacementText.NotPlacedInAutoCad(new[] { block.Name }));
            context.Notice(result, "Linked");
        }

        /// <summary>Link any number of Word documents and Excel regions at once.</summary>
        public static void LinkMultiple(CommandContext context)
        {
            var owner = context.Owner;
            var window = new LinkMultipleWindow(owner, UserSettings.Load(), true);
            // As in Link, the command stops when the window is not accepted or holds no request.
            if (Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowModalWindow(context.Owner, window, false) != true || window.Request == null) return;
            LinkMultipleRequest request = window.Request;
            ScheduleLink.Ui.Hosting.HostResult result = new ScheduleLink.Ui.Hosting.HostResult();
            // Entries the window skipped start the result as problems, so they are reported even
            // when every link succeeds.
            foreach (string note in window.Skipped) result.Problem(note);
            LinkService service = new LinkService(context.Document);
            var units = service.Units(result);
            // Nothing below could run without them.
            if (units == null) { context.Notice(result, "Linked"); return; }
            // The user picks only once; every later schedule is stacked below this first point.
            Placement first = request.PlaceOnSheet ? Pick(context, "top-left corner of the first schedule") : null;
            // Running total, in inches, of the heights of the schedules placed so far plus one gap
            // after each.
            double stacked = 0;
            List<string> off = new List<string>(), declined = new List<string>(), done = new List<string>();
            using (WaitCursor.Show())
            {
                foreach (LinkRequest item in request.Items)
                {
                    Placement sheet = null;
                    if (first != null)
                        sheet = new Placement(first.SpaceId, first.Down(stacked * units.UnitsPerInch * first.Scale), first.XAxis, first.YAxis, first.Normal, first.Scale);
                    LinkedBlock block = service.Link(item, units, sheet, result);
                    // A failed link adds nothing to stacked, so the next schedule takes its place.
                    if (block == null) continue;
                    // Height and gap are added whether or not the block was placed, so its space
                    // stays reserved below the point.
                    if (sheet != null) { stacked += block.HeightInches + request.GapInches; if (block.Placed) done.Add(block.Name); }
                    else if (request.PlaceOnSheet) off.Add(block.Name);
                    else declined.Add(block.Name);
                }
                // Each name list gets one combined note instead of one note per block.
                if (done.Count > 0) PlacedNote(result, done);
                if (declined.Count > 0) result.Note(PlacementText.NotPlacedInAutoCad(declined));
                if (off.Count > 0) result.Note(PlacementText.SkippedInAutoCad(off));
                // The notice is shown while the wait cursor is still up, because it is inside the
                // using block.
                context.Notice(result, "Linked");
            }
        }

        /// <summary>Says where the placed schedules landed.</summary>
        private static void PlacedNote(ScheduleLink.Ui.Hosting.HostResult result, IReadOnlyList<string> blockNames)
        {
            // If the current layout cannot be read, a null layout is passed to both message
            // builders.
            string layout = null;
            try { layout = LayoutManager.Current.CurrentLayout; }
            catch (Autodesk.AutoCAD.Runtime.Exception) { }
            result.Where = LinkMessages.WhereOn(layout);
            result.Note(LinkMessages.PlacedAt(blockNames, layout));
        }

        /// <summary>Reload links whose content has changed and say which.</summary>
        public static void Reload(CommandContext context)
        {
            LinkService service = new LinkService(context.Document);
            List<BlockLink> links = service.ReadAll();
            // With no links at all, the command returns before any selection prompt.
            if (links.Count == 0) { context.Say("This drawing has no linked schedules or Word notes."); return; }
            // SelectedBlocks gives null when the user chose nothing, which means every changed
            // link is reloaded; cancelled means Esc, and the command then does nothing.
            List<ObjectId> picked = SelectedBlocks(context, out bool cancelled);
            if (cancelled) return;
            List<BlockLink> targets;
            if (picked != null)
            {
                // Each link must have its own BlockId, because ToDictionary throws on a repeated
                // key.
                Dictionary<ObjectId, BlockLink> byBlock = links.ToDictionary(l => l.BlockId);
                // Keeps only the picked definitions that are links, once each, in the order they
                // were picked.
                targets = picked.Where(byBlock.ContainsKey).Distinct().Select(id => byBlock[id]).ToList();
                if (targets.Count == 0)
                { context.Say("None of the selected objects is a linked schedule. Press Enter at the prompt to reload every changed schedule."); return; }
            }
            else
            {
                var checker = new LinkStatusChecker(null);
                // Every link is checked against the drawing's path, and the result is kept beside
                // its link so it can be filtered twice.
                var checks = links.Select(l => (Link: l,
                    Check: checker.FullCheck(l.ToRecord(), service.DocPath))).ToList();
                // Only links whose state is Changed are reloaded; missing or failed ones are
                // counted but never reloaded.
                targets = checks.Where(c => c.Check.State == LinkState.Changed)
                    .Select(c => c.Link).ToList();
                int missing = checks.Count(c => c.Check.State == LinkState.NotFound
                    || c.Check.State == LinkState.Error);
                if (missing > 0)
                    context.Say($"{missing} linked file{(missing == 1 ? " is" : "s are")} missing; see SCHEDMANAGE.");
                if (targets.Count == 0) { context.Say("Every linked schedule is up to date."); return; }
            }
            HostResult result; using (WaitCursor.Show()) result = service.Reload(targets);
            // The two nouns let the notice say "link" or "links" to match the count.
            context.Notice(result, "Reloaded", "link", "links");
        }

        /// <summary>Reload every linked schedule, changed or not.</summary>
        public static void ReloadAll(CommandContext context)
        {
            LinkService service = new LinkService(context.Document);
            List<BlockLink> links = service.ReadAll();
            if (links.Count == 0) { context.Say("This drawing has no linked schedules or Word notes."); return; }
            // Unlike Reload, this skips both the selection and the status check and reloads every
            // link.
            HostResult result; using (WaitCursor.Show()) result = service.Reload(links);
            context.Notice(result, "Reloaded", "link", "links");
        }

        /// <summary>The selection the user made before launching the command, if any; otherwise an
        /// empty list.</summary>
        internal static List<ObjectId> PickFirst(Editor ed)
        {
            PromptSelectionResult sel = ed.SelectImplied();
            // A failed or empty pickfirst gives an empty list rather than null, so callers can
            // count it without a check.
            if (sel.Status != PromptStatus.OK || sel.Value == null || sel.Value.Count == 0) return new List<ObjectId>();
            List<ObjectId> ids = sel.Value.GetObjectIds().ToList();
            // The implied selection is cleared once read, so later prompts do not reuse it.
            ed.SetImpliedSelection(new ObjectId[0]);
            return ids;
        }

        /// <summary>Which of the picked objects are links this drawing recognises, named by their
        /// link identifiers.</summary>
        internal static List<string> PickedLinkIds(Document doc, IReadOnlyCollection<ObjectId> picked)
        {
            List<string> identified = new List<string>();
            // With nothing picked, the links are not read at all.
            if (picked.Count == 0) return identified;
            // Maps each link's block definition to its link id.
            var byBlock = new LinkService(doc).ReadAll().ToDictionary(l => l.BlockId, l => l.Id);
            using (OpenCloseTransaction tr = doc.Database.TransactionManager.StartOpenCloseTransaction())
            {
                foreach (ObjectId id in picked)
                {
                    // Only block references count, matched on their BlockTableRecord;
                    // SelectedBlocks uses the dynamic definition here instead.
                    if (tr.GetObject(id, OpenMode.ForRead) is BlockReference reference && byBlock.TryGetValue(reference.BlockTableRecord, out string link))
                        identified.Add(link);
                }
            }
            // Several inserts of one link give its id once.
            return identified.Distinct().ToList();
        }

        /// <summary>See what links are in this drawing and modify any of them.</summary>
        public static void Manage(CommandContext context)
        {
            // The pickfirst selection is read before the window opens, so the links the user had
            // selected are passed to it.
            List<string> opened = PickedLinkIds(context.Document, PickFirst(context.Editor));
            var host = new AutoCadLinkHost(context.Document);
            StyleCatalog.Current = LayerCatalog(context);
            var window = new ManageLinksWindow(host, UserSettings.Load(), opened);
            Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowModalWindow(context.Owner, window, false);
            // The window sets GoToLinkId only when the user asks to go to a link; otherwise the
            // command ends when the window closes.
            if (window.GoToLinkId == null) return;
            BlockLink link = host.LinkOf(window.GoToLinkId);
            // A link id that no longer resolves to a link is ignored.
            if (link != null) GoTo(context, link);
        }

        /// <summary>Switches to paper space where that is wanted, shows the guide, then asks for the
        /// scale where one is needed and for the point.</summary>
        internal static Placement Pick(CommandContext context, string what)
        {
            // The switch to paper space happens before the guide is shown, so the guide names the
            // space the point will really be in.
            if (DrawingScale.ShouldSwitchToPaper(DrawingScale.Space(CommandContext.IntVariable("TILEMODE"), CommandContext.IntVariable("CVPORT"))))
            {
                context.Editor.SwitchToPaperSpace();
                context.Say("Schedule Link: switched to paper space to place the schedule on this layout, full size.");
            }
            // Space is read again because the switch above may have changed TILEMODE or CVPORT.
            PlacementSpace space = DrawingScale.Space(CommandContext.IntVariable("TILEMODE"), CommandContext.IntVariable("CVPORT"));
            // When a scale is needed the point is the second guide step, index 1, which
            // PickWithGuide moves to after the scale.
            string[] guideSteps = DrawingScale.NeedsScale(space)
                ? new[] { "Type the model space scale on the command line (Enter for the current one)", "Pick the " + what }
                : new[] { "Pick the " + what };
            // The guide is disposed as soon as the pick returns or is cancelled.
            using (PickGuide guide = PickGuide.Show(context.Owner, "Place in " + (space == PlacementSpace.Paper ? "paper space" : "model space"),
                guideSteps, "Press Esc to skip placing; it is still linked."))
                return PickWithGuide(context, what, guide, null);
        }

        /// <summary>Asks for the model space scale unless one is given or the space needs none, then
        /// for the point. Cancel returns null.</summary>
        internal static Placement PickWithGuide(CommandContext context, string what, PickGuide guide, double? fixedScale)
        {
            Editor ed = context.Editor;
            Database db = context.Database;
            PlacementSpace space = DrawingScale.Space(CommandContext.IntVariable("TILEMODE"), CommandContext.IntVariable("CVPORT"));
            double scale = 1;
            // A given scale applies only where the space needs one; otherwise scale stays 1.
            if (fixedScale.HasValue && DrawingScale.NeedsScale(space))
                scale = fixedScale.Value;
            else if (DrawingScale.NeedsScale(space))
            {
                AnnotationScale cannoscale = db.Cannoscale;
                // With no annotation scale the default is 1 and the name is empty, so the prompt
                // shows " (" followed by the formatted 1 and ")".
                double drawingScale = cannoscale == null ? 1 : DrawingScale.FromAnnotationScale(cannoscale.PaperUnits, cannoscale.DrawingUnits);
                string name = cannoscale == null ? null : cannoscale.Name;
                if (name == null) name = string.Empty;
                string current = name + " (" + DrawingScale.Format(drawingScale) + ")";
                while (true)
                {
                    // Text, so a fraction or a drawing scale can be typed.
                    PromptStringOptions options = new PromptStringOptions(LinkMessages.ScalePrompt(current)) { AllowSpaces = true };
                    PromptResult r = ed.GetString(options);
                    // Esc or any other non-OK answer abandons the whole pick and returns null.
                    if (r.Status != PromptStatus.OK) { return null; }
                    string typed = r.StringResult?.Trim() ?? string.Empty;
                    // Pressing Enter with nothing typed takes the drawing's current annotation
                    // scale.
                    if (typed.Length == 0) { scale = drawingScale; break; }
                    // Text that does not parse prints a hint and asks again; only a parsed value
                    // or a cancel ends the loop.
                    if (DrawingScale.TryParse(typed, out scale)) break;
                    ed.WriteMessage("\nThat is not a scale. Type a ratio such as 1:48 or an architectural scale such as 1/4\" = 1'-0\".");
                }
            }
            // The point is asked straight after Enter, while the guide says it comes next.
            if (DrawingScale.NeedsScale(space) && !fixedScale.HasValue) guide.Step(1);
            PromptPointOptions pointOptions = new PromptPointOptions("\nPick the " + what + ": ");
            PromptPointResult point = ed.GetPoint(pointOptions);
            if (point.Status != PromptStatus.OK) { return null; }
            // GetPoint comes back in the current UCS; the placement stays in world.
            Autodesk.AutoCAD.Geometry.Matrix3d ucs = ed.CurrentUserCoordinateSystem;
            // The UCS origin and axes are carried into world, so a rotated UCS gives a placement
            // rotated to match in the current space.
            return new Placement(db.CurrentSpaceId, point.Value.TransformBy(ucs),
                Autodesk.AutoCAD.Geometry.Vector3d.XAxis.TransformBy(ucs),
                Autodesk.AutoCAD.Geometry.Vector3d.YAxis.TransformBy(ucs),
                Autodesk.AutoCAD.Geometry.Vector3d.ZAxis.TransformBy(ucs), scale);
        }

        /// <summary>The block definitions of the inserts the user selected, beforehand or at the
        /// prompt; null when nothing was selected.</summary>
        private static List<ObjectId> SelectedBlocks(CommandContext context, out bool cancelled)
        {
            cancelled = false;
            Editor ed = context.Editor;
            SelectionFilter filter = new SelectionFilter(new[] { new TypedValue(0, "INSERT") });
            SelectionSet selected = null;
            PromptSelectionResult implied = ed.SelectImplied();
            if (implied.Status == PromptStatus.OK && implied.Value != null && implied.Value.Count > 0)
            {
                selected = implied.Value;
                // Cleared so a stale pickfirst selection does not carry into later prompts.
                ed.SetImpliedSelection(new ObjectId[0]);
            }
            else
            {
                PromptSelectionOptions options = new PromptSelectionOptions { MessageForAdding = "\nSelect linked schedules or notes to reload, or press Enter to reload every changed one: " };
                PromptSelectionResult sel;
                using (PickGuide.Show(context.Owner, "Reload", new[] { "Select linked schedules or notes, then press Enter", "Or press Enter right away to reload every changed one" }, "Press Esc to cancel."))
                    sel = ed.GetSelection(options, filter);
                // Esc alone is treated as cancelling; any other non-OK status returns null without
                // cancelling, so Reload checks every link instead.
                if (sel.Status == PromptStatus.Cancel) { cancelled = true; return null; }
                if (sel.Status != PromptStatus.OK || sel.Value == null) return null;
                selected = sel.Value;
            }
            // Inserts map to their block definitions, the dynamic one where there is one.
            List<ObjectId> blocks = new List<ObjectId>();
            using (OpenCloseTransaction tr = context.Database.TransactionManager.StartOpenCloseTransaction())
            {
                foreach (ObjectId id in selected.GetObjectIds())
                {
                    // Objects that are not block references are skipped, so a mixed pickfirst
                    // selection still works.
                    if (!(tr.GetObject(id, OpenMode.ForRead) is BlockReference reference)) continue;
                    blocks.Add(reference.IsDynamicBlock ? reference.DynamicBlockTableRecord : reference.BlockTableRecord);
                }
                // Only reads happen here, so committing changes nothing in the drawing.
                tr.Commit();
            }
            return blocks;
        }

        // ----- shared helpers -----

        private static void GoTo(CommandContext context, BlockLink link)
        {
            Database db = context.Database;
            Editor ed = context.Editor;
            string target = null;
            Extents3d? extents = null;
            // The layout is read before the transaction so each reference's layout can be compared
            // with it.
            string current = LayoutManager.Current.CurrentLayout;
            using (Autodesk.AutoCAD.DatabaseServices.Transaction tr = db.TransactionManager.StartTransaction())
            {
                BlockTableRecord definition = (BlockTableRecord)tr.GetObject(link.BlockId, OpenMode.ForRead);
                List<(string Layout, BlockReference Reference)> placed = new List<(string, BlockReference)>();
                // Only direct inserts of the definition are listed.
                foreach (ObjectId refId in definition.GetBlockReferenceIds(true, false))
                {
                    if (!(tr.GetObject(refId, OpenMode.ForRead) is BlockReference reference)) continue;
                    // References inside other blocks are skipped; only those owned by a layout's
                    // block, model or paper, can be gone to.
                    if (!(tr.GetObject(reference.OwnerId, OpenMode.ForRead) is BlockTableRecord owner) || !owner.IsLayout) continue;
                    if (!(tr.GetObject(owner.LayoutId, OpenMode.ForRead) is Layout layout)) continue;
                    placed.Add((layout.LayoutName, reference));
                }
                // The layout you are already in first, so a duplicate leaves you there.
                var hit = placed.OrderBy(c => string.Equals(c.Layout, current, StringComparison.OrdinalIgnoreCase) ? 0 : 1).FirstOrDefault();
                if (hit.Reference != null)
                {
                    target = hit.Layout;
                    // If the extents cannot be read, the layout is still switched but no zoom
                    // follows.
                    try { extents = hit.Reference.GeometricExtents; } catch (Autodesk.AutoCAD.Runtime.Exception) { extents = null; }
                }
                tr.Commit();
            }
            if (target == null) { context.Say(link.Name + " is not inserted in any layout. Insert it with INSERT."); return; }
            // The layout is set only when it differs, so going to a link on the current layout
            // does not re-activate it.
            if (!string.Equals(target, current, StringComparison.OrdinalIgnoreCase)) LayoutManager.Current.CurrentLayout = target;
            // Leave any active viewport for the sheet itself.
            if (CommandContext.IntVariable("TILEMODE") == 0 && CommandContext.IntVariable("CVPORT") != 1) ed.SwitchToPaperSpace();
            // Without extents there is nothing to zoom to, so the command stops after switching
            // layout.
            if (!extents.HasValue) return;
            // ZOOM _W is in the current UCS; the extents are world.
            Autodesk.AutoCAD.Geometry.Matrix3d toUcs = ed.CurrentUserCoordinateSystem.Inverse();
            Autodesk.AutoCAD.Geometry.Point3d min = extents.Value.MinPoint, max = extents.Value.MaxPoint;
            List<Autodesk.AutoCAD.Geometry.Point3d> corners = new[]
            {
                new Autodesk.AutoCAD.Geometry.Point3d(min.X, min.Y, min.Z), new Autodesk.AutoCAD.Geometry.Point3d(max.X, min.Y, min.Z),
                new Autodesk.AutoCAD.Geometry.Point3d(min.X, max.Y, min.Z), new Autodesk.AutoCAD.Geometry.Point3d(max.X, max.Y, min.Z)
            }.Select(p => p.TransformBy(toUcs)).ToList();
            // The four world corners are turned into a bounding box in the UCS, so a rotated UCS
            // still gives a window that covers the block.
            double left = corners.Min(p => p.X), right = corners.Max(p => p.X);
            double bottom = corners.Min(p => p.Y), top = corners.Max(p => p.Y);
            // A 5% margin on each side; for example, extents from 0 to 100 across and 0 to 40 up
            // give a window from (-5,-2) to (105,42).
            double pad = (right - left) * 0.05, padY = (top - bottom) * 0.05;
            // The zoom is queued with SendStringToExecute, so it runs only after this command has
            // returned.
            context.Document.SendStringToExecute("_.ZOOM _W " + CommandText.Point(left - pad, bottom - padY) + " " + CommandText.Point(right + pad, top + padY) + " ", true, false, false);
        }
    }
}
