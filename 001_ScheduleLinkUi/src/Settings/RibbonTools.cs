using System;
using System.Collections.Generic;
using System.Linq;

namespace ScheduleLink.Ui.Settings;

/// <summary>
/// One ribbon button somebody can choose to leave off.
/// </summary>
public sealed class RibbonTool
{
    /// <summary>
    /// Internal so that only the fixed list in RibbonTools can create buttons, which keeps stored
    /// keys limited to known ones.
    /// </summary>
    internal RibbonTool(string key, string panel, string label)
    {
        Key = key;
        Panel = panel;
        Label = label;
    }

    /// <summary>
    /// The id the settings file stores.
    /// Changing this string orphans every saved setting.
    /// </summary>
    public string Key { get; }

    /// <summary>The ribbon panel the button belongs to.</summary>
    public string Panel { get; }

    /// <summary>
    /// Shown to the user only; never stored, so it can be reworded freely.
    /// </summary>
    public string Label { get; }
}

/// <summary>
/// The ribbon buttons somebody can choose to leave off.
///
/// The keys are what is stored, not the labels, so a label can change without affecting
/// saved settings.
/// </summary>
public static class RibbonTools
{
    /// <summary>
    /// The buttons somebody can be offered to switch off, in ribbon order.
    ///
    /// Format and Parse accept only these keys.
    /// </summary>
    public static readonly IReadOnlyList<RibbonTool> All = new[]
    {
        new RibbonTool("link", "Link", "Link Schedules"),
        new RibbonTool("wordNotes", "Link", "Link Word Notes"),
        new RibbonTool("reload", "Update", "Reload"),
        new RibbonTool("reloadAll", "Update", "Reload All"),
        new RibbonTool("manage", "Manage", "Manage Links"),
        new RibbonTool("arrange", "Arrange", "Arrange on Sheet"),
        new RibbonTool("quickArrange", "Arrange", "Quick Arrange"),
        new RibbonTool("editCell", "Edit", "Edit Cell"),
        new RibbonTool("editNotes", "Edit", "Edit Notes"),
        new RibbonTool("columnWidth", "Edit", "Column Width"),
    };

    /// <summary>The ribbon panels in the order they appear, for the settings dialog's sections.</summary>
    public static IReadOnlyList<string> Panels => All.Select(t => t.Panel).Distinct(StringComparer.Ordinal).ToList();

    /// <summary>Whether the key names a button the settings can switch off.</summary>
    public static bool IsKnown(string key) => All.Any(t => string.Equals(t.Key, key, StringComparison.Ordinal));

    /// <summary>True when at least one button in the panel is switched on.</summary>
    public static bool PanelShown(string panel, ICollection<string> hidden) => All.Any(t =>
        string.Equals(t.Panel, panel, StringComparison.Ordinal) && !hidden.Contains(t.Key));

    /// <summary>
    /// Null when nothing is hidden, so the setter removes the key instead of storing an empty
    /// value. Keys come out in ribbon order whatever order the set is in, and keys that are not in
    /// All are left out.
    /// </summary>
    public static string Format(ICollection<string> hidden)
    {
        var keys = All.Where(t => hidden.Contains(t.Key)).Select(t => t.Key).ToList();

        return keys.Count == 0 ? null : string.Join(",", keys);
    }

    /// <summary>
    /// Unknown keys are dropped rather than stored, so the settings file cannot accumulate
    /// buttons that no longer exist.
    /// </summary>
    public static HashSet<string> Parse(string text)
    {
        // Ordinal comparison, so "Link" is not taken as "link"; keys must match exactly.
        var hidden = new HashSet<string>(StringComparer.Ordinal);

        // Null, empty or whitespace text gives an empty set, meaning every button is shown.
        if (string.IsNullOrWhiteSpace(text)) return hidden;

        foreach (var part in text.Split(','))
        {
            var key = part.Trim();

            // Duplicates collapse in the set, and unknown or empty parts are skipped.
            if (IsKnown(key)) hidden.Add(key);
        }

        return hidden;
    }
}
