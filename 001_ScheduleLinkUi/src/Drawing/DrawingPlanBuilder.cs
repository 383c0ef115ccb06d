using ScheduleLink.Core.Excel;
using ScheduleLink.Core.Layout;
using ScheduleLink.Ui.Links;

namespace ScheduleLink.Ui.Drawing;

/// <summary>
/// Converts positioned text and segments into the drawing plan: applies the range, collects the
/// notes below the table and scales the column widths so long text fits on one line.
/// </summary>
public sealed class DrawingPlanBuilder
{
    private const double Tolerance = 1e-6;

    private readonly LayoutOptions _layout;
    private readonly ITextMeasurer _measurer;

    // Supplies a measurer for a given font. Omitted by callers that only use one font.
    private readonly Func<string, ITextMeasurer>? _measurers;

    // True when the caller handed in a measurer directly. Then it is used as it stands and
    // font selection is bypassed.
    private readonly bool _explicitMeasurer;

    /// <param name="measurer">
    /// Overrides text measurement for every font. Leave it out to let the build pick a measurer
    /// from <see cref="LinkOptions.FontName"/> via <paramref name="measurerFor"/>.
    /// </param>
    /// <param name="measurerFor">
    /// Returns the measurer for a given font; without it <see cref="FontMeasurers.For"/> is used.
    /// Only used when <paramref name="measurer"/> is not set here.
    /// </param>
    public DrawingPlanBuilder(LayoutOptions? layoutOptions = null, ITextMeasurer? measurer = null,
        Func<string, ITextMeasurer>? measurerFor = null)
    {
        _layout = layoutOptions ?? new LayoutOptions();
        _measurer = measurer ?? new ArialNarrowTextMeasurer(_layout.WidthFactor);
        _measurers = measurerFor;
        // Recorded separately because _measurer is never null; only this flag tells a caller's
        // measurer from the default one.
        _explicitMeasurer = measurer is not null;
    }

    /// <summary>
    /// Returns the layout options and the measurer to use for a build that draws its text in
    /// <paramref name="fontName"/>. With no font asked for, or one handed in explicitly by the
    /// caller, the options and measurer from the constructor are used unchanged.
    /// </summary>
    private (LayoutOptions Layout, ITextMeasurer Measurer) For(string fontName)
    {
        // An empty font name means no font was asked for, so the constructor's measurer is kept.
        if (fontName.Length == 0 || _explicitMeasurer)
        {
            return (_layout, _measurer);
        }

        // A caller-supplied factory wins; a null result from it also falls back to the built-in
        // font lookup.
        ITextMeasurer measurer = _measurers?.Invoke(fontName) ?? FontMeasurers.For(fontName, _layout.WidthFactor);
        // Every option is copied by hand except FontName, so an option added to LayoutOptions
        // later must be added here too or it silently reverts to its default for named fonts.
        LayoutOptions layout = new()
        {
            TitleTextHeight = _layout.TitleTextHeight,
            BodyTextHeight = _layout.BodyTextHeight,
            FontName = fontName,
            WidthFactor = _layout.WidthFactor,
            HorizontalPadding = _layout.HorizontalPadding,
            VerticalPadding = _layout.VerticalPadding,
            LineSpacing = _layout.LineSpacing,
            NotesGap = _layout.NotesGap,
            ExcelScale = _layout.ExcelScale,
            RotatedWrapLength = _layout.RotatedWrapLength,
            StackedLineSpacing = _layout.StackedLineSpacing,
        };

        return (layout, measurer);
    }

    /// <summary>
    /// Lays the sheet out and draws it according to the link options.
    /// </summary>
    public DrawingPlan Build(Worksheet sheet, LinkOptions options)
    {
        (LayoutOptions layout, ITextMeasurer measurer) = For(options.FontName);

        TableLayout layout1 = new TableLayoutEngine(measurer, layout).Layout(sheet);
        // A fresh builder is made so the nested build measures with the font-specific options and
        // measurer chosen above, not the constructor's.
        return new DrawingPlanBuilder(layout, measurer).Build(layout1, options);
    }

