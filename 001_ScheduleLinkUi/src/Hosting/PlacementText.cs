/*
 * Builds the sentences shown when linked content was left off a sheet in Revit or a layout in
 * AutoCAD. Each method uses a singular sentence when exactly one item is involved and a plural one
 * otherwise. The plural lists go through Names to keep them short.
 */
namespace ScheduleLink.Ui.Hosting;

/// <summary>
/// What the host says when linked content was not placed on a sheet or layout.
/// </summary>
public static class PlacementText
{
    /// <summary>
    /// Only a count is passed in, so the plural sentence names no views. A count of 0 also takes
    /// the plural wording.
    /// </summary>
    public static string SkippedInRevit(int views) => views == 1
        ? "Not placed on the sheet: you pressed Esc. The drafting view is in the Project Browser under Drafting Views. To place it, use Arrange on Sheet or drag it onto the sheet."
        : $"Not placed on the sheet: you pressed Esc. The {views} drafting views are in the Project Browser under Drafting Views. To place them, use Arrange on Sheet or drag them onto the sheet.";

    public static string NotPlacedInRevit(IReadOnlyList<string> viewNames) => viewNames.Count == 1
        ? $"Not placed on a sheet. '{viewNames[0]}' is in the Project Browser under Drafting Views. Revit places views only on sheets: open a sheet and drag it on, or use Arrange on Sheet."
        : $"Not placed on a sheet. The {viewNames.Count} drafting views ({Names(viewNames)}) are in the Project Browser under Drafting Views. Revit places views only on sheets: open a sheet and drag them on, or use Arrange on Sheet.";

    public static string NotPlacedInAutoCad(IReadOnlyList<string> blockNames) => blockNames.Count == 1
        ? $"Not placed: the block '{blockNames[0]}' is in this drawing but not inserted. Insert it with INSERT, or link again with Place ticked."
        : $"Not placed: the {blockNames.Count} blocks ({Names(blockNames)}) are in this drawing but not inserted. Insert them with INSERT, or link again with Place ticked.";

    public static string SkippedInAutoCad(IReadOnlyList<string> blockNames) => blockNames.Count == 1
        ? $"Not placed: you pressed Esc. The block '{blockNames[0]}' is in this drawing but not inserted. Insert it with INSERT."
        : $"Not placed: you pressed Esc. The {blockNames.Count} blocks ({Names(blockNames)}) are in this drawing but not inserted. Insert them with INSERT.";

    /// <summary>
    /// More than four names show the first three and a count, so seven names give "a, b, c and 4
    /// more". Four or fewer are all listed, so the text never reads "and 1 more".
    /// </summary>
    static string Names(IReadOnlyList<string> names) =>
        names.Count > 4
            ? string.Join(", ", names.Take(3)) + $" and {names.Count - 3} more"
            : string.Join(", ", names);
}
