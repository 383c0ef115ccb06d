using System;
using System.Collections.Generic;
using ScheduleLink.Ui.Hosting;

namespace ScheduleLink.Ui.Links
{
    /// <summary>
    /// The links, other than the one just relinked, that point at a file the change is about to move the
    /// link away from. They are offered the SAME file rather than made to repeat the job one at a time.
    /// What is decided here is only WHICH links those are; the command layer reimports once per link
    /// after it asks.
    /// </summary>
    /// <remarks>
    /// Nothing here changes a link's sheet, its options, its transform, or what is placed on a view.
    /// </remarks>
    public static class BatchRelink
    {
        /// <summary>
        /// The links, other than <paramref name="relinked"/>, that point at the very same workbook as the
        /// one just relinked.
        /// </summary>
        /// <param name="all">Every link in the drawing, including <paramref name="relinked"/>.</param>
        /// <param name="relinked">The link that was just relinked; its own file is the one the others are judged against.</param>
        /// <remarks>
        /// Links of the same kind at the same path are returned; a split group gives at most one member,
        /// and none when it is the relinked link's own group.
        /// </remarks>
        public static IReadOnlyList<LinkRecord> Others(IEnumerable<LinkRecord> all, LinkRecord relinked)
        {
            // The parameter names are given as literal strings.
            if (all == null) throw new ArgumentNullException("all");
            if (relinked == null) throw new ArgumentNullException("relinked");
            // A workbook path is compared case-insensitively.
            var path = relinked.Link.FullPath;
            // Every split group the relinked link is part of already has membership this change is not
            // allowed to alter, so none of its own members is asked about again: that is what stops two
            // 'split across sheets' links being offered as one another's.
            var groups = new HashSet<string>(StringComparer.Ordinal);
            // Only Excel links take part in split groups; for any other kind the group is ignored.
            if (relinked.Kind == LinkKind.ExcelSchedule && relinked.Options.SplitGroup.Length > 0)
                groups.Add(relinked.Options.SplitGroup);
            var others = new List<LinkRecord>();
            // Results keep the order of 'all'.
            foreach (var link in all)
            {
                // The relinked link itself is walked past, matched by its id.
                if (string.Equals(link.Id, relinked.Id, StringComparison.OrdinalIgnoreCase)) continue;
                // One kind at a time: the same path reads as Excel here and as CSV over there, and those
                // are different commands reading different payloads.
                if (link.Kind != relinked.Kind) continue;
                // The full paths are compared case-insensitively, so "C:\A.xlsx" and "c:\a.XLSX"
                // count as the same workbook.
                if (!string.Equals(link.Link.FullPath, path, StringComparison.OrdinalIgnoreCase)) continue;
                if (link.Kind == LinkKind.ExcelSchedule && link.Options.SplitGroup.Length > 0)
                {
                    // A group contributes ONE member, the first one met.
                    if (!groups.Add(link.Options.SplitGroup)) continue;
                }
                others.Add(link);
            }
            return others;
        }

        /// <summary>
        /// What the user is asked: it says how many other links there are and that they will be moved over
        /// the same way, each keeping its own sheet and options.
        /// </summary>
        public static string Question(int others, string oldFileName, string newFileName)
        {
            // "link" and "it" when there is one; "links" and "them" otherwise.
            string them = others == 1 ? "it" : "them";
            // When others is 0 the text reads "0 other links also point", so callers presumably
            // ask only when there are some.
            return (others == 1 ? "1 other link also points" : others + " other links also point")
                + " to " + oldFileName + "." + "\n\nRelink " + them + " to " + newFileName + " too? Each keeps its own sheet and options. A link whose sheet is not in the new file is reported and left as it is.";
        }
    }
}
