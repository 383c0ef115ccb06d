using System.Globalization;
using Autodesk.Revit.DB;
using ScheduleLink.Core.Layout;
using ScheduleLink.Revit.Logic;
using ScheduleLink.Revit.Storage;
using ScheduleLink.Ui.Hosting;
using System;

namespace ScheduleLink.Revit.Linking;

// The sheet-side steps of Arrange on Sheet: which sheet, its title block and
// frame, what already stands on it, and moving what is arranged.
public sealed partial class ArrangeService
{
    // Run outside a sheet: asks which sheet to arrange, offering them by number.
    // Answers null when the user closes the question or there is no sheet.
    private ViewSheet? PickSheet()
    {
        var sheets = new FilteredElementCollector(Doc).OfClass(typeof(ViewSheet)).Cast<ViewSheet>()
            .OrderBy(s => s.SheetNumber, StringComparer.OrdinalIgnoreCase).ToList();
        var answer = ThemedTaskDialog.Show(ArrangeTexts.OpenSheetFirst(
            sheets.Select(s => (s.Id.ToString(), s.SheetNumber, s.Name)).ToList()));
        // "Choose from all" has no list of its own here: the user opens the sheet in Revit.
        if (answer == ArrangeTexts.AllSheetsId)
        {
            ThemedTaskDialog.Show(PopupTexts.OpenSheetFirst());
            return null;
        }
        return ArrangeTexts.SheetOf(answer) is { } id
               && long.TryParse(id, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value)
            ? Doc.GetElement(new ElementId(value)) as ViewSheet
            : null;
    }

    // The sheet's title block: the largest title block instance on it, as the
    // AutoCAD twin takes the largest block. Null when the sheet has none.
    private FamilyInstance? TitleBlock(ViewSheet sheet) =>
        new FilteredElementCollector(Doc, sheet.Id).OfCategory(BuiltInCategory.OST_TitleBlocks)
            .OfType<FamilyInstance>()
            .Select(t => (Block: t, Box: t.get_BoundingBox(sheet)))
            .Where(t => t.Box is not null)
            .OrderByDescending(t => (t.Box.Max.X - t.Box.Min.X) * (t.Box.Max.Y - t.Box.Min.Y))
            .Select(t => t.Block)
            .FirstOrDefault();

    // Arrange coordinates start at the top-left corner of the title block, so an
    // area stored on the title block type fits every sheet that uses it; a sheet
    // without one measures from its own origin.
    private static SheetFrame Frame(ViewSheet sheet, FamilyInstance? titleBlock)
    {
        var box = titleBlock?.get_BoundingBox(sheet);
        return box is null ? new SheetFrame(0, 0) : new SheetFrame(box.Min.X, box.Max.Y);
    }

    // What the new places have to stay clear of: everything drawn on the sheet
    // other than what is moving and the title block.
    private IEnumerable<ArrangeBox> Existing(ViewSheet sheet, SheetFrame frame, HashSet<ElementId> moving)
    {
        var titleBlocks = Category.GetCategory(Doc, BuiltInCategory.OST_TitleBlocks);
        foreach (var element in new FilteredElementCollector(Doc, sheet.Id))
        {
            if (moving.Contains(element.Id)) continue;
            if (titleBlocks is not null && element.Category?.Id == titleBlocks.Id) continue;
            var box = element.get_BoundingBox(sheet);
            if (box is null) continue;
            var name = element is Viewport viewport && Doc.GetElement(viewport.ViewId) is { } view
                ? view.Name
                : ArrangeTexts.ItemName(element.Category?.Name);
            yield return new ArrangeBox(element.Id.ToString(), name,
                frame.ToArrange(box.Min.X, box.Min.Y, box.Max.X, box.Max.Y));
        }
    }

    // "view:" + the view's id, back to the id; an invalid id for anything else.
    private static ElementId ViewIdOf(string arrangeId) =>
        arrangeId.StartsWith(ViewPrefix, StringComparison.Ordinal)
        && long.TryParse(arrangeId.Substring(ViewPrefix.Length), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value)
            ? new ElementId(value)
            : ElementId.InvalidElementId;

