using static System.FormattableString;

namespace ScheduleLink.Ui.Hosting;

/// <summary>
/// The prompts for a pick in a view: a column border of a linked schedule, for
/// Schedule Settings, and a value inside one, for the table's Edit Cell.
/// </summary>
public static class PickTexts
{
    /// <summary>The prompt for Edit Cell.</summary>
    public const string EditCell = "Click a value in a linked schedule, or the notes under it";

    /// <summary>
    /// A blank schedule name falls back to a general wording.
    /// </summary>
    public static string ColumnBorderPrompt(string scheduleName) =>
        $"Click a column border of {(string.IsNullOrWhiteSpace(scheduleName) ? "a linked schedule" : scheduleName)}: a vertical line of the table, not inside a column (Esc to cancel)";

    /// <summary>The note that only a column border takes the click.</summary>
    public const string ColumnBorderOnly = "Only a border takes the click: it lights up under the pointer. Press Esc to cancel.";

    /// <summary>
    /// Said when linking has already happened and only placing is left.
    /// </summary>
    public const string EscSkipsPlacing = "Press Esc to skip placing; it is still linked.";

    /// <summary>
    /// Said before anything is linked.
    /// </summary>
    public const string EscCancelsLink = "Press Esc to cancel; nothing is linked.";
}
