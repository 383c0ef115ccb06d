namespace ScheduleLink.Revit.Logic;

/// <summary>
/// What was read off the drawing below a placement point - drawn elements crossing a bounding
/// box, already reduced to plain numbers and words, so matching them is testable without Revit.
/// </summary>
public enum AnchorKind { HorizontalLine, OtherLine, Text }
