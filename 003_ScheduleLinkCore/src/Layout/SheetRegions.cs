using System;
using System.Collections.Generic;
using System.Linq;
using ScheduleLink.Core.Excel;

namespace ScheduleLink.Core.Layout
{
    // Finds the grid inside a computed print area and works out where the title reading above and the
    // notes below it belong, so a repack can place them on their own rows.
    internal sealed class SheetRegions
    {
        private SheetRegions(CellRange range, CellRange? grid, IReadOnlyList<int> titleRowsAbove,
            int titleRowsInGrid, IReadOnlyList<Cell> notesBelow, IReadOnlyList<Cell> notesBeside)
        {
            Range = range;
            Grid = grid;
            TitleRowsAbove = titleRowsAbove;
            TitleRowsInGrid = titleRowsInGrid;
            NotesBelow = notesBelow;
            NotesBeside = notesBeside;
        }

        public CellRange Range { get; }
        public CellRange? Grid { get; }

        // Rows of the print area above the grid that hold text.
        public IReadOnlyList<int> TitleRowsAbove { get; }

        // Rows at the top of the grid that read as a title: each holds a single cell that spans at least
        // half the grid's width or is set larger than the body text.
        public int TitleRowsInGrid { get; }

        // Cells below the grid - notes.
        public IReadOnlyList<Cell> NotesBelow { get; }

        /// <summary>
        /// Text cells level with the grid's rows but outside its columns, not covered by a merge
        /// that meets the grid.
        /// </summary>
        public IReadOnlyList<Cell> NotesBeside { get; }

        /// <summary>
        /// Only visible, non-blank cells inside the print area count. Without a bordered grid every
        /// such cell is returned as a note below and there are no title rows.
        /// </summary>
        public static SheetRegions Analyze(Worksheet sheet, CellRange range)
        {
            var cells = sheet.Cells
                .Where(c => range.Contains(c.Reference) && c.DisplayText.Trim().Length > 0
                    && !sheet.IsRowHidden(c.Reference.Row) && !sheet.IsColumnHidden(c.Reference.Column))
                .ToList();

            var grid = FindGrid(sheet, range);
            if (grid == null)
            {
                return new SheetRegions(range, null, Array.Empty<int>(), 0, cells, Array.Empty<Cell>());
            }

            var structured = grid.Value;
            // Text rows above the grid, distinct and in ascending order, whatever their columns.
            var titleRows = cells.Where(c => c.Reference.Row < structured.First.Row)
                .Select(c => c.Reference.Row).Distinct().OrderBy(r => r).ToList();

            var notesBelow = new List<Cell>();
            var notesBeside = new List<Cell>();
            foreach (var cell in cells)
            {
                var reference = cell.Reference;
                // Cells above the grid are already counted as title rows. A cell whose merge
                // reaches into the grid belongs to the grid, even when its anchor lies outside.
                if (structured.Contains(reference) || reference.Row < structured.First.Row
                    || IsCoveredByMerge(sheet, reference, structured))
                {
                    continue;
                }

                if (reference.Row > structured.Last.Row)
                {
                    notesBelow.Add(cell);
                }
                else
                {
                    notesBeside.Add(cell);
                }
            }

            return new SheetRegions(range, structured, titleRows,
                CountTitleRows(sheet, structured), notesBelow, notesBeside);
        }

        private static bool IsCoveredByMerge(Worksheet sheet, CellReference cell, CellRange grid)
        {
            var merge = sheet.MergeAt(cell.Row, cell.Column);
            return merge != null && merge.Value.Intersect(grid) != null;
        }

        /// <summary>
        /// The grid is the smallest box enclosing every drawn border line. If the lines give no
        /// valid box, the footprint of bordered cells is used instead. Hidden rows and columns are
        /// ignored, and the result is cut back to the print area, so it can come out null.
        /// </summary>
        private static CellRange? FindGrid(Worksheet sheet, CellRange range)
        {
            var lines = new BoundaryBox();
            var footprint = new BoundaryBox();
            foreach (var cell in sheet.Cells)
            {
                var reference = cell.Reference;
                if (!range.Contains(reference) || sheet.IsRowHidden(reference.Row) || sheet.IsColumnHidden(reference.Column))
                {
                    continue;
                }

                var borders = cell.Style.Borders;
                if (!borders.Any)
                {
                    continue;
                }

                // Widen by one boundary in each direction: the two sides of a column face its left and
                // right borders, so the extent in boundaries covers both sides of the column.
                footprint.AddRow(reference.Row, reference.Row + 1);
                footprint.AddColumn(reference.Column, reference.Column + 1);

                // A top border lies on boundary row, and a bottom border on boundary row + 1.
                // Example: a bottom border on row 5 marks boundary 6, so the enclosed rows end at
                // 5.
                if (borders.Top != BorderWeight.None)
                {
                    lines.AddHorizontal(reference.Row, reference.Column);
                }

                if (borders.Bottom != BorderWeight.None)
                {
                    lines.AddHorizontal(reference.Row + 1, reference.Column);
                }

                if (borders.Left != BorderWeight.None)
                {
                    lines.AddVertical(reference.Column, reference.Row);
                }

                if (borders.Right != BorderWeight.None)
                {
                    lines.AddVertical(reference.Column + 1, reference.Row);
                }
            }

            if (footprint.IsEmpty)
            {
                return null;
            }

            // Border lines take precedence over the footprint. For example, cells styled with only
            // a fill-like border flag and no lines still leave a footprint.
            var box = lines.ToRange() ?? footprint.ToRange();
            if (box == null)
            {
                return null;
            }

            // Growing to merges can reach outside the print area, so the intersection comes last.
            return GrowToMerges(sheet, box.Value).Intersect(range);
        }

