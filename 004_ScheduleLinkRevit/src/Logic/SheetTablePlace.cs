namespace ScheduleLink.Revit.Logic;

using System;
using System.Globalization;

/// <summary>
/// Where a sheet's generated table sits, and what it sits next to.
///
/// The table's own origin is recorded together with the anchor it was placed
/// beside, so a later place can follow the anchor when it moves.
/// </summary>
public sealed class SheetTablePlace
{
  public SheetTablePlace(double originX, double originY, double anchorX, double anchorY)
  {
    OriginX = originX;
    OriginY = originY;
    AnchorX = anchorX;
    AnchorY = anchorY;
  }

  public double OriginX { get; }
  public double OriginY { get; }
  public double AnchorX { get; }
  public double AnchorY { get; }
}

public static class SheetTables
{
  /// <summary>Gap between a table and the table it splits from, beside one another</summary>
  public const double SplitGapInches = 0.5;

  public static string Format(SheetTablePlace place)
    => string.Join('|',
      Text(place.OriginX), Text(place.OriginY), Text(place.AnchorX), Text(place.AnchorY));

  /// <summary>Null when the text is not a place we wrote</summary>
  public static SheetTablePlace? Parse(string? text)
  {
    // The text is four numbers in invariant culture, joined with '|'. Anything else, NaN or
    // infinity included, is treated as not ours.
    if (string.IsNullOrWhiteSpace(text)) return null;
    var parts = text.Split('|');
    if (parts.Length != 4) return null;
    var values = new double[4];
    for (var i = 0; i < 4; i++)
    {
      if (!double.TryParse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out values[i])) return null;
      if (double.IsNaN(values[i]) || double.IsInfinity(values[i])) return null;
    }
    return new SheetTablePlace(values[0], values[1], values[2], values[3]);
  }

  /// <summary>
  /// Where the table's origin is right now: its own origin shifted by however
  /// far the anchor has moved since the table was placed.
  /// </summary>
  public static (double X, double Y) CurrentOrigin(SheetTablePlace place, (double X, double Y)? anchorNow)
  {
    // With no anchor the stored origin is used as it is. Otherwise the table moves by the anchor's
    // shift: anchor (1, 1) moved to (1.5, 0.8) moves the table by (+0.5, -0.2).
    if (anchorNow is null) return (place.OriginX, place.OriginY);
    return (place.OriginX + anchorNow.Value.X - place.AnchorX,
      place.OriginY + anchorNow.Value.Y - place.AnchorY);
  }

  /// <summary>A point offset from an origin, by paper inches</summary>
  public static (double X, double Y) Offset((double X, double Y) origin, double rightInches, double downInches)
    => (origin.X + rightInches / PaperGeometry.InchesPerFoot, origin.Y - downInches / PaperGeometry.InchesPerFoot);

  /// <summary>The origin one more table sits at, below an earlier one of a given height</summary>
  public static (double X, double Y) Below((double X, double Y) origin, double heightInches, double gapInches)
    => (origin.X, origin.Y - (heightInches + gapInches) / PaperGeometry.InchesPerFoot);

  /// <summary>
  /// What to measure from: a horizontal line outranks text, which outranks any
  /// other line. -1 when there is nothing to measure from, and the table sits
  /// where it was asked to.
  /// </summary>
  public static int AnchorIndex(System.Collections.Generic.IReadOnlyList<AnchorKind?> kinds)
  {
    if (kinds is null) throw new ArgumentNullException(nameof(kinds));
    // The kinds are checked in priority order, so a horizontal line anywhere beats text earlier in
    // the list. Null entries never match.
    foreach (var kind in new[] { AnchorKind.HorizontalLine, AnchorKind.Text, AnchorKind.OtherLine })
    {
      for (var i = 0; i < kinds.Count; i++)
      {
        if (kinds[i] == kind) return i;
      }
    }
    return -1;
  }

  /// <summary>
  /// The x a sheet coordinate sits at, taking away where the table's own
  /// outline starts.
  /// </summary>
  public static double ToTableX(double sheetX, double originX) => sheetX - originX;

  /// <summary>
  /// The "R" format round-trips, so Parse gets back exactly the doubles that were written.
  /// </summary>
  private static string Text(double value) => value.ToString("R", CultureInfo.InvariantCulture);
}
