using System.Collections.Generic;

namespace ScheduleLink.AutoCad.Drawing;

using ScheduleLink.AutoCad.Logic;
using Autodesk.AutoCAD.DatabaseServices;

/// <summary>
/// The drawing's layers resolved by name, each looked up once.
/// </summary>
public sealed class LineLayers
{
    private readonly Transaction _tr;
    private readonly Database _db;
    private readonly ICollection<string>? _problems;
    /// <summary>
    /// Names compare without case, and a missing layer is cached as null so its problem is reported
    /// only once.
    /// </summary>
    private readonly Dictionary<string, ObjectId?> _cache = new(System.StringComparer.OrdinalIgnoreCase);

    /// <summary>Keeps <paramref name="problems"/> for problems met by later <see cref="Find"/> calls, or null to drop them.</summary>
    public LineLayers(Transaction tr, Database db, ICollection<string>? problems)
    {
        _tr = tr;
        _db = db;
        _problems = problems;
    }

    /// <summary>
    /// The drawing's layer of that name, or null when there is none or its name is empty.
    /// Repeat calls for one name return the first answer without asking the layer table.
    /// </summary>
    public ObjectId? Find(string name)
    {
        // An empty name gives null without a lookup, a cache entry or a problem.
        if (name.Length == 0)
        {
            return null;
        }
        // A cache hit adds no problems, so each layer's problems are reported once per instance.
        if (_cache.TryGetValue(name, out var known))
        {
            return known;
        }
        var layers = (LayerTable)_tr.GetObject(_db.LayerTableId, OpenMode.ForRead);
        var found = layers.Has(name) ? (ObjectId?)layers[name] : null;
        // Cached before the checks, so any answer, found or not, is final for this instance.
        _cache[name] = found;
        if (!found.HasValue)
        {
            _problems?.Add($"Layer \"{name}\" is not in this drawing; the Schedule Link default was used for its lines.");
        }
        else
        {
            var layer = (LayerTableRecord)_tr.GetObject(found.Value, OpenMode.ForRead);
            // State warnings are raised only for a layer that exists.
            foreach (var warning in LayerRules.Warnings(layer.IsFrozen, layer.IsOff, layer.IsLocked, name))
            {
                _problems?.Add(warning);
            }
        }
        return found;
    }

    /// <summary>The names of the drawing's own layers (not from external references, not erased), sorted alphabetically.</summary>
    public static IReadOnlyList<string> Names(Transaction tr, Database db)
    {
        var names = new List<string>();
        foreach (ObjectId id in (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead))
        {
            var layer = (LayerTableRecord)tr.GetObject(id, OpenMode.ForRead);
            // Layers from external references and erased records are left out, so only layers that
            // can be picked are listed.
            if (!layer.IsDependent && !layer.IsErased)
            {
                names.Add(layer.Name);
            }
        }
        // Sorted as the current culture orders text, ignoring case.
        names.Sort(System.StringComparer.CurrentCultureIgnoreCase);
        return names;
    }
}
