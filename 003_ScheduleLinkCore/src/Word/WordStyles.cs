/*
 * Indexes a styles part by style id and resolves inherited settings along basedOn chains. The
 * constructor records every style, the default paragraph style and the document-default run
 * properties. Chain walks the inheritance, and Numbering and Resolve build on it to find list
 * numbering and the effective bold, italic and underline of a run.
 */
using System.Xml.Linq;
using ScheduleLink.Core.Packaging;

namespace ScheduleLink.Core.Word;

internal sealed class WordStyles
{
    private readonly Dictionary<string, XElement> _styles = new();
    private readonly XElement? _defaultRunProperties;
    private readonly string? _defaultParagraphStyle;

    public WordStyles(XElement? root)
    {
        if (root is null)
        {
            return;
        }

        foreach (var style in root.Children("style"))
        {
            var id = WordXml.Attr(style, "styleId");
            if (id is null)
            {
                continue;
            }

            // A repeated styleId overwrites the earlier entry, and the last default paragraph
            // style seen wins.
            _styles[id] = style;
            if (WordXml.Attr(style, "type") == "paragraph" && WordXml.Attr(style, "default") is "1" or "true")
            {
                _defaultParagraphStyle = id;
            }
        }

        _defaultRunProperties = root.Child("docDefaults")?.Child("rPrDefault")?.Child("rPr");
    }

    public string? DefaultParagraphStyle => _defaultParagraphStyle;

    /// <summary>Цепочка наследования style → basedOn → basedOn..., без зацикливания.</summary>
    public IEnumerable<XElement> Chain(string? styleId)
    {
        var seen = new HashSet<string>();
        // seen.Add fails on a revisited id, so a cycle where A is based on B and B on A yields A
        // and B once and stops; an unknown id also ends the chain.
        while (styleId is not null && seen.Add(styleId) && _styles.TryGetValue(styleId, out var style))
        {
            yield return style;
            styleId = WordXml.Val(style.Child("basedOn"));
        }
    }

    /// <summary>
    /// Нумерация стиля: numId и ilvl берутся по отдельности с ближайшего стиля цепочки
    /// наследования, где они заданы.
    /// </summary>
    public (string? NumId, int? Level) Numbering(string? styleId)
    {
        string? numId = null;
        int? level = null;
        foreach (var style in Chain(styleId))
        {
            var pPr = style.Child("pPr");
            if (pPr?.Child("numPr") is not { } numPr)
            {
                continue;
            }

            numId ??= WordXml.Val(numPr.Child("numId"));
            // Each value is kept from the nearest style that sets it: if A sets numId 5 and its
            // base B sets ilvl 2, the result is (5, 2).
            level ??= WordXml.IntVal(numPr.Child("ilvl"));
            if (numId is not null && level is not null)
            {
                break;
            }
        }

        return (numId, level);
    }

    public string? NumIdOfStyle(string styleId) => Numbering(styleId).NumId;

    /// <summary>
    /// Начертание run: docDefaults → стиль абзаца (с basedOn) → стиль символа (rStyle) → у run.
    /// </summary>
    public RunFlags Resolve(string? paragraphStyle, XElement? runProperties)
    {
        var result = RunFlags.From(_defaultRunProperties);
        // Chains are reversed so base styles apply first and derived styles overwrite them;
        // without a paragraph style the default one is used.
        foreach (var style in Chain(paragraphStyle ?? _defaultParagraphStyle).Reverse())
        {
            result.Overlay(RunFlags.From(style.Child("rPr")));
        }

        var characterStyle = WordXml.Val(runProperties?.Child("rStyle"));
        foreach (var style in Chain(characterStyle).Reverse())
        {
            result.Overlay(RunFlags.From(style.Child("rPr")));
        }

        result.Overlay(RunFlags.From(runProperties));
        return result;
    }
}