    /// <summary>
    /// Builds the plan as one or more pieces. Without <see cref="TableSplit"/> that is always a
    /// single piece; with it, a table taller than the chart limit becomes a handful of pieces,
    /// each laid out like a self-contained table.
    /// </summary>
    public IReadOnlyList<PlanPiece> BuildPieces(Worksheet sheet, LinkOptions options)
    {
        if (!options.Split.IsActive)
        {
            return new[] { new PlanPiece(1, 1, Build(sheet, options), 0, 0, null) };
        }

        // Refused outright rather than half applied: an unusable limit or repeat count would
        // otherwise be quietly replaced with the default.
        IReadOnlyList<string> problems = options.Problems();
        if (problems.Count > 0)
        {
            throw new DrawingPlanException(problems[0]);
        }

        (LayoutOptions layout, ITextMeasurer measurer) = For(options.FontName);

        // The range is resolved once for the splitter so slicing happens within it; a range that
        // does not parse means the whole sheet is split.
        CellRange? range = options.RangeMode == DrawRangeMode.Range && options.TryGetRange(out CellRange fixedRange)
            ? fixedRange
            : null;

        SplitResult split = TableSplitter.Split(sheet, layout, measurer, options.Split, range);

        // Each piece is clipped to its own slice, so the whole-sheet range option no longer
        // applies to any of them.
        LinkOptions pieceOptions = options.Clone();
        // Cleared because each piece sheet is already its slice; reapplying the original range
        // would clip against addresses of the full sheet.
        pieceOptions.RangeMode = DrawRangeMode.PrintAreaOrUsedRange;
        pieceOptions.Range = null;

        List<PlanPiece> pieces = new();

        foreach (SplitPiece piece in split.Pieces)
        {
            DrawingPlan body = Build(piece.Sheet, pieceOptions);

            // Only the first chart carries the copied notes.
            List<string> warnings = new();
            // The part prefix is added only when there is more than one piece, so a split that
            // yields a single piece reads like an unsplit build.
            warnings.AddRange(piece.Notes.Select(n => split.Pieces.Count > 1 ? $"Part {piece.Index}: {n}" : n));
            warnings.AddRange(body.Warnings);

            pieces.Add(new PlanPiece(
                piece.Index,
                split.Pieces.Count,
                body.With(PlanPiece.PartName(body.Name, piece.Index, split.Pieces.Count), warnings),
                piece.RowSlice,
                piece.ColumnSlice,
                piece.Index == 1 ? split.Notes : null));
        }

        return pieces;
    }

