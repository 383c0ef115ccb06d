using System;
using System.Collections.Generic;
using System.Linq;

namespace ScheduleLink.Core.Layout
{
    // A thing on the sheet a moved box can line up with - a picture, control, shape or table - with its
    // present footprint.
    public sealed class SnapItem
    {
        public SnapItem(string name, LayoutRect bounds)
        {
            Name = string.IsNullOrWhiteSpace(name) ? "an item on the sheet" : name;
            Bounds = bounds;
        }

        public string Name { get; }
        public LayoutRect Bounds { get; }
    }

    // One line that helped a drag - a snap to a target, or the extension that shows it is dead straight.
    public sealed class SnapGuide
    {
        // True for a line on which the moved box's own left or right edge runs; false for top or bottom.
        public bool Vertical { get; set; }

        // The line's coordinate in sheet inches.
        public double At { get; set; }

        public double From { get; set; }
        public double To { get; set; }

        // What the line lines up with.
        public string Label { get; set; } = string.Empty;
    }

    public sealed class SnapResult
    {
        // Guides for the targets the position was snapped to. Empty when nothing was within reach.
        public List<SnapGuide> Guides { get; } = new List<SnapGuide>();

        internal SnapResult(LayoutRect box)
        {
            Box = box;
        }

        // The box after snapping; the unsnapped box when nothing was close enough.
        public LayoutRect Box { get; internal set; }

        public bool Snapped => Guides.Count > 0;
    }

    // Positions a box on the print area with a mouse drag, snapping its edges to the things around it -
    // the page's own margins, the title block, the edges of pictures, tables and controls, and the gaps
    // between things that already sit in a row or column.
    public static class SnapEngine
    {
        // Positions closer together than this are the same position. Snapping corrects positions that
        // are meant to match - a floating point target and an edge computed from several rounded sizes
        // never arrive bit for bit identical.
        private const double Same = 0.000001;

        // How close a box edge has to be to a snap target before the two are joined, in one direction at
        // a time. `pixels` is the pointer travel; `pixelsPerInch` is the zoom it was measured at, so the
        // zoom setting never turns snapping into something that only works when zoomed out.
        public static double ThresholdInches(double pixels, double pixelsPerInch)
        {
            // Without a usable zoom or travel there is nothing to measure, so snapping is off.
            if (!(pixelsPerInch > 0) || !(pixels > 0))
            {
                return 0;
            }

            return pixels / pixelsPerInch;
        }

        // `moving` is the box being dragged, already clamped to the area; `area` is the writable print
        // area the drag stays inside; `titleBlock` is the title block's footprint; `gap` is the spacing
        // between adjacent things; `threshold` is how far a snap reaches, in inches.
        //
        // `keepOuts` are areas a box lines up with or keeps `gap` away from; the edges of `walls` count as
        // margins.
        //
        // `free` switches snapping off.
        public static SnapResult Snap(LayoutRect moving, IReadOnlyList<SnapItem>? others, LayoutRect area,
            IReadOnlyList<LayoutRect>? keepOuts, LayoutRect? titleBlock, double gap, double threshold,
            bool free = false, string marginLabel = "Sheet margin",
            IReadOnlyList<LayoutRect>? walls = null)
        {
            // Candidates are built separately for x and y, and the closest within reach wins in
            // each. So a box can snap on one axis, both, or neither.
            var clearings = walls ?? Array.Empty<LayoutRect>();
            var result = new SnapResult(moving);
            if (free || threshold <= 0)
            {
                return result;
            }

            // Missing lists read as empty.
            var targets = others ?? new List<SnapItem>();
            var obstacles = keepOuts ?? new List<LayoutRect>();

            // A candidate may not push the box out of the area, unless the box is wider or taller than
            // the area and cannot sit inside it anyway.
            var best = Best(Targets(false, moving, targets, area, obstacles, titleBlock, gap, marginLabel, clearings), threshold,
                area.X - moving.X, area.Right - moving.Right, moving.Width <= area.Width + Same);
            var bestY = Best(Targets(true, moving, targets, area, obstacles, titleBlock, gap, marginLabel, clearings), threshold,
                area.Y - moving.Y, area.Bottom - moving.Bottom, moving.Height <= area.Height + Same);

            var dx = 0d;
            var dy = 0d;
            if (best.HasValue)
            {
                // Each axis moves by its own winner's shift, and guides are placed against the box
                // after both shifts.
                dx = best.Value.To - best.Value.Edge;
            }

            if (bestY.HasValue)
            {
                dy = bestY.Value.To - bestY.Value.Edge;
            }

            var box = new LayoutRect(moving.X + dx, moving.Y + dy, moving.Width, moving.Height);
            if (best.HasValue)
            {
                result.Guides.Add(Guide(false, best.Value, box, targets, obstacles));
            }

            if (bestY.HasValue)
            {
                result.Guides.Add(Guide(true, bestY.Value, box, targets, obstacles));
            }

            result.Box = box;
            return result;
        }

