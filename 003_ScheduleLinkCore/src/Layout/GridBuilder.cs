/*
 * Turns one worksheet region into inch-based grid geometry and positioned text cells. Build keeps
 * only visible rows and columns, turns them into spans (a title row above the grid becomes one
 * full-width span, otherwise each merge or lone cell becomes one) and records in a coverage table
 * which span owns each visible slot. It then marks spans whose lines are fixed (rotated or
 * stacked) or split by a diagonal border. Column widths are solved first, text is then wrapped to
 * those widths, and row heights are solved last from the wrapped line counts; the order matters
 * because wrapping needs final widths and heights need line counts. Each span then becomes a
 * LayoutCell whose runs are placed by alignment, rotation or diagonal halves.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ScheduleLink.Core.Excel;

namespace ScheduleLink.Core.Layout;

internal sealed class GridBuilder
{
    private readonly Worksheet _sheet;
    private readonly LayoutOptions _options;
    private readonly ExcelUnits _units;
    private readonly TextWrapper _wrapper;
    private readonly ITextMeasurer _measurer;
    /// <summary>
    /// Per-Build state filled before sizing; WidthRequirement, TextBlockHeight and ToCell read it,
    /// so they give wrong sizes if called before Build sets it.
    /// </summary>
    private Dictionary<GridSpan, DiagonalLabelSet> _diagonal = [];
    /// <summary>
    /// Lines of rotated or stacked spans, computed with a content width of 0 because neither
    /// depends on column width: stacked text is split into letters and rotated text wraps at
    /// RotatedWrapLength.
    /// </summary>
    private Dictionary<GridSpan, IReadOnlyList<string>> _fixedLines = [];

    public GridBuilder(Worksheet sheet, LayoutOptions options, ExcelUnits units, ITextMeasurer measurer)
    {
        _sheet = sheet;
        _options = options;
        _units = units;
        _wrapper = new TextWrapper(measurer);
        _measurer = measurer;
    }

    public (GridGeometry Geometry, IReadOnlyList<LayoutCell> Cells) Build(SheetRegions regions,
        CellRange grid, double left)
    {
        // Rows start at the first title row above the grid, so titles share the row sequence.
        // Example: titles above [3], grid rows 5..9, row 6 hidden gives rows [3,4,5,7,8,9];
        // positions in these lists are the grid indices used everywhere below.
        var firstRow = regions.TitleRowsAbove.Count > 0 ? regions.TitleRowsAbove[0] : grid.First.Row;
        var rows = Enumerable.Range(firstRow, grid.Last.Row - firstRow + 1)
            .Where(r => !_sheet.IsRowHidden(r)).ToList();
        var columns = Enumerable.Range(grid.First.Column, grid.ColumnCount)
            .Where(c => !_sheet.IsColumnHidden(c)).ToList();
        if (rows.Count == 0 || columns.Count == 0)
        {
            // With nothing visible the geometry has one x edge at left and one y edge at 0, so
            // Right is left and Top equals Bottom.
            return (new GridGeometry(rows, columns, [left], new double[1], new GridSpan[0, 0], []), []);
        }

        // Besides rows above the grid, the first TitleRowsInGrid visible grid rows count as
        // titles; that flag picks the title text height and excludes rotation, stacking and
        // diagonal splits.
        var titleRows = new HashSet<int>(regions.TitleRowsAbove);
        foreach (var row in rows.Where(r => r >= grid.First.Row).Take(regions.TitleRowsInGrid))
        {
            titleRows.Add(row);
        }

        // Indexed by visible position; BuildSpans fills every slot, since each uncovered slot
        // starts a span that covers at least itself.
        var coverage = new GridSpan?[rows.Count, columns.Count];
        var spans = BuildSpans(rows, columns, titleRows, regions, coverage);

        _fixedLines = spans.Where(s => IsRotated(s) || IsStacked(s))
            .ToDictionary(s => s, s => Lines(s, 0));

        _diagonal = [];
        // Only plain body spans may be split by a diagonal border; Split returns null when a span
        // has no split, and such spans are left out.
        foreach (var span in spans.Where(s => !s.IsTitle && !_fixedLines.ContainsKey(s)))
        {
            var set = DiagonalLabels.Split(span.Text, span.Style.Borders);
            if (set is not null) _diagonal[span] = set;
        }

        // SizeSolver updates the arrays in place, and the later lines read the adjusted values.
        var widths = columns.Select(c => _units.ColumnInches(c)).ToArray();
        var excelHeights = rows.Select(r => _units.RowInches(r)).ToArray();
        // Diagonal widths depend on span height, so widths are solved against the Excel row
        // heights before rows are resized.
        SizeSolver.Solve(widths, spans.Select(s => WidthRequirement(s, SpanHeight(s, excelHeights))));

        // Text is wrapped only now, to the solved column widths less padding.
        var lines = spans.ToDictionary(s => s, s => Lines(s, ContentWidth(s, widths)));
        // A copy, so excelHeights keeps the Excel heights while rows are solved.
        var heights = excelHeights.ToArray();
        SizeSolver.Solve(heights, spans.Select(s =>
            new SizeSolver.Requirement(s.FirstRow, s.LastRow, TextBlockHeight(s, lines[s].Count))));

        // Example: left 1 and widths [0.5, 0.75] give x edges [1, 1.5, 2.25]; y always starts at
        // 0.
        var x = Edges(left, widths);
        var y = Edges(0, heights);
        var geometry = new GridGeometry(rows, columns, x, y, coverage!, spans);
        var cells = spans.Select(s => ToCell(s, geometry, lines[s])).ToList();
        return (geometry, cells);
    }

    private List<GridSpan> BuildSpans(IReadOnlyList<int> rows, IReadOnlyList<int> columns,
        HashSet<int> titleRows, SheetRegions regions, GridSpan?[,] coverage)
    {
        var spans = new List<GridSpan>();
        var lastColumn = columns.Count - 1;
        for (int r = 0; r < rows.Count; r++)
        {
            var row = rows[r];
            // A title row above the grid joins the trimmed text of its visible, nonblank cells
            // inside the region with single spaces into one span across every column; the first
            // such cell supplies the anchor and style.
            if (regions.TitleRowsAbove.Contains(row))
            {
                var pieces = _sheet.Cells.Where(c => c.Reference.Row == row
                        && regions.Range.Contains(c.Reference)
                        && c.DisplayText.Trim().Length > 0
                        && !_sheet.IsColumnHidden(c.Reference.Column))
                    .ToList();
                var source = pieces[0];
                var span = new GridSpan(r, 0, r, lastColumn,
                    new CellRange(row, columns[0], row, columns[lastColumn]),
                    source.Reference,
                    string.Join(" ", pieces.Select(p => p.DisplayText.Trim())),
                    source.Style,
                    isTitle: true, isExcelMerge: false);
                Cover(coverage, span, spans);
                continue;
            }

            for (int c = 0; c < columns.Count; c++)
            {
                var covered = coverage[r, c];
                // The slot already belongs to a merge that began at an earlier row or column.
                if (covered is not null) continue;
                var merge = _sheet.MergeAt(row, columns[c]);
                var cellRange = merge ?? new CellRange(row, columns[c], row, columns[c]);
                // A merge is clipped to the visible grid. Example: rows [3,4,5,7,8], r = 2 (row
                // 5), merge ending at row 7: the walk moves to index 3 (row 7) and stops because
                // row 8 is past 7, so bottom is 3.
                int bottom = LastIndexWithin(rows, r, cellRange.Last.Row);
                int right = LastIndexWithin(columns, c, cellRange.Last.Column);
                var anchor = cellRange.First;
                // Text and style come from the range's top-left cell; when it has no cell the text
                // is empty and the style is the one at the visible slot.
                var cell = _sheet.GetCell(anchor.Row, anchor.Column);
                var span = new GridSpan(r, c, bottom, right, cellRange, anchor,
                    cell?.DisplayText ?? string.Empty,
                    cell?.Style ?? _sheet.StyleAt(row, columns[c]),
                    titleRows.Contains(row), merge is not null);
                Cover(coverage, span, spans);
            }
        }

        return spans;
    }

    /// <summary>
    /// Points every covered slot at the span and records it once in spans.
    /// </summary>
    private static void Cover(GridSpan?[,] coverage, GridSpan span, List<GridSpan> spans)
    {
        for (int r = span.FirstRow; r <= span.LastRow; r++)
        {
            for (int c = span.FirstColumn; c <= span.LastColumn; c++)
            {
                coverage[r, c] = span;
            }
        }
        spans.Add(span);
    }

    /// <summary>The last visible index whose Excel row or column is at or before <paramref name="lastExcelIndex"/>.</summary>
    private static int LastIndexWithin(IReadOnlyList<int> visible, int start, int lastExcelIndex)
    {
        // Relies on visible being ascending; never returns less than start.
        int i = start;
        while (i + 1 < visible.Count && visible[i + 1] <= lastExcelIndex) i++;
        return i;
    }

    private double TextHeight(GridSpan span) => span.IsTitle ? _options.TitleTextHeight : _options.BodyTextHeight;

    /// <summary>
    /// Blank text is never treated as rotated, so it takes the plain path and contributes no lines.
    /// </summary>
    private bool IsRotated(GridSpan span) => !span.IsTitle && span.Text.Trim().Length > 0 && RotatedText.IsRotated(span.Style);

    private bool IsStacked(GridSpan span) => !span.IsTitle && span.Text.Trim().Length > 0 && span.Style.IsStackedText;

    /// <summary>
    /// Stacked letters use their own spacing factor; every other span uses the normal one.
    /// </summary>
    private double LineStep(GridSpan span)
        => TextHeight(span) * (IsStacked(span) ? _options.StackedLineSpacing : _options.LineSpacing);

    private double LongestLine(GridSpan span, IReadOnlyList<string> lines)
        => lines.Select(l => _measurer.MeasureWidth(l, TextHeight(span), span.Style.Font.Bold)).DefaultIfEmpty(0).Max();

    /// <summary>
    /// Sums the given heights over the span's visible rows.
    /// </summary>
    private static double SpanHeight(GridSpan span, double[] heights)
    {
        double total = 0;
        for (int r = span.FirstRow; r <= span.LastRow; r++) total += heights[r];
        return total;
    }

    private double LabelWidth(IReadOnlyList<string> lines, GridSpan span)
        => lines.Select(l => _measurer.MeasureWidth(l, TextHeight(span), span.Style.Font.Bold)).DefaultIfEmpty(0).Max();

    /// <summary>The frame's minimum width at its height, or — for a short merge — at the height it minimally needs.</summary>
    private double DiagonalWidth(GridSpan span, DiagonalLabelSet set, double height)
    {
        // Sizing at the larger of the available and the minimally needed height keeps a short
        // merge from asking for an extreme width.
        double fontHeight = TextHeight(span);
        double step = LineStep(span);
        double heightNeeded = DiagonalLabels.MinimumHeight(set.Top.Count, set.Bottom.Count, fontHeight, step,
            _options.VerticalPadding);
        return DiagonalLabels.MinimumWidth(
            LabelWidth(set.Top, span), LabelWidth(set.Bottom, span),
            DiagonalLabels.Reach(set.Top.Count, fontHeight, step, _options.VerticalPadding),
            DiagonalLabels.Reach(set.Bottom.Count, fontHeight, step, _options.VerticalPadding),
            Math.Max(height, heightNeeded), _options.HorizontalPadding);
    }

    /// <summary>
    /// Diagonal spans take their frame width; stacked text needs its widest letter plus padding;
    /// rotated text needs the width of its tilted box; wrapped text needs only its longest word,
    /// unwrapped text its full line. Example: line width 1.2 with padding 0.05 needs 1.3.
    /// </summary>
    private SizeSolver.Requirement WidthRequirement(GridSpan span, double excelHeight)
    {
        double height = TextHeight(span);
        if (_diagonal.TryGetValue(span, out var set))
            return new SizeSolver.Requirement(span.FirstColumn, span.LastColumn, DiagonalWidth(span, set, excelHeight));
        bool bold = span.Style.Font.Bold;
        string text = span.Text.Trim();
        if (_fixedLines.TryGetValue(span, out var fixedLines))
        {
            double wanted = IsStacked(span)
                ? LongestLine(span, fixedLines) + 2 * _options.HorizontalPadding
                : RotatedText.WidthRequirement(LongestLine(span, fixedLines),
                    RotatedText.Thickness(height, fixedLines.Count, LineStep(span)),
                    span.Style.RotationDegrees, _options.HorizontalPadding);
            return new SizeSolver.Requirement(span.FirstColumn, span.LastColumn, wanted);
        }
        double textWidth = text.Length == 0
            ? 0
            : span.Style.WrapText
                ? _wrapper.LongestWordWidth(text, height, bold)
                : _wrapper.SingleLineWidth(text, height, bold);
        return new SizeSolver.Requirement(span.FirstColumn, span.LastColumn, textWidth + 2 * _options.HorizontalPadding);
    }

    private double ContentWidth(GridSpan span, double[] widths)
    {
        double total = 0;
        for (int c = span.FirstColumn; c <= span.LastColumn; c++) total += widths[c];
        // Clamped so narrow spans wrap against zero width instead of a negative one.
        return Math.Max(0, total - 2 * _options.HorizontalPadding);
    }

    private IReadOnlyList<string> Lines(GridSpan span, double contentWidth)
    {
        string text = span.Text.Trim();
        if (text.Length == 0) return Array.Empty<string>();
        if (IsStacked(span)) return Letters(text);
        if (IsRotated(span))
        {
            // Unwrapped rotated text stays one line; wrapped rotated text uses the fixed
            // RotatedWrapLength, not the cell width.
            if (!span.Style.WrapText) return [TextWrapper.SingleLine(text)];
            return _wrapper.Wrap(text, _options.RotatedWrapLength,
                TextHeight(span), span.Style.Font.Bold);
        }

        return span.Style.WrapText
            ? _wrapper.Wrap(text, contentWidth, TextHeight(span), span.Style.Font.Bold)
            : [TextWrapper.SingleLine(text)];
    }

    /// <summary>Each text element on its own line, whitespace skipped, for vertically stacked text.</summary>
    private static IReadOnlyList<string> Letters(string text)
    {
        // Iterating text elements keeps combining sequences and surrogate pairs together on one
        // line.
        var lines = new List<string>();
        var iterator = StringInfo.GetTextElementEnumerator(text);
        while (iterator.MoveNext())
        {
            string letter = (string)iterator.Current;
            if (letter.Trim().Length > 0) lines.Add(letter);
        }
        return lines;
    }

    private double TextBlockHeight(GridSpan span, int lineCount)
    {
        // An empty span adds no height requirement.
        if (lineCount == 0) return 0;
        double height = TextHeight(span);
        if (_diagonal.TryGetValue(span, out var set))
        {
            // A diagonal span needs its labels' minimum height whatever its wrapped line count.
            return DiagonalLabels.MinimumHeight(set.Top.Count, set.Bottom.Count, height, LineStep(span),
                _options.VerticalPadding);
        }
        // Rotated text needs the height of its tilted box; stacked text falls through to the
        // ordinary formula with its own spacing.
        if (_fixedLines.TryGetValue(span, out var fixedLines) && !IsStacked(span))
        {
            return RotatedText.HeightRequirement(LongestLine(span, fixedLines),
                RotatedText.Thickness(height, lineCount, LineStep(span)),
                span.Style.RotationDegrees, _options.VerticalPadding);
        }
        var step = LineStep(span);
        // Example: padding 0.05, text height 0.12, 3 lines, step 0.15 gives 0.1 + 0.12 + 0.3 =
        // 0.52.
        return 2 * _options.VerticalPadding + height + (lineCount - 1) * step;
    }

    /// <summary>
    /// Cumulative sums: n sizes give n + 1 edges, so edge LastColumn + 1 is a span's right side.
    /// </summary>
    private static double[] Edges(double start, double[] sizes)
    {
        var edges = new double[sizes.Length + 1];
        edges[0] = start;
        for (int i = 0; i < sizes.Length; i++) edges[i + 1] = edges[i] + sizes[i];
        return edges;
    }

    private LayoutCell ToCell(GridSpan span, GridGeometry geometry, IReadOnlyList<string> lines)
    {
        double left = geometry.X[span.FirstColumn];
        double top = geometry.Y[span.FirstRow];
        var bounds = new LayoutRect(left, top,
            geometry.X[span.LastColumn + 1] - left,
            geometry.Y[span.LastRow + 1] - top);
        double height = TextHeight(span);
        // Rotated spans are never diagonal ones, because diagonal spans exclude fixed-line spans.
        if (IsRotated(span)) return RotatedCell(span, bounds, lines);
        if (_diagonal.TryGetValue(span, out var diagonal)) return DiagonalCell(span, bounds, diagonal);
        double step = LineStep(span);
        double blockHeight = lines.Count == 0 ? 0 : height + (lines.Count - 1) * step;

        // Top puts the first baseline one text height below the padding; Center centers the block;
        // any other setting puts the last baseline at the bottom padding. Example: bounds at 1
        // tall 0.5, padding 0.05, height 0.12, one line: Top 1.17, Center 1.25+0.06 = 1.31, Bottom
        // 1.45.
        double firstBaseline = span.Style.Vertical switch
        {
            VerticalAlignment.Top => bounds.Y + _options.VerticalPadding + height,
            VerticalAlignment.Center => bounds.Y + (bounds.Height - blockHeight) / 2 + height,
            _ => bounds.Bottom - _options.VerticalPadding - (blockHeight - height)
        };

        // Stacked letters with general alignment are centered.
        var anchor = IsStacked(span) && span.Style.Horizontal == HorizontalAlignment.General
            ? TextAnchor.Center
            : Anchor(span);
        // Right-anchored runs give their end point and centered runs the span's middle.
        double x = anchor switch
        {
            TextAnchor.Left => bounds.X + _options.HorizontalPadding,
            TextAnchor.Right => bounds.Right - _options.HorizontalPadding,
            _ => bounds.X + bounds.Width / 2
        };

        var font = span.Style.Font;
        // Each line's baseline lies one step below the previous one.
        var runs = lines.Select((line, i) => new TextRun(
            line, x, firstBaseline + i * step, height, anchor,
            font.Underline, font.Bold, font.Italic, span.Anchor)).ToList();
        return new LayoutCell(span.Source, bounds, span.IsTitle, runs);
    }

    /// <summary>A cell split by a diagonal border: its top labels hang from the top edge, its bottom labels sit on the bottom edge.</summary>
    private LayoutCell DiagonalCell(GridSpan span, LayoutRect bounds, DiagonalLabelSet labels)
    {
        // Labels anchored anything other than left are placed at the right padding.
        double XFor(TextAnchor anchor) => anchor == TextAnchor.Left ? bounds.X + _options.HorizontalPadding
            : bounds.Right - _options.HorizontalPadding;

        double height = TextHeight(span);
        double step = LineStep(span);
        var font = span.Style.Font;
        var runs = new List<TextRun>();

        for (int i = 0; i < labels.Top.Count; i++)
        {
            // Top labels hang downward from the top padding.
            double baseline = bounds.Y + _options.VerticalPadding + height + i * step;
            runs.Add(new TextRun(labels.Top[i], XFor(labels.TopAnchor), baseline, height, labels.TopAnchor,
                font.Underline, font.Bold, font.Italic, span.Anchor));
        }
        double bottom = bounds.Bottom - _options.VerticalPadding;
        for (int i = 0; i < labels.Bottom.Count; i++)
        {
            // Bottom labels stack upward so the last one sits on the bottom padding.
            double baseline = bottom - (labels.Bottom.Count - 1 - i) * step;
            runs.Add(new TextRun(labels.Bottom[i], XFor(labels.BottomAnchor), baseline, height,
                labels.BottomAnchor, font.Underline, font.Bold, font.Italic, span.Anchor));
        }

        // Reported so later steps know how narrow this span's columns may become.
        double minimumWidth = DiagonalWidth(span, labels, bounds.Height);
        return new LayoutCell(span.Source, bounds, span.IsTitle, runs, minimumWidth);
    }

    /// <summary>
    /// Places tilted text in the cell by its alignment, each line anchored along the rotated axis.
    /// </summary>
    private LayoutCell RotatedCell(GridSpan span, LayoutRect bounds, IReadOnlyList<string> lines)
    {
        // The lines form a block of thickness by the longest line, tilted by degrees; boxWidth and
        // boxHeight are its axis-aligned bounds, and x, y locate the box center.
        double height = TextHeight(span);
        double step = LineStep(span);
        double degrees = span.Style.RotationDegrees;
        double longest = LongestLine(span, lines);
        double thickness = RotatedText.Thickness(height, lines.Count, step);
        double boxWidth = RotatedText.BoxWidth(longest, thickness, degrees);
        double halfWidth = boxWidth / 2;
        double halfHeight = RotatedText.BoxHeight(longest, thickness, degrees) / 2;

        // General alignment centers rotated text instead of following the value kind.
        var anchor = span.Style.Horizontal == HorizontalAlignment.General ? TextAnchor.Center : Anchor(span);
        double x = anchor switch
        {
            TextAnchor.Left => bounds.X + _options.HorizontalPadding + halfWidth,
            TextAnchor.Right => bounds.Right - _options.HorizontalPadding - halfWidth,
            _ => bounds.X + bounds.Width / 2
        };

        // Left or centered text whose box is wider than the cell is pinned at the left edge (or the
        // cell's center) and shifted along its slope by half the longest line.
        if (anchor != TextAnchor.Right
            && boxWidth > bounds.Width - 2 * _options.HorizontalPadding + 1e-9)
        {
            // When the tilted box is wider than the padded cell, the center moves from the pin
            // point along the slope by half the longest line's horizontal extent, rightward for
            // positive angles and leftward otherwise.
            double absolute = Math.Abs(degrees) * Math.PI / 180;
            double inset = thickness / 2 * Math.Sin(absolute);
            double pinnedX = anchor == TextAnchor.Left
                ? bounds.X + _options.HorizontalPadding + inset
                : bounds.X + bounds.Width / 2;
            double half = longest / 2 * Math.Cos(absolute);
            x = degrees > 0 ? pinnedX + half : pinnedX - half;
        }

        // Top and bottom keep half the box height inside the padding; centered text sits at the
        // cell's middle.
        double y = span.Style.Vertical switch
        {
            VerticalAlignment.Top => bounds.Y + _options.VerticalPadding + halfHeight,
            VerticalAlignment.Center => bounds.Y + bounds.Height / 2,
            _ => bounds.Bottom - _options.VerticalPadding - halfHeight
        };

        // RotatedText turns the box center into the first line's anchor, and each later line is
        // offset from it by step along the rotated axis.
        var first = RotatedText.FirstAnchor(x, y, anchor, longest, height, lines.Count, step, degrees);
        var font = span.Style.Font;
        var runs = lines.Select((line, i) =>
        {
            var (lineX, lineY) = RotatedText.LineAnchor(first, i, step, degrees);
            return new TextRun(line, lineX, lineY, height, anchor, font.Underline, font.Bold, font.Italic, span.Anchor,
                degrees, anchor);
        }).ToList();
        return new LayoutCell(span.Source, bounds, span.IsTitle, runs);
    }

    /// <summary>
    /// General alignment follows the anchor cell's value kind: numbers and dates right, booleans
    /// and errors centered, anything else, a missing cell included, left.
    /// </summary>
    private TextAnchor Anchor(GridSpan span) => span.Style.Horizontal switch
    {
        HorizontalAlignment.Left => TextAnchor.Left,
        HorizontalAlignment.Center => TextAnchor.Center,
        HorizontalAlignment.Right => TextAnchor.Right,
        _ => _sheet.GetCell(span.Anchor.Row, span.Anchor.Column)?.Kind switch
        {
            CellValueKind.Number or CellValueKind.Date => TextAnchor.Right,
            CellValueKind.Boolean or CellValueKind.Error => TextAnchor.Center,
            _ => TextAnchor.Left
        }
    };
}
