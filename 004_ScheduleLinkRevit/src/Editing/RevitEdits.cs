using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using ScheduleLink.Core.WriteBack;
using ScheduleLink.Revit.Drawing;
using ScheduleLink.Revit.Linking;
using ScheduleLink.Revit.Logic;
using ScheduleLink.Revit.Storage;
using ScheduleLink.Revit.Worksharing;
using ScheduleLink.Ui.Diagnostics;
using ScheduleLink.Ui.Editing;
using ScheduleLink.Ui.Hosting;
using ScheduleLink.Ui.Windows;

namespace ScheduleLink.Revit.Editing;

/// <summary>
/// One drawn element that Schedule Link owns, with what it is.
/// </summary>
public sealed class DrawnTarget
{
    internal DrawnTarget(Element element, ViewLink? link, NotesLink? notes, string? cell)
    {
        Element = element;
        Link = link;
        Notes = notes;
        Cell = cell;
    }

    public Element Element { get; }
    public ViewLink? Link { get; }
    public NotesLink? Notes { get; }

    /// <summary>The cell this element shows, or "" for a drawn line or notes.</summary>
    public string? Cell { get; }

    public string Name => Link?.Name ?? Notes?.Name ?? string.Empty;
}

/// <summary>
/// Direct editing: drawn schedule values and the column widths between them,
/// written to the source and redrawn from it.
/// </summary>
public static class RevitEdits
{
    /// <summary>What one drawn element is, or null when Schedule Link does not own it.</summary>
    public static DrawnTarget? TargetOf(Document doc, Element element)
    {
        if (element is null || !element.IsValidObject)
            return null;

        var guids = element.GetEntitySchemaGuids();

        // Word notes keep their link on the note itself.
        if (element is TextNote note && guids.Contains(WordNotesStorage.NotesSchemaGuid))
        {
            var notes = WordNotesStorage.Read(note);
            return notes is null ? null : new DrawnTarget(element, null, notes, string.Empty);
        }

        if (!guids.Contains(Schemas.ElementSchemaGuid))
            return null;

        var entity = element.GetEntity(Schemas.Element);
        if (entity is null || !entity.IsValid())
            return null;

        var linkId = entity.Get<Guid>("LinkId");
        var cell = entity.Get<string?>("Cell") ?? string.Empty;

        var owner = doc.GetElement(element.OwnerViewId);
        // A drafting view holds its own link. On a sheet the link is looked up by id, and any
        // other owner view yields no link.
        var link = owner is ViewDrafting drafting
            ? LinkStorage.Read(drafting)
            : owner is ViewSheet ? LinkStorage.FindOnSheet(doc, linkId) : null;
        // The element is treated as drawn only when its stored link id matches the view's link and
        // the link still lists the element among its drawn ids. A copied or stale element fails
        // this check and is left alone.
        if (link is null || link.LinkId != linkId || !link.Drawn.Contains(element.Id))
            return null;
        return new DrawnTarget(element, link, null, cell);
    }

    /// <summary>
    /// Edit one drawn value, or a Word note, through its source. Refused when the
    /// drawing is owned elsewhere or the picked element is a line.
    /// </summary>
    public static EditEnd Edit(UIApplication app, Document doc, DrawnTarget target, string? typed = null, DirectChange? change = null)
    {
        var host = Host(app, doc, target);
        // Ownership is checked before anything is parsed or written, so a refused edit changes
        // nothing in the source.
        if (OwnershipProblem(doc, target) is { } owned)
            return EditWorkflow.Refuse(host, target.Notes is null ? "Edit Cell" : "Edit Notes", owned);

        var after = change?.NewText is { } text ? TypedNotes.FromText(change.Before, text) : null;

        if (target.Notes is not null)
            return EditWorkflow.EditWordNotes(host, target.Notes.ToRecord(), after);
        // Cell is never null here, because every target built with a link gets a cell string. An
        // empty cell marks a drawn line, which has no value to edit.
        if (target.Cell!.Length == 0)
            return EditWorkflow.Refuse(host, "Edit Cell", new EditProblem(
                "That is a line, not a value", "Pick a value in the table, or the notes under it.",
                default(WriteBackRefusal?)));
        return EditWorkflow.EditValue(host, target.Link!.ToRecord(), target.Cell, typed, after);
    }

