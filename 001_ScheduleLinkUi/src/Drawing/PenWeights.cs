using ScheduleLink.Core.Excel;

namespace ScheduleLink.Ui.Drawing;

/// <summary>
/// How heavy a border is drawn, next to how heavy the rules of the sheet are.
///
/// The baseline weight is the one the user sets; a border the Architect drew
/// Medium is drawn one step heavier than it, a Thick border two. Without the
/// step a box outline would be drawn the same as a column line and so read as
/// plain gridlines.
/// </summary>
public static class PenWeights
{
    /// <summary>The weight a border is drawn at, between 1 and 5.</summary>
    public static int For(BorderWeight border, int baseWeight)
    {
        // The pen is clamped first: a stored value outside 1..5 must not run a pen
        // past the ceiling the controls offer, or past zero (a zero-width pen).
        var baseline = Math.Max(1, Math.Min(5, baseWeight));
        // Double counts as Thick; Thin, Hair and any other weight add no step.
        var step = border switch
        {
            BorderWeight.Medium => 1,
            BorderWeight.Thick or BorderWeight.Double => 2,
            _ => 0,
        };
        // The sum is clamped again: base 4 with a Thick border draws at 5, not 6.
        return Math.Min(5, baseline + step);
    }
}
