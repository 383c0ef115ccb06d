/*
 * Finds positions on a sheet for rectangular items so that they do not overlap keep-out blocks,
 * walls or content already there, and records a packing area as text. Pack validates its inputs
 * and mirrors everything when packing from the top-right, so the search always runs from the left.
 * It then orders the items and hands each one to FindSpot, which tries candidate corners built
 * from the right and bottom edges of blockers; every placed item then blocks the later ones.
 * PackSheets repeats Pack on fresh sheets for whatever overflowed. SheetPackingArea holds an
 * allowed rectangle, optionally with a polygon outline and keep-out polygons, reduces these to
 * plain rectangles for packing, and offers Serialize and Parse as a round trip.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ScheduleLink.Core.Layout
{
    /// <summary>
    /// Finds free spots on one sheet for the placeholders, rooted at a corner. Placed ones
    /// stack from the corner; keep-outs are never touched and never moved. What does not fit
    /// is handed back instead of piling up, so the caller can say so.
    /// </summary>
    public static class SheetPacker
    {
        /// <summary>Tiny overshoot allowed at the right and bottom edge, so items that land
        /// exactly on the border after rounding are not turned away.</summary>
        public const double Tolerance = 1e-7;

        /// <summary>
        /// Places items on one sheet, tallest first. Each item takes the first free spot,
        /// scanning rows from the packing corner.
        /// </summary>
        /// <remarks>
        /// The keep-out blocks and the existing content are grown by the gap. An item whose
        /// cell overlaps anything of that is tried again at the next position, so drawings
        /// are never closer than the gap nor inside a keep-out.
        /// </remarks>
        public static PackResult Pack(LayoutRect area, IEnumerable<LayoutRect> keepOuts,
            IEnumerable<LayoutRect> existing, IEnumerable<PackItem> items, double gap,
            PackCorner corner) { return Pack(area, keepOuts, existing, items, gap, corner, false); }

        /// <summary>
        /// keepOrder keeps the items in the order they were fed in; otherwise the tallest
        /// go first, then the widest.
        /// </summary>
        public static PackResult Pack(LayoutRect area, IEnumerable<LayoutRect> keepOuts,
            IEnumerable<LayoutRect> existing, IEnumerable<PackItem> items, double gap,
            PackCorner corner, bool keepOrder)
        { return Pack(area, keepOuts, existing, items, gap, corner, keepOrder,
            Enumerable.Empty<LayoutRect>()); }

        /// <summary>
        /// Walls block placement like keep-outs, but without the gap around them.
        /// </summary>
        public static PackResult Pack(LayoutRect area, IEnumerable<LayoutRect> keepOuts,
            IEnumerable<LayoutRect> existing, IEnumerable<PackItem> items, double gap,
            PackCorner corner, bool keepOrder, IEnumerable<LayoutRect> walls)
        {
            // All sequences are checked up front. The gap must be finite and non-negative, and NaN
            // fails the >= test.
            if (walls == null) { throw new ArgumentNullException("walls"); }
            if (keepOuts == null) { throw new ArgumentNullException("keepOuts"); }
            if (existing == null) { throw new ArgumentNullException("existing"); }
            if (items == null) { throw new ArgumentNullException("items"); }
            if (!(gap >= 0) || double.IsInfinity(gap)) { throw new ArgumentOutOfRangeException("gap"); }
            CheckRect(area, "area");
            // Each input is copied into a list once, so lazy sequences are enumerated only one
            // time.
            var blocks = keepOuts.ToList();
            var onSheet = existing.ToList();
            foreach (var k in blocks) { CheckRect(k, "keepOuts"); }
            foreach (var x in onSheet) { CheckRect(x, "existing"); }
            var todo = items.ToList();
            // For TopRight, every rectangle is flipped across the area's vertical centre line,
            // packed as if from the top-left, and each placement is flipped back at the end.
            bool mirror = corner == PackCorner.TopRight;
            var wallList = walls.ToList();
            foreach (var w in wallList) { CheckRect(w, "walls"); }
            // The shelf is the fixed part of the sheet: keep-outs that come within gap of the
            // area, carrying the gap, plus walls that touch the area, carrying no gap. Blockers
            // too far away are dropped, so they add no candidate positions.
            var shelf = blocks.Select(k => mirror ? Flip(k, area) : k).Where(k => Overlaps(Inflate(k, gap), area))
                .Select(k => (Blocked: k, Gap: gap))
                .Concat(wallList.Select(w => mirror ? Flip(w, area) : w).Where(w => Overlaps(w, area))
                    .Select(w => (Blocked: w, Gap: 0.0))).ToList();
            // blocked adds the content already on the sheet, with the gap, and grows as items are
            // placed.
            var blocked = shelf.Concat(onSheet.Select(x => mirror ? Flip(x, area) : x)
                .Where(x => Overlaps(Inflate(x, gap), area)).Select(x => (Blocked: x, Gap: gap))).ToList();
            // The sort keeps the original index as its last key, so items of equal size keep their
            // input order.
            var order = keepOrder ? todo
                : todo.Select((item, index) => (Item: item, Index: index))
                    .OrderByDescending(p => p.Item.Height).ThenByDescending(p => p.Item.Width)
                    .ThenBy(p => p.Index).Select(p => p.Item).ToList();
            var placed = new List<PackPlacement>();
            var overflow = new List<PackItem>();
            var tooLarge = new List<PackItem>();
            foreach (var item in order)
            {
                // An item counts as too large when it exceeds the area, or when it cannot fit even
                // with only the shelf in the way. Such an item fails the same test on every fresh
                // sheet in PackSheets, so it is not carried on.
                if (item.Width > area.Width + Tolerance || item.Height > area.Height + Tolerance
                    || FindSpot(area, shelf, item, gap) == null)
                {
                    tooLarge.Add(item);
                    continue;
                }
                // The item fits in principle but not beside what is already placed, so it goes to
                // overflow and is free to go on another sheet.
                var cell = FindSpot(area, blocked, item, gap);
                if (cell == null) { overflow.Add(item); continue; }
                // The placed item joins the blockers with the gap, which keeps later items at
                // least gap away from it.
                blocked.Add((cell.Value, gap));
                placed.Add(new PackPlacement(item, mirror ? Flip(cell.Value, area) : cell.Value));
            }
            return new PackResult(placed, overflow, tooLarge);
        }

        /// <summary>
        /// Packs as many sheets as needed: what does not fit comes back and goes on to
        /// fresh sheets, which start empty and carry the same keep-outs. maxSheets caps
        /// the count so a bad layout cannot run forever.
        /// </summary>
        public static IReadOnlyList<PackResult> PackSheets(LayoutRect area,
            IEnumerable<LayoutRect> keepOuts, IEnumerable<LayoutRect> firstSheetContent,
            IEnumerable<PackItem> items, double gap, PackCorner corner, int maxSheets = 50)
        {
            // A maxSheets of 1 gives exactly one sheet, because the loop's stop test counts the
            // sheet about to be added.
            if (maxSheets < 1) { throw new ArgumentOutOfRangeException("maxSheets"); }
            var blocks = keepOuts != null ? keepOuts.ToList()
                : throw new ArgumentNullException("keepOuts");
            var firstContent = firstSheetContent != null ? firstSheetContent.ToList()
                : throw new ArgumentNullException("firstSheetContent");
            var remaining = items != null ? items.ToList() : throw new ArgumentNullException("items");
            var sheets = new List<PackResult>();
            var hopeless = new List<PackItem>();
            while (true)
            {
                // Only the first sheet carries firstSheetContent; the keep-outs repeat on every
                // sheet. Each call uses the default ordering and no walls.
                var result = Pack(area, blocks, firstContent, remaining, gap, corner);
                // Too-large items are collected across all sheets and reported only on the final
                // result.
                hopeless.AddRange(result.TooLarge);
                remaining = result.Overflow.ToList();
                // Stops when nothing is left or the cap is reached. The final sheet's Overflow is
                // then whatever no sheet took.
                if (remaining.Count == 0 || sheets.Count + 1 >= maxSheets)
                {
                    sheets.Add(new PackResult(result.Placed, remaining, hopeless));
                    return sheets;
                }
                // Intermediate results list as overflow the items passed on to the next sheet, and
                // list no too-large items.
                sheets.Add(new PackResult(result.Placed, remaining, Array.Empty<PackItem>()));
                firstContent = new List<LayoutRect>();
            }
        }

        /// <summary>Corners in any order, e.g. from two clicks.</summary>
        public static LayoutRect FromCorners(double x1, double y1, double x2, double y2)
        {
            // E.g. corners (5, 1) and (2, 4) give X 2, Y 1, width 3 and height 3.
            return new LayoutRect(Math.Min(x1, x2), Math.Min(y1, y2),
                Math.Abs(x2 - x1), Math.Abs(y2 - y1));
        }

        /// <summary>True when the two rectangles share area. Touching edges do not count,
        /// so a spot that ends exactly where content starts stays usable.</summary>
        public static bool Overlaps(LayoutRect a, LayoutRect b)
        {
            // Each test subtracts Tolerance, so edges that meet, or that overlap by less than
            // 1e-7, do not count as overlapping. A spot whose right edge is at 5 beside content
            // starting at 5 stays free.
            return a.X < b.Right - Tolerance && b.X < a.Right - Tolerance
                && a.Y < b.Bottom - Tolerance && b.Y < a.Bottom - Tolerance;
        }

        private static LayoutRect? FindSpot(LayoutRect area,
            List<(LayoutRect Blocked, double Gap)> blocked, PackItem item, double gap)
        {
            // Candidate left edges are the area's left edge and each blocker's right edge plus its
            // gap; candidate tops likewise use the area's top and each blocker's bottom plus its
            // gap. Every spot found therefore sits against the area edge or against a blocker's
            // margin.
            var xs = new List<double> { area.X };
            var ys = new List<double> { area.Y };
            foreach (var b in blocked)
            {
                xs.Add(b.Blocked.Right + b.Gap);
                ys.Add(b.Blocked.Bottom + b.Gap);
            }
            // The highest start that still keeps the item inside the area, with Tolerance as
            // slack.
            double maxX = area.Right - item.Width + Tolerance;
            double maxY = area.Bottom - item.Height + Tolerance;
            var columns = Distinct(xs.Where(x => x >= area.X - Tolerance && x <= maxX));
            // Rows are tried from the top down and, within each row, columns from left to right,
            // so the first free rectangle is the topmost, then the leftmost. E.g. for an area from
            // x 0 to 10, one blocker at (0, 0, 4, 2), gap 0.25 and an item 3 × 1: x 0 hits the
            // blocker's margin, so the item lands at (4.25, 0).
            foreach (double y in Distinct(ys.Where(y => y >= area.Y - Tolerance && y <= maxY)))
            {
                foreach (double x in columns)
                {
                    var rect = new LayoutRect(x, y, item.Width, item.Height);
                    if (Free(rect, blocked)) { return rect; }
                }
            }
            return null;
        }

        private static bool Free(LayoutRect rect, List<(LayoutRect Blocked, double Gap)> blocked)
        {
            foreach (var b in blocked)
            {
                // Each blocker is grown by its own gap; walls, with zero gap, are tested as they
                // are.
                var edge = b.Gap > 0 ? Inflate(b.Blocked, b.Gap) : b.Blocked;
                if (Overlaps(rect, edge)) { return false; }
            }
            return true;
        }

        private static List<double> Distinct(IEnumerable<double> values)
        {
            // Sorting, then keeping a value only when it exceeds the last kept one by more than
            // Tolerance, merges near-equal candidates and keeps the smallest of each cluster.
            var sorted = values.OrderBy(v => v).ToList();
            var result = new List<double>();
            foreach (double v in sorted)
            {
                if (result.Count == 0 || v - result[result.Count - 1] > Tolerance) { result.Add(v); }
            }
            return result;
        }

        private static LayoutRect Inflate(LayoutRect r, double by)
        {
            // Grows every side by the amount, so width and height each grow by twice that amount.
            return new LayoutRect(r.X - by, r.Y - by, r.Width + 2 * by, r.Height + 2 * by);
        }

        /// <summary>
        /// Mirrors a rectangle inside the area (vertical centre line) for runs that start
        /// at the right edge.
        /// </summary>
        private static LayoutRect Flip(LayoutRect r, LayoutRect area)
        {
            // x becomes area.X + area.Right − r.Right: in an area from 0 to 10, a rectangle from 1
            // to 3 moves to 7 to 9. Applying the flip twice restores the original.
            return new LayoutRect(area.X + area.Right - r.Right, r.Y, r.Width, r.Height);
        }

        private static void CheckRect(LayoutRect r, string name)
        {
            // The !(>= 0) form also rejects NaN sizes.
            if (double.IsNaN(r.X) || double.IsNaN(r.Y) || double.IsInfinity(r.X) || double.IsInfinity(r.Y)
                || !(r.Width >= 0) || !(r.Height >= 0) || double.IsInfinity(r.Width) || double.IsInfinity(r.Height))
            {
                throw new ArgumentOutOfRangeException(name, "Rectangles must be finite with non-negative sizes.");
            }
        }
    }

    /// <summary>
    /// An allowed rectangle plus everything inside it that packing must avoid, reduced to plain
    /// rectangles through AreaShape.
    /// </summary>
    public sealed class SheetPackingArea
    {
        /// <summary>
        /// Version tags written at the start of serialized text: "1" for rectangles only, "2" when
        /// a polygon outline or keep-out polygons are present.
        /// </summary>
        private const string FormatVersion = "1";
        private const string ShapeFormatVersion = "2";
        private readonly List<LayoutRect> _rectKeepOuts;
        private readonly List<IReadOnlyList<ShapePoint>> _keepOutShapes;
        /// <summary>
        /// Rectangles filling the parts of the bounding box that lie outside a polygon outline;
        /// empty for a plain rectangle.
        /// </summary>
        private readonly List<LayoutRect> _outside;

        public SheetPackingArea(LayoutRect allowed, IEnumerable<LayoutRect> keepOuts = null)
            : this(allowed, null, keepOuts, null, null) { }

        public static SheetPackingArea FromShapes(IReadOnlyList<ShapePoint> shape,
            IEnumerable<LayoutRect> keepOuts = null,
            IEnumerable<IReadOnlyList<ShapePoint>> keepOutShapes = null)
        {
            // Allowed becomes the bounding box of the polygon's points.
            if (!AreaShape.IsValid(shape)) { throw new ArgumentException("The area needs at least three corners and some area.", "shape"); }
            var points = shape.ToList();
            return new SheetPackingArea(AreaShape.Bounds(points), points, keepOuts, keepOutShapes, null);
        }

        public static SheetPackingArea WithKeepOutShapes(LayoutRect allowed,
            IEnumerable<LayoutRect> keepOuts, IEnumerable<IReadOnlyList<ShapePoint>> keepOutShapes)
        { return new SheetPackingArea(allowed, null, keepOuts, keepOutShapes, null); }

        private SheetPackingArea(LayoutRect allowed, IReadOnlyList<ShapePoint> shape,
            IEnumerable<LayoutRect> keepOuts, IEnumerable<IReadOnlyList<ShapePoint>> keepOutShapes,
            List<LayoutRect> outside)
        {
            Check(allowed);
            Allowed = allowed;
            Shape = shape;
            _rectKeepOuts = (keepOuts ?? Enumerable.Empty<LayoutRect>()).ToList();
            foreach (var k in _rectKeepOuts) { Check(k); }
            // Keep-out polygons that AreaShape.IsValid rejects are dropped here without an error,
            // and each one that is kept is copied.
            _keepOutShapes = (keepOutShapes ?? Enumerable.Empty<IReadOnlyList<ShapePoint>>())
                .Where(AreaShape.IsValid).Select(s => (IReadOnlyList<ShapePoint>)s.ToList()).ToList();
            // An explicit outside list, as passed from Offset or Inset, is used as given.
            // Otherwise it is computed from the outline, unless AreaShape.IsSquare accepts a
            // four-point outline, which then gets no filler.
            _outside = outside ?? (shape != null
                && (!AreaShape.IsSquare(shape) || shape.Count != 4) ? AreaShape.Outside(shape).ToList()
                : new List<LayoutRect>());
            // KeepOuts is the rectangle keep-outs plus AreaShape.Cover of each keep-out polygon;
            // Blocked adds the outside filler to these.
            KeepOuts = _rectKeepOuts.Concat(_keepOutShapes.SelectMany(AreaShape.Cover)).ToList();
            Blocked = KeepOuts.Concat(_outside).ToList();
        }

        public LayoutRect Allowed { get; }
        public IReadOnlyList<ShapePoint> Shape { get; }
        public IReadOnlyList<LayoutRect> KeepOuts { get; }
        public IReadOnlyList<IReadOnlyList<ShapePoint>> KeepOutShapes { get { return _keepOutShapes; } }
        public IReadOnlyList<LayoutRect> KeepOutRects { get { return _rectKeepOuts; } }
        public IReadOnlyList<LayoutRect> Outside { get { return _outside; } }
        public IReadOnlyList<LayoutRect> Blocked { get; }
        public bool IsShaped { get { return _outside.Count > 0; } }

        public SheetPackingArea Offset(double dx, double dy)
        {
            // Everything, the outside filler included, shifts by the same amount. The filler is
            // passed in so that it is not recomputed.
            var allowed = Move(Allowed, dx, dy);
            var shape = Shape?.Select(p => new ShapePoint(p.X + dx, p.Y + dy)).ToList();
            return new SheetPackingArea(allowed, shape,
                _rectKeepOuts.Select(k => Move(k, dx, dy)),
                _keepOutShapes.Select(s => s.Select(p => new ShapePoint(p.X + dx, p.Y + dy)).ToList()),
                _outside.Select(o => Move(o, dx, dy)).ToList());
        }

        public SheetPackingArea Inset(double by)
        {
            if (!(by >= 0) || double.IsInfinity(by)) { throw new ArgumentOutOfRangeException("by", "The border offset cannot be negative."); }
            // An inset of zero returns this same instance.
            if (by == 0) { return this; }
            double width = Math.Max(0, Allowed.Width - 2 * by);
            double height = Math.Max(0, Allowed.Height - 2 * by);
            // When the inset would use up a dimension, that size becomes 0 and sits at the old
            // centre: Allowed (0, 0, 10, 1) inset by 0.75 gives x 0.75, width 8.5, y 0.5 and
            // height 0.
            double x = Allowed.Width - 2 * by <= 0 ? Allowed.X + Allowed.Width / 2 : Allowed.X + by;
            double y = Allowed.Height - 2 * by <= 0 ? Allowed.Y + Allowed.Height / 2 : Allowed.Y + by;
            // The outside filler grows by the inset, which pulls the polygon's edges inward too;
            // the keep-outs stay as they are.
            var outside = _outside.Select(o => new LayoutRect(o.X - by, o.Y - by, o.Width + 2 * by, o.Height + 2 * by)).ToList();
            return new SheetPackingArea(new LayoutRect(x, y, width, height), Shape, _rectKeepOuts, _keepOutShapes, outside);
        }

        public string Serialize()
        {
            // Without polygons the form is "v1", then Allowed and each keep-out as x,y,w,h, all
            // separated by '|'.
            if (Shape == null && _keepOutShapes.Count == 0)
            {
                var old = new System.Text.StringBuilder("v" + FormatVersion);
                foreach (var r in new[] { Allowed }.Concat(_rectKeepOuts)) { old.Append('|').Append(Rect(r)); }
                return old.ToString();
            }
            var text = new System.Text.StringBuilder("v" + ShapeFormatVersion);
            // Version 2 starts with the area: "a:" with its outline points when there is an
            // outline, otherwise "r:" with Allowed. Tagged "r:" and "s:" keep-outs follow. The
            // outside filler is not written; Parse rebuilds it from the outline.
            text.Append('|').Append(Shape != null ? "a:" + Points(Shape) : "r:" + Rect(Allowed));
            foreach (var r in _rectKeepOuts) { text.Append("|r:").Append(Rect(r)); }
            foreach (var s in _keepOutShapes) { text.Append("|s:").Append(Points(s)); }
            return text.ToString();
        }

        public static SheetPackingArea Parse(string text)
        {
            // Malformed text of any kind gives null rather than an exception.
            if (string.IsNullOrWhiteSpace(text)) { return null; }
            var parts = text.Trim().Split('|');
            if (parts.Length < 2) { return null; }
            if (parts[0] == "v" + ShapeFormatVersion) { return ParseShapes(parts); }
            if (parts[0] != "v" + FormatVersion) { return null; }
            var rects = new List<LayoutRect>();
            for (int i = 1; i < parts.Length; i++)
            {
                var r = ReadRect(parts[i]);
                if (r == null) { return null; }
                rects.Add(r.Value);
            }
            // In version 1 the first rectangle is the allowed area and must have a positive size;
            // any later rectangles are keep-outs.
            if (rects[0].Width <= 0 || rects[0].Height <= 0) { return null; }
            return new SheetPackingArea(rects[0], rects.Skip(1));
        }

        private static SheetPackingArea ParseShapes(string[] parts)
        {
            IReadOnlyList<ShapePoint> shape = null;
            LayoutRect? rect = null;
            var first = parts[1];
            // The first part fixes the kind of area; later parts may only be keep-outs.
            if (first.StartsWith("a:", StringComparison.Ordinal))
            {
                shape = ReadPoints(first.Substring(2));
                if (shape == null || !AreaShape.IsValid(shape)) { return null; }
            }
            else if (first.StartsWith("r:", StringComparison.Ordinal))
            {
                rect = ReadRect(first.Substring(2));
                if (rect == null || rect.Value.Width <= 0 || rect.Value.Height <= 0) { return null; }
            }
            else { return null; }
            var rectKeepOuts = new List<LayoutRect>();
            var shapes = new List<IReadOnlyList<ShapePoint>>();
            for (int i = 2; i < parts.Length; i++)
            {
                var part = parts[i];
                if (part.StartsWith("r:", StringComparison.Ordinal))
                {
                    var r = ReadRect(part.Substring(2));
                    if (r == null) { return null; }
                    rectKeepOuts.Add(r.Value);
                }
                else if (part.StartsWith("s:", StringComparison.Ordinal))
                {
                    var s = ReadPoints(part.Substring(2));
                    // The constructor drops an invalid keep-out polygon, but parsing instead
                    // rejects the whole text.
                    if (s == null || !AreaShape.IsValid(s)) { return null; }
                    shapes.Add(s);
                }
                else { return null; }
            }
            // Exactly one of shape and rect was set above, so rect.Value is present on the
            // rectangle path.
            return shape == null ? WithKeepOutShapes(rect.Value, rectKeepOuts, shapes)
                : FromShapes(shape, rectKeepOuts, shapes);
        }

        private static LayoutRect? ReadRect(string text)
        {
            var p = text.Split(',');
            if (p.Length != 4) { return null; }
            var v = new double[4];
            for (int i = 0; i < 4; i++)
            {
                // The invariant culture matches Number, so '.' is always the decimal separator;
                // NaN and infinities are refused.
                if (!double.TryParse(p[i], NumberStyles.Float, CultureInfo.InvariantCulture, out v[i])
                    || double.IsNaN(v[i]) || double.IsInfinity(v[i])) { return null; }
            }
            return v[2] < 0 || v[3] < 0 ? null : new LayoutRect(v[0], v[1], v[2], v[3]);
        }

        private static IReadOnlyList<ShapePoint> ReadPoints(string text)
        {
            var points = new List<ShapePoint>();
            // Points are separated by ';' and coordinates by ','. An empty string splits into one
            // empty item and is rejected.
            foreach (var item in text.Split(';'))
            {
                var p = item.Split(',');
                double x, y;
                if (p.Length != 2 || !double.TryParse(p[0], NumberStyles.Float, CultureInfo.InvariantCulture, out x)
                    || !double.TryParse(p[1], NumberStyles.Float, CultureInfo.InvariantCulture, out y)
                    || double.IsNaN(x) || double.IsNaN(y) || double.IsInfinity(x) || double.IsInfinity(y)) { return null; }
                points.Add(new ShapePoint(x, y));
            }
            return points;
        }

        private static string Rect(LayoutRect r)
        { return Number(r.X) + "," + Number(r.Y) + "," + Number(r.Width) + "," + Number(r.Height); }

        private static string Points(IReadOnlyList<ShapePoint> s)
        { return string.Join(";", s.Select(p => Number(p.X) + "," + Number(p.Y))); }

        private static LayoutRect Move(LayoutRect r, double dx, double dy)
        { return new LayoutRect(r.X + dx, r.Y + dy, r.Width, r.Height); }

        /// <summary>
        /// The "R" format asks for a string that parses back to the same value.
        /// </summary>
        private static string Number(double v) { return v.ToString("R", CultureInfo.InvariantCulture); }

        private static void Check(LayoutRect r)
        {
            // Applies the same rule as SheetPacker.CheckRect.
            if (double.IsNaN(r.X) || double.IsNaN(r.Y) || double.IsInfinity(r.X) || double.IsInfinity(r.Y)
                || !(r.Width >= 0) || !(r.Height >= 0) || double.IsInfinity(r.Width) || double.IsInfinity(r.Height))
            {
                throw new ArgumentOutOfRangeException("r", "Rectangles must be finite with non-negative sizes.");
            }
        }
    }
}
