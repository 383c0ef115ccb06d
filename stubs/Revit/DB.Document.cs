// Stand-in for Revit's API (Autodesk.Revit.DB: the document, its elements and their store), for
// building and running the Schedule Link add-in here. Written from the add-in's calls; not
// Autodesk's code. Every change to an element goes through a journal, so a transaction, a
// sub-transaction or a group that rolls back puts the elements and their values back.
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace Autodesk.Revit.DB;

/// <summary>One model: its elements, its transactions and its worksharing facts. One object per model.</summary>
public class Document
{
    /// <summary>The name the stand-in's own user goes by in the checkout table.</summary>
    internal const string CurrentUser = "you";

    private readonly SortedDictionary<long, Element> _elements = new();
    private readonly Dictionary<BuiltInCategory, Category> _categories = new();
    private readonly Dictionary<ElementId, string> _owners = new();
    private readonly List<Change> _journal = new();
    private readonly List<(FailureSeverity Severity, string Text)> _failures = new();
    private readonly List<string> _warnings = new();
    private readonly List<string> _undo = new();
    private long _nextId = 1000;
    private bool _setup;

    /// <summary>A model the host opens; <see cref="NewProject"/> gives one with a template's contents.</summary>
    public Document(Application application, string title, string pathName = "", bool isFamilyDocument = false)
    {
        Application = application ?? throw new System.ArgumentNullException(nameof(application));
        Title = title;
        PathName = pathName ?? string.Empty;
        IsFamilyDocument = isFamilyDocument;
        Create = new Creation.Document(this);
        Settings = new Settings(this);
    }

    public Application Application { get; }
    public Creation.Document Create { get; }
    public Settings Settings { get; }
    public string Title { get; }
    public string PathName { get; }
    public bool IsFamilyDocument { get; }
    public bool IsValidObject { get; internal set; } = true;

    // Facts a host sets to stage a model: linked, read-only, workshared (with its central path).
    public bool IsLinked { get; set; }
    public bool IsReadOnly { get; set; }
    public bool IsWorkshared { get; set; }
    public string CentralPath { get; set; }

    /// <summary>True while a transaction is open.</summary>
    public bool IsModifiable => OpenTransaction is not null || _setup;

    public Element GetElement(ElementId id) =>
        id is not null && _elements.TryGetValue(id.Value, out var element) ? element : null;

    /// <summary>
    /// The group argument is ignored in this stub. Every group gets the default text note type, or
    /// the invalid id when none was made, while Revit returns the default type of the group asked
    /// for.
    /// </summary>
    public ElementId GetDefaultElementTypeId(ElementTypeGroup defaultTypeId) =>
        DefaultTextType ?? ElementId.InvalidElementId;

    public ModelPath GetWorksharingCentralModelPath()
    {
        if (!IsWorkshared || string.IsNullOrEmpty(CentralPath))
            throw new Exceptions.CentralModelException("The model is not workshared.");
        return new ModelPath(CentralPath);
    }

    /// <summary>
    /// This stub only checks that a transaction or staging is open and recomputes nothing. In
    /// Revit, Regenerate updates the model's geometry and the values that depend on it.
    /// </summary>
    public void Regenerate() => RequireModifiable();

    public ICollection<ElementId> Delete(ElementId elementId) => Delete(new[] { elementId });

    /// <summary>Deletes the elements and everything that depends on them; returns every id deleted.</summary>
    public ICollection<ElementId> Delete(ICollection<ElementId> elementIds)
    {
        RequireModifiable();
        var doomed = new List<Element>();
        var seen = new HashSet<ElementId>();
        foreach (var id in elementIds)
        {
            var element = GetElement(id) ?? throw new Exceptions.ArgumentException($"Element {id} is not in the document.");
            Collect(element, doomed, seen);
        }
        foreach (var element in doomed) Remove(element);
        return doomed.Select(e => e.Id).ToList();
    }

    // ---- host hooks: staging a model, and reading what it went through ----