    /// <summary>
    /// Builds a drawing plan from a layout produced by <see cref="TableLayoutEngine"/>.
    /// </summary>
    public DrawingPlan Build(TableLayout layout, LinkOptions options)
    {
        if (layout is null)
        {
            throw new ArgumentNullException(nameof(layout));
        }

        if (options is null)
        {
            throw new ArgumentNullException(nameof(options));
        }

        // Same validation as in BuildPieces, so a plan built directly from a layout is refused on
        // the same grounds.
        IReadOnlyList<string> problems = options.Problems();
        if (problems.Count > 0)
        {
            throw new DrawingPlanException(problems[0]);
        }

        // Detected title rows; a configured count keeps only the first of them.
        List<int> effectiveTitles = layout.Cells.Where(c => c.IsTitle).Select(c => c.Source.First.Row)
            .Distinct().OrderBy(r => r).ToList();
        // A configured count can only reduce the detected titles, never add ones; e.g. 3 detected
        // with TitleRows 5 keeps 3, with TitleRows 1 keeps the first row only.
        int titleCount = options.TitleRows is { } configured
            ? Math.Min(configured, effectiveTitles.Count)
            : effectiveTitles.Count;
        HashSet<int> includedTitles = new(effectiveTitles.Take(titleCount));

        CellRange? clip = null;
        if (options.RangeMode == DrawRangeMode.Range && options.TryGetRange(out CellRange range))
        {
            clip = range;
        }

        // --- choose what to draw, defining a common work area (in worksheet inches) -----------------
        List<WorkCell> cells = new();
        // The extent of the cells inside the range; cells and lines are clipped to it.
        LayoutRect? drawnExtent = null;

        if (clip is { } keep)
        {
            // Only cells lying wholly inside the range define the extent; a merged cell reaching
            // outside is left out of it.
            List<LayoutCell> inside = layout.Cells.Where(c => keep.Contains(c.Source.First) && keep.Contains(c.Source.Last)).ToList();
            bool noteInside = layout.Notes.SelectMany(n => n.Lines).SelectMany(l => l.Runs).Any(r => keep.Contains(r.Source));
            // Notes count as content, so a range covering only notes is still drawn, though with
            // no extent to clip lines to.
            if (inside.Count == 0 && !noteInside)
            {
                throw new DrawingPlanException($"The range {keep} has nothing to draw. It must lie inside the print area or used range.");
            }

            if (inside.Count > 0)
            {
                // From here on drawnExtent is the clip window in inches; it stays null both with
                // no range and with a range holding only notes.
                drawnExtent = Union(inside.Select(c => c.Bounds));
            }
        }

        foreach (LayoutCell cell in layout.Cells)
        {
            LayoutRect bounds = cell.Bounds;

            if (clip is { } c)
            {
                // A cell that overlaps the range only partly is kept and then cut to the extent
                // below.
                CellRange? visible = c.Intersect(cell.Source);
                if (visible is null)
                {
                    continue;
                }
            }

            if (drawnExtent is { } window)
            {
                LayoutRect? v = Intersect(bounds, window);
                if (v is null)
                {
                    continue;
                }
                bounds = v.Value;
            }

            cells.Add(new WorkCell(cell, bounds));
        }

        List<(double X1, double Y1, double X2, double Y2, BorderWeight W, LineRole Role)> lines = new();

        // Grid lines from cell borders.
        foreach (BorderSegment s in layout.Borders)
        {
            if (drawnExtent is { } window)
            {
                var v = ClipSegment(s, window);
                if (v is not null)
                {
                    lines.Add((v.Value.X1, v.Value.Y1, v.Value.X2, v.Value.Y2, s.Weight, LineRole.Grid));
                }
            }
            else if (clip is null)
            {
                lines.Add((s.X1, s.Y1, s.X2, s.Y2, s.Weight, LineRole.Grid));
            }
        }

        // Give each grid line its role; vertical lines are split where their role changes.
        if (options.PerRoleLines && cells.Count > 0)
        {
            LineRoles.Zones zones = LineRoles.Detect(cells.Select(c => (c.Source, c.Bounds)).ToList());
            var refined = new List<(double, double, double, double, BorderWeight, LineRole)>();
            foreach (var line in lines)
            {
                // Grid lines are horizontal or vertical; classify each along its own axis.
                if (Math.Abs(line.Y1 - line.Y2) <= Tolerance)
                {
                    refined.Add((line.X1, line.Y1, line.X2, line.Y2, line.W, LineRoles.HorizontalRole(zones, line.Y1)));
                }
                else
                {
                    // One vertical line may become several pieces, one per stretch of constant
                    // role.
                    foreach (var (top, bottom, role) in LineRoles.VerticalPieces(zones, line.X1, line.Y1, line.Y2))
                    {
                        refined.Add((line.X1, top, line.X2, bottom, line.W, role));
                    }
                }
            }

            lines = refined;
        }

        foreach (DiagonalSegment d in layout.Diagonals)
        {
            // A diagonal is drawn only when its cell is drawn whole.
            WorkCell? host = cells.FirstOrDefault(c => c.Source.Source.Equals(d.Source));
            if (host is null)
            {
                continue;
            }

            // Comparing only sizes is enough because a clipped cell is always shrunk; equal size
            // means it was not cut.
            if (Math.Abs(host.Bounds.Width - d.Bounds.Width) > Tolerance || Math.Abs(host.Bounds.Height - d.Bounds.Height) > Tolerance)
            {
                continue;
            }

            lines.Add((d.X1, d.Y1, d.X2, d.Y2, d.Weight, LineRole.Slanted));
        }

        // Straight lines drawn as shapes. They are flagged Slanted so they take the slanted style
        // rather than the grid one.
        foreach (ShapeSegment s in layout.ShapeLines)
        {
            if (drawnExtent is { } window)
            {
                var v = ClipLine(s.X1, s.Y1, s.X2, s.Y2, window);
                if (v is not null)
                {
                    lines.Add((v.Value.X1, v.Value.Y1, v.Value.X2, v.Value.Y2, s.Weight, LineRole.Slanted));
                }
            }
            else if (clip is null)
            {
                lines.Add((s.X1, s.Y1, s.X2, s.Y2, s.Weight, LineRole.Slanted));
            }
        }

        // --- scale column widths so long text fits on a single line in Visio -------------------------
        // Estimate each cell's natural width from its text, then give any column a wider cell and
        // everything after it the room it needs.
        ColumnMap map = ColumnMap.Create(cells, options.ColumnWidthPercent / 100d, NeededWidth);

        List<PlannedText> texts = new();
        foreach (WorkCell c in cells)
        {
            // The cell's bounds after the column widths were scaled.
            LayoutRect moved = new LayoutRect(map.Map(c.Bounds.X), c.Bounds.Y, map.Map(c.Bounds.Right) - map.Map(c.Bounds.X), c.Bounds.Height);
            bool shrink = c.Source.IsTitle && !includedTitles.Contains(c.Source.Source.First.Row);
            bool whole = c.Source.Text.Count == 1;
            foreach (TextRun run in c.Source.Text)
            {
                // Rotated runs are reanchored by their cell alignment, since their own anchor
                // describes the turned text rather than its place in the cell.
                double x = Reanchor(run.X, run.IsRotated ? run.CellAlignment : run.Anchor, c.Source.Bounds, moved);
                // Demoted titles are capped at body height but never enlarged.
                double height = shrink ? Math.Min(run.Height, _layout.BodyTextHeight) : run.Height;

                // A title row that is not kept as a title is drawn at body height; a title made of
                // a single run is then centred in its row.
                double baselineY = shrink && whole
                    ? moved.Y + moved.Height / 2 + height / 2
                    : run.BaselineY;

                texts.Add(new PlannedText(run.Text, x, baselineY, height, run.Anchor,
                    run.Bold, run.Italic, run.Underline, c.Source.IsTitle && !shrink, run.Source, -1,
                    run.Rotation));
            }
        }

        // Each note block is planned on its own and follows the scaled columns.
        List<PlannedNoteBlock> noteBlocks = new();
        foreach (NoteBlock block in layout.Notes)
        {
            // A note is clipped run by run, so a note half inside the range keeps its on-sheet part.
            List<(NoteLine Line, List<TextRun> Runs)> visible = block.Lines
                .Select(l => (l, Runs: l.Runs.Where(r => clip is null || clip.Value.Contains(r.Source)).ToList()))
                .Where(l => l.Runs.Count > 0)
                .ToList();
            if (visible.Count == 0)
            {
                continue;
            }

            PlannedNoteBlock? planned = NotesBlockPlanner.Plan(
                visible.Select(l => (l.Line, (IReadOnlyList<TextRun>)l.Runs)).ToList(),
                block.Bounds, map.Map, _measurer);

            // Runs whose block could not be planned get -1, so they are drawn as loose text tied
            // to no block.
            int index = planned is null ? -1 : noteBlocks.Count;
            if (planned is not null)
            {
                noteBlocks.Add(planned);
            }

            foreach (TextRun run in visible.SelectMany(l => l.Runs))
            {
                texts.Add(new PlannedText(run.Text, map.Map(run.X), run.BaselineY, run.Height,
                    run.Anchor, run.Bold, run.Italic, run.Underline, false, run.Source, index, 0));
            }
        }

        List<PlannedLine> outLines = new();
        foreach (var line in lines)
        {
            LineSpec spec = LineResolver.Resolve(options, line.Role, line.W);
            PlannedLine planned = new(map.Map(line.X1), line.Y1, map.Map(line.X2), line.Y2, spec.Weight, line.Role, spec.Style);
            // Lines that collapse to almost nothing, e.g. after clipping at a corner, are dropped.
            if (planned.Length > Tolerance)
            {
                outLines.Add(planned);
            }
        }

        var columns = cells
            .Where(c => c.Source.Source.First.Column == c.Source.Source.Last.Column && c.Bounds.Width > Tolerance)
            .GroupBy(c => c.Source.Source.First.Column)
            .OrderBy(g => g.Key)
            .Select(g => new PlannedColumn(g.Key, g.Min(c => map.Map(c.Bounds.X)), g.Max(c => map.Map(c.Bounds.Right)), g.Min(c => c.Bounds.Y), g.Max(c => c.Bounds.Bottom)))
            .ToList();

        List<string> warnings = Warnings(layout).ToList();
        string? excelErrors = ExcelErrorCells.Warning(texts);
        if (excelErrors is not null)
        {
            // Excel error cells are reported first, ahead of the shape warnings.
            warnings.Insert(0, excelErrors);
        }

        return Normalize(layout.SuggestedName, warnings, options.FontName, texts, outLines, noteBlocks,
            columns, cells.Select(c => new LayoutRect(map.Map(c.Bounds.X), c.Bounds.Y, map.Map(c.Bounds.Right) - map.Map(c.Bounds.X), c.Bounds.Height)),
            effectiveTitles.Count, moveToOrigin: clip is not null);
    }

