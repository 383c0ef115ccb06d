namespace ScheduleLink.Ui.Hosting;

/// <summary>
/// The sentence each greyed-out button says when the user asks why it is grey, kept
/// here so it can be tested and so every window says the same thing for the same state.
/// </summary>
public static class GreyedOutTexts
{
    /// <summary>Link and Relink are grey until the preview shows the table.</summary>
    public static string Link(bool relink) =>
        $"Choose an Excel workbook with Browse... first. {(relink ? "Relink" : "Link")} turns on when the preview shows the table; if it stays grey, the preview or the line at the bottom says what to change.";

    /// <summary>
    /// Same wording as Link, for a Word document and its notes.
    /// </summary>
    public static string WordNotes(bool relink) =>
        $"Choose a Word document with Browse... first. {(relink ? "Relink" : "Link")} turns on when the preview shows the notes; if it stays grey, the preview or the line at the bottom says what to change.";

    /// <summary>
    /// program is the source program's name, for example "Word" or "Excel".
    /// </summary>
    public static string EditNotes(string program) =>
        $"Change a note first. Write to {program} turns on when the notes here differ from {program}; the text at the bottom says what is needed.";

    /// <summary>Link is grey until at least one ready schedule is ticked.</summary>
    public const string LinkMultiple =
        "Add workbooks with Add workbooks... first, and keep at least one ready schedule ticked in the Link column.";

    /// <summary>Move up is grey with nothing picked, or for the one at the top.</summary>
    public const string MoveUp =
        "Pick a schedule in the list first. Move up stays grey for the one at the top.";

    /// <summary>Move down is grey with nothing picked, or for the one at the bottom.</summary>
    public const string MoveDown =
        "Pick a schedule in the list first. Move down stays grey for the one at the bottom.";

    /// <summary>Remove is grey until a schedule is picked.</summary>
    public const string RemoveRow =
        "Pick a schedule in the list first, then Remove takes it out of the list.";
}