    /// <summary>A project with what a template gives: line styles, a text type, drafting and viewport types, a title block, a floor plan.</summary>
    public static Document NewProject(Application application, string title, string pathName = "")
    {
        var doc = new Document(application, title, pathName);
        doc.Setup(() =>
        {
            var lines = doc.AddCategory("Lines", BuiltInCategory.OST_Lines, CategoryType.Annotation, null);
            foreach (var (name, bic, weight) in new (string, BuiltInCategory?, int)[]
                     { ("Thin Lines", BuiltInCategory.OST_ThinLines, 1), ("Medium Lines", null, 3), ("Wide Lines", null, 5) })
            {
                var sub = new Category(doc, name, CategoryType.Annotation, lines);
                sub.Init(weight);
                if (bic is { } b) doc._categories[b] = sub;
            }
            doc.AddCategory("Text Notes", BuiltInCategory.OST_TextNotes, CategoryType.Annotation, null);
            doc.AddCategory("Viewports", BuiltInCategory.OST_Viewports, CategoryType.Annotation, null);
            doc.AddCategory("Views", BuiltInCategory.OST_Views, CategoryType.Annotation, null);
            doc.AddCategory("Sheets", BuiltInCategory.OST_Sheets, CategoryType.Annotation, null);
            doc.AddCategory("Title Blocks", BuiltInCategory.OST_TitleBlocks, CategoryType.Annotation, null);

            doc.Add(new ViewFamilyType(doc, ViewFamily.Drafting) { Name = "Drafting View" });
            doc.Add(new ElementType(doc, ElementKind.ViewportType) { Name = "Title w Line", ShowsTitle = true });
            doc.Add(new ElementType(doc, ElementKind.ViewportType) { Name = "No Title" });
            doc.DefaultTextType = doc.AddTextNoteType("3/32\" Arial", "Arial", 3.0 / 32 / 12).Id;
            doc.AddTitleBlockType("E1 30 x 42 Horizontal", "E1 30x42 Horizontal", 42.0 / 12, 30.0 / 12);
            doc.AddView(ViewType.FloorPlan, "Level 1");
        });
        return doc;
    }

    private TextNoteType AddTextNoteType(string name, string font, double sizeFeet)
    {
        TextNoteType type = null;
        Setup(() =>
        {
            type = Add(new TextNoteType(this) { Name = name });
            type.Define(BuiltInParameter.TEXT_FONT, "Text Font", StorageType.String, font);
            type.Define(BuiltInParameter.TEXT_SIZE, "Text Size", StorageType.Double, sizeFeet);
            type.Define(BuiltInParameter.TEXT_WIDTH_SCALE, "Width Factor", StorageType.Double, 1.0);
            type.Define(BuiltInParameter.TEXT_STYLE_BOLD, "Bold", StorageType.Integer, 0);
            type.Define(BuiltInParameter.TEXT_STYLE_ITALIC, "Italic", StorageType.Integer, 0);
            type.Define(BuiltInParameter.TEXT_STYLE_UNDERLINE, "Underline", StorageType.Integer, 0);
            type.Define(BuiltInParameter.TEXT_BACKGROUND, "Background", StorageType.Integer, 0);
            type.Define(BuiltInParameter.TEXT_BOX_VISIBILITY, "Show Border", StorageType.Integer, 0);
            type.Define(BuiltInParameter.LINE_COLOR, "Color", StorageType.Integer, 0);
            DefaultTextType ??= type.Id;
        });
        return type;
    }

    /// <summary>A title block type whose sheet is <paramref name="widthFeet"/> by <paramref name="heightFeet"/>.</summary>
    private FamilySymbol AddTitleBlockType(string familyName, string name, double widthFeet, double heightFeet)
    {
        FamilySymbol symbol = null;
        Setup(() => symbol = Add(new FamilySymbol(this, familyName, widthFeet, heightFeet) { Name = name }));
        return symbol;
    }

    /// <summary>A view other than a drafting view or a sheet: a plan, section, legend or template.</summary>
    private View AddView(ViewType viewType, string name, bool isTemplate = false)
    {
        View view = null;
        Setup(() => view = Add(new View(this, viewType, isTemplate) { Name = name }));
        return view;
    }

    /// <summary>Who holds an element in a workshared model; null or empty frees it.</summary>
    public void SetCheckout(ElementId id, string owner)
    {
        if (string.IsNullOrEmpty(owner)) _owners.Remove(id); else _owners[id] = owner;
    }

    /// <summary>Puts elements in a new group; returns the group's id.</summary>
    public ElementId Group(ICollection<ElementId> memberIds, string name)
    {
        Element group = null;
        Setup(() =>
        {
            group = Add(new Element(this) { Name = name });
            foreach (var id in memberIds) GetElement(id).GroupOf = group.Id;
        });
        return group.Id;
    }

