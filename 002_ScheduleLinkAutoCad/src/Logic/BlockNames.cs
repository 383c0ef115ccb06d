using System;
using System.Collections.Generic;
using ScheduleLink.Ui.Links;

namespace ScheduleLink.AutoCad.Logic;

/// <summary>
/// One prefix for every block this add-in writes, so it can tell its own
/// blocks from the drawing's other blocks.
/// </summary>
public static class BlockNames
{
    public const string Prefix = "SCHD-";

    public const string NotesPrefix = "NOTES-";

    /// <summary>
    /// Strips whichever of the add-in's prefixes the block name starts with.
    /// </summary>
    public static string Title(string blockName)
    {
        var name = (blockName ?? string.Empty).Trim();
        foreach (var prefix in new[] { Prefix, NotesPrefix })
        {
            // A name that is only the prefix, such as "SCHD-", is returned unchanged rather than
            // emptied.
            if (name.Length > prefix.Length &&
                name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                return name.Substring(prefix.Length).TrimStart();
        }
        return name;
    }

    public static string For(string title, IEnumerable<string> existing)
    {
        var clean = ViewNames.Clean(title);
        // A title already starting with the prefix has it removed so the block name does not carry
        // it twice.
        if (clean.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase))
            clean = clean.Substring(Prefix.Length).TrimStart();
        // A title that cleans to nothing falls back to "SCHEDULE", giving "SCHD-SCHEDULE" before
        // it is made unique.
        if (clean.Length == 0) clean = "SCHEDULE";
        return ViewNames.Unique(Prefix + clean, existing);
    }

    public static string For(string title, IEnumerable<string> existing,
        string sourcePath, Func<string, string> sourceOf)
    {
        var clean = ViewNames.Clean(title);
        if (clean.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase))
            clean = clean.Substring(Prefix.Length).TrimStart();
        if (clean.Length == 0) clean = "SCHEDULE";
        return ViewNames.UniqueForSource(Prefix + clean, existing, sourcePath, sourceOf);
    }
}
