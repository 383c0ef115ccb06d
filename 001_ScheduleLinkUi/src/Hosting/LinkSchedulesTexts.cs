using System.Collections.Generic;
using System.Linq;

namespace ScheduleLink.Ui.Hosting;

/// <summary>
/// Words the combined Link Schedules window shows, kept here so they can be tested.
/// </summary>
public static class LinkSchedulesTexts
{
    /// <summary>The names of the steps, in order.</summary>
    public static readonly string[] CheckStepNames =
    {
        "Add workbooks", "Choose what to draw", "Check on the sheet", "Link",
    };

    public const string Title = "Link Schedules";

    public const string Description = "Draw Excel schedules as native tables and keep them linked. Add one workbook or several.";

    /// <summary>The ribbon button's label, on two lines.</summary>
    public const string RibbonLabel = "Link\nSchedules";

    public const string CheckBox = "Check them on this sheet before they are placed";

    public const string NextButton = "Next: check on the sheet";

    public const string CheckHint = "Next you see the sheet with the new schedules on it. Move them, then click Link.";

    public const string NoSheetHint = "Open a sheet or layout to check and place them. Without one they are linked only and wait in Manage Links as Not placed.";

    public const string AddWorkbooks = "Add workbooks...";

    public const string ChangeWorkbook = "Change...";

    public const string DropHint = "or drop workbooks on this window";

    public const string CheckDescription = "Check the new schedules on the sheet. Nothing is linked or placed until you click Link.";

    public const string NewSchedules = "New schedules";

    public const string ListHint = "Drag a row onto the sheet to place it, or a schedule off the sheet onto the list to link it without placing it (it waits in Manage Links as Not placed). The grey tables are already on the sheet and stay where they are.";

    public const string NoDropHere = "Click Back to add more workbooks.";

    public const string NoSavedArea = "No Arrange area is saved for this title block, so the new schedules start in the open space inside it.";

    public const string Cancelled = "Link Schedules cancelled; nothing was linked or placed.";

    /// <summary>Names for the linked-but-not-placed note, the last joined with "and".</summary>
    private static string Join(IReadOnlyList<string> names)
        => names.Count == 1
            ? names[0]
            : string.Join(", ", names.Take(names.Count - 1)) + " and " + names[names.Count - 1];

    /// <summary>The one line that explains schedules being left off the sheet after the auto place.</summary>
    public static string LinkedNotPlaced(IReadOnlyList<string> names)
        => $"{Join(names)}{(names.Count == 1 ? " is" : " are")} linked but not placed; {(names.Count == 1 ? "it waits" : "they wait")} in Manage Links as Not placed. Arrange on Sheet places {(names.Count == 1 ? "it." : "them.")}";

    /// <summary>The note for a preview that left schedules waiting rather than placing them.</summary>
    public static string? Waiting(ScheduleLink.Core.Layout.ArrangePreview preview)
    {
        var layout = preview.Layout;
        // An id can be in more than one of these lists, so Distinct keeps it once; names keep that
        // order.
        var unplaced = layout.LeftOut.Concat(layout.NotPlaced).Concat(layout.TooLarge)
            .Distinct()
            .Select(id => preview.Table(id).Name)
            .ToList();
        // Null when every schedule was placed, so the caller shows no note.
        return unplaced.Count == 0 ? null : LinkedNotPlaced(unplaced);
    }
}