    // The name an arranged item goes by in messages.
    private static string NameOf(string id, List<ViewLink> views, List<NotesLink> notes,
        Dictionary<string, string> tableNames)
    {
        var view = views.FirstOrDefault(v => ViewPrefix + v.View.Id == id);
        if (view is not null) return view.View.Name;
        var note = notes.FirstOrDefault(n => NotePrefix + n.Note.Id == id);
        if (note is not null) return note.Name;
        return tableNames.TryGetValue(id, out var name) ? name : id;
    }

    // Moves a viewport so its outline goes from one place in the arrangement to
    // another; a move too small to see leaves it alone.
    private static void MoveViewport(Viewport viewport, LayoutRect from, LayoutRect to, SheetFrame frame)
    {
        var move = Offset(from, to, frame);
        if (move.GetLength() > 1e-9) viewport.SetBoxCenter(viewport.GetBoxCenter() + move);
    }

    // Moves an item already on the sheet to its new place: a viewport, a Word
    // note, or every element a sheet table owns. A table not drawn yet has
    // nothing to move.
    private void MoveTo(ViewSheet sheet, SheetFrame frame, string id, LayoutRect from, LayoutRect to,
        Dictionary<ElementId, Viewport> viewportOf, Dictionary<string, IList<ElementId>> chosenTables)
    {
        if (id.StartsWith(ViewPrefix, StringComparison.Ordinal))
        {
            if (viewportOf.TryGetValue(ViewIdOf(id), out var viewport))
                MoveViewport(viewport, from, to, frame);
            return;
        }

        var move = Offset(from, to, frame);
        if (move.GetLength() <= 1e-9) return;
        IEnumerable<ElementId> ids = Array.Empty<ElementId>();
        if (id.StartsWith(NotePrefix, StringComparison.Ordinal)
            && long.TryParse(id.Substring(NotePrefix.Length), NumberStyles.Integer, CultureInfo.InvariantCulture, out var note))
            ids = new[] { new ElementId(note) };
        else if (chosenTables.TryGetValue(id, out var owned))
            ids = owned;
        // The table's anchor moves with it, so its stored origin follows on its own.
        foreach (var elementId in ids)
            ElementTransformUtils.MoveElement(Doc, elementId, move);
    }

    // The sheet-feet move from one arranged place to another.
    private static XYZ Offset(LayoutRect from, LayoutRect to, SheetFrame frame)
    {
        var (fromX, fromY) = frame.TopLeftFeet(from);
        var (toX, toY) = frame.TopLeftFeet(to);
        return new XYZ(toX - fromX, toY - fromY, 0);
    }

    // The editable values of the sheet the tables came off, given to the new
    // sheet; its number and name were set already. One that cannot be copied is
    // reported and the rest go on.
    private static void CopySheetParameters(ViewSheet from, ViewSheet to, HostResult result)
    {
        foreach (Parameter source in from.Parameters)
        {
            if (source.IsReadOnly
                || source.Definition is InternalDefinition { BuiltInParameter: BuiltInParameter.SHEET_NUMBER or BuiltInParameter.SHEET_NAME })
                continue;
            var target = to.LookupParameter(source.Definition.Name);
            if (target is null || target.IsReadOnly || target.StorageType != source.StorageType) continue;
            try
            {
                switch (source.StorageType)
                {
                    case StorageType.String: target.Set(source.AsString() ?? string.Empty); break;
                    case StorageType.Double: target.Set(source.AsDouble()); break;
                    case StorageType.Integer: target.Set(source.AsInteger()); break;
                    case StorageType.ElementId: target.Set(source.AsElementId()); break;
                }
            }
            catch (Exception ex) when (LinkService.IsRevitProblem(ex))
            {
                result.Problem($"Sheet {to.SheetNumber}: {source.Definition.Name} was not copied from sheet {from.SheetNumber}.");
            }
        }
    }
}
