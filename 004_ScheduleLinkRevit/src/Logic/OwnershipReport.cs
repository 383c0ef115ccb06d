namespace ScheduleLink.Revit.Logic;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// One element the reload could not edit: why, and whose checkout holds it
/// </summary>
public sealed class BlockedElement
{
  public BlockedElement(string what, EditBlock reason, string owner)
  {
    What = what;
    Reason = reason;
    Owner = owner;
  }

  public string What { get; }
  public EditBlock Reason { get; }
  public string Owner { get; }
}

public static class OwnershipReport
{
  /// <summary>
  /// Turns the rejections the reload has seen into lines somebody can act on:
  /// which schedule, held by whom, and what finishing the reload will need.
  /// Items checked out by others are grouped per owner.
  /// </summary>
  public static IReadOnlyList<string> Lines(string scheduleName, IEnumerable<BlockedElement> blocked)
  {
    var lines = new List<string>();
    var all = blocked.ToList();

    // Owners are grouped and sorted without regard to case, so "JSmith" and "jsmith" give one
    // line. An empty owner is grouped as "another user".
    foreach (var group in all
               .Where(b => b.Reason == EditBlock.OwnedByOtherUser)
               .GroupBy(b => string.IsNullOrEmpty(b.Owner) ? "another user" : b.Owner,
                        StringComparer.OrdinalIgnoreCase)
               .OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase))
    {
      lines.Add($"{scheduleName}: "
        + Count(group.Count()) + $" checked out by {group.Key}{Example(group)}. "
        + "Ask them to synchronize and relinquish, then try again.");
    }

    // Central-model rejections are counted, not grouped, because no owner can be asked to release
    // them.
    var newer = all.Count(b => b.Reason == EditBlock.UpdatedInCentral);
    if (newer > 0)
    {
      lines.Add(scheduleName + ": " + Count(newer) + " changed in the central model. Use Reload Latest, then try again.");
    }

    var deleted = all.Count(b => b.Reason == EditBlock.DeletedInCentral);
    if (deleted > 0)
    {
      lines.Add(scheduleName + ": " + Count(deleted) + " deleted in the central model. Use Reload Latest, then try again.");
    }

    // A reason other than the three handled here adds no line, and an empty input gives an empty
    // list.
    return lines;
  }

  private static string Count(int n) => n == 1 ? "1 item is" : n + " items are";

  /// <summary>
  /// The comparison is ordinal and case-sensitive, so only a lower-case "view" or "sheet" at the
  /// start is picked as the example.
  /// </summary>
  private static string Example(IEnumerable<BlockedElement> group)
  {
    var kind = group.Select(g => g.What)
      .FirstOrDefault(w => w.StartsWith("view", StringComparison.Ordinal)
        || w.StartsWith("sheet", StringComparison.Ordinal));
    return kind is null ? string.Empty : $" (including the {kind})";
  }
}
