// Stand-in for Revit's API (Autodesk.Revit.UI.Selection), for building and running the Schedule
// Link add-in here. Written from the add-in's calls; not Autodesk's code. Nobody clicks here: every
// pick is cancelled, throwing OperationCanceledException as Esc does.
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
    private PickedBox() { }
    public XYZ Min { get; }
    public XYZ Max { get; }
}

public class Selection
{
    private List<ElementId> _selected = new();

    internal Selection() { }

    public ICollection<ElementId> GetElementIds() => _selected.ToList();

    public void SetElementIds(ICollection<ElementId> elementIds) => _selected = elementIds.ToList();

    public XYZ PickPoint(string statusPrompt) => throw Cancelled();

    public Reference PickObject(ObjectType objectType, ISelectionFilter selectionFilter, string statusPrompt) => throw Cancelled();

    public PickedBox PickBox(PickBoxStyle style, string statusPrompt) => throw Cancelled();

    public IList<Element> PickElementsByRectangle(string statusPrompt) => throw Cancelled();

    private static Exceptions.OperationCanceledException Cancelled() => new("The pick was cancelled.");
}
