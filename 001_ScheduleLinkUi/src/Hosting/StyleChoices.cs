using System;
using System.Collections.Generic;
using System.Linq;

namespace ScheduleLink.Ui.Hosting;

/// <summary>
/// The text-style choices the link window and its hosts build the pickers for,
/// kept here so they can be tested.
/// </summary>
public static class StyleChoices
{
    /// <summary>
    /// Names for the text-style picker: the offered styles, then the selected one
    /// if they do not hold it (ignoring case), so reopening the window never loses
    /// the style a table or note box was given.
    /// </summary>
    public static IReadOnlyList<string> Names(IReadOnlyList<string> offered, string? selected)
    {
        // A null list counts as empty, and a blank selected name adds nothing.
        var names = (offered ?? Array.Empty<string>()).ToList();
        var pick = selected?.Trim() ?? string.Empty;
        // The comparison ignores case, so "Standard" is not added again next to "STANDARD"; the
        // picked name keeps the case it was typed in.
        if (pick.Length > 0 && !names.Any(n => string.Equals(n, pick, StringComparison.OrdinalIgnoreCase)))
        {
            names.Add(pick);
        }

        return names;
    }
}
