// Stand-in for Revit's API (Autodesk.Revit.DB views, sheets, viewports, text and lines), for
// building and running the Schedule Link add-in here. Written from the add-in's calls; not
// Autodesk's code. Sizes are worked out from what the elements hold: a viewport's box is its view's
// content at the view's scale, a text note's box comes from its width, type size and line count.
namespace Autodesk.Revit.DB;

public class View : Element
{
    internal View(Document document, ViewType viewType, bool isTemplate = false) : base(document)
    {
        ViewType = viewType;
        IsTemplate = isTemplate;
        Write("Scale", 1);
    }

    public ViewType ViewType { get; }
    public bool IsTemplate { get; }
    public override Category Category => Document.CategoryOf(BuiltInCategory.OST_Views);

    public override string Name
    {
        get => base.Name;
        set
        {
            if (IsValidObject && Document.Elements.OfType<View>().Any(v => v != this && v is not ViewSheet && v.Name == value))
                throw new Exceptions.ArgumentException($"A view named \"{value}\" already exists.");
            base.Name = value;
        }
    }

    public int Scale
    {
        get => Read<int>("Scale");
        set
        {
            if (value < 1) throw new Exceptions.ArgumentException("A scale is 1 or more.");
            Write("Scale", value);
        }
    }

    public bool AreGraphicsOverridesAllowed() => !IsTemplate;

    public void SetElementOverrides(ElementId elementId, OverrideGraphicSettings overrideGraphicSettings)
    {
        if (!AreGraphicsOverridesAllowed()) throw new Exceptions.InvalidOperationException("This view does not allow overrides.");
        Write("Override:" + elementId, overrideGraphicSettings);
    }

    /// <summary>Model feet to paper feet: divided by the scale.</summary>
    public IList<TransformWithBoundary> GetModelToProjectionTransforms() =>
        new List<TransformWithBoundary> { new(Transform.Scaling(1.0 / Scale, XYZ.Zero)) };

    /// <summary>What the view shows, in model feet; a small box round the origin when empty.</summary>
    internal (XYZ Min, XYZ Max) Extents()
    {
        var boxes = Document.Elements.Where(e => e.OwnerViewId == Id).Select(e => e.Box()).Where(b => b is not null).ToList();
        if (boxes.Count == 0) return (new XYZ(-0.25, -0.25, 0), new XYZ(0.25, 0.25, 0));
        return (new XYZ(boxes.Min(b => b.Min.X), boxes.Min(b => b.Min.Y), 0), new XYZ(boxes.Max(b => b.Max.X), boxes.Max(b => b.Max.Y), 0));
    }
}

public class ViewDrafting : View
{
    private ViewDrafting(Document document) : base(document, ViewType.DraftingView) { }

    public static ViewDrafting Create(Document document, ElementId viewFamilyTypeId)
    {
        if (document.GetElement(viewFamilyTypeId) is not ViewFamilyType { ViewFamily: ViewFamily.Drafting })
            throw new Exceptions.ArgumentException("The type is not a drafting view type.");
        document.RequireModifiable();
        var view = new ViewDrafting(document);
        view.Name = NextName(document, "Drafting 1");
        view = document.Add(view);
        view.Write("Type", viewFamilyTypeId);
        return view;
    }

    private static string NextName(Document document, string first)
    {
        var taken = document.Elements.OfType<View>().Select(v => v.Name).ToHashSet();
        var name = first;
        for (var n = 2; taken.Contains(name); n++) name = "Drafting " + n;
        return name;
    }
}

public class ViewSheet : View
{
    private ViewSheet(Document document) : base(document, ViewType.DrawingSheet)
    {
        Define(BuiltInParameter.SHEET_NUMBER, "Sheet Number", StorageType.String, null);
        Define(BuiltInParameter.SHEET_NAME, "Sheet Name", StorageType.String, null);
    }

    public override Category Category => Document.CategoryOf(BuiltInCategory.OST_Sheets);

