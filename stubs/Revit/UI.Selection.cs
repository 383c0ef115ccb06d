// Stand-in for Revit's API (Autodesk.Revit.UI.Selection), for building and running the Schedule
// Link add-in here. Written from the add-in's calls; not Autodesk's code. Nobody clicks here: each
// pick takes the next answer a host queued (Queue… methods). An empty queue or a queued Esc throws
// OperationCanceledException, as Esc does; a clicked element the add-in's filter refuses is passed
// over, as Revit would not let it be picked.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI.Selection;

public enum ObjectType { Element }
public enum PickBoxStyle { Enclosing }

public interface ISelectionFilter
{
    bool AllowElement(Element elem);
    bool AllowReference(Reference reference, XYZ position);
}

public sealed class PickedBox
{
    internal PickedBox(XYZ min, XYZ max) { Min = min; Max = max; }
    public XYZ Min { get; }
    public XYZ Max { get; }
}

public class Selection
{
    private readonly Document _document;
    private readonly Queue<object> _answers = new();
    private readonly List<string> _prompts = new();
    private List<ElementId> _selected = new();

    internal Selection(Document document) => _document = document;

    /// <summary>Every status prompt the add-in showed, in order.</summary>
    public IReadOnlyList<string> Prompts => _prompts;

    public void QueuePoint(XYZ point) => _answers.Enqueue(point);
    public void QueueElement(ElementId id, XYZ at = null) => _answers.Enqueue(new ElementClick(id, at));
    public void QueueBox(XYZ corner, XYZ opposite) => _answers.Enqueue(new XYZ[] { corner, opposite });
    public void QueueElements(IEnumerable<ElementId> ids) => _answers.Enqueue(ids.ToList());
    public void QueueEscape() => _answers.Enqueue(Escape);

    public ICollection<ElementId> GetElementIds() => _selected.ToList();

    public void SetElementIds(ICollection<ElementId> elementIds) => _selected = elementIds.ToList();

    public XYZ PickPoint(string statusPrompt) => Next<XYZ>(statusPrompt);

    public Reference PickObject(ObjectType objectType, ISelectionFilter selectionFilter, string statusPrompt)
    {
        while (true)
        {
            var click = Next<ElementClick>(statusPrompt);
            if (_document.GetElement(click.Id) is not { } element || !selectionFilter.AllowElement(element)) continue;
            var at = click.At ?? Centre(element.get_BoundingBox(null));
            return new Reference(element.Id, at);
        }
    }

    public PickedBox PickBox(PickBoxStyle style, string statusPrompt)
    {
        var corners = Next<XYZ[]>(statusPrompt);
        XYZ a = corners[0], b = corners[1];
        return new PickedBox(new XYZ(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), 0), new XYZ(Math.Max(a.X, b.X), Math.Max(a.Y, b.Y), 0));
    }

    public IList<Element> PickElementsByRectangle(string statusPrompt) =>
        Next<List<ElementId>>(statusPrompt).Select(_document.GetElement).Where(e => e is not null).ToList();

    private T Next<T>(string prompt)
    {
        _prompts.Add(prompt);
        if (_answers.Count == 0 || ReferenceEquals(_answers.Peek(), Escape))
        {
            if (_answers.Count > 0) _answers.Dequeue();
            throw new Exceptions.OperationCanceledException("The pick was cancelled.");
        }
        return _answers.Dequeue() is T answer ? answer
            : throw new System.InvalidOperationException($"The host queued an answer of another kind for \"{prompt}\".");
    }

    private static XYZ Centre(BoundingBoxXYZ box) =>
        box is null ? XYZ.Zero : new XYZ((box.Min.X + box.Max.X) / 2, (box.Min.Y + box.Max.Y) / 2, 0);

    private static readonly object Escape = new();

    private sealed record ElementClick(ElementId Id, XYZ At);
}
