namespace ScheduleLink.Revit.Logic;

using System;
using System.Collections.Generic;
using System.Globalization;

/// <summary>Names for the styles Schedule Link makes, pure so the inch arithmetic is testable</summary>
public static class StyleNames
{
  /// <summary>The font family used when none is asked for</summary>
  public const string Font = "Arial Narrow";
  /// <summary>Style specs carry inches; text types are compared in feet</summary>
  public const double SizeToleranceFeet = 1e-7;

  private const string LineStylePrefix = "Schedule Link - Weight ";

  /// <summary>Inches as Revit renders a text type's size, so the name and the screen agree</summary>
  public static string Height(double inches)
  {
    // Whole sixty-fourths are written as a reduced fraction; anything else as a decimal
    var sixtyFourths = inches * 64.0;
    var rounded = Math.Round(sixtyFourths);
    // Only positive whole sixty-fourths are written as fractions: 0.1875 gives 12/64, which
    // reduces to 3/16". Zero, negatives and 0.1 fall to the decimal form.
    if (rounded > 0 && Math.Abs(sixtyFourths - rounded) < 1e-6)
    {
      var numerator = (long)rounded;
      var denominator = 64L;
      // Halving stops at an odd numerator, so 1.5 (96/64) gives 3/2, written as 1 1/2".
      while (numerator % 2 == 0 && denominator > 1) { numerator /= 2; denominator /= 2; }
      var whole = numerator / denominator;
      var remainder = numerator % denominator;
      if (remainder == 0) return whole.ToString(CultureInfo.InvariantCulture) + "\"";
      var fraction = remainder.ToString(CultureInfo.InvariantCulture) + "/" + denominator.ToString(CultureInfo.InvariantCulture);
      return (whole > 0 ? whole.ToString(CultureInfo.InvariantCulture) + " " : string.Empty) + fraction + "\"";
    }
    // The decimal is rounded to three places, so 0.1 gives 0.1" and 0.12345 gives 0.123".
    return inches.ToString("0.###", CultureInfo.InvariantCulture) + "\"";
  }

  public static string TextType(double inches, string? font = null) => Height(inches) + " " + FontOrDefault(font);

  /// <summary>Null or empty means the default font</summary>
  public static string FontOrDefault(string? font) =>
    string.IsNullOrWhiteSpace(font) ? Font : font.Trim();

  /// <summary>Whether a line style is one Schedule Link made</summary>
  public static bool IsOwnLineStyle(string name)
    => name.StartsWith(LineStylePrefix, StringComparison.OrdinalIgnoreCase);

  /// <summary>A solid, named line style of the user's own, not a built-in one in angle brackets</summary>
  public static bool IsOfferedLineStyle(string? name, bool solid)
  {
    var trimmed = (name ?? string.Empty).Trim();
    // The style must be solid and named. Schedule Link's own weight styles and bracketed built-in
    // ones are left out.
    return trimmed.Length > 0 && solid && !IsOwnLineStyle(trimmed)
      && !(trimmed.StartsWith("<", StringComparison.Ordinal) && trimmed.EndsWith(">", StringComparison.Ordinal));
  }

  public static string LineStyle(int weight) => LineStylePrefix + weight.ToString(CultureInfo.InvariantCulture);

  /// <summary>The preferred name, or the first variant of it nobody has taken</summary>
  public static string FreeName(string preferred, ICollection<string> taken)
  {
    // A linear scan that ignores case, so the taken collection's own comparer has no effect here.
    bool Taken(string name)
    {
      foreach (var existing in taken)
      {
        if (string.Equals(existing, name, StringComparison.OrdinalIgnoreCase)) return true;
      }
      return false;
    }

    if (!Taken(preferred)) return preferred;
    var marked = preferred + " (Schedule Link)";
    if (!Taken(marked)) return marked;
    // The loop has no upper bound and ends at the first numbered variant nobody has taken,
    // starting from 2.
    for (var n = 2; ; n++)
    {
      var name = preferred + " (Schedule Link " + n.ToString(CultureInfo.InvariantCulture) + ")";
      if (!Taken(name)) return name;
    }
  }
}
