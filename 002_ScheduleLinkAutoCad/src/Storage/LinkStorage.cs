/*
 * Stores schedule links inside an AutoCAD drawing, using three kinds of record. A link record is
 * an Xrecord in a block definition's extension dictionary. A placed entity carries xdata under
 * AppName. A drawing-wide format record sits in the named objects dictionary. ReadAll scans the
 * block table, decodes each record through TryRead and LinkRecordCodec, lets LinkCopies.Split set
 * aside copies of linked blocks, and adds placements for those kept. Write encodes a record and
 * then refreshes the drawing record. Every method works inside the caller's transaction and never
 * commits it, and EnsureRegApp must have registered AppName before Tag or Untag set xdata.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using ScheduleLink.AutoCad.Logic;
using ScheduleLink.Ui.Diagnostics;

namespace ScheduleLink.AutoCad.Storage
{
    // Reads, writes and finds blocks linked in this drawing. A block is linked if
    // a link record is stored in its extension dictionary. Placed copies carry a
    // tag with the link id.
    public static class LinkStorage
    {
        public const string AppName = "SCHEDULELINK";
        public const string RecordKey = "SCHEDULELINK_LINK";
        public const string DrawingDictionary = "SCHEDULELINK";
        public const string DrawingRecordKey = "FORMAT";

        // the block table is read non-destructively: nothing is modified here.
        // layouts and blocks from external references are skipped.
        public static List<BlockLink> ReadAll(Transaction tr, Database db)
        {
            // Keyed by handle value so the candidates kept by Split can be mapped back to their
            // block, decoded data and drawn ids.
            var found = new Dictionary<long, (BlockTableRecord Btr, LinkData Data, List<ObjectId> Drawn)>();
            var candidates = new List<LinkCandidate>();
            foreach (ObjectId id in (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead))
            {
                var btr = tr.GetObject(id, OpenMode.ForRead) as BlockTableRecord;
                if (btr == null || btr.IsLayout || btr.IsFromExternalReference || btr.IsFromOverlayReference || btr.IsDependent)
                    continue;
                if (btr.ExtensionDictionary.IsNull || !TryRead(tr, btr, out LinkData data, out List<ObjectId> drawn))
                    continue;
                long handle = btr.Handle.Value;
                found[handle] = (btr, data, drawn);
                candidates.Add(new LinkCandidate(handle, data.LinkId, btr.Name, data.BlockName));
            }
            // Item1 holds the candidates kept as linked and Item2 those judged copies; only Item1
            // reaches the result.
            var split = LinkCopies.Split(candidates);
            foreach (LinkCandidate copy in split.Item2)
            {
                Log.Warn($"Block {copy.BlockName} is a copy of a linked block; it is not treated as linked.");
            }
            return split.Item1
                .Select(c =>
                {
                    var v = found[c.Handle];
                    // Placements is looked up only for blocks that survive the split.
                    return new BlockLink(v.Btr.ObjectId, v.Btr.Name, v.Data, v.Drawn, Placements(tr, v.Btr));
                })
                .ToList();
        }

        // a link record that cannot be decoded is skipped with a note, so one old
        // or damaged block never stops the rest of the drawing from opening.
        public static bool TryRead(Transaction tr, BlockTableRecord btr, out LinkData data, out List<ObjectId> drawn)
        {
            // Both out values are set before any early return, so callers get an empty LinkData
            // and an empty list, never null, when this returns false.
            data = new LinkData();
            drawn = new List<ObjectId>();
            if (btr.ExtensionDictionary.IsNull)
            {
                return false;
            }
            var dict = tr.GetObject(btr.ExtensionDictionary, OpenMode.ForRead) as DBDictionary;
            if (dict == null || !dict.Contains(RecordKey))
            {
                return false;
            }
            var xrec = tr.GetObject(dict.GetAt(RecordKey), OpenMode.ForRead) as Xrecord;
            if (xrec == null)
            {
                return false;
            }

            var fields = new List<RecordField>();
            // The buffer from Xrecord.Data is copied into plain fields and disposed, so the codec
            // never touches AutoCAD types.
            using (ResultBuffer rb = xrec.Data)
            {
                if (rb == null)
                {
                    return false;
                }
                foreach (TypedValue tv in rb)
                {
                    fields.Add(new RecordField(tv.TypeCode, tv.Value));
                }
            }
            if (!LinkRecordCodec.TryDecode(fields, out data, out List<object> drawnRefs, out string problem))
            {
                Log.Warn($"Block {btr.Name}: link record ignored ({problem}).");
                return false;
            }
            // a deleted drawn object is simply dropped from the live list; the record
            // is left as it is.
            foreach (object raw in drawnRefs)
            {
                // Entries that are not ObjectIds are ignored without a warning, as are invalid or
                // erased ids.
                if (raw is ObjectId id && id.IsValid && !id.IsErased)
                {
                    drawn.Add(id);
                }
            }
            return true;
        }

        public static void Write(Transaction tr, BlockTableRecord btr, LinkData data, IEnumerable<ObjectId> drawn)
        {
            // These three fields are overwritten on the caller's LinkData object, so the caller
            // sees the new block name, version and round-trip ISO 8601 UTC stamp after the call.
            data.BlockName = btr.Name;
            data.AddinVersion = AddinInfo.Version;
            data.DrawnUtc = DateTime.UtcNow.ToString("o", System.Globalization.CultureInfo.InvariantCulture);
            List<RecordField> fields = LinkRecordCodec.Encode(data, drawn.Cast<object>());

            if (btr.ExtensionDictionary.IsNull)
            {
                // Creating the extension dictionary needs btr open for write, so callers must pass
                // it that way.
                btr.CreateExtensionDictionary();
            }
            var dict = (DBDictionary)tr.GetObject(btr.ExtensionDictionary, OpenMode.ForWrite);
            using (var rb = new ResultBuffer(fields.Select(ToTypedValue).ToArray()))
            {
                if (dict.Contains(RecordKey))
                {
                    var existing = (Xrecord)tr.GetObject(dict.GetAt(RecordKey), OpenMode.ForWrite);
                    // Replacing Data keeps the existing Xrecord and its dictionary entry rather
                    // than creating a new one.
                    existing.Data = rb;
                }
                else
                {
                    // XlateReferences lets AutoCAD translate the object ids stored in the record
                    // when the block is cloned, so drawn references follow the copy.
                    var xrec = new Xrecord { Data = rb, XlateReferences = true };
                    dict.SetAt(RecordKey, xrec);
                    tr.AddNewlyCreatedDBObject(xrec, true);
                }
            }
            // Every write of a link also refreshes the drawing-wide record.
            WriteDrawingRecord(tr, btr.Database);
        }

        public static void Remove(Transaction tr, BlockTableRecord btr)
        {
            if (btr.ExtensionDictionary.IsNull)
            {
                return;
            }
            var dict = (DBDictionary)tr.GetObject(btr.ExtensionDictionary, OpenMode.ForWrite);
            if (!dict.Contains(RecordKey))
            {
                return;
            }
            // The record is fetched before it leaves the dictionary, since GetAt could no longer
            // find it afterwards; it is then erased. The extension dictionary itself stays,
            // possibly empty.
            DBObject rec = tr.GetObject(dict.GetAt(RecordKey), OpenMode.ForWrite);
            dict.Remove(RecordKey);
            rec.Erase();
        }

        public static void EnsureRegApp(Transaction tr, Database db)
        {
            var table = (RegAppTable)tr.GetObject(db.RegAppTableId, OpenMode.ForRead);
            if (table.Has(AppName))
            {
                return;
            }
            // The table is upgraded to write only when AppName is missing, so repeated calls
            // change nothing.
            table.UpgradeOpen();
            var rec = new RegAppTableRecord { Name = AppName };
            table.Add(rec);
            tr.AddNewlyCreatedDBObject(rec, true);
        }

        // placed copy marker: it stores the link id and the cell it was placed from.
        public static void Tag(Entity entity, Guid linkId, string cell)
        {
            // Fixed layout that IsTagged and CellOf read by position: [0] app name, [1] link id in
            // hyphenated "D" form, [2] cell, or "" when cell is null.
            using (var rb = new ResultBuffer(
                new TypedValue((int)DxfCode.ExtendedDataRegAppName, AppName),
                new TypedValue((int)DxfCode.ExtendedDataAsciiString, linkId.ToString("D")),
                new TypedValue((int)DxfCode.ExtendedDataAsciiString, cell ?? "")))
            {
                // Assigning XData replaces only this application's xdata on the entity, and the
                // entity must be open for write.
                entity.XData = rb;
            }
        }

        public static bool IsTagged(Entity entity, Guid linkId)
        {
            using (var rb = entity.GetXDataForApplication(AppName))
            {
                if (rb == null)
                {
                    return false;
                }
                var values = rb.AsArray();
                // The id is compared as a parsed Guid, not as text, so a difference in letter case
                // in the stored string still matches.
                return values.Length >= 2
                    && values[1].Value is string tagged
                    && Guid.TryParse(tagged, out Guid id)
                    && id == linkId;
            }
        }

        public static string CellOf(Entity entity, Guid linkId)
        {
            using (var rb = entity.GetXDataForApplication(AppName))
            {
                if (rb == null)
                {
                    return null;
                }
                var values = rb.AsArray();
                if (values.Length < 2
                    || !(values[1].Value is string tagged)
                    || !Guid.TryParse(tagged, out Guid id)
                    || id != linkId)
                {
                    return null;
                }
                // null means not tagged for this link, while "" means tagged with no cell. For
                // example, xdata holding only [app, id] gives "", not null.
                return values.Length >= 3 ? (values[2].Value as string ?? "") : "";
            }
        }

        public static void Untag(Entity entity)
        {
            // A buffer holding just the application name clears that application's xdata from the
            // entity and leaves other applications' xdata alone.
            using (var rb = new ResultBuffer(new TypedValue((int)DxfCode.ExtendedDataRegAppName, AppName)))
            {
                entity.XData = rb;
            }
        }

        // drawing-wide record: a format number and the add-in version that last
        // wrote a link.
        static void WriteDrawingRecord(Transaction tr, Database db)
        {
            // Opened for read and upgraded only when the SCHEDULELINK dictionary has to be
            // created.
            var named = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
            DBDictionary dict;
            if (named.Contains(DrawingDictionary))
            {
                dict = (DBDictionary)tr.GetObject(named.GetAt(DrawingDictionary), OpenMode.ForWrite);
            }
            else
            {
                named.UpgradeOpen();
                dict = new DBDictionary();
                named.SetAt(DrawingDictionary, dict);
                tr.AddNewlyCreatedDBObject(dict, true);
            }
            using (var rb = new ResultBuffer(
                new TypedValue((int)DxfCode.Int32, 1),
                new TypedValue((int)DxfCode.Text, AddinInfo.Version)))
            {
                if (dict.Contains(DrawingRecordKey))
                {
                    var existing = (Xrecord)tr.GetObject(dict.GetAt(DrawingRecordKey), OpenMode.ForWrite);
                    existing.Data = rb;
                }
                else
                {
                    var xrec = new Xrecord { Data = rb };
                    dict.SetAt(DrawingRecordKey, xrec);
                    tr.AddNewlyCreatedDBObject(xrec, true);
                }
            }
        }

        static TypedValue ToTypedValue(RecordField field)
        {
            // The codec's code is passed through unchanged, so the codec decides every type code
            // in the link record.
            return new TypedValue((int)field.Code, field.Value);
        }

        // where the linked block is placed: layout names, or the block it is nested in.
        static IReadOnlyList<string> Placements(Transaction tr, BlockTableRecord btr)
        {
            var set = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
            // direct references only.
            foreach (ObjectId refId in btr.GetBlockReferenceIds(true, false))
            {
                var br = tr.GetObject(refId, OpenMode.ForRead) as BlockReference;
                if (br == null)
                    continue;
                var owner = tr.GetObject(br.OwnerId, OpenMode.ForRead) as BlockTableRecord;
                if (owner == null)
                    continue;
                if (owner.IsLayout)
                {
                    var layout = tr.GetObject(owner.LayoutId, OpenMode.ForRead) as Layout;
                    if (layout != null)
                    {
                        set.Add(layout.LayoutName);
                        continue;
                    }
                }
                // This is reached for non-layout owners and also for a layout owner whose Layout
                // object cannot be opened. In that case the owner's own block name is used, for
                // example "in block *Model_Space".
                set.Add("in block " + owner.Name);
            }
            return set.ToList();
        }
    }
}