    public string SheetNumber
    {
        get => get_Parameter(BuiltInParameter.SHEET_NUMBER).AsString() ?? string.Empty;
        set => get_Parameter(BuiltInParameter.SHEET_NUMBER).Set(value);
    }

    public override string Name
    {
        get => get_Parameter(BuiltInParameter.SHEET_NAME).AsString() ?? string.Empty;
        set => get_Parameter(BuiltInParameter.SHEET_NAME).Set(value);
    }

    /// <summary>A new sheet with one instance of the title block type (or none for an invalid id), numbered after the others.</summary>
    public static ViewSheet Create(Document document, ElementId titleBlockTypeId)
    {
        var symbol = document.GetElement(titleBlockTypeId) as FamilySymbol;
        if (symbol is null && titleBlockTypeId != ElementId.InvalidElementId)
            throw new Exceptions.ArgumentException("The type is not a title block type.");
        document.RequireModifiable();
        var sheet = document.Add(new ViewSheet(document));
        var taken = document.Elements.OfType<ViewSheet>().Select(s => s.SheetNumber).ToHashSet();
        var number = 1;
        while (taken.Contains(number.ToString(System.Globalization.CultureInfo.InvariantCulture))) number++;
        sheet.SheetNumber = number.ToString(System.Globalization.CultureInfo.InvariantCulture);
        sheet.Name = "Unnamed";
        if (symbol is not null)
        {
            var block = document.Add(new FamilyInstance(document));
            block.Write("Type", symbol.Id);
            block.Write("Owner", sheet.Id);
        }
        return sheet;
    }

    public ISet<ElementId> GetAllViewports() =>
        Document.Elements.OfType<Viewport>().Where(v => v.SheetId == Id).Select(v => v.Id).ToHashSet();

    internal override void SetParameterValue(Definition definition, object value)
    {
        if (definition is InternalDefinition { BuiltInParameter: BuiltInParameter.SHEET_NUMBER } && value is string number
            && (number.Length == 0 || Document.Elements.OfType<ViewSheet>().Any(s => s != this && s.SheetNumber == number)))
            throw new Exceptions.ArgumentException($"Sheet number \"{number}\" is empty or already in use.");
        base.SetParameterValue(definition, value);
    }
}

public class ViewFamilyType : ElementType
{
    internal ViewFamilyType(Document document, ViewFamily family) : base(document) => ViewFamily = family;
    public ViewFamily ViewFamily { get; }
    internal override ElementType MakeCopy() => new ViewFamilyType(Document, ViewFamily);
}

/// <summary>A view placed on a sheet. Its box is the view's content, scaled, where the placement put it.</summary>
public class Viewport : Element
{
    /// <summary>Height of the title a titled viewport type draws under the view (3/8 inch).</summary>
    private const double TitleHeight = 0.375 / 12;

    private Viewport(Document document) : base(document) { }

    public ElementId SheetId => OwnerViewId;
    public ElementId ViewId => Read<ElementId>("View");
    public override Category Category => Document.CategoryOf(BuiltInCategory.OST_Viewports);

    public static bool CanAddViewToSheet(Document document, ElementId viewSheetId, ElementId viewId) =>
        document.GetElement(viewSheetId) is ViewSheet
        && document.GetElement(viewId) is View { IsTemplate: false } view and not ViewSheet
        && (view.ViewType == ViewType.Legend || !document.Elements.OfType<Viewport>().Any(v => v.ViewId == viewId));

    /// <summary>Places the view with the centre of its content at <paramref name="point"/>.</summary>
    public static Viewport Create(Document document, ElementId viewSheetId, ElementId viewId, XYZ point)
    {
        if (!CanAddViewToSheet(document, viewSheetId, viewId))
            throw new Exceptions.ArgumentException("The view cannot be added to the sheet.");
        var type = document.Elements.OfType<ElementType>().FirstOrDefault(t => t.Kind == ElementKind.ViewportType)
            ?? throw new Exceptions.InvalidOperationException("The model has no viewport type.");
        var viewport = document.Add(new Viewport(document));
        viewport.Write("Owner", viewSheetId);
        viewport.Write("View", viewId);
        viewport.Write("Type", type.Id);
        var (min, max) = viewport.Projected();
        viewport.Write("Offset", point.Minus(new XYZ((min.X + max.X) / 2, (min.Y + max.Y) / 2, 0)));
        return viewport;
    }

