using System;
using System.Collections.Generic;
using System.Linq;

namespace ScheduleLink.Core.Layout
{
    /// <summary>
    /// The regions Link Check verifies, derived from the sheet's printed rectangle rather
    /// than stored alongside it: stored regions go stale the moment the title block or the
    /// notes change size.
    /// </summary>
    public static class LinkCheckArea
    {
        /// <summary>The adjustable body stops this far inside the sheet's print rectangle.</summary>
        public const double EdgeInches = 0.5;

        /// <summary>Text this close to a region counts as in the way as the text itself.</summary>
        public const double TextReachInches = 1.0;

        /// <summary>
        /// The region pallets may occupy, stopping half an inch inside the sheet's printed
        /// rectangle. Null when the rectangle is too small to leave any room.
        /// </summary>
        public static SheetPackingArea Inside(LayoutRect outline,
            IEnumerable<LayoutRect> keepOuts = null)
        {
            // A 0.5 in. margin on each side: an 11 x 8.5 outline leaves a 10 x 7.5 body starting
            // at (0.5, 0.5).
            var width = outline.Width - 2 * EdgeInches;
            var height = outline.Height - 2 * EdgeInches;
            // Negated comparisons make a NaN width or height return null as well.
            if (!(width > 0) || !(height > 0)) return null;
            return new SheetPackingArea(
                new LayoutRect(outline.X + EdgeInches, outline.Y + EdgeInches, width, height),
                keepOuts);
        }

        /// <summary>
        /// The regions text occupies, so a check can keep its markers off legible content.
        /// Texts within reach of one another merge into a single region.
        /// </summary>
        public static IReadOnlyList<LayoutRect> TextKeepOuts(
            IEnumerable<LayoutRect> text, double reach = TextReachInches)
        {
            if (text == null) throw new ArgumentNullException(nameof(text));

            // Rects with negative size or a NaN corner are dropped before merging rather than
            // allowed to poison the union.
            var rects = text.Where(r => r.Width >= 0 && r.Height >= 0 &&
                double.IsNaN(r.X) == false && double.IsNaN(r.Y) == false).ToList();
            // Each merge restarts the scan, because the grown rect may now reach ones already
            // passed. Ends once a full pass merges nothing; worst case is quadratic per pass.
            var grew = true;
            while (grew)
            {
                grew = false;
                for (var i = 0; i < rects.Count && !grew; i++)
                for (var j = i + 1; j < rects.Count; j++)
                {
                    var a = rects[i];
                    var b = rects[j];
                    // Two rects merge when their gap on both axes is at most reach; with reach
                    // 1.0, boxes 0.9 in. apart merge and 1.1 in. apart stay separate.
                    var disjoint = a.X - reach > b.Right || b.X - reach > a.Right
                        || a.Y - reach > b.Bottom || b.Y - reach > a.Bottom;
                    if (disjoint) continue;

                    var x = Math.Min(a.X, b.X);
                    var y = Math.Min(a.Y, b.Y);
                    rects[i] = new LayoutRect(x, y, Math.Max(a.Right, b.Right) - x,
                        Math.Max(a.Bottom, b.Bottom) - y);
                    rects.RemoveAt(j);
                    grew = true;
                    break;
                }
            }
            return rects;
        }
    }
}
