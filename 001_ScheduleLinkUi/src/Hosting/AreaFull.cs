/*
 * Two plain property bags: the question carries what is known when a table's area is full, with
 * defaults so an unset question has empty names and no reasons, and the answer carries the user's
 * choice back.
 */
namespace ScheduleLink.Ui.Hosting;

/// <summary>
/// What the host asks when the area for a table is full.
/// </summary>
public sealed class AreaFullQuestion
{
    public int Count { get; set; }
    public bool AutoCad { get; set; }
    public string? NoNewDrawing { get; set; }
    public string? OldNumber { get; set; }
    public string? NewNumber { get; set; }
    public string SheetWord { get; set; } = "sheet";
    public string SheetName { get; set; } = string.Empty;
    public IReadOnlyList<string> Reasons { get; set; } = Array.Empty<string>();
    public string DrawingFile { get; set; } = string.Empty;
    public string DrawingName { get; set; } = string.Empty;
    /// <summary>
    /// By default this answers false for every name, so no drawing counts as existing until the
    /// host sets it.
    /// </summary>
    public Func<string, bool> DrawingExists { get; set; } = _ => false;
    public string NewSheetName { get; set; } = string.Empty;
    /// <summary>
    /// Compares ignoring case, so "A-01" and "a-01" count as one number.
    /// </summary>
    public ISet<string> UsedNumbers { get; set; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
}

/// <summary>
/// The user's answer to an <see cref="AreaFullQuestion"/>.
/// </summary>
public sealed class AreaFullAnswer
{
    public bool Continue { get; set; }
    public bool NewDrawing { get; set; }
    public string? Number { get; set; }
    public string DrawingName { get; set; } = string.Empty;
    public string SheetName { get; set; } = string.Empty;
}
