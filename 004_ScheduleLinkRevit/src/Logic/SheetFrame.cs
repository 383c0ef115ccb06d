namespace ScheduleLink.Revit.Logic;

using System;
using Core.Layout;

/// <summary>
/// The conversions between model feet and a sheet's own inches, measured from
/// the sheet's origin.
/// </summary>
public sealed class SheetFrame
{
  public SheetFrame(double originXFeet, double originYFeet)
  {
    OriginX = originXFeet;
    OriginY = originYFeet;
  }

  public double OriginX { get; }
  public double OriginY { get; }

  /// <summary>A bounding box, whichever corners arrive in</summary>
  public LayoutRect ToArrange(double minXFeet, double minYFeet, double maxXFeet, double maxYFeet)
  {
    // Min and max are taken per axis, so swapped corners still give a non-negative width and
    // height.
    var left = (Math.Min(minXFeet, maxXFeet) - OriginX) * InchesPerFoot;
    var right = (Math.Max(minXFeet, maxXFeet) - OriginX) * InchesPerFoot;
    // The y axis is negated, so the higher model y becomes the smaller paper top. A box from y 1
    // to 2 feet with origin 0 gives top -24 and bottom -12.
    var top = -(Math.Max(minYFeet, maxYFeet) - OriginY) * InchesPerFoot;
    var bottom = -(Math.Min(minYFeet, maxYFeet) - OriginY) * InchesPerFoot;
    return new LayoutRect(left, top, right - left, bottom - top);
  }

  public ShapePoint ToArrangePoint(double xFeet, double yFeet)
    => new((xFeet - OriginX) * InchesPerFoot, -(yFeet - OriginY) * InchesPerFoot);

  /// <summary>
  /// ToFeet undoes ToArrangePoint: x 24, y 12 inches with origin (0, 0) gives (2, -1) feet.
  /// </summary>
  public (double X, double Y) ToFeet(ShapePoint p) => (OriginX + p.X / InchesPerFoot, OriginY - p.Y / InchesPerFoot);

  /// <summary>TextNote.Create takes the corner of its text rectangle, not the left of its first baseline</summary>
  public (double X, double Y) TopLeftFeet(LayoutRect rect) => ToFeet(new ShapePoint(rect.X, rect.Y));

  private const double InchesPerFoot = PaperGeometry.InchesPerFoot;
}
