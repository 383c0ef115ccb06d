namespace ScheduleLink.Revit.Logic;

/// <summary>
/// What to do about one failure message: leave it, delete the warning, or roll back.
/// </summary>
public enum FailureAction { Ignore, DeleteWarning, RollBack }