    private double NeededWidth(LayoutCell cell)
    {
        double pad = 2 * _layout.HorizontalPadding;
        IReadOnlyList<TextRun> runs = cell.Text;
        if (runs.Count == 0)
        {
            return 0;
        }

        // Rotated text is measured by its unrotated length; the turn is accounted for in
        // WidthRequirement.
        double longest = runs.Max(r => _measurer.MeasureWidth(r.Text, r.Height, r.Bold));
        if (!runs[0].IsRotated)
        {
            // A cell is never narrowed below its own minimum width, even when its text is short.
            return Math.Max(longest + pad, cell.MinimumWidth);
        }

        // Rotated text needs room for the thickness of its stacked lines.
        double height = runs[0].Height;
        double thickness = RotatedText.Thickness(height, runs.Count, height * _layout.LineSpacing);
        return RotatedText.WidthRequirement(longest, thickness, runs[0].Rotation, _layout.HorizontalPadding);
    }

    private DrawingPlan Normalize(string name, IReadOnlyList<string> warnings, string fontName, List<PlannedText> texts, List<PlannedLine> lines,
        List<PlannedNoteBlock> noteBlocks, List<PlannedColumn> columns,
        IEnumerable<LayoutRect> cellBounds, int detectedTitles, bool moveToOrigin)
    {
        double left = double.MaxValue, top = double.MaxValue, right = double.MinValue, bottom = double.MinValue;

        void Extend(double x0, double y0, double x1, double y1)
        {
            left = Math.Min(left, Math.Min(x0, x1));
            right = Math.Max(right, Math.Max(x0, x1));
            top = Math.Min(top, Math.Min(y0, y1));
            bottom = Math.Max(bottom, Math.Max(y0, y1));
        }

        foreach (LayoutRect b in cellBounds)
        {
            Extend(b.X, b.Y, b.Right, b.Bottom);
        }

        foreach (PlannedLine l in lines)
        {
            Extend(l.X1, l.Y1, l.X2, l.Y2);
        }

        // Text reaches a little below its baseline and up to its height - so extend each run by
        // its measured width rather than taking its anchor point as the whole of the extent.
        foreach (PlannedText t in texts)
        {
            double width = _measurer.MeasureWidth(t.Text, t.Height, t.Bold);
            double offset = t.Anchor switch
            {
                TextAnchor.Left => 0,
                TextAnchor.Right => -width,
                _ => -width / 2,
            };

            // Rotation turns about the run's own anchor point, so each corner is turned the same
            // way rather than the box being taken as if the text read left to right.
            foreach ((double cx, double cy) in new[] { (offset, -t.Height * 0.3), (offset + width, -t.Height * 0.3), (offset, t.Height), (offset + width, t.Height) })
            {
                double a = t.Rotation * Math.PI / 180;
                // Y is subtracted because the layout's y grows downward while the rotation angle
                // turns counterclockwise.
                Extend(t.X + cx * Math.Cos(a) - cy * Math.Sin(a), t.BaselineY - (cx * Math.Sin(a) + cy * Math.Cos(a)), t.X + cx * Math.Cos(a) - cy * Math.Sin(a), t.BaselineY - (cx * Math.Sin(a) + cy * Math.Cos(a)));
            }
        }

        // Nothing to draw (everything was filtered out and detection found no titles either,
        // e.g. a range fully outside the sheet): a valid empty plan the hosts can show a reason
        // for, rather than thousand-inch extents.
        if (left == double.MaxValue)
        {
            return new DrawingPlan(name, 0, 0, Array.Empty<PlannedText>(),
                Array.Empty<PlannedLine>(), detectedTitles, warnings: warnings, fontName: fontName);
        }

        // A range is moved to the origin. A whole sheet keeps the sheet's own origin and is only
        // shifted when something lies left of or above it.
        double dx = moveToOrigin ? left : Math.Min(0, left);
        double dy = moveToOrigin ? top : Math.Min(0, top);

        List<PlannedText> outText = texts.Select(t => new PlannedText(t.Text, t.X - dx, t.BaselineY - dy, t.Height, t.Anchor, t.Bold, t.Italic, t.Underline, t.IsTitle, t.Source, t.NoteBlock, t.Rotation)).ToList();
        List<PlannedLine> outLines = lines.Select(l => new PlannedLine(l.X1 - dx, l.Y1 - dy, l.X2 - dx, l.Y2 - dy, l.Weight, l.Role, l.Style)).ToList();
        List<PlannedNoteBlock> outBlocks = noteBlocks.Select(b => b.Moved(-dx, -dy)).ToList();
        List<PlannedColumn> outColumns = columns.Select(c => new PlannedColumn(c.Column, c.Left - dx, c.Right - dx, c.Top - dy, c.Bottom - dy)).ToList();

        // The plan's size is the far edge after the shift, so for a whole sheet it includes any
        // margin left of the content.
        return new DrawingPlan(name, right - dx, bottom - dy, outText, outLines, detectedTitles, outBlocks, outColumns,
            warnings, fontName);
    }