        // A column header's borders stop at its own cells, so a box that has been snapped to part of one
        // clips that header's background. Take any merged range that meets the box whole.
        private static CellRange GrowToMerges(Worksheet sheet, CellRange grid)
        {
            // Repeat until stable, because taking in one merge can make the box meet another merge
            // it had missed.
            bool changed;
            do
            {
                changed = false;
                foreach (var merge in sheet.MergedRanges)
                {
                    if (merge.Intersect(grid) == null)
                    {
                        continue;
                    }

                    var grown = grid.Union(merge);
                    if (!grown.Equals(grid))
                    {
                        grid = grown;
                        changed = true;
                    }
                }
            } while (changed);

            return grid;
        }

        // A title row holds a single cell that spans at least half the visible width or is set larger
        // than the body text.
        private static int CountTitleRows(Worksheet sheet, CellRange grid)
        {
            // Width counts only visible columns, so hidden columns neither widen the grid nor stop
            // a merge from spanning half of it.
            var width = Enumerable.Range(grid.First.Column, grid.ColumnCount).Count(c => !sheet.IsColumnHidden(c));
            var bodyFont = BodyFontSize(sheet, grid);

            var rows = 0;
            // Stops before the last grid row, so a grid is never counted as all title. The first
            // row that is not a title ends the count, and hidden rows are skipped without ending
            // it.
            for (var row = grid.First.Row; row < grid.Last.Row; row++)
            {
                if (sheet.IsRowHidden(row))
                {
                    continue;
                }

                var filled = Enumerable.Range(grid.First.Column, grid.ColumnCount)
                    .Select(c => sheet.GetCell(row, c)).Where(c => c != null && c.DisplayText.Trim().Length > 0).ToList();
                if (filled.Count != 1)
                {
                    break;
                }

                var cell = filled[0];
                var merge = sheet.MergeAt(row, cell.Reference.Column);
                var spans = merge == null
                    ? 1
                    : Enumerable.Range(merge.Value.First.Column, merge.Value.ColumnCount).Count(c => !sheet.IsColumnHidden(c));
                // A span of at least half counts. Example: 3 of 6 visible columns qualifies, 2 of
                // 5 does not. A one-column grid never counts on span alone.
                var spansTheGrid = spans * 2 >= width && width > 1;
                // The 0.01 tolerance keeps sizes that differ only by float noise counting as
                // equal.
                var largerThanBody = cell.Style.Font.SizePoints > bodyFont + 0.01;
                if (!spansTheGrid && !largerThanBody)
                {
                    break;
                }

                rows++;
            }

            return rows;
        }

        /// <summary>
        /// The most common font size among grid cells with any text. When the grid has no text it
        /// falls back to the sheet's default size.
        /// </summary>
        private static double BodyFontSize(Worksheet sheet, CellRange grid)
        {
            return sheet.Cells.Where(c => grid.Contains(c.Reference) && c.DisplayText.Length > 0)
                .GroupBy(c => c.Style.Font.SizePoints)
                .OrderByDescending(g => g.Count())
                .Select(g => g.Key)
                .DefaultIfEmpty(sheet.DefaultStyle.Font.SizePoints)
                .First();
        }

        // Accumulates an extent in sheet line boundaries rather than cell indices: boundary r is the top
        // (or left) edge of row r and r + 1 its bottom (or right) edge, so the cells enclosed run from the
        // first boundary up to the one before the last.
        private sealed class BoundaryBox
        {
            private int _firstRow = int.MaxValue;
            private int _lastRowBoundary = int.MinValue;
            private int _firstColumn = int.MaxValue;
            private int _lastColumnBoundary = int.MinValue;

            public bool IsEmpty => _firstRow == int.MaxValue;

            public void AddHorizontal(int boundary, int column)
            {
                AddRow(boundary, boundary);
                AddColumn(column, column + 1);
            }

            public void AddVertical(int boundary, int row)
            {
                AddColumn(boundary, boundary);
                AddRow(row, row + 1);
            }

            public void AddRow(int firstBoundary, int lastBoundary)
            {
                _firstRow = Math.Min(_firstRow, firstBoundary);
                _lastRowBoundary = Math.Max(_lastRowBoundary, lastBoundary);
            }

            public void AddColumn(int firstBoundary, int lastBoundary)
            {
                _firstColumn = Math.Min(_firstColumn, firstBoundary);
                _lastColumnBoundary = Math.Max(_lastColumnBoundary, lastBoundary);
            }

            public CellRange? ToRange()
            {
                if (IsEmpty)
                {
                    return null;
                }

                // Boundaries are converted back to the last enclosed cell and capped at the
                // sheet's row and column limits, 1048576 and 16384.
                var last = Math.Min(_lastRowBoundary - 1, 1048576);
                var lastColumn = Math.Min(_lastColumnBoundary - 1, 16384);
                // Returns null when the box encloses no cell or begins before row or column 1.
                if (last < _firstRow || lastColumn < _firstColumn || _firstRow < 1 || _firstColumn < 1)
                {
                    return null;
                }

                return new CellRange(_firstRow, _firstColumn, last, lastColumn);
            }
        }
    }
}
