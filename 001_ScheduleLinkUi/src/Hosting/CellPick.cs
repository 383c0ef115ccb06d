using System;
using System.Collections.Generic;

namespace ScheduleLink.Ui.Hosting;

/// <summary>
/// One sheet cell for <see cref="CellPick"/>: the rectangle a cell occupies, in
/// sheet inches, lower-left to upper-right.
/// </summary>
public readonly struct PickBox
{
    /// <summary>
    /// The corners can be given in either order; the smaller values become Min.
    /// </summary>
    public PickBox(double x1, double y1, double x2, double y2)
    {
        MinX = Math.Min(x1, x2);
        MinY = Math.Min(y1, y2);
        MaxX = Math.Max(x1, x2);
        MaxY = Math.Max(y1, y2);
    }

    public double MinX { get; }

    public double MinY { get; }

    public double MaxX { get; }

    public double MaxY { get; }

    /// <summary>Within the cell: 0. Outside it: the straight-line distance to its nearest point, in inches.</summary>
    public double DistanceTo(double x, double y)
    {
        // Each axis is zero while the point is between its edges, so a point on the edge or inside
        // is 0.
        var dx = Math.Max(0, Math.Max(MinX - x, x - MaxX));
        var dy = Math.Max(0, Math.Max(MinY - y, y - MaxY));
        return Math.Sqrt((dx * dx) + (dy * dy));
    }

    /// <summary>
    /// Zero for a flat box, which then wins every tie.
    /// </summary>
    public double Area => (MaxX - MinX) * (MaxY - MinY);
}

/// <summary>Which cell a click on the sheet is for.</summary>
public static class CellPick
{
    /// <summary>
    /// The click's allowance, in inches on paper: how far off the pointer can
    /// rest from a character and still mean that character.
    /// </summary>
    public const double PaperTolerance = 1.0 / 192.0;

    /// <summary>
    /// The cell under (<paramref name="x"/>, <paramref name="y"/>), or
    /// <see langword="null"/> when there is none within <paramref name="tolerance"/>.
    /// Where cells overlap (a schedule's notes under its box), the cell whose
    /// rectangle is closest wins, with the smaller one taking a tie, so
    /// clicking on a note never picks up the table's name cell.
    /// </summary>
    public static int? Choose(IReadOnlyList<PickBox> boxes, double x, double y, double tolerance)
    {
        int? best = null;
        var bestDistance = double.MaxValue;
        var bestArea = double.MaxValue;
        for (var i = 0; i < boxes.Count; i++)
        {
            var distance = boxes[i].DistanceTo(x, y);
            // Cells past the tolerance never count, so a click far from everything gives null.
            if (distance > tolerance)
            {
                continue;
            }

            var area = boxes[i].Area;
            // Distances within 1e-12 count as equal, so rounding does not decide; on a tie the
            // smaller area wins, and on equal area the earlier box stays.
            if (distance < bestDistance - 1e-12
                || (Math.Abs(distance - bestDistance) <= 1e-12 && area < bestArea))
            {
                best = i;
                bestDistance = distance;
                bestArea = area;
            }
        }

        // The result is an index into boxes, not a cell.
        return best;
    }

    /// <summary>
    /// What the add-in says when a click lands inside nothing it can edit: off
    /// every schedule, or on an item whose wording cannot be changed in place.
    /// </summary>
    public static string NothingUnderClick(string viewName)
        => $"No value of '{viewName}' is under that click. Click on the text of a value, or open the drafting view (double-click it in the Project Browser) and run Edit Cell there.";
}
