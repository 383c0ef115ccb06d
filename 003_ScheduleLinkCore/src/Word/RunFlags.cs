/*
 * Reads bold, italic and underline from a run-properties element into three-state flags and layers
 * them, so a more specific source overrides only the flags it sets.
 */
using System.Xml.Linq;
using ScheduleLink.Core.Packaging;

namespace ScheduleLink.Core.Word;

/// <summary>
/// Начертание run: полужирный, курсив, подчёркивание; null — не задано.
/// </summary>
internal sealed class RunFlags
{
    public bool? Bold { get; set; }
    public bool? Italic { get; set; }
    public bool? Underline { get; set; }

    public static RunFlags From(XElement? rPr)
    {
        if (rPr is null)
        {
            return new RunFlags();
        }

        // Underline counts as on when a u element exists with any val other than none, including
        // when val is absent.
        return new RunFlags
        {
            Bold = Flag(rPr, "b"),
            Italic = Flag(rPr, "i"),
            Underline = rPr.Child("u") is { } u ? WordXml.Val(u) is not ("none") : null,
        };
    }

    /// <summary>Наложение более конкретного источника: задано — побеждает.</summary>
    public void Overlay(RunFlags other)
    {
        Bold = other.Bold ?? Bold;
        Italic = other.Italic ?? Italic;
        Underline = other.Underline ?? Underline;
    }

    private static bool? Flag(XElement rPr, string name)
    {
        // A missing element yields null, leaving the flag to lower layers; off also counts as an
        // explicit reset.
        var element = rPr.Child(name);
        if (element is null)
        {
            return null;
        }

        var value = WordXml.Val(element);

        // w:b без значения = истина; w:b w:val="0"/"false" — явный сброс.
        return value is null || value != "0" && value != "false" && value != "off";
    }
}
