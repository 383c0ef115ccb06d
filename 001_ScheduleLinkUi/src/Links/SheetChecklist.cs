using System;
using System.Collections.Generic;

namespace ScheduleLink.Ui.Links;

/// <summary>
/// The choices behind the box of sheets a linked schedule should be placed on, which a
/// workbook with more than one visible sheet brings up.
/// </summary>
/// <remarks>
/// The add-ins' windows are modeless, so the box is opened when the window becomes visible
/// rather than at click time; <see cref="WhenToAsk"/> is that decision, separated from the
/// window so it can be checked without opening one. Only the first sheet starts ticked.
/// </remarks>
public static class SheetChecklist
{
    /// <summary>True when the box has something to ask: more than one visible sheet.</summary>
    public static bool NeedsAsking(IReadOnlyCollection<string>? visibleSheets) =>
        visibleSheets is not null && visibleSheets.Count > 1;

    /// <summary>
    /// When the checklist would have to appear, given what the window has already done.
    /// </summary>
    /// <remarks>
    /// Asking once the window has had the chance to appear keeps the checklist where the user
    /// is looking; a closed window is never asked.
    /// </remarks>
    public static ChecklistTiming WhenToAsk(bool windowShown, bool windowClosed)
    {
        // Closed is tested first, so a window that was shown and then closed is never asked.
        if (windowClosed)
            return ChecklistTiming.Never;
        // A window not yet shown waits, so a modeless window does not open the box before it can
        // be seen.
        return windowShown ? ChecklistTiming.Now : ChecklistTiming.WhenShown;
    }

    /// <summary>
    /// Whether the sheet at <paramref name="index"/> is ticked when the box opens: the first
    /// of them, and nothing else.
    /// </summary>
    /// <remarks>
    /// The first sheet is ticked rather than none, because a checklist that opens empty reads
    /// as broken.
    /// </remarks>
    public static bool StartsTicked(int index) => index == 0;

    /// <summary>
    /// The ticked names of the sheet checklist, in workbook order.
    /// </summary>
    /// <remarks>
    /// Names and ticks are paired by position up to the shorter of the two lists. A name that
    /// repeats is taken once.
    /// </remarks>
    public static IReadOnlyList<string> Chosen(
        IReadOnlyList<string>? sheets, IReadOnlyList<bool>? ticks)
    {
        var chosen = new List<string>();
        // A missing list of names or of ticks means nothing is chosen, never an error.
        if (sheets is null || ticks is null)
            return chosen;
        // Two sheets with one name are one choice; placing on the same sheet twice is an error.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Extra names without a tick, or extra ticks without a name, are ignored.
        for (int i = 0; i < sheets.Count && i < ticks.Count; i++)
        {
            // The first sheet with a repeated name wins, and workbook order is kept.
            if (ticks[i] && seen.Add(sheets[i]))
                chosen.Add(sheets[i]);
        }
        return chosen;
    }
}
