// TextStyleRules.cs - pure choice and verification of AutoCAD text styles.
using System;
using System.Globalization;

namespace ScheduleLink.AutoCad.Logic
{
    /// <summary>The facts of an existing text style that decide whether it can be reused.</summary>
    /// <remarks>
    ///     A same-named style is never assumed equivalent.  The drawing facts
    /// must match before it is reused.  When a name is taken by a style that
    /// does not match, a suffixed name is tried instead.
    /// </remarks>
    public sealed class TextStyleFacts
    {
        public bool Bold { get; set; }
        public bool Italic { get; set; }
        public double FixedHeight { get; set; }
        /// <summary>The drawing-state slant in degrees.</summary>
        public double ObliqueAngle { get; set; }
        public bool Vertical { get; set; }
        public bool Mirrored { get; set; }
        public string TypeFace { get; set; } = string.Empty;
        public string FileName { get; set; } = string.Empty;
        public double WidthFactor { get; set; } = 1;
        public bool IsShapeFile { get; set; }
    }

    /// <summary>Pure text-style decisions, tested without a running AutoCAD.</summary>
    public static class TextStyleRules
    {
        public const string Font = "Arial Narrow";
        public const string BaseName = "ARIAL-NARROW";

        public static string PreferredName(bool bold, bool italic, string font = null)
        {
            return BaseNameFor(font) + (bold ? "-BOLD" : string.Empty)
                + (italic ? "-ITALIC" : string.Empty);
        }

        public static bool IsDefaultFont(string font)
        {
            return string.IsNullOrWhiteSpace(font)
                || string.Equals(font.Trim(), Font, StringComparison.OrdinalIgnoreCase);
        }

        public static string BaseNameFor(string font)
        {
            // An empty, blank or Arial Narrow font gives the plain base name.
            if (IsDefaultFont(font)) return BaseName;
            var name = new System.Text.StringBuilder();
            // Runs of non-alphanumerics become one dash, e.g. "Segoe UI  Light" gives
            // "SEGOE-UI-LIGHT".
            foreach (var ch in font.Trim().ToUpperInvariant())
            {
                if (char.IsLetterOrDigit(ch)) name.Append(ch);
                else if (name.Length > 0 && name[name.Length - 1] != '-') name.Append('-');
            }
            var value = name.ToString().Trim('-');
            // A font of only punctuation leaves nothing and falls back to the base name.
            return value.Length == 0 ? BaseName : value;
        }

        public static string FontFile(bool bold, bool italic, string font = null)
        {
            // A non-default font gets no file name, so Matches can only accept it by typeface.
            return IsDefaultFont(font)
                ? "arialn" + (bold ? "b" : string.Empty)
                    + (italic ? "i" : string.Empty) + ".ttf"
                // Ask AutoCAD's Find File/TextStyle resolution for ordinary
                // Windows fonts.  Hard-coding another installation root would
                // falsely match someone else's style and skip this drawing.
                : string.Empty;
        }

        public static string Candidate(string preferred, int n)
        {
            // n = 0 is the bare name, 1 adds "-SL", and later values add the number: "X", "X-SL",
            // "X-SL2", "X-SL3".
            return n == 1 ? preferred + "-SL" : n == 0
                ? preferred : preferred + "-SL" + n.ToString(CultureInfo.InvariantCulture);
        }

        public static bool Matches(TextStyleFacts facts, bool bold, bool italic,
            string font = null)
        {
            var expectedFont = IsDefaultFont(font) ? Font : font.Trim();
            // Any of these drawing facts rules a style out before the font is considered.
            if (facts.IsShapeFile || facts.Vertical || facts.Mirrored) return false;
            if (Math.Abs(facts.WidthFactor - 1) > 1e-9) return false;
            if (Math.Abs(facts.FixedHeight) > 1e-12) return false;
            if (Math.Abs(facts.ObliqueAngle) > 1e-9) return false;
            // A TrueType style records its typeface; recognize it by the
            // requested typeface and its weight and slant, and fall back to
            // the font file name only for the default Arial Narrow.
            if (facts.TypeFace.Length > 0)
                return string.Equals(facts.TypeFace.Trim(), expectedFont,
                        StringComparison.OrdinalIgnoreCase) && facts.Bold == bold
                    && facts.Italic == italic;
            var name = facts.FileName.Trim();
            // Keeps only the file name after the last backslash or slash; with neither, the index
            // is -1 and the whole name stays.
            name = name.Substring(Math.Max(name.LastIndexOf('\\'),
                name.LastIndexOf('/')) + 1);
            // A style known only by its file is accepted only for the default font.
            return IsDefaultFont(font) && string.Equals(name,
                FontFile(bold, italic), StringComparison.OrdinalIgnoreCase);
        }

        public static (string Name, bool Create) Choose(bool bold, bool italic,
            Func<string, TextStyleFacts> lookup, string font = null)
        {
            var preferred = PreferredName(bold, italic, font);
            // Never use a conflicting exact style just because AutoCAD already
            // has it.  The unsuffixed name is accepted only when all verified
            // facts match.
            for (var n = 0; n < 1000; n++)
            {
                var candidate = Candidate(preferred, n);
                var existing = lookup(candidate);
                // A free name is created; a taken name is reused only if its facts match.
                if (existing == null) return (candidate, true);
                if (Matches(existing, bold, italic, font)) return (candidate, false);
            }
            throw new InvalidOperationException(
                "No free text style name for " + preferred + ".");
        }
    }
}
