using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using ScheduleLink.AutoCad.Logic;
using ScheduleLink.AutoCad.Storage;
using ScheduleLink.Core.Layout;
using ScheduleLink.Ui.Drawing;

namespace ScheduleLink.AutoCad.Drawing
{
    /// <summary>
    /// Puts one <see cref="DrawingPlan"/> into an already-open block definition as
    /// plain entities — lines, single-line texts and one MText per notes cell.
    ///
    /// Everything is created in its own style on purpose: entities drawn by
    /// AutoCAD default to the current layer, colour, linetype and text style, and a
    /// schedule must not look different on someone else's screen because of it.
    /// </summary>
    public sealed class BlockDrawer
    {
        private const double Tolerance = 1e-09;
        private readonly Transaction _tr;
        private readonly Database _db;
        private readonly TextStyles _styles;
        private readonly LineLayers _layers;

        public BlockDrawer(Transaction tr, Database db, TextStyles styles, ICollection<string> problems = null)
        {
            _tr = tr;
            _db = db;
            _styles = styles;
            _layers = new LineLayers(tr, db, problems);
        }

        /// <remarks>
        /// Every new entity is added to the transaction immediately, not at the
        /// end.
        /// </remarks>
        /// <param name="btr">Must already be open for write.</param>
        public List<ObjectId> Draw(BlockTableRecord btr, DrawingPlan plan, Guid linkId,
                                   BlockGeometry geometry)
        {
            var block = btr;
            // Sized for lines and texts; notes MTexts and skipped entries only change how much of
            // that capacity is used.
            var ids = new List<ObjectId>(plan.Lines.Count + plan.Texts.Count);

            foreach (var ln in plan.Lines)
            {
                var a = new Point3d(geometry.X(ln.X1), geometry.Y(ln.Y1), 0);
                var b = new Point3d(geometry.X(ln.X2), geometry.Y(ln.Y2), 0);
                // A zero-length entity is rejected by AutoCAD and has nothing to show.
                if (a.DistanceTo(b) < Tolerance) continue;

                var line = new Line(a, b);
                Prepare(line);
                // Without a layer for the style the line stays on layer 0 as set by Prepare.
                if (_layers.Find(ln.Style) is ObjectId id) line.LayerId = id;
                // A line without a weight of its own takes the layer's.
                line.LineWeight = ln.Weight <= 0 ? LineWeight.ByLayer : (LineWeight)BlockGeometry.LineWeightFor(ln.Weight);
                ids.Add(Append(block, line, linkId, ""));
            }

            foreach (var t in plan.SingleTexts)
            {
                // Empty text gives a zero-size DBText with nothing to show, so it is skipped.
                if (string.IsNullOrWhiteSpace(t.Text)) continue;
                var text = new DBText();
                Prepare(text);
                text.LineWeight = LineWeight.ByLayer;
                text.TextStyleId = _styles.For(t.Bold, t.Italic);
                text.TextString = BlockGeometry.DbText(t.Text, t.Underline);
                text.Height = geometry.TextHeight(t.Height);
                text.WidthFactor = 1;
                text.Oblique = 0;
                text.Rotation = t.Rotation * Math.PI / 180;

                var p = new Point3d(geometry.X(t.X), geometry.Y(t.BaselineY), 0);
                text.VerticalMode = TextVerticalMode.TextBase;
                text.HorizontalMode = t.Anchor == TextAnchor.Center ? TextHorizontalMode.TextCenter
                                    : t.Anchor == TextAnchor.Right ? TextHorizontalMode.TextRight
                                    : TextHorizontalMode.TextLeft;
                // For a left anchor AutoCAD uses Position; for any other anchor it uses
                // AlignmentPoint and recomputes Position.
                text.Position = p;
                if (t.Anchor != TextAnchor.Left) text.AlignmentPoint = p;
                ids.Add(Append(block, text, linkId, t.Source.ToString()));
                // AdjustAlignment needs the entity to be in the database, so it comes after
                // Append; without it, centred and right texts sit at the wrong place until
                // regenerated.
                if (t.Anchor != TextAnchor.Left) text.AdjustAlignment(_db);
            }

            foreach (var nb in plan.NoteBlocks)
            {
                // The MText is attached at its top left, so its top is one text height above the
                // first baseline.
                double topY = nb.FirstBaselineY - nb.TextHeight;
                var mtext = NotesMText(
                    MTextNotes.Contents(nb.Paragraphs, geometry.X(nb.HangingIndent), "Arial Narrow"),
                    new Point3d(geometry.X(nb.X), geometry.Y(topY), 0),
                    geometry.X(nb.Width * NotesWidthSlack),
                    geometry.TextHeight(nb.TextHeight));
                // Notes are tagged with their source cell so that a double-click can find the cell
                // being edited.
                ids.Add(Append(btr, mtext, linkId, nb.SourceCell));
            }

            return ids;
        }

