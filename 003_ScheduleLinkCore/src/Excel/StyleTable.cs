using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using ScheduleLink.Core.Formatting;
using ScheduleLink.Core.Packaging;

namespace ScheduleLink.Core.Excel
{
    /// <summary>
    /// Resolves a cell's style index (the <c>s</c> attribute) to a <see cref="CellStyle"/>.
    /// <para>
    /// An xlsx stylesheet is three parallel tables plus a fourth whose entries cross-reference them:
    /// <c>numFmts</c> name custom format codes, <c>fonts</c> and <c>borders</c> hold the drawable
    /// attributes, and <c>cellXfs</c> is the real list of cell styles — each entry picks a number
    /// format id, a font, a border and an alignment by index into the other tables.  Held cells
    /// address <c>cellXfs</c> directly, which is where a table that resolves only fonts goes wrong:
    /// a right-aligned money column or a centred header comes out left-aligned, and a bordered
    /// total row loses its rule.
    /// </para>
    /// </summary>
    internal sealed class StyleTable
    {
        /// <summary>
        /// Never empty: Parse returns Empty instead of an empty list, and the indexer's fallback to
        /// _styles[0] relies on that.
        /// </summary>
        private readonly IReadOnlyList<CellStyle> _styles;

        private StyleTable(IReadOnlyList<CellStyle> styles)
        {
            _styles = styles;
        }

        /// <summary>The style at an index, falling back to the first style when the index is out of range.</summary>
        public CellStyle this[int index] => index >= 0 && index < _styles.Count ? _styles[index] : _styles[0];

