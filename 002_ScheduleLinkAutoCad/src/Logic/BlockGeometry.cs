using System;
using System.Collections.Generic;
using System.Linq;
using ScheduleLink.Core.Excel;

namespace ScheduleLink.AutoCad.Logic;

/// <summary>
/// Arithmetic for placing text and lines in blocks, kept apart from the
/// AutoCAD calls so the units and the stacking can be tested.
/// </summary>
public sealed class BlockGeometry
{
    public BlockGeometry(double unitsPerInch)
    {
        if (!(unitsPerInch > 0) || double.IsInfinity(unitsPerInch))
            throw new ArgumentOutOfRangeException(nameof(unitsPerInch));
        UnitsPerInch = unitsPerInch;
    }

    public double UnitsPerInch { get; }

    /// <summary>
    /// Multiplies every text height.
    /// </summary>
    public const double TextHeightFactor = 1.0;

    public double X(double inches) => inches * UnitsPerInch;

    /// <summary>
    /// Y runs down the page, so inches are negated; zero stays zero.
    /// </summary>
    public double Y(double inches) => inches == 0 ? 0 : -inches * UnitsPerInch;

    public double TextHeight(double inches) => inches * UnitsPerInch * TextHeightFactor;

    /// <summary>
    /// Top-down offsets of rows stacked with the given gap between them;
    /// negative heights and gaps count as zero.
    /// </summary>
    public static IReadOnlyList<double> StackOffsets(
        IReadOnlyList<double> heights, double gapInches)
    {
        var offsets = new List<double>(heights.Count);
        var offset = 0.0;
        foreach (var height in heights)
        {
            offsets.Add(offset);
            // Each offset is the sum of the earlier heights and gaps; heights 1 and 2 with gap 0.5
            // give offsets 0 and 1.5.
            offset += Math.Max(0, height) + Math.Max(0, gapInches);
        }
        return offsets;
    }

    /// <summary>
    /// Maps pen weight 1..5 to a lineweight in hundredths of a millimetre.
    /// </summary>
    public static int LineWeightFor(int penWeight) => Math.Max(1, Math.Min(5, penWeight)) switch
    {
        1 => 18,
        2 => 25,
        3 => 35,
        4 => 50,
        _ => 70
    };

    public static string DbText(string? text, UnderlineStyle underline)
    {
        var value = text ?? string.Empty;
        // Text that holds a control-code pair gets every percent sign escaped;
        // underlined text is prefixed with %%u.
        if (value.IndexOf("%%", StringComparison.Ordinal) >= 0)
            value = value.Replace("%", "%%%");
        return underline == UnderlineStyle.None ? value : "%%u" + value;
    }
}