    /// <summary>
    /// One column's width, by dragging a vertical line between two columns. Word
    /// notes have no columns.
    /// </summary>
    public static EditEnd ColumnWidth(UIApplication app, Document doc, DrawnTarget target, double borderXFeet, double newXFeet)
    {
        var host = Host(app, doc, target);
        if (target.Link is null)
            return EditWorkflow.Refuse(host, "Column Width", new EditProblem(
                "These are Word notes",
                "Column Width changes Excel schedules. Drag the notes' own width grip instead."));
        if (OwnershipProblem(doc, target) is { } owned)
            return EditWorkflow.Refuse(host, "Column Width", owned);

        // On a sheet the picked line's x includes the table's placement, so the current origin is
        // removed before the width is worked out.
        if (target.Link.OnSheet)
        {
            // On a sheet the drag is in sheet feet, so it is brought back to the table's own x.
            var (originX, _) = LinkStorage.CurrentOrigin(doc, target.Link);
            borderXFeet = SheetTables.ToTableX(borderXFeet, originX);
            newXFeet = SheetTables.ToTableX(newXFeet, originX);
        }
        // Drawn coordinates are in feet and the edit workflow takes inches, so both x values are
        // scaled by 12; a border at 0.5 ft is passed as 6.
        return EditWorkflow.ColumnWidth(host, target.Link.ToRecord(), borderXFeet * 12d, newXFeet * 12d);
    }

    /// <summary>
    /// Redraw one table from its source and report how it went.
    /// </summary>
    public static HostResult Reload(Document doc, DrawnTarget target)
    {
        if (target.Notes is { Note: var note })
        {
            var fresh = note.IsValidObject ? WordNotesStorage.Read(note) : null;
            return fresh is null ? Missing(target.Name) : new NotesService(doc).Reload([fresh]);
        }
        var link = LinkStorage.Reread(target.Link!);
        return link is null ? Missing(target.Name) : new LinkService(doc).Reload([link]);
    }

    /// <summary>
    /// Normal ownership rules: a drafting view checked out by someone else, or a
    /// drawn element checked out by someone else or changed in the central file,
    /// refuses the edit.
    /// </summary>
    public static EditProblem? OwnershipProblem(Document doc, DrawnTarget target)
    {
        if (!doc.IsWorkshared)
            return null;

        var ids = new List<ElementId>();
        if (target.Notes is { Note: var note })
            ids.Add(note.Id);
        else
        {
            var link = target.Link!;
            // All of the table's drawn elements, its view, and the sheet holder or viewports that
            // show it are checked, because the redraw after the edit touches every one of them.
            ids.AddRange(LinkStorage.OwnedElements(doc, link));
            ids.Add(link.View.Id);
            if (link.OnSheet)
                ids.Add(link.Holder.Id);
            else
                ids.AddRange(new FilteredElementCollector(doc).OfClass(typeof(Viewport)).Cast<Viewport>()
                    .Where(v => v.ViewId == link.View.Id).Select(v => v.Id));
        }

        var blocked = EditGuard.Blocked(doc, ids, EditGuard.Describer(doc));
        if (blocked.Count == 0)
            return null;

        var lines = OwnershipReport.Lines(target.Name, blocked);
        // Owner names are listed once each, ignoring case. A blank owner is shown as "another
        // user".
        var other = blocked.Where(b => b.Reason == EditBlock.OwnedByOtherUser)
            .Select(b => b.Owner is { Length: > 0 } o ? o : "another user").Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        return new EditProblem(
            other.Count > 0 ? target.Name + " is checked out by " + string.Join(", ", other)
                            : target.Name + " changed in the central model",
            "The schedule has to be redrawn after the edit, so nothing was written. " + string.Join(" ", lines));
    }

    public static EditHost Host(UIApplication app, Document doc, DrawnTarget target)
        => new(app.MainWindowHandle, HostPaths.For(doc), window => window.ShowDialog(), ThemedTaskDialog.Show, () => Reload(doc, target), null)
        {
            HostWord = "Revit",
        };

