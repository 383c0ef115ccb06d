using System;
using System.Collections.Generic;
using System.Linq;

namespace ScheduleLink.Ui.Links;

/// <summary>
/// What to do with each part after the band arithmetic produced a number of parts.
/// </summary>
public sealed class PartPlan
{
    /// <summary>A plan for part <paramref name="part"/> (1-based).</summary>
    public PartPlan(int part, PartAction action, bool revive = false, int existingIndex = -1)
    {
        Part = part;
        Action = action;
        Revive = revive;
        ExistingIndex = existingIndex;
    }

    /// <summary>The part number this plan is for (1-based).</summary>
    public int Part { get; }

    /// <summary>What to do.</summary>
    public PartAction Action { get; }

    /// <summary>Whether the existing part was hidden and is needed again.</summary>
    public bool Revive { get; }

    /// <summary>The existing view to update, or <c>-1</c> to create one.</summary>
    public int ExistingIndex { get; }
}

/// <summary>
/// Matches the schedule's current parts against the parts it now needs, without touching Revit.
/// </summary>
public static class SplitReconciler
{
    /// <summary>
    /// Plans what to do with every existing part and every needed part.
    /// </summary>
    /// <param name="existing">
    /// The current parts, as (part number, whether it is hidden).
    /// </param>
    /// <param name="newCount">The number of parts the schedule now needs.</param>
    /// <remarks>
    /// Matched by part number, not by name or position, because the user renames parts freely.
    /// </remarks>
    public static IReadOnlyList<PartPlan> Reconcile(
        IReadOnlyList<(int Part, bool Hidden)> existing, int newCount)
    {
        var plans = new List<PartPlan>();
        var kept = new HashSet<int>();
        var byPart = new Dictionary<int, int>();
        for (int i = 0; i < existing.Count; i++)
        {
            // Only the first view with a part number goes into byPart; each later one is planned
            // as a Duplicate and never updated or deleted.
            if (byPart.ContainsKey(existing[i].Part))
            {
                // Two distinct views carrying one marker: a hand-copied schedule. Leave the copy
                // alone rather than choosing between them.
                plans.Add(new PartPlan(existing[i].Part, PartAction.Duplicate, existingIndex: i));
                continue;
            }
            byPart[existing[i].Part] = i;
        }

        // Parts 1 to newCount are always planned; a newCount of 0 or less plans no part, so every
        // matched part becomes surplus.
        for (int part = 1; part <= newCount; part++)
        {
            kept.Add(part);
            // Revive takes the Hidden flag of the existing view, so a hidden part that is needed
            // again is shown.
            plans.Add(byPart.TryGetValue(part, out int index)
                ? new PartPlan(part, PartAction.Update, existing[index].Hidden, index)
                : new PartPlan(part, PartAction.Create));
        }

        // Surplus parts are those numbered above newCount, plus any number below 1.
        foreach (var surplus in byPart.OrderBy(p => p.Key))
        {
            if (kept.Contains(surplus.Key))
                continue;
            plans.Add(new PartPlan(
                surplus.Key,
                existing[surplus.Value].Hidden ? PartAction.KeepStale : PartAction.MarkStale,
                existingIndex: surplus.Value));
        }
        // Within one part number the plan for the first view comes before the Duplicate entries.
        return plans.OrderBy(p => p.Part).ThenBy(p => p.Action == PartAction.Duplicate ? 1 : 0).ToList();
    }

    /// <summary>
    /// Whether a surplus part is reported to the user: only one marked stale.
    /// </summary>
    public static bool ReportStale(PartAction action) => action == PartAction.MarkStale;

    /// <summary>
    /// The status line for a part left behind as stale.
    /// </summary>
    public static string StaleMessage(string scheduleName, int part, int newCount) =>
        $"{scheduleName}: part {part} is no longer needed (the schedule now has {newCount} "
        + $"part{(newCount == 1 ? string.Empty : "s")}). It was left as drawn and marked stale; "
        + "delete its view or block yourself if you do not need it.";

    /// <summary>
    /// The status line for parts that did not exist before the schedule grew.
    /// </summary>
    /// <remarks>
    /// The line says created parts are not placed on any sheet.
    /// </remarks>
    public static string CreatedMessage(string scheduleName, IReadOnlyList<int> parts) =>
        $"{scheduleName}: the schedule grew; new part{(parts.Count == 1 ? string.Empty : "s")} "
        + $"{string.Join(", ", parts)} {(parts.Count == 1 ? "was" : "were")} created and not placed "
        + "on any sheet.";
}
