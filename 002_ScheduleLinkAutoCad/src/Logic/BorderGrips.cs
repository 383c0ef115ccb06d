using System;
using System.Collections.Generic;
using System.Linq;

namespace ScheduleLink.AutoCad.Logic
{
    /// <summary>
    /// A resize grip: the x of a column border and the top of that line.
    /// </summary>
    public readonly struct BorderGrip
    {
        public BorderGrip(double x, double top)
        {
            X = x;
            Top = top;
        }

        public double X { get; }
        public double Top { get; }
    }

    public static class BorderGrips
    {
        /// <summary>
        /// One grip per vertical border line except the leftmost, at the x of the
        /// line and its top.
        /// </summary>
        public static IReadOnlyList<BorderGrip> Positions(
            IEnumerable<(double X1, double Y1, double X2, double Y2)> segments,
            double tolerance)
        {
            if (segments == null) throw new ArgumentNullException(nameof(segments));
            // A zero or negative tolerance is raised to 1e-9 so sloped lines with tiny rounding
            // still count as vertical.
            var tol = Math.Max(1e-9, tolerance);

            // Vertical segments only, each as its x and its top, left to right.
            var rules = segments
                .Where(s => Math.Abs(s.X1 - s.X2) <= tol && Math.Abs(s.Y1 - s.Y2) > tol)
                .Select(s => ((s.X1 + s.X2) / 2, Math.Max(s.Y1, s.Y2)))
                .OrderBy(s => s.Item1)
                .ToList();

            // Segments at the same x are one border line; its top is the highest
            // of them.
            var merged = new List<(double X1, double Y1)>();
            foreach (var rule in rules)
            {
                // Only the last merged line is compared, which works because the list is sorted by
                // x; each x is the one first seen for that border.
                if (merged.Count > 0 && Math.Abs(merged[merged.Count - 1].X1 - rule.Item1) <= tol)
                {
                    var last = merged[merged.Count - 1];
                    merged[merged.Count - 1] = (last.X1, Math.Max(last.Y1, rule.Item2));
                }
                else
                {
                    merged.Add(rule);
                }
            }

            // The leftmost border is the table's outer edge, so it gets no grip; an empty or
            // one-line list gives none.
            return merged.Skip(1).Select(g => new BorderGrip(g.X1, g.Y1)).ToList();
        }
    }
}