    /// <summary>Posts a failure into the open transaction, as Revit does when a change breaks a rule.</summary>
    public void PostFailure(FailureSeverity severity, string description)
    {
        RequireModifiable();
        _failures.Add((severity, description));
    }

    /// <summary>Warnings that reached the user: left after a transaction's failures were processed.</summary>
    public IReadOnlyList<string> Warnings => _warnings;

    /// <summary>The Undo list, oldest first: one entry per committed transaction or assimilated group.</summary>
    public IReadOnlyList<string> UndoHistory => _undo;

    public override string ToString() => Title;

    // ---- the store ----

    internal IEnumerable<Element> Elements => _elements.Values.ToList();
    internal ElementId DefaultTextType { get; set; }
    internal Transaction OpenTransaction { get; set; }
    internal Stack<SubTransaction> SubTransactions { get; } = new();
    internal Stack<TransactionGroup> Groups { get; } = new();
    internal Stack<List<string>> GroupUndo { get; } = new();
    internal IReadOnlyDictionary<ElementId, string> Owners => _owners;

    internal Category CategoryOf(BuiltInCategory category) => _categories.TryGetValue(category, out var c) ? c : null;

    internal Category AddCategory(string name, BuiltInCategory bic, CategoryType type, Category parent)
    {
        var category = new Category(this, name, type, parent);
        category.Init(1);
        _categories[bic] = category;
        return category;
    }

    /// <summary>Runs staging work that needs no transaction and leaves no Undo.</summary>
    internal void Setup(Action action)
    {
        var was = _setup;
        _setup = true;
        try { action(); }
        finally { _setup = was; }
    }

    internal bool InSetup => _setup;

    internal void RequireModifiable()
    {
        if (!IsValidObject) throw new Exceptions.InvalidOperationException("The document is closed.");
        if (!IsModifiable)
            throw new Exceptions.InvalidOperationException("Modifying the document is forbidden: no transaction is open.");
    }

    internal T Add<T>(T element) where T : Element
    {
        RequireModifiable();
        element.Id = new ElementId(_nextId++);
        element.IsValidObject = true;
        _elements[element.Id.Value] = element;
        Record(element.Id, ChangeKind.Added, () => { _elements.Remove(element.Id.Value); element.IsValidObject = false; });
        return element;
    }

    private void Remove(Element element)
    {
        _elements.Remove(element.Id.Value);
        element.IsValidObject = false;
        Record(element.Id, ChangeKind.Deleted, () => { _elements[element.Id.Value] = element; element.IsValidObject = true; });
    }

    private void Collect(Element element, List<Element> doomed, HashSet<ElementId> seen)
    {
        if (!seen.Add(element.Id)) return;
        doomed.Add(element);
        var dependents = _elements.Values.Where(e => e.DependsOn(element)).ToList();
        foreach (var dependent in dependents) Collect(dependent, doomed, seen);
    }

    internal void Record(ElementId id, ChangeKind kind, Action undo)
    {
        if (_setup) return;
        RequireModifiable();
        _journal.Add(new Change(id, kind, undo));
    }

    internal int JournalMark => _journal.Count;
    internal int FailureMark => _failures.Count;

    internal void UndoTo(int journalMark, int failureMark)
    {
        for (var i = _journal.Count - 1; i >= journalMark; i--) _journal[i].Undo();
        _journal.RemoveRange(journalMark, _journal.Count - journalMark);
        _failures.RemoveRange(failureMark, _failures.Count - failureMark);
    }

    /// <summary>What changed since a mark: ids added, modified and deleted, each once.</summary>
    internal (List<ElementId> Added, List<ElementId> Modified, List<ElementId> Deleted) ChangesSince(int mark)
    {
        var added = new List<ElementId>();
        var modified = new List<ElementId>();
        var deleted = new List<ElementId>();
        for (var i = mark; i < _journal.Count; i++)
        {
            var c = _journal[i];
            switch (c.Kind)
            {
                case ChangeKind.Added: added.Add(c.Id); break;
                case ChangeKind.Deleted:
                    if (!added.Remove(c.Id)) deleted.Add(c.Id);
                    modified.Remove(c.Id);
                    break;
                default:
                    if (!added.Contains(c.Id) && !modified.Contains(c.Id)) modified.Add(c.Id);
                    break;
            }
        }
        return (added, modified, deleted);
    }

