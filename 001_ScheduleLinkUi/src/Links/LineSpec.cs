using System;
using System.Globalization;
using ScheduleLink.Ui.Drawing;

namespace ScheduleLink.Ui.Links
{
    /// <summary>
    /// One border line as the user chose it: which line STYLE, and the weight.
    /// </summary>
    /// <remarks>
    /// An empty <see cref="Style"/> means "the Schedule Link default". Styles are compared ORDINALLY,
    /// so layer names survive a round-trip exactly.
    /// </remarks>
    public sealed class LineSpec : IEquatable<LineSpec>
    {
        /// <summary>The out-of-the-box look: default style, weight 1.</summary>
        public static LineSpec Default { get; } = new LineSpec(String.Empty, 1);

        /// <remarks>
        /// Weights run 0..5; weight 0 means the style's own weight.
        /// </remarks>
        public LineSpec(string style, int weight)
        {
            // A null style is stored as empty, which means the default style.
            Style = style ?? String.Empty;
            Weight = weight;
        }

        /// <summary>The line style's name; empty for the default.</summary>
        public string Style { get; }

        public bool IsDefaultStyle { get { return Style.Length == 0; } }

        public int Weight { get; }

        public LineSpec WithWeight(int weight) { return new LineSpec(Style, weight); }

        public LineSpec WithStyle(string style) { return new LineSpec(style, Weight); }

        /// <summary>'weight|style', as read back by <see cref="Parse"/>.</summary>
        public string Serialize()
        {
            // The weight comes first, so a style name that itself contains '|' still reads back
            // whole.
            return Weight.ToString(CultureInfo.InvariantCulture) + "|" + Style;
        }

        /// <summary>Returns <paramref name="fallback"/> on null/empty/malformed text, so a bad value is SKIPPED.</summary>
        public static LineSpec Parse(string text, LineSpec fallback)
        {
            if (String.IsNullOrEmpty(text)) return fallback;
            int bar = text.IndexOf('|');
            int weight;
            // The bar must be preceded by a weight, and the weight must lie in 0..5. The
            // constructor does not check the range, but Parse does.
            if (bar <= 0
                || !int.TryParse(text.Substring(0, bar), NumberStyles.Integer,
                                 CultureInfo.InvariantCulture, out weight)
                || weight < 0 || weight > 5) return fallback;
            // Everything after the first '|' is the style, and it may be empty.
            return new LineSpec(text.Substring(bar + 1), weight);
        }

        public bool Equals(LineSpec other)
        {
            // Styles are compared ordinally here, unlike the case-insensitive matching in
            // StyleFallback.
            return other != null && other.Weight == Weight && String.Equals(other.Style, Style, StringComparison.Ordinal);
        }

        public override bool Equals(object obj) { return Equals(obj as LineSpec); }

        public override int GetHashCode()
        {
            // Hashing with the default string hash stays consistent with the ordinal Equals.
            return Style.GetHashCode() * 31 + Weight;
        }
    }

    /// <summary>
    /// The drawn roles as KEYS for settings, and their labels.
    /// </summary>
    /// <remarks>
    /// Slanted lines are diagonals inside a cell and the carried Excel diagonals: ONE role, not two.
    /// The grid role is the interior grid.
    /// </remarks>
    public static class LineRoleNames
    {
        public static string Key(LineRole role)
        {
            switch (role)
            {
                case LineRole.Outer: return "outer";
                case LineRole.Title: return "title";
                case LineRole.Header: return "header";
                case LineRole.Slanted: return "slanted";
                // Grid and any unrecognised role share the "grid" key.
                default: return "grid";
            }
        }

        public static string Label(LineRole role)
        {
            switch (role)
            {
                case LineRole.Outer: return "Outer border";
                case LineRole.Title: return "Title row lines";
                case LineRole.Header: return "Heading row lines";
                case LineRole.Slanted: return "Slanted lines (diagonals and Excel lines)";
                default: return "Interior grid lines";
            }
        }

        /// <summary>
        /// This is the order in which the roles are listed and checked.
        /// </summary>
        public static System.Collections.Generic.IReadOnlyList<LineRole> All { get; } =
            new[] { LineRole.Outer, LineRole.Title, LineRole.Header, LineRole.Grid, LineRole.Slanted };
    }
}