    /// <summary>
    /// Maps a run's x from the source cell to its (possibly different width) cell: preserving the
    /// cell's horizontal alignment so text stays clear of neighbouring cells' bands/underlines.
    /// </summary>
    internal static double Reanchor(double x, TextAnchor anchor, LayoutRect from, LayoutRect to) => anchor switch
    {
        TextAnchor.Center => to.X + to.Width / 2 + (x - (from.X + from.Width / 2)),
        TextAnchor.Right => to.Right - (from.Right - x),
        _ => to.X + (x - from.X),
    };

    internal static IReadOnlyList<string> Warnings(TableLayout layout)
    {
        List<string> warnings = new();

        int unsupported = layout.UnsupportedShapes.Values.Sum();
        if (unsupported > 0)
        {
            // Kinds are sorted ordinally so the message reads the same on every run and culture.
            string kinds = string.Join(", ", layout.UnsupportedShapes.OrderBy(p => p.Key, StringComparer.Ordinal).Select(p => $"{p.Value} {p.Key}" + (p.Value == 1 ? "" : "s")));
            warnings.Add($"{unsupported} Excel shape{(unsupported == 1 ? " was" : "s were")} not drawn ({kinds}). Only lines, rectangles and simple polylines are drawn.");
        }

        if (layout.ShapesOutsideRange > 0)
        {
            warnings.Add($"{layout.ShapesOutsideRange} Excel line shape{(layout.ShapesOutsideRange == 1 ? " lies" : "s lie")} outside the drawn range and {(layout.ShapesOutsideRange == 1 ? "was" : "were")} left out.");
        }

        return warnings;
    }

