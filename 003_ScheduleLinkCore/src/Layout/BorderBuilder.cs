/*
 * Turns worksheet cell borders into straight segments on the grid's X and Y coordinates, and
 * separately gives cumulative column positions in layout inches. BorderBuilder visits every
 * horizontal grid line, then every vertical one, and weighs each cell edge from the cells on both
 * sides. AddRuns then joins neighbouring edges of equal weight into one segment. ColumnPositions
 * sums column widths from an origin column, preferring widths measured on the grid over Excel's
 * own, and caches the sums between calls.
 */
using System.Collections.Generic;
using System.Linq;
using ScheduleLink.Core.Excel;

namespace ScheduleLink.Core.Layout
{
    /// <summary>Converts the styled Excel grid into coordinate border runs, without duplicate edges.</summary>
    internal sealed class BorderBuilder
    {
        private readonly Worksheet _sheet;
        private readonly GridGeometry _grid;

        public BorderBuilder(Worksheet sheet, GridGeometry grid)
        {
            _sheet = sheet;
            _grid = grid;
        }

        public IReadOnlyList<BorderSegment> Build()
        {
            var segments = new List<BorderSegment>();
            int rows = _grid.Rows.Count;
            int columns = _grid.Columns.Count;

            // k runs to rows inclusive, giving rows+1 horizontal lines, so both the top edge of
            // the first row and the bottom edge of the last are drawn.
            for (int k = 0; k <= rows; k++)
            {
                double y = _grid.Y[k];
                AddRuns(segments, columns,
                    j => HorizontalWeight(k, j),
                    j => _grid.X[j],
                    (a, b, w) => new BorderSegment(a, y, b, y, w));
            }

            for (int k = 0; k <= columns; k++)
            {
                double x = _grid.X[k];
                AddRuns(segments, rows,
                    i => VerticalWeight(i, k),
                    i => _grid.Y[i],
                    (a, b, w) => new BorderSegment(x, a, x, b, w));
            }

            return segments;
        }

        /// <summary>
        /// Walks count edges plus a sentinel step at k == count that yields None, which closes the
        /// last open run. A segment is emitted whenever the weight changes and the run being closed
        /// is not None; for weights Thin, Thin, None over X = 0,1,2,3 it emits one Thin segment
        /// from 0 to 2.
        /// </summary>
        private static void AddRuns(List<BorderSegment> segments, int count, System.Func<int, BorderWeight> weightAt,
            System.Func<int, double> edge, System.Func<double, double, BorderWeight, BorderSegment> create)
        {
            int runStart = 0;
            var runWeight = BorderWeight.None;
            for (int k = 0; k <= count; k++)
            {
                var weight = k < count ? weightAt(k) : BorderWeight.None;
                if (weight == runWeight)
                    continue;
                // A run whose end coordinate is not past its start, such as one lying over
                // zero-width hidden columns, adds no segment.
                if (runWeight != BorderWeight.None && edge(k) > edge(runStart))
                    segments.Add(create(edge(runStart), edge(k), runWeight));
                runStart = k;
                runWeight = weight;
            }
        }

        /// <summary>The edge between rows k-1 and k over source column j.</summary>
        private BorderWeight HorizontalWeight(int k, int j)
        {
            var above = k > 0 ? _grid.Coverage[k - 1, j] : null;
            var below = k < _grid.Rows.Count ? _grid.Coverage[k, j] : null;
            if (above != null && ReferenceEquals(above, below))
                return BorderWeight.None; // one merged block owns this edge
            int column = _grid.Columns[j];
            // Each side contributes the border that faces the edge, the bottom of the cell above
            // and the top of the cell below, so a border styled on either cell is drawn; a side
            // with no span reads the sheet row just outside the grid.
            var top = above == null ? OutsideEdge(_grid.Rows[0] - 1, column, b => b.Bottom)
                : Edge(above, _grid.Rows[k - 1], column, b => b.Bottom);
            var bottom = below != null ? Edge(below, _grid.Rows[k], column, b => b.Top)
                : OutsideEdge(_grid.Rows[_grid.Rows.Count - 1] + 1, column, b => b.Top);
            return Max(top, bottom);
        }