    /// <summary>
    /// Put a refused change back by redrawing its table from the source. When that
    /// redraws nothing, the old text or border position is put back in a
    /// transaction of its own.
    /// </summary>
    public static void Restore(Document doc, DrawnTarget target, DirectChange change)
    {
        var redrawn = Reload(doc, target);
        // The redraw counts only if it succeeded and actually redrew something. Otherwise the old
        // text or position is put back by hand below.
        if (redrawn.Ok && redrawn.Succeeded > 0)
            return; // the redraw put the source's text back over the picture

        foreach (var problem in redrawn.Problems)
            Log.Warn("Restore by reload: " + problem);

        using var tx = new Transaction(doc, "Schedule Link: Restore " + target.Name);
        try
        {
            // The quiet setting is taken before Start so that warnings from this restore do not
            // interrupt the user. Its result is passed on when the commit fails.
            var suppressed = Transactions.Quiet(tx, null);
            tx.Start();

            if (change.IsBorderMove)
            {
                if (target.Element.IsValidObject)
                    ElementTransformUtils.MoveElement(doc, target.Element.Id,
                        new XYZ((change.OldX - change.NewX!.Value), 0, 0));
            }
            else if (target.Element is TextNote { IsValidObject: true } text)
            {
                // Formatted text is put back when it was captured, so bold and italic runs
                // survive. Otherwise only the plain text is restored.
                if (change.FormattedBefore is FormattedText rich)
                    text.SetFormattedText(rich);
                else
                    text.Text = change.Before;
            }

            if (tx.Commit() != TransactionStatus.Committed)
                Log.Warn(Transactions.NotCommitted(suppressed, target.Name, "the direct edit was not put back"));
        }
        catch (Exception ex) when (LinkService.IsRevitProblem(ex))
        {
            // The transaction is rolled back only when it is still open, since a commit or failed
            // start leaves nothing to undo.
            if (tx.HasStarted() && !tx.HasEnded())
                tx.RollBack();
            Log.Error("Restore " + target.Name, ex);
        }
    }

    // -- private ------------------------------------------------------------

    private static HostResult Missing(string name)
    {
        var result = new HostResult();
        result.Problem(name + " was deleted or unlinked.");
        return result;
    }
}

/// <summary>
/// Lets only the text Schedule Link drew, or its Word notes, be picked.
/// </summary>
internal sealed class DrawnTextFilter : ISelectionFilter
{
    public bool AllowElement(Element elem)
    {
        try
        {
            // Any failure while reading the element's storage rejects it instead of breaking the
            // pick.
            return elem is TextNote && elem.GetEntitySchemaGuids() is var guids
                && (guids.Contains(Schemas.ElementSchemaGuid) || guids.Contains(WordNotesStorage.NotesSchemaGuid));
        }
        catch (Exception) { return false; }
    }

    public bool AllowReference(Reference reference, XYZ position) => false;
}

/// <summary>
/// Lets only the vertical lines a schedule drew be picked: the borders that set
/// column widths.
/// </summary>
internal sealed class BorderLineFilter(IEnumerable<ViewLink> links) : ISelectionFilter
{
    private readonly HashSet<ElementId> _drawn = new(links.SelectMany(l => l.Drawn));

    public bool AllowElement(Element elem)
    {
        // Only vertical lines from the listed drawings can be picked, because horizontal rules set
        // no column width.
        try { return elem is CurveElement curve && _drawn.Contains(elem.Id) && Ids.IsVertical(curve, out _); }
        catch (Exception) { return false; }
    }

    public bool AllowReference(Reference reference, XYZ position) => false;
}

/// <summary>Element id helpers for the pickers.</summary>
internal static class Ids
{
    public static long Of(ElementId id) => id.Value;
    public static ElementId From(long value) => new(value);
    public static string Text(long value) => value.ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>A vertical line's x, in feet. Only these are column borders.</summary>
    public static bool IsVertical(CurveElement curve, out double x)
    {
        x = 0;
        // Unbound or curved geometry leaves x at 0 and returns false.
        if (curve.GeometryCurve is not Line line || !line.IsBound)
            return false;
        var a = line.GetEndPoint(0);
        var b = line.GetEndPoint(1);
        x = (a.X + b.X) / 2;
        // A line counts as vertical when its ends share an x within 1e-6 ft and differ in y. A
        // zero-length line is refused, and x is the midpoint of the two ends.
        return Math.Abs(a.X - b.X) < 1e-6 && Math.Abs(a.Y - b.Y) > 1e-6;
    }
}