        public static StyleTable Parse(XDocument document)
        {
            var root = document.Root;
            // A stylesheet with no root element resolves every index to the default style.
            if (root == null) return Empty;

            var numberFormats = new Dictionary<int, string>();
            // Entries with an unparseable numFmtId are skipped. When an id repeats, the last
            // formatCode wins.
            foreach (var numFmt in root.Child("numFmts")?.Children("numFmt") ?? Enumerable.Empty<XElement>())
                if (int.TryParse(numFmt.Attr("numFmtId"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var id))
                    numberFormats[id] = numFmt.Attr("formatCode") ?? "General";

            // Fonts and borders keep document order, because cellXfs picks them by zero-based
            // position.
            var fonts = (root.Child("fonts")?.Children("font") ?? Enumerable.Empty<XElement>())
                .Select(ParseFont).ToList();

            var borders = (root.Child("borders")?.Children("border") ?? Enumerable.Empty<XElement>())
                .Select(ParseBorders).ToList();

            var styles = new List<CellStyle>();
            foreach (var xf in root.Child("cellXfs")?.Children("xf") ?? Enumerable.Empty<XElement>())
            {
                // A missing or unparseable id reads as 0, so such an xf falls back to the first
                // font, the first border and built-in format 0.
                var numFmtId = IntAttr(xf, "numFmtId");
                var font = Pick(fonts, IntAttr(xf, "fontId"), FontInfo.Default);
                var border = Pick(borders, IntAttr(xf, "borderId"), CellBorders.None);

                // alignment may be null; every attribute read through it then takes its default:
                // General, Bottom, no wrap, rotation 0.
                var alignment = xf.Child("alignment");
                // A custom code from numFmts wins over a built-in format with the same id.
                styles.Add(new CellStyle(
                    font,
                    border,
                    ParseHorizontal(alignment?.Attr("horizontal")),
                    ParseVertical(alignment?.Attr("vertical")),
                    alignment?.BoolAttr("wrapText") == true,
                    numFmtId,
                    numberFormats.TryGetValue(numFmtId, out var custom) ? custom : BuiltInNumberFormats.Get(numFmtId),
                    IntAttr(alignment, "textRotation")));
            }

            // An empty cellXfs still yields one style, so index lookups never meet an empty list.
            return styles.Count == 0 ? Empty : new StyleTable(styles);
        }

        /// <summary>
        /// A font element → its size, face, and emphasis flags.  Missing pieces fall back
        /// to an 11-point Calibri because some producers leave <c>sz</c> or <c>name</c> off.
        /// </summary>
        private static FontInfo ParseFont(XElement font)
        {
            var sizeAttr = font.Child("sz")?.Attr("val");
            // The size is parsed with the invariant culture, so "10.5" reads as 10.5 points under
            // any locale. A size that cannot be parsed becomes 11.
            var size = double.TryParse(sizeAttr, NumberStyles.Float, CultureInfo.InvariantCulture, out var points) ? points : 11d;
            var face = font.Child("name")?.Attr("val") ?? "Calibri";
            return new FontInfo(face, size, font.FlagElement("b"), font.FlagElement("i"), ParseUnderline(font.Child("u")));
        }

        private static UnderlineStyle ParseUnderline(XElement u)
        {
            if (u == null) return UnderlineStyle.None;
            switch (u.Attr("val"))
            {
                case null:
                case "single":
                // Accounting underlines draw the same number of lines, so they map to Single and
                // Double.
                case "singleAccounting":
                    return UnderlineStyle.Single;
                case "double":
                case "doubleAccounting":
                    return UnderlineStyle.Double;
                default:
                    return UnderlineStyle.None;
            }
        }

        /// <summary>
        /// Both the left/right and the start/end edge names are accepted. left and right take
        /// precedence when both are present.
        /// </summary>
        private static CellBorders ParseBorders(XElement border) => new CellBorders(
            Weight(border.Child("left") ?? border.Child("start")),
            Weight(border.Child("right") ?? border.Child("end")),
            Weight(border.Child("top")),
            Weight(border.Child("bottom")),
            DiagonalWeight(border, "diagonalDown"),
            DiagonalWeight(border, "diagonalUp"));

        /// <summary>The diagonal table border runs across a cell, so it has no edge of its own — the <c>diagonalDown</c> and <c>diagonalUp</c> flags say where it belongs.</summary>
        private static BorderWeight DiagonalWeight(XElement border, string flag)
        {
            // Without its flag the diagonal element is ignored, even when it carries a style.
            if (!border.BoolAttr(flag, whenMissing: false)) return BorderWeight.None;
            return Weight(border.Child("diagonal"));
        }

        /// <summary>An edge element's <c>style</c> attribute (<c>&lt;left style="medium"&gt;</c>) → its weight.</summary>
        internal static BorderWeight Weight(XElement edge)
        {
            // Dash patterns collapse to the weight of the solid line they resemble. A missing
            // edge, or an unknown or missing style, means no border.
            switch (edge?.Attr("style"))
            {
                case "hair":
                    return BorderWeight.Hair;
                case "thin":
                case "dotted":
                case "dashed":
                case "dashDot":
                case "dashDotDot":
                    return BorderWeight.Thin;
                case "medium":
                case "mediumDashed":
                case "slantDashDot":
                case "mediumDashDot":
                case "mediumDashDotDot":
                    return BorderWeight.Medium;
                case "double":
                    return BorderWeight.Double;
                case "thick":
                    return BorderWeight.Thick;
                default:
                    return BorderWeight.None;
            }
        }

        private static HorizontalAlignment ParseHorizontal(string value)
        {
            switch (value)
            {
                case "left":
                case "fill":
                case "justify":
                case "distributed":
                    return HorizontalAlignment.Left;
                case "center":
                case "centerContinuous":
                    return HorizontalAlignment.Center;
                case "right":
                    return HorizontalAlignment.Right;
                default:
                    // Missing or unrecognised values stay General rather than being forced left.
                    return HorizontalAlignment.General;
            }
        }

        /// <summary>Excel's default for cells with nothing set is the bottom edge; <c>justify</c> and <c>distributed</c> read as centred.</summary>
        private static VerticalAlignment ParseVertical(string value)
        {
            switch (value)
            {
                case "top":
                    return VerticalAlignment.Top;
                case "center":
                case "justify":
                case "distributed":
                    return VerticalAlignment.Center;
                default:
                    return VerticalAlignment.Bottom;
            }
        }

        private static int IntAttr(XElement element, string name) =>
            element != null && int.TryParse(element.Attr(name), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value)
                ? value
                : 0;

        /// <summary>
        /// Out-of-range indexes, including negative ones, yield the fallback instead of throwing.
        /// </summary>
        private static T Pick<T>(IReadOnlyList<T> items, int index, T fallback) =>
            index >= 0 && index < items.Count ? items[index] : fallback;

        public static StyleTable Empty { get; }
            = new StyleTable(new[] { CellStyle.Default });
    }
}