        /// <summary>The edge between columns k-1 and k over source row i.</summary>
        private BorderWeight VerticalWeight(int i, int k)
        {
            var left = k > 0 ? _grid.Coverage[i, k - 1] : null;
            var right = k < _grid.Columns.Count ? _grid.Coverage[i, k] : null;
            if (left != null && ReferenceEquals(left, right))
                return BorderWeight.None;
            int row = _grid.Rows[i];
            var leftEdge = left == null ? OutsideEdge(row, _grid.Columns[0] - 1, b => b.Right)
                : Edge(left, row, _grid.Columns[k - 1], b => b.Right);
            var rightEdge = right != null ? Edge(right, row, _grid.Columns[k], b => b.Left)
                : OutsideEdge(row, _grid.Columns[_grid.Columns.Count - 1] + 1, b => b.Left);
            return Max(leftEdge, rightEdge);
        }

        /// <summary>The cell's own border weight; where it has none, an Excel merge's border stands in.</summary>
        private BorderWeight Edge(GridSpan span, int row, int column, System.Func<CellBorders, BorderWeight> side)
        {
            // The style is read at the exact source cell rather than from the span, and the span's
            // own borders apply only where that cell has None and the span is an Excel merge.
            var local = side(_sheet.StyleAt(row, column).Borders);
            if (local == BorderWeight.None && span.IsExcelMerge)
                return side(span.Style.Borders);
            return local;
        }

        /// <summary>A border drawn on the cell just outside the declared grid.</summary>
        private BorderWeight OutsideEdge(int row, int column, System.Func<CellBorders, BorderWeight> side)
        {
            // Keeps style lookups inside the sheet's limits when the grid touches row 1, column 1,
            // or the last row or column.
            if (row < 1 || column < 1 || row > CellReference.MaxRow || column > CellReference.MaxColumn)
                return BorderWeight.None;
            return side(_sheet.StyleAt(row, column).Borders);
        }

        private static BorderWeight Max(BorderWeight a, BorderWeight b)
        {
            // Ties go to a, and otherwise the greater value under BorderWeight's ordering wins, so
            // where two neighbours disagree the higher weight is drawn.
            return a >= b ? a : b;
        }
    }

    /// <summary>Excel column boundaries on the layout's inch grid; a hidden column draws nothing.</summary>
    internal sealed class ColumnPositions
    {
        private readonly int _origin;
        private readonly ExcelUnits _units;
        private readonly System.Collections.Generic.Dictionary<int, double> _gridWidths =
            new System.Collections.Generic.Dictionary<int, double>();
        private readonly System.Collections.Generic.List<double> _edges = new System.Collections.Generic.List<double> { 0d };

        public ColumnPositions(int originColumn, ExcelUnits units, GridGeometry grid)
        {
            _origin = originColumn;
            _units = units;
            if (grid == null)
                return;
            // Each grid column's width is the spacing between its X coordinate and the next one.
            for (int j = 0; j < grid.Columns.Count; j++)
                _gridWidths[grid.Columns[j]] = grid.X[j + 1] - grid.X[j];
        }

        public double LeftOf(int column)
        {
            // _edges[n] holds the distance from the origin column's left edge to the left edge of
            // column origin+n, and it is filled lazily.
            int slot = column - _origin;
            while (_edges.Count <= slot)
            {
                // next is the column whose width the new entry adds: with origin 3, LeftOf(5)
                // appends W3 and then W3+W4, and returns W3+W4.
                int next = _origin + _edges.Count - 1;
                _edges.Add(_edges[_edges.Count - 1] + Width(next));
            }
            // Any column at or left of the origin maps to 0.
            return slot <= 0 ? 0d : _edges[slot];
        }

        public double RightOf(int column)
        {
            return LeftOf(column + 1);
        }

        private double Width(int column)
        {
            double width;
            // Grid-measured widths take precedence, so positions of grid columns agree with the
            // grid's X coordinates; other columns use Excel's own size, which is zero when hidden.
            return _gridWidths.TryGetValue(column, out width) ? width : _units.ColumnInches(column);
        }
    }
}
