/*
 * Split lays the sheet out once through TableLayoutEngine and narrows the drawn grid to the print
 * range. It then settles how many heading rows and columns repeat, and asks RowSlices and
 * ColumnSlices for the starting grid position of each slice. Both slice helpers pass candidate
 * breaks through Adjust, which shifts a break off the merged spans collected as grid positions,
 * and they add notes when a break moves or a piece overflows. Each pair of row slice and column
 * slice becomes a SplitPiece whose worksheet Derive builds by renumbering rows and columns from 1,
 * copying cells and merges, placing the title afresh and converting grid sizes back to points and
 * pixels. MapShapes and TryMap carry Excel lines into each piece by keeping every endpoint at the
 * same fraction of its cell.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ScheduleLink.Core.Excel;

namespace ScheduleLink.Core.Layout
{
    // Divides one sheet's table into the pieces of a print book: a cut across several pages where
    // the table is too wide or too tall. Row slices follow the user's row breaks or a fixed number of
    // rows per piece; column slices follow the user's column breaks or a width budget. Breaks are
    // moved off merged cells, the table's title is never split, and the chosen heading rows and
    // columns repeat on every piece.

    public static class TableSplitter
    {
        /// <summary>
        /// Slack in inches for the floating comparisons against the header's bottom edge and the
        /// width limit, so that a row ending exactly on the edge, or a column that fits exactly,
        /// still counts as inside.
        /// </summary>
        private const double Tolerance = 1.0e-6;

        /// <summary>
        /// Returns the pieces in row-major order. The inactive-settings, no-table and fits-in-one
        /// cases return a single whole piece instead. When limit overlaps the print range, it
        /// narrows the range that is split.
        /// </summary>
        public static SplitResult Split(Worksheet sheet, LayoutOptions options, ITextMeasurer measurer,
            SplitSettings settings, CellRange? limit = null)
        {
            if (sheet == null)
            {
                throw new ArgumentNullException(nameof(sheet));
            }
            // Piece 1 of 1 at row slice 0 and column slice 0, wrapping the unchanged sheet with
            // empty row, column and note lists; it is reused as every fallback result.
            SplitPiece whole = new SplitPiece(1, 1, sheet, Array.Empty<int>(), Array.Empty<int>(),
                Array.Empty<string>(), 0, 0);
            SplitResult none = new SplitResult(new[] { whole }, Array.Empty<string>());
            // A null or inactive settings object means no splitting, and no notes are returned.
            if (settings is null || !settings.IsActive)
            {
                return none;
            }

            // The full layout supplies the grid, with its drawn row and column numbers and its
            // cumulative Y and X edges, plus the regions, the unit converter and the layout cells
            // that mark titles.
            TableLayoutEngine.Detail detail = new TableLayoutEngine(measurer, options).LayoutDetailed(sheet);
            GridGeometry grid = detail.Grid;
            SheetRegions regions = detail.Regions;
            // A missing part, or a grid with no rows or no columns, falls back to the whole sheet
            // with a note explaining why.
            if (grid is null || detail.Regions?.Grid is null
                   || detail.Units is null ||
                   grid.Rows.Count == 0 || grid.Columns.Count == 0)
            {
                return new SplitResult(none.Pieces,
                    new[] { "The sheet has no bordered table to split; it is drawn as one table." });
            }
            List<string> notes = new List<string>();
            ExcelUnits units = detail.Units;
            // An explicit draw range takes precedence over the detected table range.
            CellRange range = sheet.DrawRange ?? regions.Range;
            if (limit != null)
            {
                // When Intersect yields null, the range stays as it was rather than becoming
                // empty.
                range = range.Intersect(limit.Value) ?? range;
            }

            // The drawn grid restricted to the cells that are printed at all, with a map from the
            // grid index back to the worksheet so a piece keeps real coordinates.
            List<int> rowIndex = Enumerable.Range(0, grid.Rows.Count)
                .Where(i => range.First.Row <= grid.Rows[i] && grid.Rows[i] <= range.Last.Row).ToList();
            List<int> colIndex = Enumerable.Range(0, grid.Columns.Count)
                .Where(j => range.First.Column <= grid.Columns[j] && grid.Columns[j] <= range.Last.Column).ToList();
            // No drawn row or column inside the range leaves nothing to split.
            if (rowIndex.Count == 0 || colIndex.Count == 0)
            {
                return none;
            }
            // rows and columns hold worksheet numbers by position. Every index below (repeat,
            // slice starts, merge ends) is a position in these lists, and rowIndex or colIndex
            // turns a position back into a grid index for reading Y and X.
            List<int> rows = rowIndex.Select(i => grid.Rows[i]).ToList();
            List<int> columns = colIndex.Select(j => grid.Columns[j]).ToList();
            // Worksheet rows on which a title layout cell begins; Derive drops the source cells
            // there and places the title afresh.
            HashSet<int> titleRows = new HashSet<int>(detail.Layout.Cells.Where(c => c.IsTitle)
                .Select(c => c.Source.First.Row));

            // Merged ranges over more than one drawn row or column, in grid positions; breaks are
            // kept off them.
            List<(int T, int B, int L, int R)> merges = new List<(int, int, int, int)>();
            foreach (GridSpan span in grid.Spans)
            {
                // The table's title spans every column and is never split across pieces.
                if (span.IsTitle)
                {
                    continue;
                }
                // IndexOf gives the position in the restricted lists, or -1 when that edge lies
                // outside the range. Such spans are left out, as are spans covering a single cell.
                int t = rowIndex.IndexOf(span.FirstRow);
                int b = rowIndex.IndexOf(span.LastRow);
                int l = colIndex.IndexOf(span.FirstColumn);
                int r = colIndex.IndexOf(span.LastColumn);
                if (t >= 0 && b >= 0 && l >= 0 && r >= 0 && (t != b || l != r))
                {
                    merges.Add((t, b, l, r));
                }
            }

            // Without an explicit count, the repeated rows are those that end within the header zone.
            TableZones zones = TableZones.Detect(detail.Layout.Cells.Select(c => (c, c.Bounds)).ToList());
            // Without an explicit count, this counts the rows whose bottom edge, the grid Y at the
            // next index, lies at or above zones.HeaderBottom. An explicit RepeatRows is clamped
            // to between 0 and one less than the row count.
            int repeat = settings.RepeatRows == null
                ? Enumerable.Range(0, rows.Count).Count(k => grid.Y[rowIndex[k] + 1] <= zones.HeaderBottom + Tolerance)
                : Math.Max(0, Math.Min((int)settings.RepeatRows, rows.Count - 1));
            // At least one row must stay outside the repeated block to form a body, so repeat
            // never reaches rows.Count.
            repeat = Math.Min(repeat, rows.Count - 1);
            // Repeating rows may not cut a merged cell in two.
            bool moved = true;
            // A merge that starts inside the repeated block and ends at or below its last row
            // pushes repeat to just past the merge: repeat 2 with a merge over positions 1 to 3
            // becomes 4. The loop ends because repeat only grows and stops at rows.Count - 1.
            while (moved)
            {
                moved = false;
                foreach ((int t, int b, int _1, int _2) in merges)
                {
                    if (t < repeat && b >= repeat && repeat < rows.Count - 1)
                    {
                        repeat = Math.Min(b + 1, rows.Count - 1);
                        moved = true;
                    }
                }
            }
            // Row slices are computed only once repeat is final, because every slice starts at or
            // after it.
            List<int> rowSlices = RowSlices(settings, rows, repeat, merges, notes);
            // Unlike rows, repeated columns have no automatic default; the count is clamped the
            // same way.
            int repeatColumns = Math.Max(0, Math.Min(settings.RepeatColumns, columns.Count - 1));
            // Repeating columns may not cut a merged cell in two, just as repeating rows may not.
            moved = true;
            while (moved)
            {
                moved = false;
                foreach ((int _1, int _2, int l, int r) in merges)
                {
                    if (l < repeatColumns && r >= repeatColumns && repeatColumns < columns.Count - 1)
                    {
                        repeatColumns = Math.Min(r + 1, columns.Count - 1);
                        moved = true;
                    }
                }
            }
            // The width of a position is the distance between its grid X edge and the next one.
            List<int> columnSlices = ColumnSlices(settings, columns, repeatColumns,
                j => grid.X[colIndex[j] + 1] - grid.X[colIndex[j]],
                merges, notes);
            // One slice in each direction means nothing needs splitting. The whole sheet is
            // returned, together with any notes the slicers added.
            if (rowSlices.Count == 1 && columnSlices.Count == 1)
            {
                return new SplitResult(none.Pieces, notes);
            }

            // The visible parts of the print area outside the drawn table: columns before it go to
            // the first column slice, columns after it to the last, rows below it to the last row slice.
            List<int> columnsAbove = Enumerable.Range(range.First.Column, Math.Max(0, columns[0] - range.First.Column))
                .Where(c => !sheet.IsColumnHidden(c)).ToList();
            List<int> rowsBelow = Enumerable.Range(range.First.Row, range.Last.Row - range.First.Row + 1)
                .Where(r => r > rows[rows.Count - 1] && !sheet.IsRowHidden(r)).ToList();
            // These are the columns from just right of the last drawn column to the range's last
            // column. Math.Max keeps the count from going negative when the table reaches the
            // range edge.
            List<int> columnsBeside = Enumerable.Range(columns[columns.Count - 1] + 1,
                    Math.Max(0, range.Last.Column - columns[columns.Count - 1]))
                .Where(c => !sheet.IsColumnHidden(c)).ToList();

            // Every SplitPiece records this total and its own 1-based number. Numbering runs
            // across the column slices of one row slice before moving to the next, so piece (r, c)
            // gets r × columnSlices.Count + c + 1.
            int count = rowSlices.Count * columnSlices.Count;
            List<SplitPiece> pieces = new List<SplitPiece>();
            int number = 0;
            for (int r = 0; r < rowSlices.Count; r++)
            {
                // A slice ends where the next one starts; the last slice ends at the final row
                // position.
                int pieceEnd = r + 1 < rowSlices.Count ? rowSlices[r + 1] : rows.Count;
                // A piece's rows are the repeated heading rows, positions 0 to repeat - 1,
                // followed by its own slice. Its heights come from the gaps between consecutive
                // grid Y edges, in the same order.
                List<int> pieceRows = Enumerable.Range(0, repeat).Select(k => rows[k])
                    .Concat(Enumerable.Range(rowSlices[r], pieceEnd - rowSlices[r]).Select(k => rows[k])).ToList();
                List<double> pieceHeights = Enumerable.Range(0, repeat).Select(k => grid.Y[rowIndex[k] + 1] - grid.Y[rowIndex[k]])
                    .Concat(Enumerable.Range(rowSlices[r], pieceEnd - rowSlices[r])
                        .Select(k => grid.Y[rowIndex[k] + 1] - grid.Y[rowIndex[k]])).ToList();
                bool lastRow = r == rowSlices.Count - 1;
                for (int c = 0; c < columnSlices.Count; c++)
                {
                    number++;
                    int pieceRight = c + 1 < columnSlices.Count ? columnSlices[c + 1] : columns.Count;
                    List<int> add = Enumerable.Range(columnSlices[c], pieceRight - columnSlices[c]).ToList();
                    // Column slice 0 starts at position 0 and so already holds the repeated
                    // columns; later slices get positions 0 to repeatColumns - 1 prepended.
                    // Example: repeatColumns 1 and slices [0, 3, 5] over 7 positions give [0,1,2],
                    // [0,3,4] and [0,5,6].
                    List<int> pieceIndices = (c == 0 ? new List<int>() : Enumerable.Range(0, repeatColumns).ToList()).Concat(add)
                        .ToList();
                    List<int> pieceColumns = pieceIndices.Select(k => columns[k]).ToList();
                    List<double> pieceWidths = pieceIndices.Select(k => grid.X[colIndex[k] + 1] - grid.X[colIndex[k]]).ToList();
                    // Visible columns left of the table go only on the first column slice, and
                    // those right of it only on the last. Their widths come from the unit
                    // converter rather than the grid.
                    List<int> keepColumns = c == 0 ? columnsAbove : new List<int>();
                    List<int> extraColumns = c == columnSlices.Count - 1 ? columnsBeside : new List<int>();
                    List<int> finalColumns = keepColumns.Concat(pieceColumns).Concat(extraColumns).ToList();
                    List<double> finalWidths = keepColumns.Select(k => units.ColumnInches(k))
                        .Concat(pieceWidths)
                        .Concat(extraColumns.Select(k => units.ColumnInches(k))).ToList();
                    // The rows below the table join only the last row slice.
                    List<int> finalRows = lastRow ? pieceRows.Concat(rowsBelow).ToList() : pieceRows;
                    List<double> finalHeights = lastRow
                        ? pieceHeights.Concat(rowsBelow.Select(k => units.RowInches(k))).ToList()
                        : pieceHeights;
                    List<string> pieceNotes = new List<string>();
                    // number == 1 marks the first piece, the only one that carries the unsupported
                    // shape counts. pieceNotes collects the lines this piece could not draw.
                    Worksheet derived = Derive(sheet, units.Scale, finalRows, finalHeights, finalColumns,
                        finalWidths, titleRows, detail.Layout, grid, repeatColumns, c, number == 1,
                        pieceNotes, rows, columns,
                        range.Last.Row, range.Last.Column, lastRow, c == columnSlices.Count - 1);
                    pieces.Add(new SplitPiece(number, count, derived, finalRows, finalColumns, pieceNotes, r, c));
                }
            }
            if (pieces.Count == 0)
            {
                return none;
            }
            return new SplitResult(pieces, notes);
        }

        /// <summary>
        /// Returns the start positions of the row slices, the first always being repeat. Explicit
        /// row breaks take priority, and RowsPerPiece is used only when there are none; with
        /// neither, the result is just [repeat].
        /// </summary>
        private static List<int> RowSlices(SplitSettings s, IReadOnlyList<int> rows, int repeat,
            List<(int T, int B, int L, int R)> spans, List<string> notes)
        {
            List<int> starts = new List<int> { repeat };
            List<int> desired = new List<int>();
            if (s.RowBreaks.Count > 0)
            {
                foreach (int b in s.RowBreaks.OrderBy(x => x))
                {
                    // A break after worksheet row b starts the next slice at the first drawn row
                    // numbered above b. Breaks that land at or before the body's first row, or
                    // past the last drawn row, are ignored.
                    int i = FirstAfter(rows, b);
                    if (i > repeat && i < rows.Count)
                    {
                        desired.Add(i);
                    }
                }
            }
            else if (s.RowsPerPiece > 0)
            {
                // Example: repeat 2, RowsPerPiece 10 and 25 rows give desired starts 12 and 22.
                for (int i = repeat + s.RowsPerPiece; i < rows.Count; i += s.RowsPerPiece)
                {
                    desired.Add(i);
                }
            }
            int moved = 0;
            foreach (int d in desired.Distinct().OrderBy(x => x))
            {
                // Each start must lie past the previous one, so a break that an earlier adjustment
                // has overtaken is pushed forward first.
                int start = Math.Max(d, starts[starts.Count - 1] + 1);
                // Only the row ends of the merges matter here. The previous start is the piece
                // start that Adjust may not move the break back to.
                int next = Adjust(start, starts[starts.Count - 1], rows.Count,
                    spans.Select(x => (x.T, x.B)).ToList());
                // A break counts as moved even when its new place is then discarded.
                if (next != start)
                {
                    moved++;
                }
                // A break pushed to the end, where Adjust returns rows.Count, or one not past the
                // previous start, adds no slice.
                if (next > starts[starts.Count - 1] && next < rows.Count)
                {
                    starts.Add(next);
                }
            }
            if (moved > 0)
            {
                notes.Add(string.Format("{0} row break{1} moved so that a merged cell stays whole.",
                    moved, moved == 1 ? " was" : "s were"));
            }
            return starts;
        }

        /// <summary>
        /// Returns the start positions of the column slices, always beginning with 0 because the
        /// first slice holds the repeated columns as its own. Explicit column breaks take priority
        /// over MaxWidthInches; with neither there is one slice.
        /// </summary>
        private static List<int> ColumnSlices(SplitSettings s, IReadOnlyList<int> columns, int repeat,
            Func<int, double> width, List<(int T, int B, int L, int R)> spans, List<string> notes)
        {
            List<int> starts = new List<int> { 0 };
            List<(int L, int R)> merges = spans.Select(x => (x.L, x.R)).ToList();
            int moved = 0;
            bool wide = false;
            if (s.ColumnBreaks.Count > 0)
            {
                foreach (int b in s.ColumnBreaks.OrderBy(x => x))
                {
                    int i = FirstAfter(columns, b);
                    if (i > repeat && i < columns.Count)
                    {
                        // On the first slice the body begins after the repeated columns, so Adjust
                        // may not move a break back into them. On later slices the body begins at
                        // the slice's start.
                        int piece = starts[starts.Count - 1] == 0 ? repeat : starts[starts.Count - 1];
                        // moved compares against the raw break position, so a break lifted by
                        // Math.Max to clear the piece start also counts as moved.
                        int next = Adjust(Math.Max(i, piece + 1), piece, columns.Count, merges);
                        if (next != i)
                        {
                            moved++;
                        }
                        if (next > piece && next < columns.Count)
                        {
                            starts.Add(next);
                        }
                    }
                }
            }
            else if (s.MaxWidthInches > 0)
            {
                // Greedy fill: each slice after the first starts with the repeated columns' total
                // width, then adds columns while they fit, always taking at least one. Example:
                // widths 1, 2, 2, 2 inches, repeat 1 and limit 4 give slices starting at 0, 2 and
                // 3, each 3 inches wide.
                double repeated = Enumerable.Range(0, repeat).Sum(width);
                int slice = 0;
                while (true)
                {
                    double pieceWidth = slice == 0 ? 0 : repeated;
                    int from = slice;
                    while (from < columns.Count && (from == slice || pieceWidth + width(from) <= s.MaxWidthInches + Tolerance))
                    {
                        pieceWidth += width(from);
                        from++;
                    }
                    // Only the forced first column, or repeated columns that already exceed the
                    // limit, can push the total past it here.
                    if (pieceWidth > s.MaxWidthInches + Tolerance)
                    {
                        wide = true;
                    }
                    if (from >= columns.Count)
                    {
                        break;
                    }
                    // The break may not fall at or before the body start: after the repeated
                    // columns on the first slice, and at the slice start later. Math.Max keeps
                    // every slice at least one column wide, so the loop always advances.
                    int piece = slice == 0 ? repeat : slice;
                    int next = Math.Max(Adjust(from, piece, columns.Count, merges), piece + 1);
                    if (next != from)
                    {
                        moved++;
                    }
                    // A break at or past the end means the current slice takes all the remaining
                    // columns.
                    if (next >= columns.Count)
                    {
                        break;
                    }
                    starts.Add(next);
                    slice = next;
                }
            }
            if (moved > 0)
            {
                notes.Add(string.Format("{0} column break{1} moved so that a merged cell stays whole.",
                    moved, moved == 1 ? " was" : "s were"));
            }
            if (wide)
            {
                notes.Add("A piece is wider than the limit because the repeated columns or a merged cell need the room.");
            }
            return starts;
        }

        /// <summary>
        /// Returns the position of the first element greater than value in an ascending list, or
        /// the list's count when there is none. Example: a break after row 10 over rows 8, 10, 12
        /// gives 2.
        /// </summary>
        private static int FirstAfter(IReadOnlyList<int> sorted, int value)
        {
            for (int i = 0; i < sorted.Count; i++)
            {
                if (sorted[i] > value)
                {
                    return i;
                }
            }
            return sorted.Count;
        }

        /// <summary>
        /// Returns position k, or a moved position across which no span runs, or count when the
        /// only way out is past the end.
        /// </summary>
        private static int Adjust(int k, int pieceStart, int count, List<(int T, int B)> spans)
        {
            // Move a break off a merged cell, to its top when that lies inside the piece, else just
            // below it, repeatedly until no merged cell crosses the break.
            for (int guard = 0; guard < 1000; guard++)
            {
                // A span straddles the break when it starts above k and reaches k or beyond; a
                // span starting exactly at k is not cut.
                List<(int T, int B)> crossing = spans.Where(x => x.T < k && x.B >= k).ToList();
                if (crossing.Count == 0)
                {
                    return k;
                }
                // Moving up to the topmost straddling start is preferred while that start stays
                // after pieceStart, which keeps the piece non-empty. Example: pieceStart 2 and k 6
                // give k 4 for a span over 4–7, but k 8 for a span over 1–7.
                int above = crossing.Min(x => x.T);
                if (above > pieceStart)
                {
                    k = above;
                }
                else
                {
                    k = crossing.Max(x => x.B) + 1;
                }
                // Reaching the end returns count, which both callers treat as no break.
                if (k >= count)
                {
                    return count;
                }
            }
            // After 1000 rounds, the last position is returned even if a span still crosses it.
            return k;
        }

        /// <summary>
        /// Builds the worksheet for one piece. Its rows and columns are numbered from 1 in the
        /// order given, so skipped source rows and columns close up. Up to 40 rows and columns past
        /// the print range keep their source sizes.
        /// </summary>
        private static Worksheet Derive(Worksheet source, double scale, IReadOnlyList<int> rows,
            IReadOnlyList<double> heights, IReadOnlyList<int> columns, IReadOnlyList<double> widths,
            HashSet<int> titleRows, TableLayout whole, GridGeometry grid, int repeatColumns, int columnSlice,
            bool first, List<string> notes, IReadOnlyList<int> gridRows, IReadOnlyList<int> gridColumns,
            int lastSourceRow, int lastSourceColumn, bool hasLastRow, bool hasLastColumn)
        {
            // Maps a source row number to its 1-based row in the piece; the first listed row
            // becomes row 1.
            Dictionary<int, int> rowMap = new Dictionary<int, int>();
            for (int i = 0; i < rows.Count; i++)
            {
                rowMap[rows[i]] = i + 1;
            }
            Dictionary<int, int> columnMap = new Dictionary<int, int>();
            for (int i = 0; i < columns.Count; i++)
            {
                columnMap[columns[i]] = i + 1;
            }
            // These sets hold the drawn table's rows and columns for the whole split, not only
            // those in this piece.
            HashSet<int> gridRowSet = new HashSet<int>(gridRows);
            HashSet<int> gridColumnSet = new HashSet<int>(gridColumns);
            // The grid columns repeated at the start of every column slice after the first.
            HashSet<int> repeatedColumnSet = new HashSet<int>(gridColumns.Take(repeatColumns));
            Dictionary<CellReference, Cell> cells = new Dictionary<CellReference, Cell>();
            foreach (Cell cell in source.Cells)
            {
                int r = cell.Reference.Row;
                int c = cell.Reference.Column;
                // Cells whose row or column is not in this piece are dropped.
                if (!rowMap.TryGetValue(r, out int row) || !columnMap.TryGetValue(c, out int column))
                {
                    continue;
                }
                if (titleRows.Contains(r) && gridRowSet.Contains(r))
                {
                    // The table's title rows are replaced by the title placed below.
                    continue;
                }
                // Outside the table's rows, the repeated columns carry nothing on later column slices.
                if (columnSlice > 0 && repeatedColumnSet.Contains(c) && !gridRowSet.Contains(r))
                {
                    continue;
                }
                // Each kept cell is stored under, and moved to, its new piece coordinate.
                cells[new CellReference(row, column)] = cell.MovedTo(new CellReference(row, column));
            }
            List<CellRange> merges = new List<CellRange>();
            foreach (CellRange m in source.MergedRanges)
            {
                // Merges on the table's title rows give way to the title's own span.
                if (titleRows.Contains(m.First.Row) && gridRowSet.Contains(m.First.Row))
                {
                    continue;
                }
                // A merge survives only when every row and column it covers is in the piece; a
                // merge cut by a break is dropped rather than shrunk.
                if (AllMapped(rowMap, m.First.Row, m.Last.Row) && AllMapped(columnMap, m.First.Column, m.Last.Column))
                {
                    merges.Add(new CellRange(rowMap[m.First.Row], columnMap[m.First.Column], rowMap[m.Last.Row],
                        columnMap[m.Last.Column]));
                }
            }
            // present counts the table's grid columns in the piece. The kept columns sit before
            // them and the extra columns after, so the grid columns form one consecutive block
            // starting at firstGridColumn.Position.
            int present = columns.Count(c => gridColumnSet.Contains(c));
            (int Column, int Position) firstGridColumn = columns.Select((c, j) => (Column: c, Position: j)).FirstOrDefault(t => gridColumnSet.Contains(t.Column));
            // Each title of the table is placed at the piece's first grid column and spans the grid
            // columns the piece holds; a piece holding none of them gets no title.
            foreach (LayoutCell title in whole.Cells.Where(c => c.IsTitle && c.Text.Count > 0))
            {
                if (!rowMap.TryGetValue(title.Source.First.Row, out int row))
                {
                    continue;
                }
                // The title's content comes from the source cell of its first text run.
                Cell titleCell = source.GetCell(title.Text[0].Source.Row, title.Text[0].Source.Column);
                if (titleCell == null || present == 0)
                {
                    continue;
                }
                // Example: a piece with two kept columns ahead of three grid columns places the
                // title at column 3 and merges columns 3 to 5.
                int column = firstGridColumn.Position + 1;
                cells[new CellReference(row, column)] = titleCell.MovedTo(new CellReference(row, column));
                if (present > 1)
                {
                    merges.Add(new CellRange(row, column, row, column + present - 1));
                }
            }
            Dictionary<int, RowInfo> rowsDerived = new Dictionary<int, RowInfo>();
            for (int i = 0; i < rows.Count; i++)
            {
                // Grid heights are in scaled inches. Dividing by scale and multiplying by 72 gives
                // points, so 0.25 inch at scale 0.5 becomes 36 points.
                rowsDerived[i + 1] = new RowInfo(i + 1, heights[i] / scale * 72.0, false);
            }
            Dictionary<int, double> columnPixels = new Dictionary<int, double>();
            for (int i = 0; i < columns.Count; i++)
            {
                // Widths become pixels at 96 per inch in the same way, so 1 inch at scale 1
                // becomes 96 pixels.
                columnPixels[i + 1] = widths[i] / scale * 96.0;
            }
            if (hasLastColumn)
            {
                // On the last column slice, up to 40 columns past the range keep their source
                // widths at 9525 EMU per pixel, stopping at the 16384-column sheet limit. TryMap
                // uses the same 40 for lines that run past the edge.
                for (int k = 1; k <= 40 && lastSourceColumn + k <= 16384; k++)
                {
                    columnPixels[columns.Count + k] = source.ColumnEmu(lastSourceColumn + k) / 9525.0;
                }
            }
            if (hasLastRow)
            {
                // Likewise for rows below the last row slice, at 12700 EMU per point, up to the
                // 1048576-row limit.
                for (int k = 1; k <= 40 && lastSourceRow + k <= 1048576; k++)
                {
                    rowsDerived[rows.Count + k] = new RowInfo(rows.Count + k,
                        source.RowEmu(lastSourceRow + k) / 12700.0, false);
                }
            }
            // Column widths come only from ColumnPixels; the column info list is left empty.
            Worksheet derived = new Worksheet(source.Name, source.PartName, source.Date1904,
                source.DefaultStyle, cells, merges, rowsDerived, new List<ColumnInfo>(), source.DefaultColumnWidth,
                source.BaseColumnWidth, source.DefaultRowHeightPoints, null)
            { ColumnPixels = columnPixels };
            // Shapes are mapped after the sheet exists, because TryMap measures positions on the
            // derived sheet. The beyond pairs hold the last source row or column and its local
            // number, and they are set only on the last slices.
            derived.Shapes = MapShapes(source, derived, rowMap, columnMap, first, notes,
                hasLastRow ? ((int, int)?)(lastSourceRow, rows.Count) : null,
                hasLastColumn ? ((int, int)?)(lastSourceColumn, columns.Count) : null);
            return derived;
        }

        /// <summary>
        /// True when every index from first to last is mapped and the mapped values are
        /// consecutive. Rows 5 to 7 mapped to 2, 3, 4 pass; a run broken by a dropped row fails.
        /// </summary>
        private static bool AllMapped(Dictionary<int, int> map, int first, int last)
        {
            for (int i = first; i <= last; i++)
            {
                if (!map.ContainsKey(i))
                {
                    return false;
                }
            }
            // A merge is kept only when its rows or columns stay consecutive in the piece.
            for (int i = first; i < last; i++)
            {
                if (map[i + 1] != map[i] + 1)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Keeps each line whose two ends both map into the piece and reports the rest in the
        /// piece's notes. Unsupported shape counts travel only with the first piece, so they are
        /// reported once; a piece with no lines and nothing to report gets SheetShapes.None.
        /// </summary>
        private static SheetShapes MapShapes(Worksheet source, Worksheet derived, Dictionary<int, int> rowMap,
            Dictionary<int, int> columnMap, bool first, List<string> notes, (int Source, int Local)? beyondRows,
            (int Source, int Local)? beyondColumns)
        {
            List<ExcelLine> kept = new List<ExcelLine>();
            int lost = 0;
            foreach (ExcelLine line in source.Shapes.Lines)
            {
                if (TryMap(source, derived, rowMap, columnMap, beyondRows, beyondColumns,
                        line.X1, line.Y1, out var a)
                    && TryMap(source, derived, rowMap, columnMap, beyondRows, beyondColumns,
                        line.X2, line.Y2, out var b))
                {
                    kept.Add(new ExcelLine(a.X, a.Y, b.X, b.Y, line.WidthPoints, line.IsDashed));
                }
                else
                {
                    lost++;
                }
            }
            if (lost > 0)
            {
                notes.Add(string.Format("{0} Excel line{1} with an end outside this piece (for example across a break) {2} not drawn in it.",
                    lost, lost == 1 ? "" : "s", lost == 1 ? "was" : "were"));
            }
            if (kept.Count > 0 || (first && source.Shapes.UnsupportedCount > 0))
            {
                return new SheetShapes(kept, first ? source.Shapes.Unsupported
                    : new Dictionary<string, int>());
            }
            return SheetShapes.None;
        }

        /// <summary>
        /// x and y are EMU offsets from the sheet's top-left corner, measured with the source
        /// sheet's column widths and row heights.
        /// </summary>
        private static bool TryMap(Worksheet source, Worksheet derived, Dictionary<int, int> rowMap,
            Dictionary<int, int> columnMap, (int Source, int Local)? beyondRows, (int Source, int Local)? beyondColumns,
            double x, double y, out (double X, double Y) mapped)
        {
            mapped = default;
            // Find the source cell holding the point and the fraction of the way across it, then
            // place the point at the same fraction of the cell it maps to. Cells up to 40 past the
            // last row or column continue past the piece's edge.
            double left = 0.0;
            int c = 1;
            // Walks the columns from 1, summing widths until x falls inside one; the walk stops at
            // column 16384 at the latest.
            double width = source.ColumnEmu(1);
            while (x >= left + width && c < 16384)
            {
                left += width;
                c++;
                width = source.ColumnEmu(c);
            }
            // A zero-width column gives a fraction of 0 instead of dividing by zero.
            double fx = width > 0.0 ? (x - left) / width : 0.0;
            double top = 0.0;
            int r = 1;
            double height = source.RowEmu(1);
            while (y >= top + height && r < 1048576)
            {
                top += height;
                r++;
                height = source.RowEmu(r);
            }
            double fy = height > 0.0 ? (y - top) / height : 0.0;
            // A column outside the piece is accepted only when the piece has a last column and the
            // column lies 1 to 40 past the last source column; it then maps to the same offset
            // past the piece's last column.
            if (!columnMap.TryGetValue(c, out int column))
            {
                if (!beyondColumns.HasValue || c <= beyondColumns.Value.Source
                    || c - beyondColumns.Value.Source > 40)
                {
                    return false;
                }
                column = beyondColumns.Value.Local + (c - beyondColumns.Value.Source);
            }
            if (!rowMap.TryGetValue(r, out int row))
            {
                if (!beyondRows.HasValue || r <= beyondRows.Value.Source || r - beyondRows.Value.Source > 40)
                {
                    return false;
                }
                row = beyondRows.Value.Local + (r - beyondRows.Value.Source);
            }
            // Example: a point 30% of the way across source column 7, mapped to local column 2,
            // lands 30% of the way across local column 2 at the derived width.
            mapped = (derived.ColumnStartEmu(column) + fx * derived.ColumnEmu(column),
                derived.RowStartEmu(row) + fy * derived.RowEmu(row));
            return true;
        }
    }
}