        // A box's low and high edge, size and middle along one direction: x when `y` is false.
        private static double Lo(LayoutRect r, bool y) => y ? r.Y : r.X;
        private static double Hi(LayoutRect r, bool y) => y ? r.Bottom : r.Right;
        private static double Size(LayoutRect r, bool y) => y ? r.Height : r.Width;
        private static double Mid(LayoutRect r, bool y) => (Lo(r, y) + Hi(r, y)) / 2;

        // One candidate join - putting the moving box's edge (`Edge`) on the line at `To` in one
        // direction. `Alignment` marks a join with another thing's edge or middle, which is what the
        // highlight outlines; a margin, the title block and the area's centre are things the box is
        // measured against, so joining them does not draw a line to one.
        private readonly struct Target
        {
            public Target(double to, double edge, string label, bool alignment)
            {
                To = to;
                Edge = edge;
                Label = label;
                Alignment = alignment;
            }

            public double To { get; }
            public double Edge { get; }
            public string Label { get; }
            public bool Alignment { get; }
        }

        private static List<Target> Targets(bool y, LayoutRect moving, IReadOnlyList<SnapItem> others, LayoutRect area,
            IReadOnlyList<LayoutRect> keepOuts, LayoutRect? titleBlock, double gap, string marginLabel, IReadOnlyList<LayoutRect> walls)
        {
            var list = new List<Target>();
            var lo = Lo(moving, y);
            var hi = Hi(moving, y);
            var mid = Mid(moving, y);
            var size = Size(moving, y);

            list.Add(new Target(Lo(area, y), lo, marginLabel, false));
            list.Add(new Target(Hi(area, y), hi, marginLabel, false));
            list.Add(new Target(Mid(area, y), mid, "Sheet center", false));

            if (titleBlock.HasValue)
            {
                var t = titleBlock.Value;
                list.Add(new Target(Lo(t, y), lo, "Title block edge", false));
                list.Add(new Target(Hi(t, y), hi, "Title block edge", false));
                list.Add(new Target(Mid(t, y), mid, "Title block center", false));
            }

            // Each wall's sides read as margins: the box's low edge against the wall's high side and its
            // high edge against the wall's low side.
            foreach (var wall in walls)
            {
                // The low edge snaps to a wall's high side and the high edge to its low side, so
                // the box sits against the wall without crossing it.
                list.Add(new Target(Hi(wall, y), lo, marginLabel, false));
                list.Add(new Target(Lo(wall, y), hi, marginLabel, false));
            }

            foreach (var obstacle in keepOuts)
            {
                list.Add(new Target(Lo(obstacle, y), lo, "Aligned with keep-out area", true));
                list.Add(new Target(Hi(obstacle, y), hi, "Aligned with keep-out area", true));
                // A keep-out offers both edge alignment and a gap-away position on each side.
                list.Add(new Target(Hi(obstacle, y) + gap, lo, "Gap from keep-out area", false));
                list.Add(new Target(Lo(obstacle, y) - gap, hi, "Gap from keep-out area", false));
            }

            foreach (var other in others)
            {
                var name = "Aligned with " + other.Name;
                list.Add(new Target(Lo(other.Bounds, y), lo, name, true));
                list.Add(new Target(Hi(other.Bounds, y), hi, name, true));
                list.Add(new Target(Mid(other.Bounds, y), mid, name, true));
            }

            // The spacing between already neighbouring things, so a row can be continued at its own
            // spacing. The default gap is always one of them; spacings of zero are not.
            var gaps = new List<double>();
            void AddGap(double g)
            {
                // Spacings within 0.0001 of one already listed are treated as duplicates.
                if (g > Same && !gaps.Any(v => Math.Abs(v - g) < 0.0001))
                {
                    gaps.Add(g);
                }
            }

            AddGap(gap);
            var across = !y;
            // A pair with a third thing of the same row sitting between them is not adjacent.
            bool Between(int i, int j) => Enumerable.Range(0, others.Count).Any(k => k != i && k != j
                && Overlap(others[i].Bounds, others[k].Bounds, across)
                && Lo(others[k].Bounds, y) >= Hi(others[i].Bounds, y) - Same
                && Hi(others[k].Bounds, y) <= Lo(others[j].Bounds, y) + Same);
            for (var i = 0; i < others.Count; i++)
            {
                for (var j = 0; j < others.Count; j++)
                {
                    if (i == j)
                    {
                        continue;
                    }

                    var a = others[i].Bounds;
                    var b = others[j].Bounds;
                    // Only pairs that overlap across the axis and do not overlap along it yield a
                    // spacing, so a pair that overlaps gives no negative gap.
                    if (Overlap(a, b, across) && Lo(b, y) >= Hi(a, y) - Same && !Between(i, j))
                    {
                        AddGap(Lo(b, y) - Hi(a, y));
                    }
                }
            }

            // Each spacing is offered both after and before every other thing.
            foreach (var other in others)
            {
                foreach (var g in gaps)
                {
                    list.Add(new Target(Hi(other.Bounds, y) + g, lo, "Equal gap", false));
                    list.Add(new Target(Lo(other.Bounds, y) - g, hi, "Equal gap", false));
                }
            }

            // And the box may be centred in the space between two things it fits between.
            for (var i = 0; i < others.Count; i++)
            {
                for (var j = 0; j < others.Count; j++)
                {
                    if (i == j)
                    {
                        continue;
                    }

                    var a = others[i].Bounds;
                    var b = others[j].Bounds;
                    // The space is only used when the box fits. Example: a space of 4 and a box of
                    // 2 put the low edge at 1 past a's high side.
                    var space = Lo(b, y) - Hi(a, y);
                    if (space >= size && Overlap(a, b, across) && !Between(i, j))
                    {
                        list.Add(new Target(Hi(a, y) + (space - size) / 2, lo, "Equal gap", false));
                    }
                }
            }

            return list;
        }

