using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace ScheduleLink.AutoCad.Logic;

/// <summary>
/// Keys and names under which arrangements are stored.
/// </summary>
public static class ArrangeKeys
{
    /// <summary>
    /// The key for a title block, from its cleaned name.
    /// </summary>
    public static string ForTitleBlock(string blockName) => "TB-" + Clean(blockName);

    public const int PieceLength = 250;

    /// <summary>
    /// Splits text into pieces of at most PieceLength characters; empty text
    /// gives one empty piece.
    /// </summary>
    public static List<string> Pieces(string text)
    {
        var pieces = new List<string>();
        // Null text gives zero iterations and then one empty piece; 600 characters give pieces of
        // 250, 250 and 100.
        for (var start = 0; start < (text ?? string.Empty).Length; start += PieceLength)
            pieces.Add(text.Substring(start, Math.Min(PieceLength, text.Length - start)));
        if (pieces.Count == 0) pieces.Add(string.Empty);
        return pieces;
    }

    public static string ForLayout(string layoutName) => "LAYOUT-" + Clean(layoutName);

    /// <summary>
    /// Names a duplicate made for an extra sheet: the current name with the
    /// first free " (n)" suffix, replacing a numbered suffix it already has.
    /// </summary>
    public static string NextLayoutName(string? current, IEnumerable<string> existing)
    {
        var taken = new HashSet<string>(existing, StringComparer.OrdinalIgnoreCase);
        var baseName = current ?? "Layout";
        var start = baseName.LastIndexOf(" (", StringComparison.Ordinal);
        // Only a trailing " (n)" with an integer inside is stripped; "Plan (A)" keeps its suffix,
        // giving "Plan (A) (2)".
        if (start > 0 && baseName.EndsWith(")", StringComparison.Ordinal) &&
            int.TryParse(baseName.Substring(start + 2, baseName.Length - start - 3), out _))
            baseName = baseName.Substring(0, start);

        // Numbering starts at 2, so "Plan" becomes "Plan (2)", and "Plan (2)" becomes "Plan (3)"
        // when "Plan (2)" is taken.
        var number = 2;
        while (true)
        {
            var candidate = baseName + " (" + number.ToString(CultureInfo.InvariantCulture) + ")";
            // Overlong names keep their last 255 characters so the numbered suffix survives the
            // cut.
            if (candidate.Length > 255) candidate = candidate.Substring(candidate.Length - 255);
            if (!taken.Contains(candidate)) return candidate;
            number++;
        }
    }

    /// <summary>
    /// Upper-cases the trimmed name and replaces anything but letters,
    /// digits, spaces, dashes and underscores with an underscore.
    /// </summary>
    internal static string Clean(string name)
    {
        var builder = new StringBuilder();
        var text = (name ?? string.Empty).Trim().ToUpperInvariant();
        foreach (var ch in text)
            builder.Append(char.IsLetterOrDigit(ch) || ch == ' ' || ch == '-' || ch == '_' ? ch : '_');
        // Empty or blank names give "_", so a key is never just its prefix.
        return builder.Length == 0 ? "_" : builder.ToString();
    }
}
