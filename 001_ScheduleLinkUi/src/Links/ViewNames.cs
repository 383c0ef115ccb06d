using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace ScheduleLink.Ui.Links;

/// <summary>
/// Turns a linked band's title into a view name Revit will accept, and keeps it unique.
/// </summary>
/// <remarks>
/// Shared by every host that names a view after a title, so the rule about forbidden characters
/// and the collision ladder cannot drift between them.
/// </remarks>
public static class ViewNames
{
    /// <summary>Used when the title has nothing left once its characters are removed.</summary>
    public const string Fallback = "SCHEDULE";

    /// <summary>
    /// Characters not allowed in a view name.
    /// </summary>
    private const string Forbidden = "\\/:{}[]|;<>?`~\"*=,";

    /// <summary>The longest view name produced.</summary>
    public const int MaxLength = 200;

    /// <summary>The cleaned, upper-case name for a linked schedule's title.</summary>
    /// <remarks>
    /// Forbidden characters are replaced with a hyphen rather than deleted, so "DOORS,WINDOWS"
    /// stays two words. Control characters and white space become a single space.
    /// </remarks>
    public static string Clean(string? title)
    {
        var sb = new StringBuilder();
        // Starting as if a space came before drops leading white space without a later trim.
        bool pendingSpace = true; // drops leading space

        foreach (char c in (title ?? string.Empty).ToUpperInvariant())
        {
            // Forbidden characters become '-', which is not a space, so "A , B" becomes "A - B"
            // and keeps its spaces.
            char kept = Forbidden.IndexOf(c) >= 0
                ? '-'
                : char.IsControl(c) || char.IsWhiteSpace(c)
                    ? ' '
                    : c;

            if (kept == ' ')
            {
                if (pendingSpace) continue; // drops repeated space
                pendingSpace = true;
            }
            else
            {
                pendingSpace = false;
            }

            sb.Append(kept);
        }

        // Trimming '-' and '.' takes off hyphens left by forbidden characters at either end, so
        // "[DOORS]" becomes "DOORS".
        string name = sb.ToString().Trim(' ', '-', '.');
        if (name.Length > MaxLength)
            name = name.Substring(0, MaxLength).TrimEnd();
        // Fallback example: "???" becomes "---", which trims to empty and gives "SCHEDULE".
        return name.Length > 0 ? name : Fallback;
    }

    /// <summary>
    /// <paramref name="baseName"/>, or <paramref name="baseName"/> with a number after it.
    /// </summary>
    /// <remarks>
    /// Comparison ignores case. Every host uses this rather than writing the ladder again.
    /// </remarks>
    public static string Unique(string baseName, IEnumerable<string> existing)
    {
        // Null names are dropped, since a HashSet built with this comparer cannot take null.
        var taken = new HashSet<string>(existing.Where(n => n is not null),
            StringComparer.OrdinalIgnoreCase);
        if (!taken.Contains(baseName))
            return baseName;

        // Numbering starts at 2, so a taken "DOORS" becomes "DOORS (2)"; nothing shortens this
        // name to MaxLength.
        for (int suffix = 2; ; suffix++)
        {
            string candidate = baseName + " (" + suffix.ToString(System.Globalization.CultureInfo.InvariantCulture) + ")";
            if (!taken.Contains(candidate))
                return candidate;
        }
    }

    /// <summary>
    /// A name for <paramref name="baseName"/> qualified by the stem of the workbook
    /// <paramref name="sourcePath"/> rather than a number.
    /// </summary>
    /// <remarks>
    /// When the name is taken by a schedule linked to a different file, the new one is named
    /// after its own file. When the stems match, no source is known, or the qualified name is
    /// taken too, the numbered suffix from <see cref="Unique"/> is used.
    /// </remarks>
    public static string UniqueForSource(string baseName, IEnumerable<string> existing,
        string? sourcePath, Func<string, string?>? sourceOf)
    {
        var names = existing.Where(n => n is not null).ToList();
        var taken = new HashSet<string>(names, StringComparer.OrdinalIgnoreCase);
        if (!taken.Contains(baseName))
            return baseName;

        string stem = FileStem(sourcePath);
        // Only the first name equal to baseName with a known source is used to decide.
        string? colliding = sourceOf is null
            ? null
            : names.Where(n => string.Equals(n, baseName, StringComparison.OrdinalIgnoreCase))
                   .Select(sourceOf)
                   .FirstOrDefault(p => p is not null);

        // Same stem, or no stem on either side, falls through to numbering, because the file name
        // would not tell the two apart.
        if (stem.Length > 0 && colliding is not null &&
            !string.Equals(FileStem(colliding), stem, StringComparison.OrdinalIgnoreCase))
        {
            string qualified = baseName + " (" + stem + ")";
            if (qualified.Length > MaxLength)
                qualified = qualified.Substring(0, MaxLength).TrimEnd();
            if (!taken.Contains(qualified))
                return qualified;
        }

        // Unique is given the full list again, so the numbered name is checked against the same
        // taken set.
        return Unique(baseName, names);
    }

    private static string FileStem(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return string.Empty;

        // Last segment after either separator, then the extension, then the characters a
        // view name cannot hold.
        string stem = path!;
        int cut = Math.Max(stem.LastIndexOf('\\'), stem.LastIndexOf('/'));
        if (cut >= 0) stem = stem.Substring(cut + 1);
        int dot = stem.LastIndexOf('.');
        // A dot at position 0 is kept, so ".hidden" is not cut down to nothing.
        if (dot > 0) stem = stem.Substring(0, dot);

        var sb = new StringBuilder(stem.Length);
        foreach (char c in stem)
            sb.Append(Forbidden.IndexOf(c) >= 0 || char.IsControl(c) ? '-' : c);
        return sb.ToString().Trim(' ', '-', '.');
    }
}
