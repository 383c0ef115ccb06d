using System;
using ScheduleLink.Core.Layout;

namespace ScheduleLink.AutoCad.Logic;

/// <summary>
/// Maps drawing coordinates to Arrange's sheet space: inches from the
/// origin, with Y running down the sheet. The sign is folded into the Y
/// conversions so callers never carry it.
/// </summary>
public sealed class ArrangeFrame
{
    public ArrangeFrame(double originX, double originY, double unitsPerInch)
    {
        // NaN fails the greater-than test, so NaN, zero, negative and infinite scales are all
        // rejected.
        if (!(unitsPerInch > 0) || double.IsInfinity(unitsPerInch))
            throw new ArgumentOutOfRangeException(nameof(unitsPerInch));
        OriginX = originX;
        OriginY = originY;
        UnitsPerInch = unitsPerInch;
    }

    public double OriginX { get; }
    public double OriginY { get; }
    public double UnitsPerInch { get; }

    /// <summary>
    /// Corners arrive in any order - a window drag runs whichever way the
    /// mouse ends up - and come out as a normalised rectangle whose Y is the
    /// top edge.
    /// </summary>
    public LayoutRect ToArrange(double x1, double y1, double x2, double y2)
    {
        var left = (Math.Min(x1, x2) - OriginX) / UnitsPerInch;
        var right = (Math.Max(x1, x2) - OriginX) / UnitsPerInch;
        // Y is negated so that upward in the drawing is negative on the sheet; with origin Y 10, 1
        // unit per inch, drawing Y 7 gives sheet Y 3.
        var top = -(Math.Max(y1, y2) - OriginY) / UnitsPerInch;
        var bottom = -(Math.Min(y1, y2) - OriginY) / UnitsPerInch;
        // Width and height are never negative because min and max were taken first.
        return new LayoutRect(left, top, right - left, bottom - top);
    }

    public ShapePoint ToArrangePoint(double x, double y)
        => new((x - OriginX) / UnitsPerInch, -(y - OriginY) / UnitsPerInch);

    /// <summary>
    /// Drawing units of the top-left corner, for placing a label.
    /// </summary>
    public (double x, double y) TopLeft(LayoutRect rect)
        => (OriginX + rect.X * UnitsPerInch, OriginY - rect.Y * UnitsPerInch);
}
