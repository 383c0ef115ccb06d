using System;
using System.Collections.Generic;
using System.Linq;

namespace ScheduleLink.Revit.Logic
{
    /// <summary>
    /// Decides what a schedule link's reload would delete along with its schedule beyond its own
    /// drawing, and how the refusal reads. If anything the user added would be lost, the reload
    /// does not run at all.
    /// </summary>
    public static class CascadeCheck
    {
        /// <summary>
        /// Ids a reload would delete that are not owned by this link.
        /// </summary>
        public static IReadOnlyList<long> Unexpected(IEnumerable<long> owned, IEnumerable<long> deleted)
        {
            // Duplicates in owned collapse here. An empty owned list makes every deleted id
            // unexpected.
            var mine = new HashSet<long>(owned);
            // Example: owned {5, 7} and deleted {9, 7, 9, 3} give [3, 9]. The result is
            // de-duplicated and ascending, so log lines compare across runs.
            return deleted.Where(id => !mine.Contains(id)).Distinct().OrderBy(id => id).ToList();
        }

        /// <summary>
        /// The category names of what a reload would delete that the user added: neither Revit's
        /// internal elements nor this link's own drawing. An element without a category gives an empty name.
        /// </summary>
        public static IReadOnlyList<string> UserContent(IEnumerable<CascadeItem> extra)
        {
            // One name per item with no grouping. Message counts the entries, so the same category
            // may appear many times.
            return extra
                .Where(i => !i.IsRevitInternal && !i.DrawnByThisLink)
                .Select(i => i.Category ?? string.Empty)
                .ToList();
        }

        /// <summary>
        /// Everything a reload would delete that is not expected, for the diagnostics log.
        /// </summary>
        public static string Describe(IEnumerable<CascadeItem> extra)
        {
            return string.Join("; ", extra.Select(i =>
                $"{i.Id} {i.Class} [{i.Category ?? "no category"}{(i.IsRevitInternal ? ", internal" : string.Empty)}{(i.DrawnByThisLink ? ", ours" : string.Empty)}]"));
        }

        /// <summary>
        /// The single line a reload shows when drawn items sit inside an element group.
        /// <paramref name="groups"/> are the group names the caller could resolve; with none the
        /// message speaks of "a group".
        /// </summary>
        public static string GroupedMessage(string name, int count, IReadOnlyList<string> groups)
        {
            // Blank names are dropped and the rest sorted, so the same groups always read the same
            // way.
            var listed = groups.Where(g => !string.IsNullOrWhiteSpace(g)).Distinct().OrderBy(g => g).ToList();
            // Example: ["B", "A", "A"] gives "the groups \"A\", \"B\"". A single name gives "the
            // group \"A\"".
            string which = listed.Count == 0
                ? "a group"
                : (listed.Count == 1 ? "the group " : "the groups ") + string.Join(", ", listed.Select(g => "\"" + g + "\""));

            return $"{name}: not reloaded. {count} drawn item{(count == 1 ? " is" : "s are")} inside {which}. " +
                   $"Reload would take {(count == 1 ? "it" : "them")} out of the group, " +
                   "which changes every copy of that group in the project. " +
                   "Ungroup it (or remove the schedule's text and lines from the group with Edit Group), then Reload again." +
                   " Nothing was changed.";
        }

        /// <summary>
        /// The single line the dialog shows when a reload would take the user's own elements with
        /// it, counted by kind.
        /// </summary>
        public static string Message(string name, IReadOnlyList<string> kinds)
        {
            // Blank kinds are still counted. They are shown as "other items" and not dropped.
            int count = kinds.Count;
            // The largest kind comes first, and ties are alphabetical. Example: [Dimensions,
            // Dimensions, ""] gives "2 Dimensions, 1 other item".
            string groups = string.Join(", ", kinds
                .Select(k => string.IsNullOrWhiteSpace(k) ? "other items" : k)
                .GroupBy(k => k)
                .OrderByDescending(g => g.Count())
                .ThenBy(g => g.Key)
                .Select(g => $"{g.Count()} " + (g.Count() == 1 ? Singular(g.Key) : g.Key)));
            bool one = count == 1;
            return $"{name}: not reloaded. Reload would also remove {count} item{(one ? "" : "s")} you added ({groups}) " +
                $"that depend{(one ? "s" : "")} on the drawn table, such as dimensions to its lines or groups containing its elements. " +
                $"Remove or detach {(one ? "it" : "them")} (ungroup, or delete the dimensions), then Reload again. Nothing was changed.";
        }

        /// <summary>
        /// Example: "Dimensions" becomes "Dimension" and "Categories" becomes "Category", but
        /// "Glass" and "ies" stay as they are. Any other name is returned unchanged.
        /// </summary>
        private static string Singular(string category) =>
            category == "other items" ? "other item"
            : category.EndsWith("ies", StringComparison.Ordinal) && category.Length > 3 ? category[..^3] + "y"
            : category.EndsWith("s", StringComparison.Ordinal) && !category.EndsWith("ss", StringComparison.Ordinal) && category.Length > 1 ? category[..^1]
            : category;
    }

    /// <summary>
    /// One element a reload would delete along with its schedule, already described in Revit terms
    /// so the decision needs no Revit document. <see cref="Category"/> is the element's category
    /// name, null when Revit has none.
    /// </summary>
    public sealed class CascadeItem
    {
        public CascadeItem(long id, string? className, string? category, bool isRevitInternal, bool drawnByThisLink)
        {
            Id = id;
            Class = className ?? string.Empty;
            Category = category;
            IsRevitInternal = isRevitInternal;
            DrawnByThisLink = drawnByThisLink;
        }

        public long Id { get; }
        public string Class { get; }
        public string? Category { get; }
        public bool IsRevitInternal { get; }

        /// <summary>
        /// Whether this element is drawing of this link itself rather than something the user added.
        /// </summary>
        public bool DrawnByThisLink { get; }
    }
}
