using System.Globalization;
using Autodesk.Revit.DB;
using ScheduleLink.Revit.Logic;

namespace ScheduleLink.Revit.Drawing;

/// <summary>
/// One text note type per distinct cell font and height, used if the model
/// already has a matching one, else created from a copy of the model's default
/// text type or, failing that, any of its text types.
/// Only what the link needs is written — family, size, width factor 1,
/// not bold, italic or underline (a cell's own go on the note), background
/// transparent, no border, black.
/// </summary>
public sealed class TextTypes
{
    private readonly Document _doc;
    private List<TextNoteType> _types;
    private readonly Dictionary<string, ElementId> _cache =
        new(StringComparer.Ordinal);

    public TextTypes(Document doc) => _doc = doc;

    /// <summary>A text type of the given height and font, made if needed.</summary>
    public ElementId For(double heightInches, string font = null)
    {
        // "R" round-trips the double exactly and the invariant culture fixes the decimal mark, so
        // equal heights always give the same key.
        string key = heightInches.ToString("R", CultureInfo.InvariantCulture)
            + "|" + StyleNames.FontOrDefault(font);
        if (_cache.TryGetValue(key, out ElementId id)) return id;
        // Types are collected once per TextTypes; the types it makes are added to the same list,
        // so a later size sees them.
        _types ??= new FilteredElementCollector(_doc).OfClass(typeof(TextNoteType))
            .Cast<TextNoteType>().ToList();
        TextNoteType existing = _types
            .Where(t => Facts(t).MatchesSchedule(heightInches, font))
            .OrderBy(t => string.Equals(t.Name, StyleNames.TextType(heightInches, font),
                StringComparison.OrdinalIgnoreCase) ? 0 : 1)
            .FirstOrDefault();
        id = (existing?.Id) ?? Create(heightInches, font).Id;
        _cache[key] = id;
        return id;
    }

    /// <summary>
    /// What a text type carries that decides whether it fits a schedule: font,
    /// size, width factor, bold, italic, underline, background, border and
    /// colour. A parameter that cannot be read counts as empty or zero.
    /// </summary>
    public static TextTypeFacts Facts(TextNoteType type) => new()
    {
        Font = type.get_Parameter(BuiltInParameter.TEXT_FONT)?.AsString() ?? string.Empty,
        SizeFeet = type.get_Parameter(BuiltInParameter.TEXT_SIZE)?.AsDouble() ?? 0,
        WidthFactor = type.get_Parameter(BuiltInParameter.TEXT_WIDTH_SCALE)?.AsDouble() ?? 0,
        Bold = Flag(type, BuiltInParameter.TEXT_STYLE_BOLD),
        Italic = Flag(type, BuiltInParameter.TEXT_STYLE_ITALIC),
        Underline = Flag(type, BuiltInParameter.TEXT_STYLE_UNDERLINE),
        TransparentBackground =
            (type.get_Parameter(BuiltInParameter.TEXT_BACKGROUND)?.AsInteger() ?? 0) == 1,
        ShowBorder = Flag(type, BuiltInParameter.TEXT_BOX_VISIBILITY),
        Color = type.get_Parameter(BuiltInParameter.LINE_COLOR)?.AsInteger() ?? 0,
    };

    /// <summary>
    /// A new type copied from the model's default text type, or from any of
    /// its text types when there is no default; only the properties listed on
    /// the class are set, every other keeps the copied type's own value.
    /// </summary>
    private TextNoteType Create(double heightInches, string font)
    {
        var source = _doc.GetElement(_doc.GetDefaultElementTypeId(ElementTypeGroup.TextNoteType)) as TextNoteType;
        // A model with no default text type and no text types at all cannot be copied from, so
        // that case throws.
        source ??= _types.FirstOrDefault() ??
            throw new InvalidOperationException("The model has no text types to copy.");
        // The name is checked against every known type name, the new ones included, so a duplicate
        // name is never produced.
        string name = StyleNames.FreeName(StyleNames.TextType(heightInches, font),
            _types.Select(t => t.Name).ToList());
        var type = (TextNoteType)source.Duplicate(name);
        Set(type, BuiltInParameter.TEXT_FONT, StyleNames.FontOrDefault(font));
        Set(type, BuiltInParameter.TEXT_SIZE, heightInches / PaperGeometry.InchesPerFoot);
        Set(type, BuiltInParameter.TEXT_WIDTH_SCALE, 1.0);
        Set(type, BuiltInParameter.TEXT_STYLE_BOLD, 0);
        Set(type, BuiltInParameter.TEXT_STYLE_ITALIC, 0);
        Set(type, BuiltInParameter.TEXT_STYLE_UNDERLINE, 0);
        Set(type, BuiltInParameter.TEXT_BACKGROUND, 1); // transparent
        Set(type, BuiltInParameter.TEXT_BOX_VISIBILITY, 0);   // no border
        Set(type, BuiltInParameter.LINE_COLOR, 0);      // black
        _types.Add(type);
        return type;
    }

    private static bool Flag(Element e, BuiltInParameter p) =>
        (e.get_Parameter(p)?.AsInteger() ?? 0) != 0;

    private static void Set(Element e, BuiltInParameter p, string value)
    {
        Parameter param = e.get_Parameter(p);
        // A parameter that is missing or read-only is skipped without error, and the copied value
        // stays.
        if (param != null && !param.IsReadOnly) param.Set(value);
    }

    private static void Set(Element e, BuiltInParameter p, double value)
    {
        Parameter param = e.get_Parameter(p);
        if (param != null && !param.IsReadOnly) param.Set(value);
    }

    private static void Set(Element e, BuiltInParameter p, int value)
    {
        Parameter param = e.get_Parameter(p);
        if (param != null && !param.IsReadOnly) param.Set(value);
    }
}