    internal List<(FailureSeverity Severity, string Text)> TakeFailures()
    {
        var taken = _failures.ToList();
        _failures.Clear();
        return taken;
    }

    internal void AddWarnings(IEnumerable<string> warnings) => _warnings.AddRange(warnings);

    /// <summary>A committed transaction or closed group leaves its Undo entries where they belong.</summary>
    internal void AddUndo(IEnumerable<string> names)
    {
        if (GroupUndo.Count > 0) GroupUndo.Peek().AddRange(names);
        else
        {
            _undo.AddRange(names);
            _journal.Clear();
        }
    }

    internal enum ChangeKind { Added, Modified, Deleted }

    private sealed record Change(ElementId Id, ChangeKind Kind, Action Undo);
}

internal enum ElementKind { Plain, ViewportType }

/// <summary>Anything a document holds. Values live in a journalled bag so a rollback restores them.</summary>
public class Element
{
    private readonly Dictionary<string, object> _values = new();
    private readonly List<Parameter> _parameters = new();
    private readonly string _uniqueId = Guid.NewGuid().ToString("D");

    internal Element(Document document) => Document = document;

    public Document Document { get; }
    public ElementId Id { get; internal set; } = ElementId.InvalidElementId;
    /// <summary>
    /// Each element here gets its own random GUID before the hexadecimal id. In Revit, elements
    /// created in the same editing session share one episode GUID in that first part.
    /// </summary>
    public string UniqueId => _uniqueId + "-" + Id.Value.ToString("x8", System.Globalization.CultureInfo.InvariantCulture);
    public bool IsValidObject { get; internal set; }

    public virtual string Name
    {
        get => Read<string>("Name") ?? string.Empty;
        set => Write("Name", value ?? throw new Exceptions.ArgumentException("A name cannot be null."));
    }

    public ElementId OwnerViewId => Read<ElementId>("Owner") ?? ElementId.InvalidElementId;
    public ElementId GroupId => GroupOf ?? ElementId.InvalidElementId;
    public virtual Category Category => null;

    public ElementId GetTypeId() => Read<ElementId>("Type") ?? ElementId.InvalidElementId;

    public void ChangeTypeId(ElementId typeId)
    {
        if (!GetValidTypes().Contains(typeId))
            throw new Exceptions.ArgumentException($"Type {typeId} is not valid for element {Id}.");
        Write("Type", typeId);
    }

    /// <summary>The types this element may take: those of the kind its own type is.</summary>
    public ICollection<ElementId> GetValidTypes()
    {
        if (Document.GetElement(GetTypeId()) is not ElementType own) return new List<ElementId>();
        return Document.Elements.OfType<ElementType>()
            .Where(t => t.GetType() == own.GetType() && t.Kind == own.Kind).Select(t => t.Id).ToList();
    }

    /// <summary>
    /// The view argument is ignored in this stub, so the box is the same for every view. Revit
    /// gives the extent the element has in that view, or its model extent when the view is null.
    /// </summary>
    public BoundingBoxXYZ get_BoundingBox(View view) => IsValidObject ? Box() : null;

    public Parameter get_Parameter(BuiltInParameter parameterId) =>
        parameterId == BuiltInParameter.INVALID ? null
            : _parameters.FirstOrDefault(p => ((InternalDefinition)p.Definition).BuiltInParameter == parameterId);

    public Parameter LookupParameter(string name) => _parameters.FirstOrDefault(p => p.Definition.Name == name);

    public ParameterSet Parameters => new(_parameters);

    public Entity GetEntity(Schema schema) =>
        Read<Entity>("es:" + schema.GUID) is { } stored ? stored.Copy() : new Entity();

    public void SetEntity(Entity entity)
    {
        if (entity is null || !entity.IsValid()) throw new Exceptions.ArgumentException("The entity is not valid.");
        Write("es:" + entity.Schema.GUID, entity.Copy());
    }

    public bool DeleteEntity(Schema schema)
    {
        if (Read<Entity>("es:" + schema.GUID) is null) return false;
        Write("es:" + schema.GUID, null);
        return true;
    }

    public IList<Guid> GetEntitySchemaGuids() =>
        _values.Where(v => v.Key.StartsWith("es:", StringComparison.Ordinal) && v.Value is not null)
            .Select(v => ((Entity)v.Value).Schema.GUID).ToList();

