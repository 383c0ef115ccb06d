using ScheduleLink.Core.Layout;

namespace ScheduleLink.Ui.Drawing;

/// <summary>
/// Where a text line sits on a preview surface: the point its box's top-left
/// corner lands on, and — when the text is turned — the point and angle the
/// rotation turns about.
///
/// Everything that puts text on a preview goes through <see cref="Place"/>.
/// </summary>
public readonly struct PreviewTextRun
{
    private PreviewTextRun(double x, double y, double pivotX, double pivotY, double angle)
    {
        X = x;
        Y = y;
        PivotX = pivotX;
        PivotY = pivotY;
        Angle = angle;
    }

    /// <summary>Where the box's left edge lands.</summary>
    public double X { get; }

    /// <summary>Where the box's top edge lands.</summary>
    public double Y { get; }

    /// <summary>The x the rotation turns about: the text's anchor point.</summary>
    public double PivotX { get; }

    /// <summary>The y the rotation turns about — on the baseline.</summary>
    public double PivotY { get; }

    /// <summary>Degrees to turn about the pivot.</summary>
    public double Angle { get; }

    public bool IsRotated => Angle != 0;

    /// <summary>
    /// Where a line of text sits.
    ///
    /// The box top is <paramref name="baseline"/> above the line's baseline, and the
    /// box is moved left by its width, or half of it, when the text is anchored
    /// right or centred.
    /// </summary>
    public static PreviewTextRun Place(PlannedText text, double originX, double originY, double scale,
        double width, double baseline)
    {
        // Layout positions are scaled before the origin is added; the origin is in surface units.
        var x = originX + text.X * scale;
        var y = originY + text.BaselineY * scale;

        // The pivot stays on the anchor point while only the box is shifted, so centred or
        // right-anchored text turns about its anchor, not its box corner.
        var left = x;
        if (text.Anchor == TextAnchor.Center)
        {
            left -= width / 2;
        }
        else if (text.Anchor == TextAnchor.Right)
        {
            left -= width;
        }

        // A rotated line turns the opposite way to its stored rotation.
        var angle = text.IsRotated ? -text.Rotation : 0d;

        // The box top is the baseline offset above the baseline point: a baseline of 12 at y 100
        // puts the top at 88.
        return new PreviewTextRun(left, y - baseline, x, y, angle);
    }
}
