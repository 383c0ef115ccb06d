namespace ScheduleLink.Core.Layout
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>Rectangles that trace a floor-area outline.</summary>
    public static class AreaShape
    {
        /// <summary>The widest slice a strip with a slanted edge is cut into.</summary>
        public const double Step = 0.125;

        private const double Tiny = 1e-9;

        public static LayoutRect Bounds(IReadOnlyList<ShapePoint> shape)
        {
            // Throws ArgumentException for a null, degenerate or non-finite outline.
            Check(shape);
            double minX = shape.Min(p => p.X), minY = shape.Min(p => p.Y);
            return new LayoutRect(minX, minY, shape.Max(p => p.X) - minX, shape.Max(p => p.Y) - minY);
        }

        public static double AreaOf(IReadOnlyList<ShapePoint> shape)
        {
            double s = 0;
            for (int i = 0; i < shape.Count; i++)
            {
                var p = shape[i];
                var q = shape[(i + 1) % shape.Count];
                s += p.X * q.Y - q.X * p.Y;
            }

            // Shoelace formula: the unit square gives a sum of 2 and an area of 1, whatever the
            // winding.
            return Math.Abs(s) / 2;
        }

        /// <summary>At least three corners with actual area.</summary>
        public static bool IsValid(IReadOnlyList<ShapePoint> shape)
        {
            if (shape == null || shape.Count < 3)
            {
                return false;
            }

            if (!shape.All(p => !double.IsNaN(p.X) && !double.IsNaN(p.Y)
                                && !double.IsInfinity(p.X) && !double.IsInfinity(p.Y)))
            {
                return false;
            }

            // The area must exceed 1e-6, so three corners in a line, or all on one point, count as
            // invalid.
            return AreaOf(shape) > 1e-6;
        }

        public static bool IsSquare(IReadOnlyList<ShapePoint> shape)
        {
            for (int i = 0; i < shape.Count; i++)
            {
                var a = shape[i];
                var b = shape[(i + 1) % shape.Count];
                // An edge that moves in both X and Y is slanted; edges of zero length count as
                // square.
                if (Math.Abs(a.X - b.X) > Tiny && Math.Abs(a.Y - b.Y) > Tiny)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>Whether a point lies within the outline.</summary>
        public static bool Contains(IReadOnlyList<ShapePoint> shape, double x, double y)
        {
            bool inside = false;
            for (int i = 0, j = shape.Count - 1; i < shape.Count; j = i++)
            {
                var a = shape[i];
                var b = shape[j];
                // Even-odd crossing test; the first condition also guarantees b.Y differs from
                // a.Y, so the division is never by zero.
                if ((a.Y > y) != (b.Y > y)
                    && x < (b.X - a.X) * (y - a.Y) / (b.Y - a.Y) + a.X)
                {
                    inside = !inside;
                }
            }

            return inside;
        }

        /// <summary>Rectangles covering the part of the bounding box outside the outline.</summary>
        /// <remarks>
        /// Adjacent rectangles of the same span are merged, so an irregular outline
        /// comes out in far fewer rectangles than there are bands.
        /// </remarks>
        public static IReadOnlyList<LayoutRect> Outside(IReadOnlyList<ShapePoint> shape)
        {
            var bbox = Bounds(shape);
            var raw = new List<LayoutRect>();
            // Inside runs are taken only where they hold at both sides of a slice, so the gaps
            // between them, which become the outside rectangles, cover all of the outside.
            foreach (var (x0, x1, runs) in Strips(shape, conservativeInside: true))
            {
                double top = bbox.Y;
                foreach (var (y0, y1) in runs)
                {
                    if (y0 - top > Tiny)
                    {
                        raw.Add(new LayoutRect(x0, top, x1 - x0, y0 - top));
                    }

                    // Max keeps top from moving back up if an earlier run reached lower than this
                    // one.
                    top = Math.Max(top, y1);
                }

                if (bbox.Bottom - top > Tiny)
                {
                    raw.Add(new LayoutRect(x0, top, x1 - x0, bbox.Bottom - top));
                }
            }

            return Merge(raw);
        }

        /// <summary>The inside of the outline in rectangles.</summary>
        /// <remarks>
        /// Where an edge is slanted, each slice takes the union of the runs at its
        /// two sides, where OUTSIDE takes their intersection.
        /// </remarks>
        public static IReadOnlyList<LayoutRect> Cover(IReadOnlyList<ShapePoint> shape)
        {
            var raw = new List<LayoutRect>();
            foreach (var (x0, x1, runs) in Strips(shape, conservativeInside: false))
            {
                foreach (var (y0, y1) in runs)
                {
                    if (y1 - y0 > Tiny)
                    {
                        raw.Add(new LayoutRect(x0, y0, x1 - x0, y1 - y0));
                    }
                }
            }

            return Merge(raw);
        }

        /// <summary>The outline itself, set back by a uniform distance.</summary>
        /// <remarks>
        /// Each edge moves inwards by <paramref name="by"/>, and consecutive moved
        /// edges are re-joined where they cross. Returns null where an edge has no
        /// length, where an edge turns back on itself, or where the inset would
        /// escape its own outline, so the caller can fall back rather than draw nonsense.
        /// </remarks>
        public static IReadOnlyList<ShapePoint> Inset(IReadOnlyList<ShapePoint> shape, double by)
        {
            // An invalid outline or a non-positive or NaN distance returns the outline unchanged
            // rather than null, so null always means the inset itself failed.
            if (!IsValid(shape) || !(by > 0))
            {
                return shape;
            }

            int n = shape.Count;

            // Orientation decides which way is inward for either winding.
            bool ccw = SignedArea(shape) > 0;

            var lines = new List<(ShapePoint from, ShapePoint to)>(n);
            for (int i = 0; i < n; i++)
            {
                var a = shape[i];
                var b = shape[(i + 1) % n];
                double ex = b.X - a.X, ey = b.Y - a.Y;
                double len = Math.Sqrt(ex * ex + ey * ey);
                if (len < Tiny)
                {
                    return null;
                }

                // This is the left-hand unit normal, which points inward for a counter-clockwise
                // outline and is flipped for a clockwise one.
                double nx = -ey / len, ny = ex / len;
                if (!ccw)
                {
                    nx = -nx;
                    ny = -ny;
                }

                lines.Add((new ShapePoint(a.X + nx * by, a.Y + ny * by),
                           new ShapePoint(b.X + nx * by, b.Y + ny * by)));
            }

            var inset = new List<ShapePoint>(n);
            for (int i = 0; i < n; i++)
            {
                // Corner i is where the moved edge ending at it meets the moved edge starting at
                // it, so corner i of the inset stays paired with corner i of the outline.
                var cross = Cross(lines[(i + n - 1) % n], lines[i]);
                if (cross == null)
                {
                    return null;
                }

                inset.Add(cross.Value);
            }

            if (!IsValid(inset))
            {
                return null;
            }

            // No moved edge may run against the direction of its original.
            for (int i = 0; i < n; i++)
            {
                var a = shape[i];
                var b = shape[(i + 1) % n];
                var p = inset[i];
                var q = inset[(i + 1) % n];
                // A dot product of zero or less means the moved edge points across or against its
                // original, which happens when the set-back is larger than a short edge allows.
                if ((b.X - a.X) * (q.X - p.X) + (b.Y - a.Y) * (q.Y - p.Y) <= 0)
                {
                    return null;
                }
            }

            // A proper inset is strictly smaller and lies wholly within the outline; anything else
            // means the moved edges crossed over.
            if (AreaOf(inset) >= AreaOf(shape) || inset.Any(p => !Contains(shape, p.X, p.Y)))
            {
                return null;
            }

            return inset;
        }

        /// <summary>
        /// Closes a clicked outline, squaring the last corner where needed.
        /// </summary>
        /// <remarks>
        /// A closing click may land away from the start vertex. Where the last run is
        /// straight across or up and the start is not in line with it, a corner is
        /// added so the outline closes square.
        /// </remarks>
        public static IReadOnlyList<ShapePoint> Close(IReadOnlyList<ShapePoint> corners)
        {
            if (corners == null)
            {
                throw new ArgumentNullException(nameof(corners));
            }

            var list = corners.ToList();
            // A closing click on the start vertex repeats it; the repeat is dropped so the outline
            // has no zero-length edge.
            if (list.Count >= 2 && Same(list[0], list[list.Count - 1]))
            {
                list.RemoveAt(list.Count - 1);
            }

            if (list.Count >= 3)
            {
                var start = list[0];
                var end = list[list.Count - 1];
                var previous = list[list.Count - 2];

                // Close along the last edge, only where the start is not already
                // in line with the last corner.
                bool atRightAngle = Math.Abs(end.X - previous.X) < Tiny || Math.Abs(end.Y - previous.Y) < Tiny;
                if (atRightAngle && Math.Abs(end.X - start.X) > Tiny && Math.Abs(end.Y - start.Y) > Tiny)
                {
                    // For example, start (0,0), previous (10,0), end (10,5): the last run is
                    // vertical, so (0,5) is added and the outline closes with two square edges.
                    list.Add(Math.Abs(end.X - previous.X) < Tiny
                        ? new ShapePoint(start.X, end.Y)
                        : new ShapePoint(end.X, start.Y));
                }
            }

            return Simplify(list);
        }

        /// <summary>Whether a click sits on the starting corner, so the outline can close there.</summary>
        public static bool ClosesAt(IReadOnlyList<ShapePoint> corners, ShapePoint clicked, double tolerance)
        {
            // Only the X and Y distances are compared against the tolerance, so the accepted area
            // is a square around the start, not a circle.
            return corners != null && corners.Count >= 3
                && Math.Abs(clicked.X - corners[0].X) <= tolerance
                && Math.Abs(clicked.Y - corners[0].Y) <= tolerance;
        }

        /// <summary>Where a run from the last corner should stop if it must stay square.</summary>
        /// <remarks>
        /// The click is snapped to the nearer of straight across or straight up from
        /// the last corner; free drawing (shift) passes through unchanged.
        /// </remarks>
        public static ShapePoint Ortho(IReadOnlyList<ShapePoint> corners, ShapePoint clicked, bool free = false)
        {
            if (corners == null || corners.Count == 0 || free)
            {
                return clicked;
            }

            var last = corners[corners.Count - 1];
            // The larger of the two offsets wins, ties going across; for example, last (0,0) and
            // click (5,2) give (5,0).
            return Math.Abs(clicked.X - last.X) >= Math.Abs(clicked.Y - last.Y)
                ? new ShapePoint(clicked.X, last.Y)
                : new ShapePoint(last.X, clicked.Y);
        }

        // -- internals ----------------------------------------------------------

        /// <summary>The signed area; positive when wound counter-clockwise.</summary>
        private static double SignedArea(IReadOnlyList<ShapePoint> shape)
        {
            double s = 0;
            for (int i = 0; i < shape.Count; i++)
            {
                var p = shape[i];
                var q = shape[(i + 1) % shape.Count];
                s += p.X * q.Y - q.X * p.Y;
            }

            return s / 2;
        }

        /// <summary>Where two lines extended to infinity cross; where they are parallel, the end of the first.</summary>
        private static ShapePoint? Cross(
            (ShapePoint from, ShapePoint to) l1, (ShapePoint from, ShapePoint to) l2)
        {
            double x1 = l1.from.X, y1 = l1.from.Y, x2 = l1.to.X, y2 = l1.to.Y;
            double x3 = l2.from.X, y3 = l2.from.Y, x4 = l2.to.X, y4 = l2.to.Y;
            double det = (x1 - x2) * (y3 - y4) - (y1 - y2) * (x3 - x4);
            // For parallel lines the end of the first stands in, which for two moved edges in line
            // is their shared corner.
            if (Math.Abs(det) < Tiny)
            {
                return new ShapePoint(x2, y2);
            }

            double t = ((x1 - x3) * (y3 - y4) - (y1 - y3) * (x3 - x4)) / det;
            return new ShapePoint(x1 + t * (x2 - x1), y1 + t * (y2 - y1));
        }

        private static bool Same(ShapePoint a, ShapePoint b)
        {
            return Math.Abs(a.X - b.X) < Tiny && Math.Abs(a.Y - b.Y) < Tiny;
        }

        /// <summary>Drops repeated corners and the clicks that ran straight on from the last.</summary>
        private static List<ShapePoint> Simplify(List<ShapePoint> list)
        {
            var daughter = new List<ShapePoint>();
            foreach (var p in list)
            {
                if (daughter.Count == 0 || !Same(daughter[daughter.Count - 1], p))
                {
                    daughter.Add(p);
                }
            }

            if (daughter.Count > 1 && Same(daughter[0], daughter[daughter.Count - 1]))
            {
                daughter.RemoveAt(daughter.Count - 1);
            }

            bool changed = true;
            while (changed && daughter.Count > 3)
            {
                changed = false;
                for (int i = 0; i < daughter.Count; i++)
                {
                    var prev = daughter[(i + daughter.Count - 1) % daughter.Count];
                    var corner = daughter[i];
                    var next = daughter[(i + 1) % daughter.Count];
                    // A zero cross product means prev, corner and next are in line, so the corner
                    // adds nothing; the scan restarts after every removal because the indices
                    // shift, and it stops at three corners.
                    if (Math.Abs((corner.X - prev.X) * (next.Y - prev.Y) - (corner.Y - prev.Y) * (next.X - prev.X)) < Tiny)
                    {
                        daughter.RemoveAt(i);
                        changed = true;
                        break;
                    }
                }
            }

            return daughter;
        }

        /// <summary>
        /// Vertical strips between the corners' x values, each carrying the
        /// stretches of it that are inside the shape.
        /// </summary>
        /// <remarks>
        /// A strip crossed by a slanted edge is cut into slices no wider than
        /// <see cref="Step"/>. With <paramref name="conservativeInside"/> a slice keeps
        /// only what is inside at both of its sides; otherwise what is inside at either.
        /// </remarks>
        private static IEnumerable<(double x0, double x1, List<(double y0, double y1)> runs)> Strips(
            IReadOnlyList<ShapePoint> shape, bool conservativeInside)
        {
            Check(shape);
            // Distinct corner x values, sorted, mark where the set of crossing edges can change.
            var xs = shape.Select(p => p.X).Distinct().OrderBy(x => x).ToList();
            for (int k = 0; k + 1 < xs.Count; k++)
            {
                double x0 = xs[k];
                double x1 = xs[k + 1];
                if (x1 - x0 < Tiny)
                {
                    continue;
                }

                if (!AngledIn(shape, x0, x1))
                {
                    // With only square edges crossing the band, the runs are the same all the way
                    // across it, so one sample at the middle is enough.
                    yield return (x0, x1, Ranges(shape, (x0 + x1) / 2));
                    continue;
                }

                // A slanted edge makes the interior runs change across the band,
                // so the band is cut into slices.
                int pieces = Math.Max(1, (int)Math.Ceiling((x1 - x0) / Step));
                double w = (x1 - x0) / pieces;
                for (int p = 0; p < pieces; p++)
                {
                    double a = x0 + p * w;
                    // The last slice ends exactly on x1 so that rounding in p * w leaves no sliver
                    // between bands.
                    double b = p == pieces - 1 ? x1 : a + w;
                    // Each slice is sampled just inside its two sides, never on them, so a
                    // corner's x is never hit exactly; the nudge is at most 1e-8 or a quarter of
                    // the slice.
                    var atLeft = Ranges(shape, a + Math.Min(1e-8, (b - a) / 4));
                    var atRight = Ranges(shape, b - Math.Min(1e-8, (b - a) / 4));
                    yield return (a, b, conservativeInside ? Intersect(atLeft, atRight) : Union(atLeft, atRight));
                }
            }
        }

        private static bool AngledIn(IReadOnlyList<ShapePoint> shape, double x0, double x1)
        {
            for (int i = 0; i < shape.Count; i++)
            {
                var p = shape[i];
                var q = shape[(i + 1) % shape.Count];
                if (Math.Abs(p.X - q.X) < Tiny || Math.Abs(p.Y - q.Y) < Tiny)
                {
                    continue;
                }

                // Only slanted edges whose x span overlaps the open band by more than Tiny count;
                // one that merely touches a band edge does not.
                if (Math.Min(p.X, q.X) < x1 - Tiny && Math.Max(p.X, q.X) > x0 + Tiny)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>The covered spans at an x, as (y0, y1) pairs.</summary>
        private static List<(double y0, double y1)> Ranges(IReadOnlyList<ShapePoint> shape, double x)
        {
            var hits = new List<double>();
            for (int i = 0; i < shape.Count; i++)
            {
                var p = shape[i];
                var q = shape[(i + 1) % shape.Count];
                // An edge counts for x0 <= x < x1 only, so a vertex shared by two edges is counted
                // once and the hits pair up as entering and leaving. Vertical edges never cross a
                // vertical line at one point and are skipped.
                if (Math.Abs(p.X - q.X) < Tiny || x < Math.Min(p.X, q.X) || x >= Math.Max(p.X, q.X))
                {
                    continue;
                }

                hits.Add(p.Y + (x - p.X) * (q.Y - p.Y) / (q.X - p.X));
            }

            hits.Sort();
            var runs = new List<(double y0, double y1)>();
            // Sorted hits alternate entering and leaving, so they pair up in order; an odd one
            // left over is dropped.
            for (int i = 0; i + 1 < hits.Count; i += 2)
            {
                runs.Add((hits[i], hits[i + 1]));
            }

            return runs;
        }

        private static List<(double y0, double y1)> Intersect(
            List<(double y0, double y1)> p, List<(double y0, double y1)> q)
        {
            var runs = new List<(double y0, double y1)>();
            foreach (var run in p)
            {
                foreach (var other in q)
                {
                    double y0 = Math.Max(run.y0, other.y0);
                    double y1 = Math.Min(run.y1, other.y1);
                    if (y1 - y0 > Tiny)
                    {
                        runs.Add((y0, y1));
                    }
                }
            }

            return runs.OrderBy(r => r.y0).ToList();
        }

        private static List<(double y0, double y1)> Union(
            List<(double y0, double y1)> p, List<(double y0, double y1)> q)
        {
            var runs = p.Concat(q).OrderBy(r => r.y0).ToList();
            var merged = new List<(double y0, double y1)>();
            foreach (var run in runs)
            {
                // Runs that touch or overlap, within Tiny, join into one.
                if (merged.Count > 0 && run.y0 <= merged[merged.Count - 1].y1 + Tiny)
                {
                    int last = merged.Count - 1;

                    // The later run can end before the earlier one, so the union must
                    // keep the larger end rather than replace it.
                    merged[last] = (merged[last].y0, Math.Max(merged[last].y1, run.y1));
                }
                else
                {
                    merged.Add(run);
                }
            }

            return merged;
        }

        private static List<LayoutRect> Merge(List<LayoutRect> rects)
        {
            var ordered = rects.OrderBy(r => r.Y).ThenBy(r => r.Bottom).ThenBy(r => r.X).ToList();
            var merged = new List<LayoutRect>();
            foreach (var r in ordered)
            {
                // A rectangle with the same top and bottom that starts where an earlier one ends
                // is joined onto it; the sort by Y, then Bottom, then X brings such rectangles
                // into order from left to right.
                int i = merged.FindIndex(o =>
                    Math.Abs(o.Y - r.Y) < Tiny
                    && Math.Abs(o.Bottom - r.Bottom) < Tiny
                    && Math.Abs(o.Right - r.X) < Tiny);
                if (i >= 0)
                {
                    merged[i] = new LayoutRect(merged[i].X, merged[i].Y, r.Right - merged[i].X, merged[i].Height);
                }
                else
                {
                    merged.Add(r);
                }
            }

            return merged;
        }

        private static void Check(IReadOnlyList<ShapePoint> shape)
        {
            if (!IsValid(shape))
            {
                throw new ArgumentException("A shape needs at least three corners and some area.", nameof(shape));
            }
        }
    }
}
