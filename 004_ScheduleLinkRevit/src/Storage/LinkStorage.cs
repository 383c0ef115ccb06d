/*
 * Stores schedule links in Revit extensible storage in two shapes. One is a Link entity on a
 * drafting view. The other is a Link entity plus a SheetTable entity on a DataStorage holder, for
 * a table drawn straight on a sheet. The readers turn either shape into a ViewLink, or into an
 * UnplacedTable when a holder's sheet no longer resolves, and Write and WriteUnplaced produce the
 * same fields back, so both directions must agree on field names and on storing a null relative
 * path as an empty string. Drawn geometry is tagged with an Element entity carrying the link's
 * GUID, which OwnedElements and SelectedLinkIds use to map elements back to links. The writing
 * methods change the document and so need an open transaction.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using ScheduleLink.Core.Links;
using ScheduleLink.Revit.Logic;
using ScheduleLink.Ui.Links;

namespace ScheduleLink.Revit.Storage;

/// <summary>Reads and writes the link set that rides along on the drafting view.</summary>
public static class LinkStorage
{
    /// <summary>Every view that carries the set, whatever it has since been renamed to.</summary>
    public static IReadOnlyList<ViewLink> ReadAll(Document doc)
    {
        // Collects only drafting views that carry a Link entity; sheet holders are gathered
        // separately because they are DataStorage elements, not views.
        var drafting = new FilteredElementCollector(doc)
            .OfClass(typeof(ViewDrafting))
            .WherePasses(new ExtensibleStorageFilter(Schemas.LinkSchemaGuid))
            .Cast<ViewDrafting>()
            .ToList();
        var holders = SheetHolders(doc);
        // With nothing stored anywhere, the viewport scan below is skipped entirely.
        if (drafting.Count == 0 && holders.Count == 0)
        {
            return Array.Empty<ViewLink>();
        }

        var schema = Schemas.Link;
        // One pass over the viewports rather than one per view
        var sheets = new Dictionary<ElementId, List<string>>();
        // Maps each placed view to the sheet numbers of its viewports; a viewport whose sheet does
        // not resolve to a ViewSheet adds nothing.
        foreach (var viewport in new FilteredElementCollector(doc).OfClass(typeof(Viewport)).Cast<Viewport>())
        {
            if (doc.GetElement(viewport.SheetId) is not ViewSheet sheet)
            {
                continue;
            }
            if (!sheets.TryGetValue(viewport.ViewId, out var numbers))
            {
                sheets[viewport.ViewId] = numbers = [];
            }
            numbers.Add(sheet.SheetNumber);
        }

        var result = new List<ViewLink>();
        foreach (var view in drafting)
        {
            var link = Read(view, schema);
            if (link is null)
            {
                continue;
            }
            // A drafting view placed on no sheet keeps whatever Placements its ViewLink started
            // with.
            if (sheets.TryGetValue(view.Id, out var numbers))
            {
                link.Placements = numbers;
            }
            result.Add(link);
        }
        // Read returns null for a holder whose sheet is gone or whose placement fails to parse, so
        // such holders are left out here; holders with no sheet are what Unplaced reports instead.
        foreach (var holder in holders)
        {
            if (Read(holder) is { } link)
            {
                result.Add(link);
            }
        }
        return result;
    }

    /// <summary>The sheet-table holders in a document, placed or not.</summary>
    private static List<DataStorage> SheetHolders(Document doc) =>
        new FilteredElementCollector(doc)
            .OfClass(typeof(DataStorage))
            .WherePasses(new ExtensibleStorageFilter(Schemas.SheetTableSchemaGuid))
            .Cast<DataStorage>()
            .ToList();

    /// <summary>Sheet tables whose holder points at no sheet.</summary>
    public static IReadOnlyList<UnplacedTable> Unplaced(Document doc) =>
        SheetHolders(doc).Select(ReadUnplaced).Where(u => u is not null).Select(u => u!).ToList();

    /// <summary>
    /// Counterpart of Read(DataStorage) for holders whose SheetId resolves to no sheet. It returns
    /// null for a placed holder, so the two readers never both claim one holder. It never parses
    /// the placement string.
    /// </summary>
    public static UnplacedTable? ReadUnplaced(DataStorage holder)
    {
        var doc = holder.Document;
        var table = holder.GetEntity(Schemas.SheetTable);
        if (table is null || !table.IsValid())
        {
            return null;
        }
        // A holder whose SheetId still resolves to a sheet is placed; InvalidElementId or a
        // deleted sheet falls through.
        if (doc.GetElement(table.Get<ElementId>(nameof(Schemas.SheetId))) is ViewSheet)
        {
            return null;
        }
        var link = holder.GetEntity(Schemas.Link);
        if (link is null || !link.IsValid())
        {
            return null;
        }
        var fullPath = link.Get<string>(nameof(Schemas.FullPath)) ?? string.Empty;
        // Write stores a missing relative path as an empty string, so an empty value maps back to
        // null below.
        var relativePath = link.Get<string>(nameof(Schemas.RelativePath));
        return new UnplacedTable(
            holder,
            link.Get<Guid>(nameof(Schemas.LinkId)),
            table.Get<string>(nameof(Schemas.Name)) ?? string.Empty,
            new StoredLink(fullPath, string.IsNullOrEmpty(relativePath) ? null : relativePath),
            LinkOptions.Parse(link.Get<string>(nameof(Schemas.Options))),
            FingerprintText.Parse(link.Get<string>(nameof(Schemas.Fingerprint))));
    }

    /// <summary>Files a sheet table without a sheet: its own holder with everything but
    /// the place, which it does not have yet.</summary>
    public static void WriteUnplaced(DataStorage holder, Guid linkId, string name,
        StoredLink link, LinkOptions options, FileFingerprint fingerprint, string addinVersion)
    {
        // Uses the sheet format because this is a sheet-table holder even before it has a sheet;
        // the drawn list starts empty because nothing has been drawn yet.
        var entity = new Entity(Schemas.Link);
        entity.Set(nameof(Schemas.FormatVersion), Schemas.SheetFormat);
        entity.Set(nameof(Schemas.LinkId), linkId);
        entity.Set(nameof(Schemas.FullPath), link.FullPath);
        entity.Set(nameof(Schemas.RelativePath), link.RelativePath ?? string.Empty);
        entity.Set(nameof(Schemas.Options), options.Serialize());
        entity.Set(nameof(Schemas.Fingerprint), FingerprintText.Format(fingerprint));
        entity.Set<IList<ElementId>>(nameof(Schemas.DrawnElements), new List<ElementId>());
        entity.Set(nameof(Schemas.AddinVersion), addinVersion);
        // Writes the time in the round-trip "o" format under the invariant culture, so the text is
        // the same under any machine locale.
        entity.Set(nameof(Schemas.DrawnUtc),
            DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture));
        holder.SetEntity(entity);

        // SheetHolders finds holders by this SheetTable entity, so a holder without it would never
        // be read back.
        var place = new Entity(Schemas.SheetTable);
        place.Set(nameof(Schemas.FormatVersion), 1);
        // InvalidElementId marks the table as unplaced: Read rejects it and ReadUnplaced accepts
        // it.
        place.Set(nameof(Schemas.SheetId), ElementId.InvalidElementId);
        place.Set(nameof(Schemas.Name), name ?? string.Empty);
        place.Set(nameof(Schemas.AnchorId), ElementId.InvalidElementId);
        place.Set(nameof(Schemas.Placement),
            SheetTables.Format(new SheetTablePlace(0, 0, 0, 0)));
        holder.SetEntity(place);
    }

    /// <summary>The set on one sheet.</summary>
    public static IReadOnlyList<ViewLink> OnSheet(Document doc, ViewSheet sheet) =>
        SheetHolders(doc).Select(Read).Where(l => l is not null && l.Sheet.Id == sheet.Id)
            .Select(l => l!).ToList();

    /// <summary>The set holding a link, by its GUID.</summary>
    public static ViewLink? FindOnSheet(Document doc, Guid linkId)
    {
        var schema = Schemas.Link;
        // Compares the GUID before doing a full Read and returns at the first match, so a matching
        // holder whose sheet is gone yields null rather than a later holder.
        foreach (var holder in SheetHolders(doc))
        {
            var link = holder.GetEntity(schema);
            if (link is not null && link.IsValid() && link.Get<Guid>(nameof(Schemas.LinkId)) == linkId)
            {
                return Read(holder);
            }
        }
        return null;
    }

    /// <summary>Fresh copy of one set, or null if it is gone.</summary>
    public static ViewLink? Reread(ViewLink link)
    {
        if (!link.IsValid)
        {
            return null;
        }
        // A sheet table lives on a DataStorage holder and a drafting link lives on its view; each
        // is re-read from its own holder, so changes made since the ViewLink was built show up.
        if (link.Holder is DataStorage holder)
        {
            return Read(holder);
        }
        var view = link.Drafting;
        return view is null ? null : Read(view);
    }

    /// <summary>The set on a sheet.</summary>
    public static ViewLink? Read(DataStorage holder)
    {
        var doc = holder.Document;
        var table = holder.GetEntity(Schemas.SheetTable);
        if (table is null || !table.IsValid())
        {
            return null;
        }
        // The SheetId must still resolve to a sheet; an unplaced or orphaned holder is left to
        // ReadUnplaced.
        var sheetId = table.Get<ElementId>(nameof(Schemas.SheetId));
        if (doc.GetElement(sheetId) is not ViewSheet sheet)
        {
            return null;
        }
        // If the placement does not parse, the whole set is dropped rather than returning a link
        // with no position.
        var place = SheetTables.Parse(table.Get<string>(nameof(Schemas.Placement)));
        if (place is null)
        {
            return null;
        }

        var link = holder.GetEntity(Schemas.Link);
        if (link is null || !link.IsValid())
        {
            return null;
        }
        // The list is copied below, so the returned ViewLink's list is independent of the one read
        // from the entity.
        var drawn = link.Get<IList<ElementId>>(nameof(Schemas.DrawnElements))
            ?? new List<ElementId>();
        var fullPath = link.Get<string>(nameof(Schemas.FullPath)) ?? string.Empty;
        var relativePath = link.Get<string>(nameof(Schemas.RelativePath));
        return new ViewLink(
            holder,
            sheet,
            table.Get<string>(nameof(Schemas.Name)) ?? string.Empty,
            place,
            table.Get<ElementId>(nameof(Schemas.AnchorId)),
            link.Get<Guid>(nameof(Schemas.LinkId)),
            new StoredLink(fullPath, string.IsNullOrEmpty(relativePath) ? null : relativePath),
            LinkOptions.Parse(link.Get<string>(nameof(Schemas.Options))),
            FingerprintText.Parse(link.Get<string>(nameof(Schemas.Fingerprint))),
            new List<ElementId>(drawn));
    }

    /// <summary>The set on a drafting view, or null if it carries none.</summary>
    public static ViewLink? Read(ViewDrafting view) => Read(view, Schemas.Link);

    /// <summary>
    /// The schema is passed in so that ReadAll looks it up once for all views rather than once per
    /// view.
    /// </summary>
    private static ViewLink? Read(ViewDrafting view, Schema schema)
    {
        var entity = view.GetEntity(schema);
        if (entity is null || !entity.IsValid())
        {
            return null;
        }

        var fullPath = entity.Get<string>(nameof(Schemas.FullPath)) ?? string.Empty;
        var relativePath = entity.Get<string>(nameof(Schemas.RelativePath));
        var drawn = entity.Get<IList<ElementId>>(nameof(Schemas.DrawnElements))
            ?? new List<ElementId>();
        return new ViewLink(
            view,
            entity.Get<Guid>(nameof(Schemas.LinkId)),
            new StoredLink(fullPath, string.IsNullOrEmpty(relativePath) ? null : relativePath),
            LinkOptions.Parse(entity.Get<string>(nameof(Schemas.Options))),
            FingerprintText.Parse(entity.Get<string>(nameof(Schemas.Fingerprint))),
            new List<ElementId>(drawn));
    }

    /// <summary>Writes the whole set: the link, and where it sits on a sheet.</summary>
    public static void Write(ViewLink link, string addinVersion)
    {
        var entity = new Entity(Schemas.Link);
        // The format version records which holder shape the set lives in: SheetFormat when a
        // SheetTable sits beside it, DraftingViewFormat on a drafting view.
        entity.Set(nameof(Schemas.FormatVersion), link.OnSheet
            ? Schemas.SheetFormat
            : Schemas.DraftingViewFormat);
        entity.Set(nameof(Schemas.LinkId), link.LinkId);
        entity.Set(nameof(Schemas.FullPath), link.Link.FullPath);
        entity.Set(nameof(Schemas.RelativePath), link.Link.RelativePath ?? string.Empty);
        entity.Set(nameof(Schemas.Options), link.Options.Serialize());
        entity.Set(nameof(Schemas.Fingerprint), FingerprintText.Format(link.Fingerprint));
        entity.Set<IList<ElementId>>(nameof(Schemas.DrawnElements), new List<ElementId>(link.Drawn));
        entity.Set(nameof(Schemas.AddinVersion), addinVersion);
        entity.Set(nameof(Schemas.DrawnUtc), DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture));
        // SetEntity replaces any earlier Link entity on the holder, so every field is written each
        // time, not only the ones that changed.
        link.Holder.SetEntity(entity);

        // Drafting-view links carry only the Link entity.
        if (!link.OnSheet)
        {
            return;
        }
        var place = new Entity(Schemas.SheetTable);
        place.Set(nameof(Schemas.FormatVersion), 1);
        place.Set(nameof(Schemas.SheetId), link.Sheet.Id);
        place.Set(nameof(Schemas.Name), link.Name);
        place.Set(nameof(Schemas.AnchorId), link.AnchorId);
        place.Set(nameof(Schemas.Placement), SheetTables.Format(link.Place));
        link.Holder.SetEntity(place);
    }

    /// <summary>Deletes the link set from a view.</summary>
    public static void Remove(View view) => view.DeleteEntity(Schemas.Link);

    /// <summary>Deletes the set from whatever holds it: the element, or its view.</summary>
    public static void Remove(Document doc, ViewLink link)
    {
        // A sheet table owns its whole holder element, so deleting the element removes both
        // entities; a drafting view stays and only loses its Link entity.
        if (link.Holder is DataStorage holder)
        {
            doc.Delete(holder.Id);
            return;
        }
        Remove(link.View);
    }

    /// <summary>
    /// The top-left corner of what was drawn, as its element and offsets from it.
    /// </summary>
    public static (ElementId Id, double X, double Y) Anchor(Document doc, IList<ElementId> drawn)
    {
        // kinds and positions run parallel to drawn, index for index, so the index AnchorIndex
        // returns addresses all three lists. An element without a position gets a null kind, so
        // any element with a kind also has a position.
        var kinds = new List<AnchorKind?>();
        var positions = new List<XYZ?>();
        foreach (var id in drawn)
        {
            var element = doc.GetElement(id);
            var position = PositionOf(element);
            positions.Add(position);
            // For example, a bound line from (0, 1) to (3, 1) has end Ys equal within 1e-9 ft and
            // counts as HorizontalLine. A line from (0, 0) to (0, 2) counts as OtherLine, and a
            // text note counts as Text.
            kinds.Add(position is null ? null :
                element is CurveElement line && line.GeometryCurve is Line l && l.IsBound
                    && Math.Abs(l.GetEndPoint(0).Y - l.GetEndPoint(1).Y) < 1e-9
                    ? AnchorKind.HorizontalLine
                : element is TextNote
                    ? AnchorKind.Text
                    : AnchorKind.OtherLine);
        }
        var pick = SheetTables.AnchorIndex(kinds);
        // A negative index means no element qualified; the caller gets InvalidElementId and zero
        // offsets.
        if (pick < 0)
        {
            return (ElementId.InvalidElementId, 0, 0);
        }
        return (drawn[pick], positions[pick]!.X, positions[pick]!.Y);
    }

    /// <summary>Where the table is drawn right now.</summary>
    /// <exception cref="InvalidOperationException">The table is no longer on its sheet.</exception>
    public static (double X, double Y) CurrentOrigin(Document doc, ViewLink link)
    {
        var place = link.Place
            ?? throw new InvalidOperationException(link.Name + " is not drawn on a sheet.");
        (double X, double Y)? anchor = null;
        // The stored anchor is used only while it is valid, still among the drawn elements and
        // still has a position; otherwise SheetTables.CurrentOrigin receives a null anchor.
        if (link.AnchorId != ElementId.InvalidElementId && link.Drawn.Contains(link.AnchorId)
            && PositionOf(doc.GetElement(link.AnchorId)) is { } position)
        {
            anchor = (position.X, position.Y);
        }
        return SheetTables.CurrentOrigin(place, anchor);
    }

    /// <summary>Where a drawn element sits - the base of a text note, the start of anything
    /// else - in feet on the sheet; null for what has no place in the plane.</summary>
    private static XYZ? PositionOf(Element? element) => element switch
    {
        TextNote note => note.Coord,
        CurveElement curve when curve.GeometryCurve is { IsBound: true } c => c.GetEndPoint(0),
        _ => null,
    };

    /// <summary>Marks an element as drawn for a set.</summary>
    public static void Tag(Element element, Guid linkId, string cell)
    {
        // SetEntity replaces any earlier tag, so an element carries at most one link GUID and one
        // cell at a time.
        var entity = new Entity(Schemas.Element);
        entity.Set(nameof(Schemas.LinkId), linkId);
        entity.Set(nameof(Schemas.Cell), cell);
        element.SetEntity(entity);
    }

    /// <summary>The link an element is drawn for, if it was drawn by the link.</summary>
    public static Guid? LinkIdOf(Element element)
    {
        var entity = element.GetEntity(Schemas.Element);
        return entity is null || !entity.IsValid() ? null : entity.Get<Guid>(nameof(Schemas.LinkId));
    }

    /// <summary>The link behind each selected element.</summary>
    /// <remarks>
    /// A viewport maps to its view's link, a linked note to its own id, a tagged element
    /// straight to its own link, anything else to nothing. Deduplicated, and empty when
    /// nothing is selected.
    /// </remarks>
    public static List<string> SelectedLinkIds(Document doc, ICollection<ElementId> selected)
    {
        var ids = new List<string>();
        if (selected.Count == 0)
        {
            return ids;
        }
        // Only drafting-view links are keyed by view; elements of sheet tables are reached through
        // their element tags in the last branch.
        var byView = ReadAll(doc)
            .Where(l => !l.OnSheet)
            .ToDictionary(l => l.View.Id, l => l.LinkId.ToString("D"));
        var bySheet = WordNotesStorage.ReadAll(doc)
            .ToDictionary(n => n.Note.Id, n => n.Id);
        foreach (var id in selected)
        {
            var element = doc.GetElement(id);
            // The checks run in order: a viewport of a linked view first, then a word note, then
            // an element tag. An element matching more than one check is counted by the first one
            // only.
            if (element is Viewport viewport && byView.TryGetValue(viewport.ViewId, out var direct))
            {
                ids.Add(direct);
            }
            else if (bySheet.TryGetValue(id, out var word))
            {
                ids.Add(word);
            }
            else if (element is not null && LinkIdOf(element) is { } linkId)
            {
                ids.Add(linkId.ToString("D"));
            }
        }
        // Duplicates are removed ignoring case, so several selected elements of one link yield a
        // single id.
        return ids.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>Removes the link mark from an element.</summary>
    public static void Untag(Element element) => element.DeleteEntity(Schemas.Element);

    /// <summary>The tagged elements on a view for one link.</summary>
    /// <remarks>Linear over the view.</remarks>
    public static IList<ElementId> OwnedElements(Document doc, ViewLink link)
    {
        // A HashSet keeps each membership check cheap during the scan; an empty Drawn list skips
        // the scan altogether.
        var drawn = new HashSet<ElementId>(link.Drawn);
        if (drawn.Count == 0)
        {
            return new List<ElementId>();
        }
        var schema = Schemas.Element;
        var owned = new List<ElementId>();
        // Visits only elements in the link's view that carry an Element tag.
        foreach (var element in new FilteredElementCollector(doc, link.View.Id)
                     .WherePasses(new ExtensibleStorageFilter(Schemas.ElementSchemaGuid)))
        {
            if (!drawn.Contains(element.Id))
            {
                continue;
            }
            var entity = element.GetEntity(schema);
            // An element must be both listed in Drawn and tagged with this link's GUID; a listed
            // element tagged for another link is left out.
            if (entity is not null && entity.IsValid() && entity.Get<Guid>(nameof(Schemas.LinkId)) == link.LinkId)
            {
                owned.Add(element.Id);
            }
        }
        return owned;
    }
}
