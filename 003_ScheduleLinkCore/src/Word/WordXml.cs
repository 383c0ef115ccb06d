/*
 * Reads DOCX attributes by local name, ignoring namespace prefixes and skipping xmlns
 * declarations.
 */
using System.Globalization;
using System.Xml.Linq;

namespace ScheduleLink.Core.Word;

/// <summary>Общие помощники для чтения атрибутов DOCX.</summary>
internal static class WordXml
{
    public static string? Attr(XElement? element, string localName) =>
        element?.Attributes().FirstOrDefault(a => a.Name.LocalName == localName && !a.IsNamespaceDeclaration)?.Value;

    public static string? Val(XElement? element) => Attr(element, "val");

    /// <summary>
    /// Invariant-culture integer; null when the element or val is missing or not an integer.
    /// </summary>
    public static int? IntVal(XElement? element) =>
        int.TryParse(Val(element), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) ? value : null;
}