    public Outline GetBoxOutline()
    {
        var (min, max) = Projected();
        var offset = Read<XYZ>("Offset");
        var title = (Document.GetElement(GetTypeId()) as ElementType)?.ShowsTitle == true ? TitleHeight : 0;
        return new Outline(new XYZ(min.X + offset.X, min.Y + offset.Y - title, 0), new XYZ(max.X + offset.X, max.Y + offset.Y, 0));
    }

    public XYZ GetBoxCenter()
    {
        var box = GetBoxOutline();
        return new XYZ((box.MinimumPoint.X + box.MaximumPoint.X) / 2, (box.MinimumPoint.Y + box.MaximumPoint.Y) / 2, 0);
    }

    public void SetBoxCenter(XYZ newCenterPoint) => MoveBy(newCenterPoint.Minus(GetBoxCenter()));

    /// <summary>Paper feet of the view to sheet feet.</summary>
    public Transform GetProjectionToSheetTransform() => Transform.Scaling(1, Read<XYZ>("Offset"));

    internal override void MoveBy(XYZ translation) => Write("Offset", Read<XYZ>("Offset") + new XYZ(translation.X, translation.Y, 0));

    internal override BoundingBoxXYZ Box()
    {
        var box = GetBoxOutline();
        return new BoundingBoxXYZ(box.MinimumPoint, box.MaximumPoint);
    }

    internal override bool DependsOn(Element other) => base.DependsOn(other) || ViewId == other.Id;

    private (XYZ Min, XYZ Max) Projected()
    {
        var view = (View)Document.GetElement(ViewId);
        var (min, max) = view.Extents();
        return (min.Times(1.0 / view.Scale), max.Times(1.0 / view.Scale));
    }
}

public sealed class OverrideGraphicSettings
{
    internal int ProjectionLineWeight { get; private set; } = -1;

    public OverrideGraphicSettings SetProjectionLineWeight(int lineWeight)
    {
        if (lineWeight < 1 || lineWeight > 16) throw new Exceptions.ArgumentException("A line weight runs from 1 to 16.");
        ProjectionLineWeight = lineWeight;
        return this;
    }
}

public class CurveElement : Element
{
    internal CurveElement(Document document) : base(document) { }

    public Curve GeometryCurve => Read<Curve>("Curve");

    /// <summary>The graphics style of Lines or one of its subcategories.</summary>
    public Element LineStyle
    {
        get => Document.GetElement(Read<ElementId>("Style"));
        set
        {
            var lines = Document.CategoryOf(BuiltInCategory.OST_Lines);
            if (value is not GraphicsStyle style || (style.Category != lines && style.Category?.Parent != lines))
                throw new Exceptions.ArgumentException("A line style is a graphics style of Lines.");
            Write("Style", style.Id);
        }
    }

    public override Category Category => Document.CategoryOf(BuiltInCategory.OST_Lines);

    internal override BoundingBoxXYZ Box() =>
        BoundingBoxXYZ.Around(new[] { GeometryCurve.GetEndPoint(0), GeometryCurve.GetEndPoint(1) });

    internal override void MoveBy(XYZ translation) => Write("Curve", GeometryCurve.Moved(p => p + translation));

    internal override void RotateAbout(XYZ point, double angle) => Write("Curve", GeometryCurve.Moved(p => Rotated(p, point, angle)));

