using System;
using System.Collections.Generic;
using System.Linq;

namespace ScheduleLink.AutoCad.Logic
{
    public enum HitShape
    {
        SolidFill,
        Segment,
    }

    public readonly struct HitCandidate
    {
        public HitCandidate(int index, HitShape shape, double x1, double y1, double x2, double y2)
        {
            Index = index;
            Shape = shape;
            X1 = x1;
            Y1 = y1;
            X2 = x2;
            Y2 = y2;
        }

        public int Index { get; }
        public HitShape Shape { get; }
        public double X1 { get; }
        public double Y1 { get; }
        public double X2 { get; }
        public double Y2 { get; }
    }

    /// <summary>
    /// Which drawn object a press falls on. A solid fill that holds the point wins,
    /// the smallest one first; failing that, the nearest segment within the
    /// tolerance.
    /// </summary>
    public static class NestedHitTest
    {
        /// <summary>
        /// Index of the winning candidate, or -1 for nothing. Points and vectors are
        /// given flat so this stays testable without AutoCAD.
        /// </summary>
        public static int Pick(
            IEnumerable<HitCandidate> candidates,
            double x, double y,
            double tolerance)
        {
            if (candidates == null) throw new ArgumentNullException(nameof(candidates));
            // A negative tolerance counts as zero, so only exact hits match.
            var tol = Math.Max(0, tolerance);
            var all = candidates.ToList();

            var fill = all
                .Where(c => c.Shape == HitShape.SolidFill && InBox(c, x, y, tol))
                .OrderBy(c => Math.Abs((c.X2 - c.X1) * (c.Y2 - c.Y1)))
                .Select(c => (int?)c.Index)
                .FirstOrDefault();
            if (fill != null) return fill.Value;

            // Segments are checked only when no fill holds the point, even if a segment lies
            // closer.
            var segment = all
                .Where(c => c.Shape == HitShape.Segment)
                .Select(c => (c.Index, Distance: DistanceToSegment(x, y, c.X1, c.Y1, c.X2, c.Y2)))
                .Where(c => c.Distance <= tol)
                .OrderBy(c => c.Distance)
                .Select(c => (int?)c.Index)
                .FirstOrDefault();
            return segment ?? -1;
        }

        public static double DistanceToSegment(double px, double py, double x1, double y1, double x2, double y2)
        {
            var dx = x2 - x1;
            var dy = y2 - y1;
            var length2 = dx * dx + dy * dy;
            // The projection is clamped to the ends, so the distance is to the nearest end point
            // past either end; a zero-length segment measures to its single point.
            var t = length2 <= 0 ? 0 : Math.Max(0, Math.Min(1, ((px - x1) * dx + (py - y1) * dy) / length2));
            var ox = x1 + t * dx - px;
            var oy = y1 + t * dy - py;
            return Math.Sqrt(ox * ox + oy * oy);
        }

        /// <summary>
        /// A pick aperture is a number of pixels, but a drawing is made of model
        /// units, and the view a point arrives through decides how many of them a
        /// pixel is. 0 when there is no view to measure it against.
        /// </summary>
        public static double Tolerance(int pickboxPixels, double viewHeightUnits, double viewHeightPixels)
        {
            if (!(viewHeightPixels > 0) || !(viewHeightUnits > 0) || double.IsInfinity(viewHeightUnits)) return 0;
            // A pickbox under 1 counts as 1; a 3-pixel box on a 100-unit view 800 pixels tall
            // gives 0.375 units.
            return Math.Max(1, pickboxPixels) * viewHeightUnits / viewHeightPixels;
        }

        private static bool InBox(HitCandidate c, double x, double y, double tol)
        {
            return x >= Math.Min(c.X1, c.X2) - tol && x <= Math.Max(c.X1, c.X2) + tol
                && y >= Math.Min(c.Y1, c.Y2) - tol && y <= Math.Max(c.Y1, c.Y2) + tol;
        }
    }
}