        /// <summary>
        /// One notes cell as a plain MText attached at its top left;
        /// <paramref name="topLeft"/> is the cell's top-left in block coordinates,
        /// <paramref name="width"/> the width the text wraps at.
        /// Public so one cell's MText can be made without drawing the whole plan.
        /// </summary>
        public MText NotesMText(string contents, Point3d topLeft, double width, double textHeight)
        {
            var mtext = new MText();
            Prepare(mtext);
            mtext.LineWeight = LineWeight.ByLayer;
            mtext.TextStyleId = _styles.For(false, false);
            mtext.Attachment = AttachmentPoint.TopLeft;
            mtext.Location = topLeft;
            mtext.Width = width;
            mtext.TextHeight = textHeight;
            mtext.Rotation = 0;
            mtext.Contents = contents;
            return mtext;
        }

        /// <remarks>
        /// Public so parts drawn outside the plan can put an entity into a block
        /// with the same source tagging the plan's own entities get.
        /// </remarks>
        public ObjectId Add(BlockTableRecord block, Entity entity, Guid linkId, string cell)
        {
            return Append(block, entity, linkId, cell);
        }

        // Every property named rather than inherited from the layer the block is
        // about to be inserted on, which can carry any of these.
        private void Prepare(Entity entity)
        {
            // Database defaults come first because they fill every property with the current
            // settings; the lines after overwrite the ones that matter.
            entity.SetDatabaseDefaults(_db);
            entity.LayerId = _db.LayerZero;
            // Colour index 256 is ByLayer.
            entity.Color = Color.FromColorIndex(ColorMethod.ByLayer, 256);
            entity.Linetype = "ByLayer";
            entity.LinetypeScale = 1;
            entity.Transparency = new Transparency(TransparencyMethod.ByLayer);
        }

        private ObjectId Append(BlockTableRecord block, Entity entity, Guid linkId, string cell)
        {
            var id = block.AppendEntity(entity);
            // The entity has to be in the database before it can be tagged.
            _tr.AddNewlyCreatedDBObject(entity, true);
            // The link id and source cell are the tag the hit test and editing use to map an
            // entity back to its schedule cell.
            LinkStorage.Tag(entity, linkId, cell);
            return id;
        }

        // Notes are laid out a little wider than measured, since MText wraps
        // where its own font says a word ends, not where the layout measured it.
        public const double NotesWidthSlack = 1.1;
    }

    /// <summary>
    /// The one shared layer for drawn schedules. It is created with colour 3 and a
    /// description; a layer of the same name already in the drawing is used
    /// exactly as it is found.
    /// </summary>
    public static class ScheduleLayer
    {
        /// <param name="warnings">Receives anything about an existing layer that
        /// would stop the schedule from showing — frozen, off, or locked.</param>
        public static ObjectId Ensure(Transaction tr, Database db, ICollection<string> warnings)
        {
            var table = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
            if (table.Has("G-ANNO-SCHD"))
            {
                var existingId = table["G-ANNO-SCHD"];
                var existing = (LayerTableRecord)tr.GetObject(existingId, OpenMode.ForRead);
                // An existing layer is only reported on, never changed, since it belongs to the
                // drawing.
                foreach (var warning in LayerRules.Warnings(existing.IsFrozen, existing.IsOff, existing.IsLocked))
                    warnings.Add(warning);
                return existingId;
            }

            // The table is opened for write only when a layer has to be added.
            table.UpgradeOpen();
            var layer = new LayerTableRecord
            {
                Name = "G-ANNO-SCHD",
                Color = Color.FromColorIndex(ColorMethod.ByAci, 3),
                Description = "Schedule Link schedules"
            };
            var id = table.Add(layer);
            tr.AddNewlyCreatedDBObject(layer, true);
            return id;
        }
    }
}
