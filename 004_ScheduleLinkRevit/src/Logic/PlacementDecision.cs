namespace ScheduleLink.Revit.Logic;

/// <summary>What to do with a note we were allowed to draw but cannot place</summary>
public static class PlacementDecision
{
  /// <summary>
  /// The order matters: a note not asked for is never reported as skipped, and a missing point
  /// matters only once the note is asked for and not skipped.
  /// </summary>
  public static PlacementStep For(bool asked, bool skipped, bool hasPoint)
  {
    if (!asked) return PlacementStep.NoteNotAsked;
    if (skipped) return PlacementStep.NoteSkipped;
    if (!hasPoint) return PlacementStep.AlreadyReported;
    return PlacementStep.Place;
  }
}