    public override string ToString() => $"{GetType().Name} {Id} \"{Name}\"";

    // ---- the bag ----

    internal ElementId GroupOf { get; set; }

    internal T Read<T>(string key) => _values.TryGetValue(key, out var value) && value is T t ? t : default;

    internal void Write(string key, object value)
    {
        if (IsValidObject)
        {
            var had = _values.TryGetValue(key, out var old);
            Document.Record(Id, Document.ChangeKind.Modified, () => { if (had) _values[key] = old; else _values.Remove(key); });
        }
        else if (Id != ElementId.InvalidElementId)
            throw new Exceptions.InvalidOperationException($"Element {Id} has been deleted.");
        _values[key] = value;
    }

    internal virtual void SetParameterValue(Definition definition, object value) => Write("p:" + definition.Name, value);

    internal bool HasEntity(Guid schemaGuid) => _values.TryGetValue("es:" + schemaGuid, out var value) && value is not null;

    internal Parameter Define(BuiltInParameter builtIn, string name, StorageType storageType, object initial, bool readOnly = false)
    {
        var parameter = new Parameter(this, new InternalDefinition(name, builtIn), storageType, readOnly);
        _parameters.Add(parameter);
        if (initial is not null) _values["p:" + name] = initial;
        return parameter;
    }

    internal void CopyValuesFrom(Element source)
    {
        foreach (var (key, value) in source._values)
            if (key != "Name" && !key.StartsWith("es:", StringComparison.Ordinal)) _values[key] = value;
        foreach (var p in source._parameters)
            Define(((InternalDefinition)p.Definition).BuiltInParameter, p.Definition.Name, p.StorageType, null, p.IsReadOnly);
    }

    /// <summary>Whether deleting <paramref name="other"/> takes this element with it.</summary>
    internal virtual bool DependsOn(Element other) =>
        OwnerViewId == other.Id || GetTypeId() == other.Id;

    /// <summary>The element's extent in model (or sheet) feet; null when it has none.</summary>
    internal virtual BoundingBoxXYZ Box() => null;

    internal virtual void MoveBy(XYZ translation) =>
        throw new Exceptions.ArgumentException($"Element {Id} cannot be moved.");

    internal virtual void RotateAbout(XYZ point, double angle) =>
        throw new Exceptions.ArgumentException($"Element {Id} cannot be rotated.");
}

public class ElementType : Element
{
    internal ElementType(Document document, ElementKind kind = ElementKind.Plain) : base(document) => Kind = kind;

    internal ElementKind Kind { get; }

    /// <summary>For a viewport type: whether it draws a title under the view.</summary>
    internal bool ShowsTitle { get; init; }

    public virtual string FamilyName => string.Empty;

    public override string Name
    {
        get => base.Name;
        set
        {
            if (IsValidObject && Document.Elements.OfType<ElementType>().Any(t => t != this && t.GetType() == GetType() && t.Name == value))
                throw new Exceptions.ArgumentException($"The name \"{value}\" is already in use.");
            base.Name = value;
        }
    }

    public ElementType Duplicate(string name)
    {
        if (string.IsNullOrEmpty(name) || Document.Elements.OfType<ElementType>().Any(t => t.GetType() == GetType() && t.Name == name))
            throw new Exceptions.ArgumentException($"The name \"{name}\" is already in use or empty.");
        var copy = MakeCopy();
        copy.CopyValuesFrom(this);
        copy.Name = name;
        return Document.Add(copy);
    }

    internal virtual ElementType MakeCopy() => new ElementType(Document, Kind) { ShowsTitle = ShowsTitle };
}

public class FamilySymbol : ElementType
{
    private readonly string _family;

    internal FamilySymbol(Document document, string family, double width, double height) : base(document)
    {
        _family = family;
        SheetWidth = width;
        SheetHeight = height;
    }

    public override string FamilyName => _family;
    public override Category Category => Document.CategoryOf(BuiltInCategory.OST_TitleBlocks);
    internal double SheetWidth { get; }
    internal double SheetHeight { get; }
    internal override ElementType MakeCopy() => new FamilySymbol(Document, _family, SheetWidth, SheetHeight);
}

/// <summary>A title block placed on a sheet, its lower-left corner at the sheet's origin.</summary>
public class FamilyInstance : Element
{
    internal FamilyInstance(Document document) : base(document) { }

