namespace ScheduleLink.Revit.Logic;

using System.Collections.Generic;

public static class OpenCheckPolicy
{
  /// <summary>Skip reason for an opened document, or null when it belongs in the check</summary>
  public static string? SkipReason(OpenedDocumentFacts facts)
  {
    // The first failing test decides the reason, so a failed open of a family reports "open
    // failed", not "family document".
    if (!facts.Succeeded) return "open failed";
    if (facts.IsFamily) return "family document";
    if (facts.IsLinked) return "linked model";
    if (facts.IsReadOnly) return "read-only";
    if (!facts.IsActiveInUi) return "not opened in the user interface";
    return null;
  }

  /// <summary>The offer text; capped so a badly broken model cannot draw an unreadable dialog</summary>
  public static string OfferText(IReadOnlyList<string> changedNames, int missing, bool workshared)
  {
    // With an empty list this reads "0 linked schedules have changed", so callers are expected to
    // offer only when something changed.
    var text = changedNames.Count == 1
      ? "1 linked schedule has changed in Excel or Word since it was drawn:"
      : changedNames.Count + " linked schedules have changed in Excel or Word since they were drawn:";
    var shown = 0;
    foreach (var name in changedNames)
    {
      // Eight names are listed, and the ninth turns into the "more" line. With 20 names, 8 are
      // shown, then "...and 12 more".
      if (shown++ == 8) { text += "\n  ...and " + (changedNames.Count - 8) + " more"; break; }
      text += "\n  " + name;
    }
    // Zero or a negative count adds no line about missing files.
    if (missing > 0)
    {
      text += "\n\n" + (missing == 1 ? "1 linked file was" : missing + " linked files were") + " not found (see Manage Links).";
    }
    if (workshared)
    {
      text += "\n\nThis is a workshared model. Reloading edits the schedule views; anything another user has checked out is skipped and reported.";
    }
    return text;
  }
}
