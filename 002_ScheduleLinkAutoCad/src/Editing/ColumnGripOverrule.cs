/*
 * Adds column-width grips to references of schedule blocks. A block qualifies when its definition
 * name starts with "SCHD-" and it carries Excel schedule link data; each border line tagged with
 * the link's id then gives a grip at the top of that border, shown in the reference's world
 * position. Dragging such a grip does not change the block: it only stores the border's start and
 * end x, in block coordinates, as a pending drag for that drawing. When a command whose global
 * name starts with "GRIP_" ends, the pending drag becomes ready, and a one-shot Idle handler
 * checks the license, finds the link for the block and applies the new column width. State is kept
 * per database and the grip cache is cleared at the end of every command.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Exception = System.Exception;
using Log = ScheduleLink.Ui.Diagnostics.Log;
using ScheduleLink.AutoCad.Hosting;
using ScheduleLink.AutoCad.Linking;
using ScheduleLink.AutoCad.Logic;
using ScheduleLink.AutoCad.Storage;
using ScheduleLink.Ui.Hosting;
using ScheduleLink.Ui.Licensing;
using ScheduleLink.Ui.Windows;

namespace ScheduleLink.AutoCad.Editing
{
    /// <summary>
    /// Borderstreckens grepp.
    /// <para>
    /// Ett flyttat grepp ändrar inte blocket. Bredden ändras bara i slutet
    /// av ett GRIP_-kommando, och först i Idle-händelsen.
    /// </para>
    /// <para>
    /// Greppen flyttas bara i x-led.
    /// </para>
    /// </summary>
    public sealed class ColumnGripOverrule : GripOverrule
    {
        /// <summary>Slutet av ett flyttningskommando, ännu ej genomfört.</summary>
        private sealed class PendingDrag
        {
            /// <summary>
            /// Both x values are in block definition coordinates. ToX is FromX plus the x part of
            /// the drag offset, after the offset is mapped back into block space.
            /// </summary>
            public PendingDrag(ObjectId blockId, double fromX, double toX)
            {
                BlockId = blockId;
                FromX = fromX;
                ToX = toX;
            }

            public ObjectId BlockId { get; }

            public double FromX { get; }

            public double ToX { get; }
        }

        /// <summary>Greppen per block, och vad som väntar på Idle i ritningen.</summary>
        private sealed class DrawingState
        {
            /// <summary>Borderstrecken per block, en skanning per kommando.</summary>
            private readonly Dictionary<ObjectId, (ObjectId BlockId, IReadOnlyList<BorderGrip> Grips)?> _cache =
                new Dictionary<ObjectId, (ObjectId, IReadOnlyList<BorderGrip>)?>();

            /// <summary>
            /// Holds one drawing's grip cache and the drag handed from command end to Idle. A drag
            /// is Pending while its command runs and Ready once a GRIP_ command has ended.
            /// </summary>
            public DrawingState(Document document)
            {
                Document = document;
            }

            public Document Document { get; }

            public PendingDrag? Pending { get; set; }

            public PendingDrag? Ready { get; set; }

            /// <summary>
            /// Called at every command end, cancel and failure, so that the next command rescans
            /// block definitions that an edit may have changed.
            /// </summary>
            public void Forget()
            {
                _cache.Clear();
            }

            /// <summary>
            /// Läses en gång per block och kommando. Borderstrecken läses
            /// ur databasen.
            /// </summary>
            public (ObjectId BlockId, IReadOnlyList<BorderGrip> Grips)? Grips(ObjectId blockId)
            {
                // Null results are cached too, so a block that is not a schedule is read only once
                // per command.
                if (_cache.TryGetValue(blockId, out var known))
                {
                    return known;
                }

                (ObjectId BlockId, IReadOnlyList<BorderGrip> Grips)? result = null;
                using (var tr = Document.Database.TransactionManager.StartOpenCloseTransaction())
                {
                    var definition = tr.GetObject(blockId, OpenMode.ForRead) as BlockTableRecord;
                    // All three checks must pass: the name prefix, readable link data, and the
                    // Excel schedule kind. If any fails, the result stays null.
                    if (definition != null && definition.Name.StartsWith("SCHD-", System.StringComparison.OrdinalIgnoreCase)
                        && LinkStorage.TryRead(tr, definition, out var data, out _) && data.Kind == LinkKind.ExcelSchedule)
                    {
                        var borders = new List<(double X1, double Y1, double X2, double Y2)>();
                        foreach (ObjectId id in definition)
                        {
                            var line = tr.GetObject(id, OpenMode.ForRead) as Line;
                            // Only lines tagged with this link's id count as borders; other lines
                            // in the definition are ignored.
                            if (line != null && LinkStorage.IsTagged(line, data.LinkId))
                            {
                                borders.Add((
                                    line.StartPoint.X, line.StartPoint.Y,
                                    line.EndPoint.X, line.EndPoint.Y));
                            }
                        }

                        // The tolerance scales with the drawing units but never drops below 1e-06.
                        // For example, UnitsPerInch 25.4 gives 2.54e-05, while 0.5 gives 1e-06.
                        var grips = BorderGrips.Positions(borders, 1e-06 * Math.Max(1, data.UnitsPerInch));
                        // A schedule with no grip positions is stored as null, so IsApplicable
                        // rejects its references like any other block.
                        if (grips.Count > 0)
                        {
                            result = (blockId, grips);
                        }
                    }

                    tr.Commit();
                }

                _cache[blockId] = result;
                return result;
            }
        }

        /// <summary>Gripdata som bär bordstrecket ett av greppen ligger på.</summary>
        private sealed class ColumnGrip : GripData
        {
            /// <summary>
            /// Records which reference the grip was shown on, which definition it reads, and the
            /// border's x in definition coordinates.
            /// </summary>
            public ColumnGrip(ObjectId referenceId, ObjectId blockId, double borderX)
            {
                ReferenceId = referenceId;
                BlockId = blockId;
                BorderX = borderX;
            }

            public ObjectId ReferenceId { get; }

            public ObjectId BlockId { get; }

            public double BorderX { get; }
        }

        /// <summary>
        /// Keyed by database. An entry exists only between Hook and Unhook of its document.
        /// </summary>
        private readonly Dictionary<Database, DrawingState> _states =
            new Dictionary<Database, DrawingState>();

        /// <summary>
        /// _added makes Detach remove the overrule only if Attach registered it. _idleHooked stops
        /// OnIdle from being subscribed twice.
        /// </summary>
        private bool _added;
        private bool _idleHooked;

        /// <summary>
        /// The custom filter makes AutoCAD ask IsApplicable before using this overrule. Open
        /// documents are hooked now, and later ones through DocumentCreated.
        /// </summary>
        public void Attach()
        {
            SetCustomFilter();
            AddOverrule(RXObject.GetClass(typeof(BlockReference)), this, false);
            Overruling = true;
            _added = true;

            Application.DocumentManager.DocumentCreated += OnDocumentCreated;
            Application.DocumentManager.DocumentToBeDestroyed += OnDocumentToBeDestroyed;
            foreach (Document document in Application.DocumentManager)
            {
                Hook(document);
            }
        }

        public void Detach()
        {
            if (_added)
            {
                RemoveOverrule(RXObject.GetClass(typeof(BlockReference)), this);
            }

            _added = false;
            Application.DocumentManager.DocumentCreated -= OnDocumentCreated;
            Application.DocumentManager.DocumentToBeDestroyed -= OnDocumentToBeDestroyed;
            // The document list is copied first because Unhook removes entries from _states during
            // the loop.
            foreach (var document in _states.Values.Select(s => s.Document).ToList())
            {
                Unhook(document);
            }

            _states.Clear();
            if (_idleHooked)
            {
                Application.Idle -= OnIdle;
            }

            _idleHooked = false;
        }

        /// <summary>
        /// Dynamic blocks and references without a database are excluded. The Grips call reads the
        /// definition on its first use in a command and returns the cached result after that.
        /// </summary>
        public override bool IsApplicable(RXObject overruledSubject)
        {
            try
            {
                if (!(overruledSubject is BlockReference reference) || reference.Database == null || reference.IsDynamicBlock)
                {
                    return false;
                }

                return _states.TryGetValue(reference.Database, out var state)
                    && state.Grips(reference.BlockTableRecord) != null;
            }
            catch (Exception ex)
            {
                Log.Error("Grip filter", ex);
                return false;
            }
        }

        public override void GetGripPoints(
            Entity entity, GripDataCollection grips, double curViewUnitSize,
            int gripSize, Vector3d curViewDir, GetGripPointsFlags bitFlags)
        {
            // The base grips are added first, so the normal block grips stay next to the column
            // grips.
            base.GetGripPoints(entity, grips, curViewUnitSize, gripSize, curViewDir, bitFlags);
            try
            {
                if (!(entity is BlockReference reference) || reference.Database == null
                    || !_states.TryGetValue(reference.Database, out var drawing))
                {
                    return;
                }

                var save = drawing.Grips(reference.BlockTableRecord);
                if (save == null)
                {
                    return;
                }

                // BlockTransform maps definition coordinates to world coordinates. Each grip sits
                // at its border's top y at z 0.
                Matrix3d transform = reference.BlockTransform;
                foreach (BorderGrip grip in save.Value.Grips)
                {
                    grips.Add(new ColumnGrip(reference.ObjectId, save.Value.BlockId, grip.X)
                    {
                        GripPoint = new Point3d(grip.X, grip.Top, 0).TransformBy(transform),
                    });
                }
            }
            catch (Exception ex)
            {
                Log.Error("Column grips", ex);
            }
        }

        public override void MoveGripPointsAt(
            Entity entity, GripDataCollection grips, Vector3d offset, MoveGripPointsFlags bitFlags)
        {
            // If the moved set holds no column grip, the default move runs unchanged.
            var drags = grips.OfType<ColumnGrip>().ToList();
            if (drags.Count == 0)
            {
                base.MoveGripPointsAt(entity, grips, offset, bitFlags);
                return;
            }

            try
            {
                // Grips that are not column grips still move the reference in the usual way.
                // Column grips never reach the base move.
                var others = new GripDataCollection();
                foreach (GripData g in grips)
                {
                    if (!(g is ColumnGrip)) { others.Add(g); }
                }

                if (others.Count > 0)
                {
                    base.MoveGripPointsAt(entity, others, offset, bitFlags);
                }

                if (entity.Database == null || !(entity is BlockReference reference)
                    || !_states.TryGetValue(entity.Database, out var drawing))
                {
                    return;
                }

                // Only the first column grip is used. The world offset is mapped into block space,
                // and only its x is kept. Example: for an unrotated reference with uniform scale
                // 2, an offset of (10,5,0) gives step.X 5, so a border at 40 gets ToX 45.
                var grip = drags[0];
                var step = offset.TransformBy(reference.BlockTransform.Inverse());
                // This is replaced on every move call during the drag, so the last position is the
                // one kept.
                drawing.Pending = new PendingDrag(grip.BlockId, grip.BorderX, grip.BorderX + step.X);
            }
            catch (Exception ex)
            {
                Log.Error("Column grip drag", ex);
            }
        }

        private void OnDocumentCreated(object sender, DocumentCollectionEventArgs e)
        {
            try
            {
                if (e.Document != null) { Hook(e.Document); }
            }
            catch (Exception ex)
            {
                Log.Error("Grips: DocumentCreated", ex);
            }
        }

        private void OnDocumentToBeDestroyed(object sender, DocumentCollectionEventArgs e)
        {
            try
            {
                if (e.Document != null) { Unhook(e.Document); }
            }
            catch (Exception ex)
            {
                Log.Error("Grips: DocumentToBeDestroyed", ex);
            }
        }

        /// <summary>
        /// Returns early if the drawing is already hooked, so events are not subscribed twice. A
        /// failed command is handled like a cancelled one.
        /// </summary>
        private void Hook(Document doc)
        {
            if (_states.ContainsKey(doc.Database))
            {
                return;
            }

            _states[doc.Database] = new DrawingState(doc);
            doc.CommandEnded += OnCommandEnded;
            doc.CommandCancelled += OnCommandCancelled;
            doc.CommandFailed += OnCommandCancelled;
        }

        private void Unhook(Document doc)
        {
            doc.CommandEnded -= OnCommandEnded;
            doc.CommandCancelled -= OnCommandCancelled;
            doc.CommandFailed -= OnCommandCancelled;
            _states.Remove(doc.Database);
        }

        private void OnCommandEnded(object sender, CommandEventArgs e)
        {
            try
            {
                if (!(sender is Document doc) || !_states.TryGetValue(doc.Database, out var drawing))
                {
                    return;
                }

                // The cache is cleared before the pending check, so it is cleared after every
                // command, not only after drags.
                drawing.Forget();
                if (drawing.Pending == null)
                {
                    return;
                }

                // A pending drag left by a command without the GRIP_ prefix is dropped and never
                // applied.
                if (!e.GlobalCommandName.StartsWith("GRIP_", System.StringComparison.OrdinalIgnoreCase))
                {
                    drawing.Pending = null;
                    return;
                }

                drawing.Ready = drawing.Pending;
                drawing.Pending = null;
                // The width is applied on Idle rather than here, as the class summary describes.
                if (!_idleHooked)
                {
                    Application.Idle += OnIdle;
                    _idleHooked = true;
                }
            }
            catch (Exception ex)
            {
                Log.Error("Grips: CommandEnded", ex);
            }
        }

        /// <summary>
        /// Drops the drag and the cache, so a cancelled or failed drag leaves no edit behind.
        /// </summary>
        private void OnCommandCancelled(object sender, CommandEventArgs e)
        {
            try
            {
                if (sender is Document doc && _states.TryGetValue(doc.Database, out var drawing))
                {
                    drawing.Pending = null;
                    drawing.Forget();
                }
            }
            catch (Exception ex)
            {
                Log.Error("Grips: CommandCancelled", ex);
            }
        }

        private void OnIdle(object sender, System.EventArgs e)
        {
            // The handler unsubscribes before any other work, so it runs once per hook even if
            // later steps throw.
            Application.Idle -= OnIdle;
            _idleHooked = false;

            try
            {
                var document = Application.DocumentManager.MdiActiveDocument;
                // Only the active document is handled. A Ready drag in another drawing is left in
                // place.
                if (document == null || !_states.TryGetValue(document.Database, out var drawing) || drawing.Ready == null)
                {
                    return;
                }

                var drag = drawing.Ready;
                // Ready is cleared before the license check, so a refused or failed edit is not
                // tried again on the next Idle.
                drawing.Ready = null;

                var license = License.Current.Check(LicenseCheckPoint.Command, "Column Width");
                if (!license.Allowed)
                {
                    Dialogs.Show(PopupTexts.EditNotLicensed(license.Message));
                    return;
                }

                // Shows the notice returned with an allowed license check, before the link is
                // looked up or the edit is made.
                ResultNotice.ShowLicenseNotice(HostUi.MainHandle, license.Notice);

                // The link is looked up again by block id, because links are read fresh from the
                // document at this point.
                var link = new LinkService(document).ReadAll().FirstOrDefault(l => l.BlockId == drag.BlockId);
                if (link == null)
                {
                    return; // Blocket återgavs inte längre eller länken togs bort.
                }

                // FromX identifies the dragged border and ToX is where it was dropped, both in
                // block coordinates.
                AcadEdits.ColumnWidth(document, link, drag.FromX, drag.ToX);
            }
            catch (Exception ex)
            {
                Log.Error("Column grip edit", ex);
            }
        }
    }
}
