/*
 * Gives each border line of a table a role: outer, title, header or grid. Detect copies
 * TableZones' bands into a Zones value. HorizontalRole places a whole line by its y, while
 * VerticalPieces cuts a vertical line at the title and header bottoms and rates each piece by its
 * midpoint.
 */
using ScheduleLink.Core.Layout;

namespace ScheduleLink.Ui.Drawing;

public static class LineRoles
{
    public sealed class Zones
    {
        public Zones(double left, double top, double right, double bottom, double titleBottom, double headerBottom)
        {
            Left = left;
            Top = top;
            Right = right;
            Bottom = bottom;
            TitleBottom = titleBottom;
            HeaderBottom = headerBottom;
        }

        public double Left { get; }
        public double Top { get; }
        public double Right { get; }
        public double Bottom { get; }
        public double TitleBottom { get; }
        public double HeaderBottom { get; }
    }

    private const double Tolerance = 1e-6;

    public static Zones Detect(IReadOnlyList<(LayoutCell Cell, LayoutRect Rectangle)> cells)
    {
        var zones = TableZones.Detect(cells);
        return new Zones(zones.Left, zones.Top, zones.Right, zones.Bottom, zones.TitleBottom, zones.HeaderBottom);
    }

    public static LineRole HorizontalRole(Zones zones, double y)
    {
        // The table's top and bottom rules are Outer before any band test.
        if (Math.Abs(y - zones.Top) <= Tolerance
            || Math.Abs(y - zones.Bottom) <= Tolerance)
        {
            return LineRole.Outer;
        }

        // A title band counts only when TitleBottom lies below Top, so a table without one gets no
        // Title role.
        if (y <= zones.TitleBottom + Tolerance
            && zones.TitleBottom > zones.Top + Tolerance)
        {
            return LineRole.Title;
        }

        return y <= zones.HeaderBottom + Tolerance
            && zones.HeaderBottom > zones.TitleBottom + Tolerance
            ? LineRole.Header
            : LineRole.Grid;
    }

    public static IEnumerable<(double Start, double End, LineRole Role)> VerticalPieces(
        Zones zones,
        double x,
        double y1,
        double y2)
    {
        var start = Math.Min(y1, y2);
        var end = Math.Max(y1, y2);
        // A line on the left or right edge is Outer along its whole length.
        if (Math.Abs(x - zones.Left) <= Tolerance
            || Math.Abs(x - zones.Right) <= Tolerance)
        {
            yield return (start, end, LineRole.Outer);
            yield break;
        }

        var cuts = new List<double> { start };
        foreach (var edge in new[] { zones.TitleBottom, zones.HeaderBottom })
        {
            // Only edges strictly inside the span, and not already kept, cut it, so no zero-length
            // piece is yielded.
            if (edge > start + Tolerance
                && edge < end - Tolerance
                && !cuts.Any(c => Math.Abs(c - edge) <= Tolerance))
            {
                cuts.Add(edge);
            }
        }

        cuts.Sort();
        cuts.Add(end);
        for (var i = 0; i + 1 < cuts.Count; i++)
        {
            // Example: span 0 to 10, Top 0, TitleBottom 2 and HeaderBottom 4 give cuts 0, 2, 4 and
            // 10, and midpoints 1, 3 and 7, which rate as Title, Header and Grid.
            var middle = (cuts[i] + cuts[i + 1]) / 2;
            var role = middle <= zones.TitleBottom
                       && zones.TitleBottom > zones.Top + Tolerance
                ? LineRole.Title
                : middle <= zones.HeaderBottom
                  && zones.HeaderBottom > zones.TitleBottom + Tolerance
                    ? LineRole.Header
                    : LineRole.Grid;
            yield return (cuts[i], cuts[i + 1], role);
        }
    }
}
