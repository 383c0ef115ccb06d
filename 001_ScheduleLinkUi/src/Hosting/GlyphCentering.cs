namespace ScheduleLink.Ui.Hosting;

/// <summary>
/// Where to put one glyph run (an arrowhead) so the ink, not the run's drawn
/// origin, sits at a point. A run's drawn origin is not where the ink is when
/// the font keeps blank space around the glyph.
/// </summary>
public static class GlyphCentering
{
    /// <summary>
    /// How far to move the run's origin so a box <paramref name="boxWidth"/> by
    /// <paramref name="boxHeight"/> centered on the origin surrounds the
    /// <paramref name="inkWidth"/> by <paramref name="inkHeight"/> ink whose drawn
    /// top-left is (<paramref name="inkX"/>, <paramref name="inkY"/>).
    /// </summary>
    public static (double X, double Y) Offset(
        double inkX,
        double inkY,
        double inkWidth,
        double inkHeight,
        double boxWidth,
        double boxHeight) =>
        (boxWidth / 2 - (inkX + inkWidth / 2), boxHeight / 2 - (inkY + inkHeight / 2));
}
