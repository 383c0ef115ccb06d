using System;

namespace ScheduleLink.Ui.Hosting;

/// <summary>
/// Where a linked note goes and what scale a note in a view is at, asked when
/// it is drawn.
/// </summary>
public sealed class NotesPlacementChoices
{
    /// <summary>The note under the choices.</summary>
    public string? Hint { get; set; }

    /// <summary>
    /// Both choices default to on with wording for the active sheet and view.
    /// </summary>
    public string SheetText { get; set; } = "On the active sheet";

    public string ViewText { get; set; } = "In the active view";

    public bool SheetAvailable { get; set; } = true;

    public bool ViewAvailable { get; set; } = true;

    /// <summary>Whether notes in the view ask for a scale.</summary>
    public bool ViewNeedsScale { get; set; }

    /// <summary>What the scale box holds when the window opens.</summary>
    public string? DefaultScale { get; set; }

    /// <summary>Checks a typed scale; <see langword="null"/> takes it as typed.</summary>
    public Func<string, bool>? ScaleIsValid { get; set; }
}