    internal static XYZ Rotated(XYZ p, XYZ about, double angle)
    {
        double dx = p.X - about.X, dy = p.Y - about.Y, c = Math.Cos(angle), s = Math.Sin(angle);
        return new XYZ(about.X + dx * c - dy * s, about.Y + dx * s + dy * c, p.Z);
    }
}

public class DetailCurve : CurveElement
{
    internal DetailCurve(Document document) : base(document) { }
}

public class TextElementType : ElementType
{
    internal TextElementType(Document document) : base(document) { }
}

public class TextNoteType : TextElementType
{
    internal TextNoteType(Document document) : base(document) { }

    internal double Size => get_Parameter(BuiltInParameter.TEXT_SIZE)?.AsDouble() ?? 0;
    internal override ElementType MakeCopy() => new TextNoteType(Document);
}

public sealed class TextNoteOptions
{
    public TextNoteOptions(ElementId typeId) => TypeId = typeId;
    internal ElementId TypeId { get; }
    public HorizontalTextAlignment HorizontalAlignment { get; set; } = HorizontalTextAlignment.Left;
    public VerticalTextAlignment VerticalAlignment { get; set; } = VerticalTextAlignment.Top;
}

public class TextElement : Element
{
    // Limits of a note's paper width, in multiples of its type's text size.
    private const double MinWidthInSizes = 1, MaxWidthInSizes = 400;

    internal TextElement(Document document) : base(document) { }

    public XYZ Coord => Read<XYZ>("Coord");

    public string Text
    {
        get => Read<FormattedText>("Text")?.GetPlainText() ?? string.Empty;
        set
        {
            var text = new FormattedText();
            text.SetPlainText(value ?? throw new Exceptions.ArgumentException("Text cannot be null."));
            Write("Text", text);
        }
    }

    public FormattedText GetFormattedText() => Read<FormattedText>("Text").Copy();

    public void SetFormattedText(FormattedText formattedText) => Write("Text", formattedText.Copy());

    public static double GetMinimumAllowedWidth(Document document, ElementId textTypeId) => SizeOf(document, textTypeId) * MinWidthInSizes;
    public static double GetMaximumAllowedWidth(Document document, ElementId textTypeId) => SizeOf(document, textTypeId) * MaxWidthInSizes;

    private static double SizeOf(Document document, ElementId typeId) =>
        (document.GetElement(typeId) as TextNoteType)?.Size ?? throw new Exceptions.ArgumentException("The type is not a text note type.");

    /// <summary>
    /// The note's box: its width and its wrapped lines (a character taken as 0.6 of the text size wide,
    /// a line as 1.5 sizes high), hung from Coord by its horizontal alignment and its top, turned by its rotation, at the view's scale.
    /// </summary>
    internal override BoundingBoxXYZ Box()
    {
        var size = (Document.GetElement(GetTypeId()) as TextNoteType)?.Size ?? 0;
        var scale = (Document.GetElement(OwnerViewId) as View)?.Scale ?? 1;
        var width = Read<double>("Width");
        var perLine = Math.Max(1, (int)(width / (0.6 * Math.Max(size, 1e-6))));
        var lines = Text.TrimEnd('\r').Split('\r').Sum(p => Math.Max(1, (p.Length + perLine - 1) / perLine));
        double w = width * scale, h = lines * 1.5 * size * scale;
        var left = Read<HorizontalTextAlignment>("HAlign") switch
        {
            HorizontalTextAlignment.Center => -w / 2,
            HorizontalTextAlignment.Right => -w,
            _ => 0,
        };
        const double top = 0; // hung from its top: the one vertical alignment there is
        var at = Coord;
        var angle = Read<double>("Angle");
        var corners = new[] { (left, top), (left + w, top), (left, top - h), (left + w, top - h) }
            .Select(c => CurveElement.Rotated(new XYZ(at.X + c.Item1, at.Y + c.Item2, at.Z), at, angle));
        return BoundingBoxXYZ.Around(corners);
    }

    internal override void MoveBy(XYZ translation) => Write("Coord", Coord + translation);