    /// <summary>
    /// Clips a line segment to a rectangle (inclusive) with the Liang-Barsky method.
    /// Returns null when the segment - or what remains of it - lies outside the rectangle.
    /// </summary>
    internal static (double X1, double Y1, double X2, double Y2)? ClipLine(double x1, double y1, double x2, double y2, LayoutRect rect)
    {
        double t0 = 0, t1 = 1, dx = x2 - x1, dy = y2 - y1;

        bool Edge(double p, double q)
        {
            if (Math.Abs(p) < 1e-12)
            {
                // A parallel edge keeps the whole segment when q is nonnegative and rejects it
                // otherwise; Tolerance lets a line lying on the edge through.
                return q >= -Tolerance; // parallel: kept only when inside the half-plane
            }

            double t = q / p;
            // p less than zero means the line enters across this edge, raising the start;
            // otherwise it leaves, lowering the end. Start passing end means nothing is left.
            if (p < 0)
            {
                if (t > t1) return false;
                if (t > t0) t0 = t;
            }
            else
            {
                if (t < t0) return false;
                if (t < t1) t1 = t;
            }

            return true;
        }

        if (!Edge(-dx, x1 - rect.X) || !Edge(dx, rect.Right - x1) ||
            !Edge(-dy, y1 - rect.Y) || !Edge(dy, rect.Bottom - y1))
        {
            return null;
        }

        var clipped = (x1 + t0 * dx, y1 + t0 * dy, x1 + t1 * dx, y1 + t1 * dy);

        // Both ends can come out at a corner even when the original line had length; report nothing.
        if (Math.Sqrt((clipped.Item3 - clipped.Item1) * (clipped.Item3 - clipped.Item1) +
                (clipped.Item4 - clipped.Item2) * (clipped.Item4 - clipped.Item2)) <= Tolerance)
        {
            return null;
        }

        return clipped;
    }