    public override Category Category => (Document.GetElement(GetTypeId()) as ElementType)?.Category;

    internal override BoundingBoxXYZ Box()
    {
        if (Document.GetElement(GetTypeId()) is not FamilySymbol symbol) return null;
        var at = Read<XYZ>("At") ?? XYZ.Zero;
        return new BoundingBoxXYZ(at, at + new XYZ(symbol.SheetWidth, symbol.SheetHeight, 0));
    }

    internal override void MoveBy(XYZ translation) => Write("At", (Read<XYZ>("At") ?? XYZ.Zero) + translation);
}

public abstract class Definition
{
    internal Definition(string name) => Name = name;
    public string Name { get; }
}

public sealed class InternalDefinition : Definition
{
    internal InternalDefinition(string name, BuiltInParameter builtIn) : base(name) => BuiltInParameter = builtIn;
    public BuiltInParameter BuiltInParameter { get; }
}

public sealed class ParameterSet : IEnumerable<Parameter>
{
    private readonly List<Parameter> _items;
    internal ParameterSet(IEnumerable<Parameter> items) => _items = items.ToList();
    public IEnumerator<Parameter> GetEnumerator() => _items.GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}

/// <summary>One value of an element, kept in the element's journalled bag.</summary>
public sealed class Parameter
{
    private readonly Element _owner;

    internal Parameter(Element owner, Definition definition, StorageType storageType, bool readOnly)
    {
        _owner = owner;
        Definition = definition;
        StorageType = storageType;
        IsReadOnly = readOnly;
    }

    public Definition Definition { get; }
    public StorageType StorageType { get; }
    public bool IsReadOnly { get; }

    private string Key => "p:" + Definition.Name;

    public string AsString() => StorageType == StorageType.String ? _owner.Read<string>(Key) : null;
    public double AsDouble() => StorageType == StorageType.Double ? _owner.Read<double>(Key) : 0;
    public int AsInteger() => StorageType == StorageType.Integer ? _owner.Read<int>(Key) : 0;
    public ElementId AsElementId() => StorageType == StorageType.ElementId ? _owner.Read<ElementId>(Key) ?? ElementId.InvalidElementId : null;

    public bool Set(string value) => Put(StorageType.String, value);
    public bool Set(double value) => Put(StorageType.Double, value);
    public bool Set(int value) => Put(StorageType.Integer, value);
    public bool Set(ElementId value) => Put(StorageType.ElementId, value);

    private bool Put(StorageType type, object value)
    {
        if (IsReadOnly) throw new Exceptions.InvalidOperationException($"Parameter {Definition.Name} is read-only.");
        if (type != StorageType) return false;
        _owner.SetParameterValue(Definition, value);
        return true;
    }
}

/// <summary>A category, its line look kept on its graphics style so it rolls back with it.</summary>
public sealed class Category
{
    private readonly GraphicsStyle _style;

    internal Category(Document document, string name, CategoryType type, Category parent)
    {
        Name = name;
        CategoryType = type;
        Parent = parent;
        _style = document.Add(new GraphicsStyle(document, this) { Name = name });
        parent?._style.Write("Subs", parent.Subs.Append(this).ToList());
    }

    internal void Init(int weight)
    {
        _style.Write("Weight", weight);
        _style.Write("Color", new Color(0, 0, 0));
        _style.Write("Pattern", LinePatternElement.GetSolidPatternId());
    }

    internal Category Parent { get; }
    private List<Category> Subs => _style.Read<List<Category>>("Subs") ?? new List<Category>();

    public ElementId Id => _style.Id;
    public string Name { get; }
    public CategoryType CategoryType { get; }
    public CategoryNameMap SubCategories => new(Subs);

    public Color LineColor
    {
        get => _style.Read<Color>("Color");
        set => _style.Write("Color", value);
    }

    public static Category GetCategory(Document document, BuiltInCategory categoryId) => document.CategoryOf(categoryId);

    /// <summary>
    /// The graphicsStyleType argument is ignored here and in the line weight and pattern methods
    /// below. One style holds a category's look for both projection and cut, while Revit keeps
    /// separate projection and cut styles, each with its own weight and pattern.
    /// </summary>
    public GraphicsStyle GetGraphicsStyle(GraphicsStyleType graphicsStyleType) => _style;

