using System;
using System.Collections.Generic;
using System.Linq;

namespace ScheduleLink.Ui.Links;

/// <summary>
/// What the Relink sheet step opens with: the combo pick and, when the linked name
/// is gone, the line that explains the switch. Exists so the starting pick is
/// testable without the dialog.
/// </summary>
public sealed class RelinkSheetStart
{
    public RelinkSheetStart(string? selected, string? message)
    {
        Selected = selected;
        Message = message;
    }

    public string? Selected { get; }

    public string? Message { get; }
}

/// <summary>
/// The Relink dialog's sheet step: starting pick and prompt.
/// </summary>
public static class RelinkSheet
{
    /// <summary>The standing combo prompt, shown whenever there is nothing to explain.</summary>
    public const string PickPrompt = "Pick the worksheet to use.";

    /// <summary>
    /// The dialog's starting state. A blank linked name (file-level link, the
    /// first worksheet) opens on the first sheet with nothing to say. A linked
    /// name missing from the new file is a different link entirely, so the pick
    /// starts empty and the message says why; any form of the name that is there
    /// opens on it, silently.
    /// </summary>
    public static RelinkSheetStart Start(IReadOnlyList<string> visible, string? linked)
    {
        // A null list is treated as empty, so a blank name then opens with no pick.
        IReadOnlyList<string> names = visible ?? Array.Empty<string>();
        if (string.IsNullOrEmpty(linked))
        {
            return new RelinkSheetStart(names.FirstOrDefault(), null);
        }
        // An exact match wins over a case-insensitive one. This matters when two sheet names
        // differ only in case.
        string? match = names.FirstOrDefault(n => string.Equals(n, linked, StringComparison.Ordinal))
            ?? names.FirstOrDefault(n => string.Equals(n, linked, StringComparison.OrdinalIgnoreCase));
        // With no match, Selected stays null, so the user must pick explicitly.
        return match is not null
            ? new RelinkSheetStart(match, null)
            : new RelinkSheetStart(null,
                linked + " is not in this workbook any more. Pick the sheet to use.");
    }
}
