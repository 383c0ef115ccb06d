namespace ScheduleLink.Revit.Logic;

/// <summary>
/// One step of a run of placements.
/// </summary>
public enum PlacementStep { NoteNotAsked, NoteSkipped, Place, AlreadyReported }
