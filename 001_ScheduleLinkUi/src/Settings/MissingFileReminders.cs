using System;
using System.Collections.Generic;
using System.Linq;

namespace ScheduleLink.Ui.Settings;

/// <summary>
/// Remembers the drawings someone has told us they do not want reminded about when linked
/// files are missing, so the warning can be switched off per drawing.
///
/// The list is kept in the settings as one value, entries separated by "|".
/// </summary>
public static class MissingFileReminders
{
    /// <summary>The settings key that carries the list.</summary>
    public const string Key = "quietMissingFiles";

    /// <summary>How many entries to keep. Plenty, without letting the value grow without limit.</summary>
    public const int Keep = 50;

    /// <summary>The checkbox text.</summary>
    public const string Choice = "Do not remind me about missing files";

    /// <summary>What the checkbox means, shown alongside it.</summary>
    public const string ChoiceHint =
        "Only for you and only for this file. Manage Links still lists them; Reset to defaults in Settings brings the reminder back.";

    /// <summary>
    /// A missing key reads as an empty list; blank and whitespace-only entries between separators
    /// are dropped, so "a||b" gives two entries.
    /// </summary>
    static List<string> Read(UserSettings settings) => (settings.Get(Key) ?? string.Empty)
        .Split('|').Select(p => p.Trim()).Where(p => p.Length > 0).ToList();

    /// <summary>Is this drawing one we were already asked to keep quiet about?</summary>
    public static bool IsQuiet(UserSettings settings, string documentKey)
    {
        if (settings == null) throw new ArgumentNullException(nameof(settings));
        if (string.IsNullOrWhiteSpace(documentKey)) return false;

        // Case is ignored and the key is trimmed, matching how Quiet stores and removes entries.
        return Read(settings).Any(p => string.Equals(p, documentKey.Trim(), StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Remembers a drawing, and moves it to the end of the list.
    ///
    /// Moving rather than skipping when it is already there keeps recently used entries from
    /// being the first to drop off when the list is trimmed.
    /// </summary>
    public static void Quiet(UserSettings settings, string documentKey)
    {
        if (settings == null) throw new ArgumentNullException(nameof(settings));
        if (string.IsNullOrWhiteSpace(documentKey)) return;

        // The separator cannot be stored: read back, it would split the key into two entries.
        if (documentKey.IndexOf('|') >= 0) return;

        var entries = Read(settings);
        // Any existing copy is removed first, in any casing, so the key appears at most once and
        // ends up last.
        entries.RemoveAll(p => string.Equals(p, documentKey.Trim(), StringComparison.OrdinalIgnoreCase));
        entries.Add(documentKey.Trim());

        // Oldest entries are at the front, so with 51 entries the first one is dropped and 50
        // remain.
        if (entries.Count > Keep) entries.RemoveRange(0, entries.Count - Keep);

        // Written even when unchanged; the caller decides whether to save the file.
        settings.Set(Key, string.Join("|", entries));
    }

    /// <summary>
    /// Removes every choice, so the reminders come back for all drawings.
    /// </summary>
    public static void Clear(UserSettings settings)
    {
        if (settings == null) throw new ArgumentNullException(nameof(settings));

        // Set with null removes the key.
        settings.Set(Key, null);
    }

    /// <summary>
    /// True when nothing changed, some files are missing, and the reminder is switched off.
    /// </summary>
    public static bool SkipNotice(int changed, int missing, bool quiet)
    {
        // The non-short-circuit & still gives the same result, because all three operands are
        // plain values with no side effects.
        return (changed == 0 && missing > 0) & quiet;
    }

    /// <summary>The one-line summary when linked files were not found.</summary>
    public static string MissingOnlyText(int missing, string manageLinks)
    {
        // Exactly 1 gives the singular wording; 0 or any other count uses the plural, for example
        // "3 linked files were".
        return (missing == 1 ? "1 linked file was" : missing + " linked files were")
            + " not found. Open " + manageLinks + " to see which, and use Relink to point each one at its file.";
    }
}
