namespace ScheduleLink.Ui.Editing;

/// <summary>
/// Normalises what the notes text box may carry: pasted carriage returns and vertical tabs
/// become line feeds, and the trailing spaces of an empty line are not content.
/// </summary>
public static class NotesLines
{
    /// <summary>
    /// Cleans the entered note lines.
    /// </summary>
    public static IReadOnlyList<string> Clean(IEnumerable<string> lines)
    {
        return lines
            .Select(l => (l ?? string.Empty).Replace("\r\n", "\n").Replace('\r', '\n').Replace('\v', '\n').TrimEnd())
            .Where(l => l.Trim().Length > 0)
            .ToList();
    }
}
