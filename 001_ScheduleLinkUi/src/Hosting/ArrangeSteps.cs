namespace ScheduleLink.Ui.Hosting;

/// <summary>The steps shown while the user marks the area to arrange in.</summary>
public static class ArrangeSteps
{
    /// <summary>
    /// Shown under both the dragged and the clicked steps.
    /// </summary>
    public const string Hint = "Esc cancels with no changes.";

    /// <summary>The steps when the area is dragged.</summary>
    public static readonly string[] Steps =
    {
        "Drag the area the tables may use",
        "Drag keep-out areas (optional)",
        "Press Enter to check the arrangement",
    };

    /// <summary>The steps when the corners of the area are clicked.</summary>
    public static string[] CornerSteps(bool typedClose) => new[]
    {
        typedClose
            ? "Click the corners of the area; C closes it"
            : "Click the corners of the area; click the first corner again to close it",
        "Click the corners of keep-out areas (optional)",
        "Press Enter to check the arrangement",
    };

    /// <summary>
    /// The two hints line up with the two wordings from CornerSteps for the same typedClose.
    /// </summary>
    public static string CornerHint(bool typedClose) => typedClose
        ? "Ortho is on: each side is straight across or up and down. Hold Shift for an angled side. Esc cancels with no changes."
        : "Each side is straightened to across or up and down from the last corner. Esc cancels with no changes.";
}
