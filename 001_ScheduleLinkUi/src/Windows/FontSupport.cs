using System.IO;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Media;
using ScheduleLink.Core.Layout;
using ScheduleLink.Ui.Drawing;
using ScheduleLink.Ui.Links;
using WpfColor = System.Windows.Media.Color;
using WpfPoint = System.Windows.Point;
using WpfRect = System.Windows.Rect;

namespace ScheduleLink.Ui.Windows;

/// <summary>
/// Font lookups for the preview: the installed families, a fallback to the
/// default font with a note, the face to draw with (real bold and italic
/// where the family or its condensed parent has them), and a measurer that
/// reads the font's own glyph widths.
/// </summary>
public static class FontSupport
{
    /// <summary>
    /// Filled on first use and never refreshed, so a font installed later is only seen after a
    /// restart.
    /// </summary>
    private static HashSet<string>? _installed;

    /// <summary>Installed font families, sorted, duplicates removed.</summary>
    public static IReadOnlyList<string> InstalledFamilies()
    {
        var found = new List<string>();
        try
        {
            foreach (FontFamily family in Fonts.SystemFontFamilies)
            {
                // The English family name is preferred so names match what the options store;
                // Source is used when no en-us name exists.
                string name = family.FamilyNames.TryGetValue(XmlLanguage.GetLanguage("en-us"), out string? en)
                    ? en!
                    : family.Source;
                if (!string.IsNullOrWhiteSpace(name))
                {
                    found.Add(name);
                }
            }
        }
        catch (Exception exception) when (exception is InvalidOperationException or ArgumentException)
        {
        }

        found.Sort(StringComparer.CurrentCultureIgnoreCase);
        // Distinct keeps the first of each case-insensitive duplicate, so the sorted order is
        // kept.
        return found.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>True when the family is installed (or cannot be checked).</summary>
    public static bool IsInstalled(string family)
    {
        if (_installed is null)
        {
            _installed = new HashSet<string>(InstalledFamilies(), StringComparer.OrdinalIgnoreCase);
        }

        // An empty set means the lookup failed, so every family is treated as installed rather
        // than replaced by the fallback.
        return _installed.Count == 0 || _installed.Contains(family);
    }

    /// <summary>The options a preview uses: the named font when it is
    /// installed, the fallback otherwise, with a note.  The default font is
    /// stored as an empty name.</summary>
    public static LinkOptions Effective(LinkOptions options, out string? note)
    {
        string font = StyleFallback.ApplyFont(options.FontName, IsInstalled,
            "Arial Narrow", out note);
        LinkOptions copy = options.Clone();
        // The fallback is stored as an empty name, so a preview that falls back matches one set to
        // the default font.
        copy.FontName = string.Equals(font, "Arial Narrow", StringComparison.OrdinalIgnoreCase)
            ? string.Empty
            : font;
        return copy;
    }

    /// <summary>
    /// The face for a font name.  When the family lacks the asked-for bold
    /// or italic, its condensed parent family is tried; when that lacks it
    /// too, the asked-for face is returned as it is.
    /// </summary>
    public static Typeface Face(string? fontName, bool bold, bool italic)
    {
        string family = string.IsNullOrWhiteSpace(fontName) ? "Arial Narrow" : fontName!;
        FontStyle style = italic ? FontStyles.Italic : FontStyles.Normal;
        FontWeight weight = bold ? FontWeights.Bold : FontWeights.Normal;
        var wanted = new Typeface(new FontFamily(family), style, weight, FontStretches.Normal);
        // A plain face needs no check, so no glyph lookup is done for it.
        if (!bold && !italic)
        {
            return wanted;
        }

        if (Matches(wanted, bold, italic))
        {
            return wanted;
        }

        string? condensed = FontNames.CondensedParent(family);
        if (condensed is not null)
        {
            // The condensed parent keeps the asked style and weight, but with Condensed stretch so
            // its narrow face is picked.
            var steppedUp = new Typeface(new FontFamily(condensed), style, weight, FontStretches.Condensed);
            if (Matches(steppedUp, bold, italic))
            {
                return steppedUp;
            }
        }

        // When neither family has the face, the asked-for face is returned, and WPF may draw it
        // with simulated styles.
        return wanted;
    }

    /// <summary>True when the face really has what it is asked for: bold is
    /// a weight of SemiBold or heavier, not simulated; italic is a
    /// style other than normal, not simulated.</summary>
    private static bool Matches(Typeface face, bool bold, bool italic)
    {
        try
        {
            if (!face.TryGetGlyphTypeface(out GlyphTypeface glyphs))
            {
                return false;
            }

            // SemiBold or heavier counts as bold, so a family whose heaviest face is SemiBold
            // still matches.
            bool weightOk = !bold
                || (glyphs.Weight.ToOpenTypeWeight() >= FontWeights.SemiBold.ToOpenTypeWeight()
                    && (glyphs.StyleSimulations & StyleSimulations.BoldSimulation) == 0);
            bool styleOk = !italic
                || (glyphs.Style != FontStyles.Normal
                    && (glyphs.StyleSimulations & StyleSimulations.ItalicSimulation) == 0);
            return weightOk && styleOk;
        }
        catch (Exception exception) when (exception is InvalidOperationException or ArgumentException
            or NotSupportedException or System.IO.IOException)
        {
            return false;
        }
    }

    /// <summary>A measurer reading an installed font's glyphs; the
    /// built-in measurer for the font otherwise.</summary>
    public static ITextMeasurer MeasurerFor(string? fontName)
    {
        try
        {
            // The constructor throws NotSupportedException when there is no glyph face, and that
            // sends it to the built-in measurer.
            return new GlyphMeasurer(fontName);
        }
        catch (Exception exception) when (exception is InvalidOperationException or ArgumentException
            or NotSupportedException)
        {
            return FontMeasurers.For(fontName);
        }
    }

    /// <summary>
    /// Measures text from the font's glyph advance widths, using the regular
    /// face and, when one is found through <see cref="Face"/>, the bold face.
    /// </summary>
    private sealed class GlyphMeasurer : ITextMeasurer
    {
        private readonly GlyphTypeface _regular;
        private readonly GlyphTypeface _bold;
        private readonly ITextMeasurer _fallback;

        public GlyphMeasurer(string? fontName)
        {
            var typeface = new Typeface(new FontFamily(fontName), FontStyles.Normal,
                                        FontWeights.Normal, FontStretches.Normal);
            if (!typeface.TryGetGlyphTypeface(out _regular!))
            {
                throw new NotSupportedException("No glyph typeface for " + fontName);
            }

            // With no bold face, bold text is measured with the regular glyphs.
            _bold = Face(fontName, true, false).TryGetGlyphTypeface(out GlyphTypeface boldFace)
                ? boldFace
                : _regular;
            _fallback = FontMeasurers.For(fontName);
        }

        /// <summary>Falls back to the built-in measurer when <paramref name="text"/>
        /// has a character the font cannot draw.</summary>
        public double MeasureWidth(string text, double textHeight, bool bold)
        {
            GlyphTypeface face = bold ? _bold : _regular;
            // Text height is read as cap height, so advances are scaled by height over cap height;
            // 0.716 is used when the font gives none. With textHeight 2.5 and CapsHeight 0.7, the
            // scale is 3.571.
            double capsHeight = face.CapsHeight > 0 ? face.CapsHeight : 0.716;
            double glyphScale = textHeight / capsHeight;
            double width = 0;
            // Each char is looked up on its own, so a surrogate pair misses the map and sends the
            // whole string to the fallback.
            foreach (char character in text)
            {
                if (face.CharacterToGlyphMap.TryGetValue(character, out ushort glyph))
                {
                    width += face.AdvanceWidths[glyph];
                }
                else
                {
                    // One missing glyph makes the fallback measure the whole string, so glyph
                    // widths and fallback widths are never mixed.
                    return _fallback.MeasureWidth(text, textHeight, bold);
                }
            }

            return width * glyphScale;
        }
    }
}