    internal override void RotateAbout(XYZ point, double angle)
    {
        Write("Coord", CurveElement.Rotated(Coord, point, angle));
        Write("Angle", Read<double>("Angle") + angle);
    }
}

public class TextNote : TextElement
{
    private TextNote(Document document) : base(document) { }

    public override Category Category => Document.CategoryOf(BuiltInCategory.OST_TextNotes);

    public static TextNote Create(Document document, ElementId viewId, XYZ position, double width, string text, TextNoteOptions options)
    {
        if (document.GetElement(viewId) is not View { IsTemplate: false })
            throw new Exceptions.ArgumentException("Text notes go in a view.");
        double min = GetMinimumAllowedWidth(document, options.TypeId), max = GetMaximumAllowedWidth(document, options.TypeId);
        if (width < min - 1e-9 || width > max + 1e-9)
            throw new Exceptions.ArgumentException($"The width {width} is outside {min}..{max}.");
        if (string.IsNullOrEmpty(text)) throw new Exceptions.ArgumentException("A text note needs text.");
        document.RequireModifiable();
        var note = document.Add(new TextNote(document));
        note.Write("Owner", viewId);
        note.Write("Type", options.TypeId);
        note.Write("Coord", position);
        note.Write("Width", width);
        note.Write("HAlign", options.HorizontalAlignment);
        note.Text = text;
        return note;
    }
}

/// <summary>
/// A note's text with its character formats (bold, italic, underline) and paragraph formats (list type,
/// indent, start number). Paragraphs end with '\r'.
/// </summary>
public sealed class FormattedText
{
    private const int MaxIndent = 8, MinStart = 1, MaxStart = 9999;

    private string _text = string.Empty;
    private bool[] _bold = Array.Empty<bool>(), _italic = Array.Empty<bool>(), _underline = Array.Empty<bool>();
    private readonly Dictionary<int, (ListType List, int Indent, int Start)> _paragraphs = new();

    public FormattedText() { }

    public string GetPlainText() => _text;

    public void SetPlainText(string plainText)
    {
        _text = plainText ?? throw new Exceptions.ArgumentException("Text cannot be null.");
        _bold = new bool[_text.Length];
        _italic = new bool[_text.Length];
        _underline = new bool[_text.Length];
        _paragraphs.Clear();
    }

    public int GetMaximumIndentLevel() => MaxIndent;
    public int GetMinimumListStartNumber() => MinStart;
    public int GetMaximumListStartNumber() => MaxStart;

    public void SetBoldStatus(bool isBold) => Array.Fill(_bold, isBold);
    public void SetItalicStatus(bool isItalic) => Array.Fill(_italic, isItalic);
    public void SetUnderlineStatus(bool isUnderlined) => Array.Fill(_underline, isUnderlined);
    public void SetBoldStatus(TextRange textRange, bool isBold) => Fill(_bold, textRange, isBold);
    public void SetItalicStatus(TextRange textRange, bool isItalic) => Fill(_italic, textRange, isItalic);
    public void SetUnderlineStatus(TextRange textRange, bool isUnderlined) => Fill(_underline, textRange, isUnderlined);

    public void SetListType(TextRange textRange, ListType listType) =>
        Paragraphs(textRange, p => p with { List = listType });

    public void SetIndentLevel(TextRange textRange, int indentLevel)
    {
        if (indentLevel < 0 || indentLevel > MaxIndent) throw new Exceptions.ArgumentException($"An indent level runs from 0 to {MaxIndent}.");
        Paragraphs(textRange, p => p with { Indent = indentLevel });
    }

    /// <summary>Only numbered or lettered paragraphs take a start number.</summary>
    public void SetListStartNumber(TextRange textRange, int startNumber)
    {
        if (startNumber < MinStart || startNumber > MaxStart) throw new Exceptions.ArgumentException($"A start number runs from {MinStart} to {MaxStart}.");
        Paragraphs(textRange, p => p.List is ListType.None or ListType.Bullet
            ? throw new Exceptions.ArgumentException("The paragraph is not a numbered list.")
            : p with { Start = startNumber });
    }

