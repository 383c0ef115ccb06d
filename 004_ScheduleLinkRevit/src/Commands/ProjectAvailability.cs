using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace ScheduleLink.Revit.Commands;

/// <summary>
/// Revit's decision-time gate for the bar's buttons: a family document has no sheet, cell or
/// column for them to act on.
/// </summary>
public sealed class ProjectAvailability : IExternalCommandAvailability
{
    public bool IsCommandAvailable(UIApplication applicationData, CategorySet selectedCategories)
    {
        // Revit can ask mid-shutdown, after the document has gone: no document means unavailable.
        try { return applicationData.ActiveUIDocument?.Document is { IsFamilyDocument: false }; }
        catch (Exception) { return false; }
    }
}
