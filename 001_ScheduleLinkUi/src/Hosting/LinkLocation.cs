using System.Collections.Generic;
using System.Linq;

namespace ScheduleLink.Ui.Hosting;

/// <summary>
/// Where a linked schedule is placed, in words: a sheet number, a drafting view
/// by name with the sheets it is on, another view, or not placed at all. One
/// place for them rather than one wording per window that shows the same link.
/// </summary>
public static class LinkLocation
{
    public const string NotOnSheet = "Not on a sheet (Arrange on Sheet places it)";

    /// <summary>
    /// The number is used as given, with no check for empty.
    /// </summary>
    public static string OnSheet(string sheetNumber) => "Sheet " + sheetNumber;

    /// <summary>
    /// Where an object placed on a drafting view is: the view first, then the
    /// sheets it is on, if any.
    /// </summary>
    public static string InDraftingView(string viewName, IEnumerable<string?> sheetNumbers)
    {
        // Empty and repeated sheet numbers are dropped; a null list counts as none.
        var sheets = sheetNumbers?.Where(s => !string.IsNullOrEmpty(s)).Distinct().ToList()
            ?? new List<string?>();
        var where = "Drafting view " + viewName;
        // With no sheets only the view is named; otherwise for example "Drafting view D1 on A-101,
        // A-102".
        return sheets.Count == 0 ? where : where + " on " + string.Join(", ", sheets);
    }

    /// <summary>An object on a view of another kind: a floor plan, a legend, the model's 3D view.</summary>
    public static string InView(string viewName) => "View " + viewName;
}
