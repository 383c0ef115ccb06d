using System.Globalization;
using System.Text.RegularExpressions;

namespace ScheduleLink.AutoCad.Logic;

/// <summary>
/// Which space a block is placed into, the scale it needs there, and the
/// parsing and formatting of scale text.
/// </summary>
public static class DrawingScale
{
    /// <summary>The space a block is placed into, from TILEMODE and CVPORT.</summary>
    public static PlacementSpace Space(int tileMode, int cvport)
    {
        if (tileMode == 1) return PlacementSpace.Model;
        // With TILEMODE 0, a CVPORT of 1 means paper space itself; any other viewport places into
        // model space through that viewport.
        return cvport != 1 ? PlacementSpace.ModelThroughViewport : PlacementSpace.Paper;
    }

    /// <summary>
    /// True when the block would land in model space through a viewport.
    /// </summary>
    public static bool ShouldSwitchToPaper(PlacementSpace space) => space == PlacementSpace.ModelThroughViewport;

    /// <summary>
    /// True unless the block goes straight into paper space.
    /// </summary>
    public static bool NeedsScale(PlacementSpace space) => space != PlacementSpace.Paper;

    /// <summary>
    /// Drawing units per paper unit, or 1 when either is not a positive
    /// finite number.
    /// </summary>
    public static double FromAnnotationScale(double paperUnits, double drawingUnits)
    {
        if (!(paperUnits > 0) || !(drawingUnits > 0) ||
            double.IsInfinity(paperUnits) || double.IsInfinity(drawingUnits))
            return 1;
        return drawingUnits / paperUnits;
    }

    /// <summary>
    /// Accepts "1:48", "1:48.5", "1/4\"=1'-0\"" and a bare number.
    /// </summary>
    public static bool TryParse(string? text, out double ratio)
    {
        ratio = 0;
        if (string.IsNullOrWhiteSpace(text)) return false;
        // A space between a whole number and a fraction becomes a dash, so "1 1/2" reads as 1.5.
        var cleaned = Regex.Replace(text.Trim(), @"(\d)\s+(?=\d+/)", "$1-").Replace(" ", string.Empty);
        // "=" is looked for before ":", so the feet-and-inches form is split at its equals sign.
        int sign = cleaned.IndexOf('=');
        if (sign < 0) sign = cleaned.IndexOf(':');

        if (sign < 0)
        {
            if (!TryNumber(cleaned, out var bare)) return false;
            ratio = bare;
            // A bare number must be positive; "48" gives 48 and "0" fails.
            return ratio > 0;
        }

        if (!TryLength(cleaned.Substring(0, sign), out var drawing) ||
            !TryLength(cleaned.Substring(sign + 1), out var paper))
            return false;
        if (drawing <= 0 || paper <= 0) return false;

        // The ratio is paper inches over drawing inches: 1/4"=1'-0" gives 12 / 0.25 = 48, and
        // "1:48" gives 48.
        ratio = paper / drawing;
        return !double.IsInfinity(ratio);
    }

    public static string Format(double ratio)
        => "1:" + ratio.ToString("0.####", CultureInfo.InvariantCulture);

    /// <summary>
    /// Feet and inches to inches: 1'-6", 3", 1'-6 1/4", 1/8".
    /// </summary>
    internal static bool TryLength(string text, out double inches)
    {
        inches = 0;
        if (text.Length == 0) return false;

        double feet = 0;
        var rest = text;
        int foot = rest.IndexOf('\'');
        if (foot >= 0)
        {
            if (!TryNumber(rest.Substring(0, foot), out feet)) return false;
            // A dash between feet and inches is dropped, so 1'-6" reads as 12 + 6 = 18 inches.
            rest = rest.Substring(foot + 1).TrimStart('-');
        }
        rest = rest.TrimEnd('"');

        double wholeInches = 0;
        if (rest.Length > 0 && !TryMixed(rest, out wholeInches)) return false;

        inches = feet * 12 + wholeInches;
        return true;
    }

    private static bool TryMixed(string text, out double value)
    {
        value = 0;
        int slash = text.IndexOf('/');
        if (slash < 0) return TryNumber(text, out value);

        // The dash searched for is the last one before the slash, separating whole inches from the
        // fraction: "6-1/4" gives 6.25.
        int dash = text.LastIndexOf('-', slash);
        double whole = 0;
        var fraction = text;
        // A dash at position 0 is not treated as a separator, so the whole text is then parsed as
        // the fraction.
        if (dash > 0)
        {
            if (!TryNumber(text.Substring(0, dash), out whole)) return false;
            fraction = text.Substring(dash + 1);
        }

        var parts = fraction.Split('/');
        if (parts.Length != 2 || !TryNumber(parts[0], out var numerator) ||
            !TryNumber(parts[1], out var denominator) || denominator == 0) return false;

        value = whole + numerator / denominator;
        return true;
    }

    private static bool TryNumber(string text, out double value)
        => double.TryParse(text, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out value)
           && !double.IsNaN(value) && !double.IsInfinity(value);
}