    private static LayoutRect Union(IEnumerable<LayoutRect> rects)
    {
        double left = double.MaxValue, top = double.MaxValue, right = double.MinValue, bottom = double.MinValue;
        foreach (LayoutRect r in rects)
        {
            left = Math.Min(left, r.X);
            top = Math.Min(top, r.Y);
            right = Math.Max(right, r.Right);
            bottom = Math.Max(bottom, r.Bottom);
        }

        return new LayoutRect(left, top, right - left, bottom - top);
    }

    private static LayoutRect? Intersect(LayoutRect a, LayoutRect b)
    {
        double left = Math.Max(a.X, b.X);
        double top = Math.Max(a.Y, b.Y);
        double right = Math.Min(a.Right, b.Right);
        double bottom = Math.Min(a.Bottom, b.Bottom);

        if (right - left <= Tolerance || bottom - top <= Tolerance)
        {
            return null;
        }

        return new LayoutRect(left, top, right - left, bottom - top);
    }

    /// <summary>
    /// Clips an axis-aligned border segment (horizontal or vertical) to a rectangle.
    /// Returns null when the segment does not lie in the rectangle.
    /// </summary>
    private static (double X1, double Y1, double X2, double Y2)? ClipSegment(BorderSegment s, LayoutRect rect)
    {
        if (s.IsHorizontal)
        {
            // A border lying on the rectangle's edge, within Tolerance, is kept.
            if (s.Y1 < rect.Y - Tolerance || s.Y1 > rect.Bottom + Tolerance)
            {
                return null;
            }

            double a = Math.Max(Math.Min(s.X1, s.X2), rect.X);
            double b = Math.Min(Math.Max(s.X1, s.X2), rect.Right);
            return (b - a > Tolerance) ? (a, s.Y1, b, s.Y1) : null;
        }
        else
        {
            if (s.X1 < rect.X - Tolerance || s.X1 > rect.Right + Tolerance)
            {
                return null;
            }

            double a = Math.Max(Math.Min(s.Y1, s.Y2), rect.Y);
            double b = Math.Min(Math.Max(s.Y1, s.Y2), rect.Bottom);
            return (b - a > Tolerance) ? (s.X1, a, s.X1, b) : null;
        }
    }

