using System.Linq;
using System.Text;
using Autodesk.AutoCAD.DatabaseServices;
using ScheduleLink.AutoCad.Logic;
using ScheduleLink.Core.Layout;

namespace ScheduleLink.AutoCad.Storage;

/// <summary>
/// Where the Arrange run remembers, key by key, the free rectangle its last run was packed into.
/// </summary>
/// <remarks>
/// Under the drawing's ScheduleLink dictionary, in a second dictionary of their own, one Xrecord per
/// key. The value goes into the Xrecord as text pieces.
/// </remarks>
public static class ArrangeAreaStorage
{
    /// <summary>Dictionary under ScheduleLink, in its own dictionary, one Xrecord per key.</summary>
    public const string AreasKey = "ARRANGE";

    /// <summary>The rectangle remembered for <paramref name="key"/>, or null when nothing is remembered.</summary>
    public static SheetPackingArea Read(Transaction tr, Database db, string key)
    {
        DBDictionary named = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
        // Any missing level, or an entry of the wrong type, means nothing is remembered, and
        // nothing is created while reading.
        if (!named.Contains("SCHEDULELINK")) { return null; }
        var root = tr.GetObject(named.GetAt("SCHEDULELINK"), OpenMode.ForRead) as DBDictionary;
        if (root is null || !root.Contains(AreasKey)) { return null; }
        var areas = tr.GetObject(root.GetAt(AreasKey), OpenMode.ForRead) as DBDictionary;
        if (areas is null || !areas.Contains(key)) { return null; }
        var xrecord = tr.GetObject(areas.GetAt(key), OpenMode.ForRead) as Xrecord;
        if (xrecord is null) { return null; }
        using ResultBuffer rb = xrecord.Data;
        if (rb is null) { return null; }
        var text = new StringBuilder();
        foreach (var value in rb)
        {
            // Only text pieces are joined, in order; values of any other type code are skipped.
            if (value.TypeCode != (int)DxfCode.Text) { continue; }
            if (value.Value is string piece) { text.Append(piece); }
        }
        // A record with no text counts as nothing remembered.
        return text.Length == 0 ? null : SheetPackingArea.Parse(text.ToString());
    }

    /// <summary>Remember <paramref name="area"/> for <paramref name="key"/>, creating the dictionaries on first use.</summary>
    public static void Write(Transaction tr, Database db, string key, SheetPackingArea area)
    {
        var named = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
        var root = Child(tr, named, "SCHEDULELINK");
        var areas = Child(tr, root, AreasKey);
        using ResultBuffer rb = new ResultBuffer(ArrangeKeys.Pieces(area.Serialize())
            .Select(p => new TypedValue((int)DxfCode.Text, p)).ToArray());
        // An existing record is overwritten in place, so each key holds only one rectangle.
        if (areas.Contains(key))
        {
            ((Xrecord)tr.GetObject(areas.GetAt(key), OpenMode.ForWrite)).Data = rb;
            return;
        }
        var record = new Xrecord { Data = rb };
        areas.SetAt(key, record);
        tr.AddNewlyCreatedDBObject(record, true);
    }

    private static DBDictionary Child(Transaction tr, DBDictionary parent, string name)
    {
        // An existing child is opened for write, because Write may add a record to it.
        if (parent.Contains(name)) { return (DBDictionary)tr.GetObject(parent.GetAt(name), OpenMode.ForWrite); }
        // The parent arrives opened for read, so it is upgraded before a child is added.
        if (!parent.IsWriteEnabled) { parent.UpgradeOpen(); }
        var child = new DBDictionary();
        parent.SetAt(name, child);
        // Registers the new dictionary with the transaction, so it is saved on commit and removed
        // on abort.
        tr.AddNewlyCreatedDBObject(child, true);
        return child;
    }
}
