using System;
using System.Collections.Generic;
using System.Linq;

namespace ScheduleLink.AutoCad.Logic
{
    /// <summary>
    /// A block reference carrying a link id, as found in the drawing.
    /// </summary>
    public sealed class LinkCandidate
    {
        public LinkCandidate(long handle, Guid linkId, string blockName, string storedName)
        {
            Handle = handle;
            LinkId = linkId;
            BlockName = blockName;
            StoredName = storedName;
        }

        public long Handle { get; }
        public Guid LinkId { get; }
        public string BlockName { get; }
        public string StoredName { get; }
    }

    /// <summary>
    /// Copying a schedule block, or any other way another block reference to the same
    /// definition appears, leaves two references carrying one LinkId. One keeps the
    /// link and the others lose it.
    /// </summary>
    public static class LinkCopies
    {
        /// <summary>
        /// Splits the references carrying one id into the one to keep (the block's own
        /// name wins, then the lowest handle) and the rest.
        /// </summary>
        public static (List<LinkCandidate> Keep, List<LinkCandidate> Untag) Split(
            IEnumerable<LinkCandidate> candidates)
        {
            var keep = new List<LinkCandidate>();
            var untag = new List<LinkCandidate>();
            // Each id is settled on its own, so references with different ids never compete.
            foreach (var group in candidates.GroupBy(c => c.LinkId))
            {
                // A reference whose block name equals the stored name sorts first, ignoring case;
                // ties and the case of no match at all go to the lowest handle, so the choice is
                // the same on every run.
                var ordered = group
                    .OrderBy(c => string.Equals(c.BlockName, c.StoredName, StringComparison.OrdinalIgnoreCase) ? 0 : 1)
                    .ThenBy(c => c.Handle)
                    .ToList();
                // A group always has at least one member, so ordered[0] exists.
                keep.Add(ordered[0]);
                untag.AddRange(ordered.Skip(1));
            }

            // Keepers come back sorted by block name for display; the untag list keeps group
            // order.
            return (keep.OrderBy(c => c.BlockName, StringComparer.OrdinalIgnoreCase).ToList(), untag);
        }
    }
}
