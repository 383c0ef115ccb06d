namespace ScheduleLink.Revit.Logic;

/// <summary>
/// The kinds of drawn items that are tracked. Cell and WordNotes take text changes, and only
/// BorderLine takes moves. Each tracker method rejects the other kind.
/// </summary>
public enum TrackedKind
{
    /// <summary>A generated schedule cell: header, short title or footnote. Editable.</summary>
    Cell,
    /// <summary>A Word notes text note. Editable.</summary>
    WordNotes,
    /// <summary>A generated stroke or separator.</summary>
    BorderLine,
}
