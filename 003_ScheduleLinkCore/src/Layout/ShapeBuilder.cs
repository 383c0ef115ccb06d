using System;
using System.Collections.Generic;
using ScheduleLink.Core.Excel;

namespace ScheduleLink.Core.Layout
{
    /// <summary>
    /// Positions a sheet's straight lines on the layout page. A line's ends are mapped through
    /// the actual row and column boxes of the layout, so they follow the same boundaries as
    /// the cells. Everything is expressed relative to the range origin, since the layout
    /// page's origin is not the sheet's.
    /// </summary>
    internal sealed class ShapeBuilder
    {
        /// <summary>
        /// A tolerance of 1000 EMU when deciding whether a line lies wholly outside the range.
        /// </summary>
        private const double Epsilon = 1000.0; // EMU

        private readonly Worksheet _sheet;
        private readonly ExcelUnits _units;
        private readonly ColumnPositions _positions;
        private readonly GridGeometry _grid;
        private readonly CellRange _range;
        private readonly int _origin;
        private readonly Dictionary<int, (double Top, double Height)> _rows;
        private int _firstRow;
        private int _lastRow;
        private double _top;
        private double _bottom;

        public ShapeBuilder(Worksheet sheet, ExcelUnits units, ColumnPositions positions,
            GridGeometry grid, CellRange range, int originColumn)
        {
            _sheet = sheet;
            _units = units;
            _positions = positions;
            // A grid with no rows is treated like no grid, so every row then falls outside the
            // collected set.
            _grid = grid != null && grid.Rows.Count > 0 ? grid : null;
            _range = range;
            _origin = originColumn;
            _rows = new Dictionary<int, (double Top, double Height)>();

            if (_grid == null)
            {
                _firstRow = range.First.Row;
                // Last below first leaves the collected row set empty, so MapY measures every row
                // from the top or bottom edge.
                _lastRow = range.First.Row - 1;
                _top = 0.0;
                _bottom = 0.0;
                return;
            }

            _firstRow = _grid.Rows[0];
            _lastRow = _grid.Rows[_grid.Rows.Count - 1];
            _top = _grid.Top;
            _bottom = _grid.Bottom;

            // Every row of the range, hidden ones included, so a line through a hidden row
            // still maps. Rows the grid did not place get no height at the last placed boundary.
            var next = 0;
            double estimate = _grid.Y[0];
            for (int row = _firstRow; row <= _lastRow; row++)
            {
                if (next < _grid.Rows.Count && _grid.Rows[next] == row)
                {
                    // Y holds one more boundary than Rows: row n spans Y[n] to Y[n+1].
                    _rows[row] = (_grid.Y[next], _grid.Y[next + 1] - _grid.Y[next]);
                    estimate = _grid.Y[next + 1];
                    next++;
                }
                else
                {
                    _rows[row] = (estimate, 0.0);
                }
            }
        }

        /// <summary>Returns the segments and how many lines fell outside the range and were not drawn.</summary>
        public (IReadOnlyList<ShapeSegment> Lines, int Outside) Build()
        {
            var segments = new List<ShapeSegment>();
            var outside = 0;
            var lines = _sheet.Shapes.Lines;
            // With no lines, returns early without touching the sheet's range edges.
            if (lines.Count == 0) return (segments, 0);

            var left = _sheet.ColumnStartEmu(_range.First.Column);
            var right = _sheet.ColumnStartEmu(_range.Last.Column + 1);
            var top = _sheet.RowStartEmu(_range.First.Row);
            var bottom = _sheet.RowStartEmu(_range.Last.Row + 1);

            foreach (var line in lines)
            {
                // Lines wholly outside the range are counted, not drawn.
                var outOfRange = Math.Max(line.X1, line.X2) < left - Epsilon ||
                                 Math.Min(line.X1, line.X2) > right + Epsilon ||
                                 Math.Max(line.Y1, line.Y2) < top - Epsilon ||
                                 Math.Min(line.Y1, line.Y2) > bottom + Epsilon;
                if (outOfRange) { outside++; continue; }

                var x1 = MapX(line.X1);
                var y1 = MapY(line.Y1);
                var x2 = MapX(line.X2);
                var y2 = MapY(line.Y2);
                // A line whose two ends map to the same point is skipped without counting it as
                // outside.
                if (Math.Abs(x2 - x1) < 1e-9 && Math.Abs(y2 - y1) < 1e-9) continue;

                segments.Add(new ShapeSegment(x1, y1, x2, y2, line.Weight, line.IsDashed));
            }
            return (segments, outside);
        }

        /// <summary>
        /// An x coordinate → its column's left boundary plus the same fraction across that
        /// column's own width.
        /// </summary>
        private double MapX(double emu)
        {
            double start = 0.0;
            int column = 1;
            var width = _sheet.ColumnEmu(column);
            // Walks columns from the first until the one holding the x, stopping at Excel's last
            // column, 16384.
            while (emu >= start + width && column < CellReference.MaxColumn)
            {
                start += width;
                column++;
                width = _sheet.ColumnEmu(column);
            }

            // A zero-width column maps the whole x to its left edge instead of dividing by zero.
            var fraction = width > 0 ? (emu - start) / width : 0.0;
            if (column >= _origin)
            {
                var left = _positions.LeftOf(column);
                return left + fraction * (_positions.RightOf(column) - left);
            }

            // Left of the origin column, measure back from it in Excel's own widths.
            var offset = -(1.0 - fraction) * _units.ColumnInches(column);
            for (int between = column + 1; between < _origin; between++)
                offset -= _units.ColumnInches(between);
            return offset;
        }

        private double MapY(double emu)
        {
            double start = 0.0;
            int row = 1;
            var height = _sheet.RowEmu(row);
            // Same walk over rows, capped at Excel's last row, 1048576.
            while (emu >= start + height && row < CellReference.MaxRow)
            {
                start += height;
                row++;
                height = _sheet.RowEmu(row);
            }

            var fraction = height > 0 ? (emu - start) / height : 0.0;
            if (_rows.TryGetValue(row, out var box)) return box.Top + fraction * box.Height;

            // Beyond either end of the collected rows, measure from the nearer end in
            // Excel's own row heights.
            if (row < _firstRow)
            {
                double above = _top - (1.0 - fraction) * _units.RowInches(row);
                for (int between = row + 1; between < _firstRow; between++)
                    above -= _units.RowInches(between);
                return above;
            }

            double beyond = _bottom;
            // Rows past the last collected one are added in Excel heights from the grid's bottom
            // edge.
            for (int between = Math.Max(_lastRow + 1, _firstRow); between < row; between++)
                beyond += _units.RowInches(between);
            return beyond + fraction * _units.RowInches(row);
        }
    }
}
