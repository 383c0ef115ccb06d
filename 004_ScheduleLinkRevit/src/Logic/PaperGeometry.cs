namespace ScheduleLink.Revit.Logic;

using System;
using Core.Layout;
using Ui.Drawing;

/// <summary>
/// Paper inches to model feet
/// </summary>
public static class PaperGeometry
{
  public const double InchesPerFoot = 12.0;
  /// <summary>A text box sits above its own baseline by this many heights</summary>
  public const double BoxTopAboveBaseline = 1.26;
  /// <summary>The text box is this much wider than the measured paper width</summary>
  public const double TextBoxSlack = 1.25;
  public const double TextBoxPadInches = 0.05;

  public static double X(double inches) => inches / InchesPerFoot;
  /// <summary>Paper y grows downwards; Revit's grows upwards</summary>
  public static double Y(double inches) => -inches / InchesPerFoot;

  /// <summary>TextNote.Create takes its corner, not the baseline start we computed</summary>
  public static (double X, double Y) TextInsertion(PlannedText text)
  {
    // Rotation arrives in degrees. The corner lies "above" the baseline along the rotated
    // vertical, in paper coordinates where y grows downwards.
    var rad = text.Rotation * Math.PI / 180.0;
    var above = BoxTopAboveBaseline * text.Height;
    var cx = text.X - above * Math.Sin(rad);
    // With no rotation and a 0.1" height the corner is 0.126" above the baseline, so cy =
    // BaselineY - 0.126 before Y() flips the sign.
    var cy = text.BaselineY - above * Math.Cos(rad);
    return (X(cx), Y(cy));
  }

  /// <summary>
  /// The width to give a text box, in feet, kept at least minFeet and, when
  /// maxFeet is positive, at most maxFeet.
  /// </summary>
  public static double TextBoxWidth(double measuredInches, double minFeet, double maxFeet)
  {
    // A measured 2" gives (2 * 1.25 + 0.05) / 12 = 0.2125 feet.
    var feet = (measuredInches * TextBoxSlack + TextBoxPadInches) / InchesPerFoot;
    if (maxFeet > 0) feet = Math.Min(feet, maxFeet);
    // The minimum is applied last, so it wins when minFeet is greater than maxFeet.
    return Math.Max(feet, minFeet);
  }

  /// <summary>Alignment by name</summary>
  public static string AlignmentName(TextAnchor anchor) => anchor switch
  {
    TextAnchor.Center => "Center",
    TextAnchor.Right => "Right",
    _ => "Left"
  };
}
