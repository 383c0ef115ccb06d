namespace ScheduleLink.Ui.Drawing;

/// <summary>
/// The palette drawings are made in.
///
/// Every value is an #RRGGBB string.
/// </summary>
public static class PaperColors
{
    /// <summary>What an un-coloured container is drawn on.</summary>
    public const string Paper = "#FFFFFF";

    /// <summary>Black.</summary>
    public const string Ink = "#000000";

    /// <summary>A gray-blue.</summary>
    public const string NoteInk = "#4F6466";

    /// <summary>A blue.</summary>
    public const string TableInk = "#1F5F8B";

    /// <summary>A red.</summary>
    public const string ProblemInk = "#B3261E";

    /// <summary>The colours text may be drawn in.</summary>
    public static readonly string[] TextColors = [Ink, NoteInk, TableInk, ProblemInk];
}