        // Two things share a row or a column when their extents overlap along the given direction.
        private static bool Overlap(LayoutRect a, LayoutRect b, bool y)
        {
            // Touching edges do not count as overlap, since the shared extent must exceed Same.
            return Math.Min(Hi(a, y), Hi(b, y)) - Math.Max(Lo(a, y), Lo(b, y)) > Same;
        }

        // The closest candidate within reach in one direction, or none. Where `to` would push the box
        // past an edge it fits within, the candidate does not count: snapping has to move a box at its
        // own size, not change it.
        private static Target? Best(List<Target> targets, double threshold, double minShift, double maxShift, bool fits)
        {
            Target? best = null;
            var bestDistance = double.MaxValue;
            foreach (var target in targets)
            {
                var shift = target.To - target.Edge;
                // A candidate is rejected when its shift would take the box past the area's edge.
                // The bounds are the shifts that put the box flush with each side.
                if (fits && (shift < minShift - Same || shift > maxShift + Same))
                {
                    continue;
                }

                var distance = Math.Abs(shift);
                // Ties keep the earliest candidate. The list order therefore ranks margins over
                // the title block, walls, keep-outs and other items at equal distance.
                if (distance <= threshold && distance < bestDistance - 1e-9)
                {
                    best = target;
                    bestDistance = distance;
                }
            }

            return best;
        }

        // The line that helped, drawn across the snapped box; for an alignment it is stretched over every
        // thing whose edge or middle lies on the same line.
        private static SnapGuide Guide(bool y, Target t, LayoutRect box, IReadOnlyList<SnapItem> others, IReadOnlyList<LayoutRect> keepOuts)
        {
            var across = !y;
            var from = Lo(box, across);
            var to = Hi(box, across);

            if (t.Alignment)
            {
                // Any item whose low edge, high edge or middle is within 0.0001 of the line widens
                // the guide to cover that item across the axis.
                foreach (var item in others.Select(o => o.Bounds).Concat(keepOuts))
                {
                    if (Near(Lo(item, y), t.To) || Near(Hi(item, y), t.To) || Near(Mid(item, y), t.To))
                    {
                        from = Math.Min(from, Lo(item, across));
                        to = Math.Max(to, Hi(item, across));
                    }
                }
            }

            // `vertical` is named for the line's own orientation: a vertical line is a constant x.
            return new SnapGuide { Vertical = !y, At = t.To, From = from, To = to, Label = t.Label };
        }

        private static bool Near(double a, double b) => Math.Abs(a - b) < 0.0001;
    }

    // How the snap lines read on screen. The extension and offset are where the line is drawn, not
    // where anything snapped to - the snap itself is computed on the real (inch) coordinates.
    // Two small decisions, kept apart as pure functions.
    public static class SnapGuideDrawing
    {
        /// <summary>
        /// Drawing units, not inches.
        /// </summary>
        public const double Overhang = 14;
        public const double LabelGap = 3;

        // The span a drawn line covers: the snapped span with an overhang at each end.
        public static (double From, double To) Extend(double from, double to)
        {
            return (Math.Min(from, to) - Overhang, Math.Max(from, to) + Overhang);
        }

        // A guide's label: centred on the line, past the line's far end where that fits and before its
        // near end otherwise, kept on the area.
        public static (double X, double Y) LabelSpot(bool vertical, double at, double from, double to, double width, double height,
            double areaWidth, double areaHeight)
        {
            var low = Math.Min(from, to);
            var high = Math.Max(from, to);

            if (vertical)
            {
                var x = Clamp(at - width / 2, 0, areaWidth - width);
                // Below the line's far end if the label fits before the area's bottom, otherwise
                // above its near end. It is floored at 0 when neither fits.
                var y = high + LabelGap + height <= areaHeight ? high + LabelGap : low - LabelGap - height;
                return (x, Math.Max(0, y));
            }

            var y2 = Clamp(at - height / 2, 0, areaHeight - height);
            var x2 = high + LabelGap + width <= areaWidth ? high + LabelGap : low - LabelGap - width;
            return (Math.Max(0, x2), y2);
        }

        /// <summary>
        /// When the area is smaller than the label, max falls below min and the label is pinned at
        /// min.
        /// </summary>
        private static double Clamp(double v, double min, double max) => max < min ? min : v < min ? min : v > max ? max : v;
    }
}
