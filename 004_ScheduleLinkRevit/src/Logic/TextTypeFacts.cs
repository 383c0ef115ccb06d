/*
 * Holds one text type's size, font and formatting as plain values, and decides whether it has the
 * exact plain look a schedule's text needs at a given size and font.
 */
namespace ScheduleLink.Revit.Logic;

using System;

/// <summary>One text type, plainly, for testing</summary>
public sealed class TextTypeFacts
{
  public double SizeFeet { get; set; }
  public string Font { get; set; } = string.Empty;
  public double WidthFactor { get; set; } = 1.0;
  public bool Bold { get; set; }
  public bool Italic { get; set; }
  public bool Underline { get; set; }
  public bool TransparentBackground { get; set; } = true;
  public bool ShowBorder { get; set; }
  public int Color { get; set; }

  /// <summary>
  /// Sizes compare in feet, so 3/32 inch becomes 0.0078125 feet and SizeFeet must lie within 1e-7
  /// of it; a null or blank font compares against Arial Narrow, ignoring case.
  /// </summary>
  public bool MatchesSchedule(double sizeInches, string? font = null)
    => string.Equals(Font, StyleNames.FontOrDefault(font), StringComparison.OrdinalIgnoreCase)
    && Math.Abs(SizeFeet - sizeInches / PaperGeometry.InchesPerFoot) < StyleNames.SizeToleranceFeet
    && Math.Abs(WidthFactor - 1.0) < 1e-9
    && !Bold && !Italic && !Underline
    && TransparentBackground && !ShowBorder && Color == 0;
}