    public int? GetLineWeight(GraphicsStyleType graphicsStyleType) =>
        _style.Read<int>("Weight") is var w && w > 0 ? w : null;

    public void SetLineWeight(int lineWeight, GraphicsStyleType graphicsStyleType)
    {
        if (lineWeight < 1 || lineWeight > 16) throw new Exceptions.ArgumentException("A line weight runs from 1 to 16.");
        _style.Write("Weight", lineWeight);
    }

    public ElementId GetLinePatternId(GraphicsStyleType graphicsStyleType) =>
        _style.Read<ElementId>("Pattern") ?? ElementId.InvalidElementId;

    public void SetLinePatternId(ElementId linePatternId, GraphicsStyleType graphicsStyleType) =>
        _style.Write("Pattern", linePatternId);

    public override string ToString() => Name;
}

public sealed class CategoryNameMap : IEnumerable<Category>
{
    private readonly List<Category> _items;
    internal CategoryNameMap(IEnumerable<Category> items) => _items = items.OrderBy(c => c.Name, StringComparer.Ordinal).ToList();
    public IEnumerator<Category> GetEnumerator() => _items.GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}

public sealed class Categories
{
    private readonly Document _document;
    internal Categories(Document document) => _document = document;

    public Category NewSubcategory(Category parentCategory, string name)
    {
        if (parentCategory.Parent is not null)
            throw new Exceptions.ArgumentException("A subcategory cannot have subcategories.");
        if (string.IsNullOrWhiteSpace(name) || parentCategory.SubCategories.Any(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase)))
            throw new Exceptions.ArgumentException($"\"{name}\" is empty or already a subcategory of {parentCategory.Name}.");
        _document.RequireModifiable();
        var category = new Category(_document, name, parentCategory.CategoryType, parentCategory);
        category.Init(1);
        return category;
    }
}

public sealed class Settings
{
    internal Settings(Document document) => Categories = new Categories(document);
    public Categories Categories { get; }
}

public class GraphicsStyle : Element
{
    private readonly Category _category;
    internal GraphicsStyle(Document document, Category category) : base(document) => _category = category;
    public override Category Category => _category;
}

public class LinePatternElement : Element
{
    private LinePatternElement(Document document) : base(document) { }

    /// <summary>The solid pattern is no element of any one document; its id is the same everywhere.</summary>
    public static ElementId GetSolidPatternId() => SolidPatternId;

    private static readonly ElementId SolidPatternId = new(-3000);
}

public abstract class ElementFilter
{
    internal abstract bool Passes(Element element);
}

public sealed class ElementClassFilter : ElementFilter
{
    private readonly Type _type;
    public ElementClassFilter(Type type) => _type = type;
    internal override bool Passes(Element element) => _type.IsInstanceOfType(element);
}

/// <summary>The document's elements (or one view's), narrowed by filters when enumerated.</summary>
public sealed class FilteredElementCollector : IEnumerable<Element>
{
    private readonly Document _document;
    private readonly ElementId _viewId;
    private readonly List<Func<Element, bool>> _filters = new();

    public FilteredElementCollector(Document document) => _document = document;

    /// <summary>
    /// A view-scoped collector in this stub keeps only elements whose owner view is that view.
    /// Revit's collects every element visible in the view, model elements included.
    /// </summary>
    public FilteredElementCollector(Document document, ElementId viewId)
    {
        if (document.GetElement(viewId) is not View)
            throw new Exceptions.ArgumentException($"Element {viewId} is not a view.");
        _document = document;
        _viewId = viewId;
    }

    public FilteredElementCollector OfClass(Type type)
    {
        _filters.Add(type.IsInstanceOfType);
        return this;
    }

    public FilteredElementCollector OfCategory(BuiltInCategory category)
    {
        var wanted = _document.CategoryOf(category);
        _filters.Add(e => wanted is not null && e.Category == wanted);
        return this;
    }

    public FilteredElementCollector WherePasses(ElementFilter filter)
    {
        _filters.Add(filter.Passes);
        return this;
    }

    /// <summary>
    /// Enumerating with no filter added works here and yields every element. Revit throws when a
    /// collector is iterated before any filter is applied.
    /// </summary>
    public IEnumerator<Element> GetEnumerator() =>
        _document.Elements
            .Where(e => _viewId is null || e.OwnerViewId == _viewId)
            .Where(e => _filters.All(f => f(e)))
            .GetEnumerator();

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}
