using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace ScheduleLink.Ui.Links;

/// <summary>
/// Detects the part names the split writes, so a sync can keep them in step.
/// </summary>
public static class SplitNames
{
    /// <summary>
    /// Lazy base, so "A PART 1 OF 2 PART 3 OF 4" splits at the first " PART "; the optional "(n)"
    /// matches the suffix that ViewNames.Unique adds.
    /// </summary>
    private static readonly Regex Suffix = new Regex(
        @"^(?<base>.*?) PART (?<part>\d+) OF (?<count>\d+)(?: \(\d+\))?$",
        RegexOptions.CultureInvariant);

    /// <summary>The schedule's base name, with the part suffix removed.</summary>
    public static string BaseName(string viewName)
    {
        Match match = Suffix.Match(viewName);
        return match.Success ? match.Groups["base"].Value : viewName;
    }

    /// <summary>
    /// The new name for a part's view, or null when it needs no change or is one the user chose.
    /// </summary>
    /// <param name="currentName">The view's current name.</param>
    /// <param name="newAutomaticName">The name the split would give the view now.</param>
    /// <param name="part">The part number.</param>
    /// <remarks>
    /// Only names of the form <c>PART n OF total</c> for this part number are ever changed: a name
    /// the user typed is not of that shape and is left alone.
    /// </remarks>
    public static string? Refresh(string currentName, string newAutomaticName, int part)
    {
        Match match = Suffix.Match(currentName);
        // Matching the part number keeps a view from taking another part's name after the parts
        // were renumbered.
        if (!match.Success ||
            !string.Equals(match.Groups["part"].Value, part.ToString(CultureInfo.InvariantCulture),
                StringComparison.Ordinal))
            return null;
        // Ordinal comparison, so a name that differs only in case is rewritten.
        return string.Equals(currentName, newAutomaticName, StringComparison.Ordinal)
            ? null : newAutomaticName;
    }
}
