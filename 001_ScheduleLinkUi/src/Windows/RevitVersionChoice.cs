namespace ScheduleLink.Ui.Windows;

/// <summary>
/// A Revit version offered to the batch link window; the window hands the list to its frame.
/// </summary>
public sealed class RevitVersionChoice
{
}