    internal FormattedText Copy()
    {
        var copy = new FormattedText { _text = _text, _bold = (bool[])_bold.Clone(), _italic = (bool[])_italic.Clone(), _underline = (bool[])_underline.Clone() };
        foreach (var (k, v) in _paragraphs) copy._paragraphs[k] = v;
        return copy;
    }

    private void Check(TextRange range)
    {
        if (range.Start + range.Length > _text.Length) throw new Exceptions.ArgumentException("The range runs past the text.");
    }

    private void Fill(bool[] flags, TextRange range, bool value)
    {
        Check(range);
        Array.Fill(flags, value, range.Start, range.Length);
    }

    /// <summary>Changes every paragraph the range touches (at least the one it starts in), keyed by where the paragraph starts.</summary>
    private void Paragraphs(TextRange range, Func<(ListType List, int Indent, int Start), (ListType, int, int)> change)
    {
        Check(range);
        var rangeEnd = range.Start + Math.Max(range.Length, 1);
        var start = 0;
        foreach (var paragraph in _text.Split('\r'))
        {
            var end = start + paragraph.Length; // where its '\r' is
            if (start < rangeEnd && range.Start <= end && (start < _text.Length || _text.Length == 0))
                _paragraphs[start] = change(_paragraphs.TryGetValue(start, out var p) ? p : (ListType.None, 0, MinStart));
            start = end + 1;
        }
    }
}

public static class ElementTransformUtils
{
    public static void MoveElement(Document document, ElementId elementToMove, XYZ translation) =>
        Find(document, elementToMove).MoveBy(translation);

    public static void RotateElement(Document document, ElementId elementToRotate, Line axis, double angle)
    {
        var direction = axis.GetEndPoint(1).Minus(axis.GetEndPoint(0));
        if (Math.Abs(direction.X) > 1e-9 || Math.Abs(direction.Y) > 1e-9)
            throw new Exceptions.ArgumentException("Elements in a view turn about an axis normal to the view.");
        Find(document, elementToRotate).RotateAbout(axis.GetEndPoint(0), angle);
    }

    private static Element Find(Document document, ElementId id) =>
        document.GetElement(id) ?? throw new Exceptions.ArgumentException($"Element {id} is not in the document.");
}

/// <summary>Ownership in a workshared model, from the checkout table a host stages on the document.</summary>
public static class WorksharingUtils
{
    public static CheckoutStatus GetCheckoutStatus(Document document, ElementId elementId, out string owner)
    {
        owner = document.Owners.TryGetValue(elementId, out var who) ? who : string.Empty;
        return owner.Length == 0 ? CheckoutStatus.NotOwned
            : owner == Document.CurrentUser ? CheckoutStatus.OwnedByCurrentUser : CheckoutStatus.OwnedByOtherUser;
    }

    /// <summary>
    /// Always reports the element as current with central and ignores both arguments, unlike Revit,
    /// which checks the element against the central model and can report it as updated or deleted
    /// there.
    /// </summary>
    public static ModelUpdatesStatus GetModelUpdatesStatus(Document document, ElementId elementId) =>
        ModelUpdatesStatus.CurrentWithCentral;

    /// <summary>Takes what nobody else holds; returns the ids now held by this user.</summary>
    public static ICollection<ElementId> CheckoutElements(Document document, ICollection<ElementId> elementsToCheckout)
    {
        if (!document.IsWorkshared)
            throw new Exceptions.CentralModelException("The central model cannot be reached.");
        var taken = new List<ElementId>();
        foreach (var id in elementsToCheckout)
        {
            if (GetCheckoutStatus(document, id, out _) == CheckoutStatus.OwnedByOtherUser) continue;
            document.SetCheckout(id, Document.CurrentUser);
            taken.Add(id);
        }
        return taken;
    }
}