    private sealed class WorkCell
    {
        public WorkCell(LayoutCell source, LayoutRect bounds)
        {
            Source = source;
            Bounds = bounds;
        }

        public LayoutCell Source { get; }

        public LayoutRect Bounds { get; }
    }

    /// <summary>
    /// Maps horizontal layout positions onto new ones after column widths were scaled, by shifting
    /// everything at or after a scaled column's right boundary.
    /// </summary>
    private sealed class ColumnMap
    {
        private readonly double[] _from;
        private readonly double[] _to;

        private ColumnMap(double[] from, double[] to)
        {
            _from = from;
            _to = to;
        }

        public static ColumnMap Create(IReadOnlyList<WorkCell> cells, double factor, Func<LayoutCell, double> needed)
        {
            List<double> boundaries = new();
            foreach (WorkCell c in cells)
            {
                boundaries.Add(c.Bounds.X);
                boundaries.Add(c.Bounds.Right);
            }

            boundaries.Sort();

            List<double> from = new();
            foreach (double b in boundaries)
            {
                // Boundaries closer than Tolerance merge into one, so slightly differing edges of
                // neighbouring cells share a column.
                if (from.Count == 0 || b - from[^1] > Tolerance)
                {
                    from.Add(b);
                }
            }

            // With fewer than two boundaries there are no columns, and Map leaves every x as it
            // is.
            if (from.Count < 2)
            {
                return new ColumnMap(from.ToArray(), from.ToArray());
            }

            int n = from.Count - 1;
            double[] widths = new double[n];
            for (int i = 0; i < n; i++)
            {
                widths[i] = (from[i + 1] - from[i]) * factor;
            }

            // The index of the boundary at x, or -1.
            int ColumnOf(double x)
            {
                for (int i = 0; i < from.Count; i++)
                {
                    if (Math.Abs(from[i] - x) <= Tolerance)
                    {
                        return i;
                    }
                }

                return -1;
            }

            // Make each cell wide enough for its longest line, narrowest spans first: the room its
            // own columns already have counts, and only what is missing is put on its last column.
            foreach ((int left, int right, WorkCell cell) in cells
                .Select(c => (Left: ColumnOf(c.Bounds.X), Right: ColumnOf(c.Bounds.Right) - 1, Cell: c))
                .Where(s => s.Left >= 0 && s.Right >= s.Left)
                .OrderBy(s => s.Right - s.Left))
            {
                double need = needed(cell.Source);

                // A cell cut short by the drawn range is not widened.
                if (cell.Bounds.Width < cell.Source.Bounds.Width - Tolerance)
                {
                    continue;
                }

                double have = 0;
                for (int i = left; i <= right; i++)
                {
                    have += widths[i];
                }

                if (need > have)
                {
                    // E.g. a two-column cell needing 3 inches over columns of 1 and 1.5 adds 0.5
                    // to the second column only.
                    widths[right] += need - have;
                }
            }

            double[] to = new double[from.Count];
            // The first boundary stays fixed, so growth pushes everything to the right of it
            // further right.
            to[0] = from[0];
            for (int i = 0; i < n; i++)
            {
                to[i + 1] = to[i] + widths[i];
            }

            return new ColumnMap(from.ToArray(), to);
        }

        public double Map(double x)
        {
            if (_from.Length < 2)
            {
                return x;
            }

            if (x <= _from[0])
            {
                return x; // before the first boundary (the origin)
            }

            int last = _from.Length - 1;
            if (x >= _from[last])
            {
                // Positions past the last boundary keep their distance from it and move only by
                // the total added width.
                return x + (_to[last] - _from[last]); // past the end
            }

            for (int i = 0; i < last; i++)
            {
                if (x <= _from[i + 1])
                {
                    double span = _from[i + 1] - _from[i];
                    double f = span <= 0 ? 0 : (x - _from[i]) / span;
                    // Inside a column, x keeps its fraction of the width, e.g. a point a quarter
                    // across stays a quarter across the scaled column.
                    return _to[i] + f * (_to[i + 1] - _to[i]);
                }
            }

            return x;
        }
    }
}
