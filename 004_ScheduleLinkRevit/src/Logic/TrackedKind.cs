namespace ScheduleLink.Revit.Logic;

/// <summary>
/// The kinds of drawn items that are tracked.
/// </summary>
public enum TrackedKind { DrawnText, WordNotes, BorderLine }
