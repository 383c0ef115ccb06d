namespace ScheduleLink.Revit.Logic;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

/// <summary>Names for a sheet and a table we place on it — pure, so it has a test each</summary>
public static class SheetNumbers
{
  /// <summary>The next number no sheet uses: A-101 becomes when A-102 is taken</summary>
  /// <remarks>
  /// Trailing digits count up and keep their width, padded with zeros. A number
  /// without trailing digits gets a "-2", "-3", ... suffix instead.
  /// </remarks>
  public static string Next(string source, ISet<string> used)
  {
    if (used is null) throw new ArgumentNullException(nameof(used));
    var text = (source ?? string.Empty).Trim();
    // digitsAt is where the run of trailing digits starts, and it equals the length when there are
    // none.
    var digitsAt = text.Length - text.Reverse().TakeWhile(char.IsDigit).Count();
    // NumberStyles.None turns down signs and spaces. A digit run too long for a long fails to
    // parse and falls through to the suffix scheme.
    if (digitsAt < text.Length && long.TryParse(text[digitsAt..], NumberStyles.None, CultureInfo.InvariantCulture, out var number))
    {
      var stem = text[..digitsAt];
      var width = text.Length - digitsAt;
      // The search tries at most 9999 numbers past the source and then uses the suffix scheme.
      // "007" goes to "008", while "99" goes to "100", which is wider than the source.
      for (var candidate = number + 1; candidate < number + 10000; candidate++)
      {
        var name = stem + candidate.ToString(CultureInfo.InvariantCulture).PadLeft(width, '0');
        if (!used.Contains(name)) return name;
      }
    }
    // A blank source gives "SHEET-2" and so on. The loop has no bound and ends only at a name that
    // is not in use.
    var prefix = text.Length == 0 ? "SHEET" : text;
    for (var n = 2; ; n++)
    {
      var name = prefix + "-" + n.ToString(CultureInfo.InvariantCulture);
      if (!used.Contains(name)) return name;
    }
  }

  /// <summary>Parameters the duplicate must not copy, whatever they hold</summary>
  private static readonly HashSet<string> NotCopied = new(StringComparer.Ordinal)
  {
    "SHEET_NUMBER", "SHEET_NAME", "VIEW_NAME", "VIEWER_SHEET_NUMBER",
    "VIEWER_SHEET_NAME", "ELEM_PARTITION_PARAM", "VIEW_DEPENDENCY",
    "SHEET_CURRENT_REVISION", "SHEET_CURRENT_REVISION_DATE",
    "SHEET_CURRENT_REVISION_DESCRIPTION", "SHEET_CURRENT_REVISION_ISSUED",
    "SHEET_CURRENT_REVISION_ISSUED_BY", "SHEET_CURRENT_REVISION_ISSUED_TO"
  };

  /// <summary>Whether one parameter travels with the duplicate</summary>
  /// <remarks>
  /// The sheet's number, name and current-revision values stay its own;
  /// everything else that can be written is copied.
  /// </remarks>
  public static bool CopiesParameter(string? builtInName, bool targetReadOnly)
    => !targetReadOnly && (builtInName is null || !NotCopied.Contains(builtInName));

  /// <summary>A name that carries no contradiction on a continuation sheet</summary>
  public static string ContinuedName(string name)
  {
    var trimmed = (name ?? string.Empty).Trim();
    // The existing marker is kept in any case, so a name is never marked twice.
    if (trimmed.EndsWith("(Continued)", StringComparison.OrdinalIgnoreCase)) return trimmed;
    if (trimmed.Length == 0) return "Continued";
    // Sheet names are conventionally set in capitals, and a lower-case
    // "(Continued)" reads as the odd one out on such a title block
    var capitals = trimmed.Any(char.IsLetter)
      && trimmed.Where(char.IsLetter).All(char.IsUpper);
    return trimmed + (capitals ? " (CONTINUED)" : " (Continued)");
  }
}
