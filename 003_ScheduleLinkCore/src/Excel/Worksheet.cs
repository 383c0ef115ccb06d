using System;
using System.Collections.Generic;
using System.Linq;
using ScheduleLink.Core.Layout;

namespace ScheduleLink.Core.Excel
{
    /// <summary>
    /// A snapshot of one sheet. Only Shapes and ColumnPixels can change after construction. Rows
    /// and columns are 1-based, and positions are in EMU.
    /// </summary>
    public sealed class Worksheet
    {
        private readonly IReadOnlyDictionary<CellReference, Cell> _cells;
        private readonly IReadOnlyDictionary<int, RowInfo> _rows;
        private readonly IReadOnlyList<ColumnInfo> _columns;

        /// <summary>Pixels → EMU at 96 DPI, Excel's pixel reference for column widths.</summary>
        internal const double EmuPerPixel = 9525;

        /// <summary>Points → EMU.</summary>
        internal const double EmuPerPoint = 12700;

        public SheetShapes Shapes { get; internal set; } = SheetShapes.None;

        /// <summary>
        /// UsedRange is computed once here, so cells and merges must be complete when the sheet is
        /// built.
        /// </summary>
        internal Worksheet(
            string name,
            string partName,
            bool date1904,
            CellStyle defaultStyle,
            IReadOnlyDictionary<CellReference, Cell> cells,
            IReadOnlyList<CellRange> mergedRanges,
            IReadOnlyDictionary<int, RowInfo> rows,
            IReadOnlyList<ColumnInfo> columns,
            double? defaultColumnWidth,
            double baseColumnWidth,
            double defaultRowHeightPoints,
            CellRange? printArea)
        {
            Name = name;
            PartName = partName;
            Date1904 = date1904;
            DefaultStyle = defaultStyle;
            _cells = cells;
            MergedRanges = mergedRanges;
            _rows = rows;
            _columns = columns;
            DefaultColumnWidth = defaultColumnWidth;
            BaseColumnWidth = baseColumnWidth;
            DefaultRowHeightPoints = defaultRowHeightPoints;
            PrintArea = printArea;
            UsedRange = ComputeUsedRange();
        }

        public string Name { get; }
        public string PartName { get; }
        public bool Date1904 { get; }
        public CellStyle DefaultStyle { get; }

        /// <summary>The sheet's cells, ordered by reference.</summary>
        public IEnumerable<Cell> Cells => _cells.Values.OrderBy(c => c.Reference);

        public IReadOnlyList<CellRange> MergedRanges { get; }

        public double? DefaultColumnWidth { get; }
        public double BaseColumnWidth { get; }
        public double DefaultRowHeightPoints { get; }

        /// <summary>
        /// The workbook's print area for this sheet, when the file defines one.
        /// </summary>
        public CellRange? PrintArea { get; }

        /// <summary>
        /// Fitted column widths in pixels, keyed by column; when set, a column found here
        /// takes this width instead of its stored one.
        /// </summary>
        internal IReadOnlyDictionary<int, double> ColumnPixels { get; set; }

        /// <summary>The width of a column in EMU — its fitted or stored width in pixels, or the sheet default.</summary>
        public double ColumnEmu(int column)
        {
            // Hidden columns take zero width, so they also add nothing to later offsets.
            if (IsColumnHidden(column)) return 0;
            // A fitted width overrides the stored width but not hiding. For example, 64 px × 9525
            // = 609,600 EMU.
            if (ColumnPixels != null && ColumnPixels.TryGetValue(column, out var fitted))
                return fitted * EmuPerPixel;
            var width = ColumnWidth(column);
            // A stored width is converted to pixels first. A null width uses the default derived
            // from BaseColumnWidth.
            return (width.HasValue ? ExcelUnits.StoredWidthToPixels(width.Value) : ExcelUnits.DefaultWidthPixels(BaseColumnWidth)) * EmuPerPixel;
        }

        /// <summary>The height of a row in EMU — its stored height, or the sheet default.</summary>
        public double RowEmu(int row) => IsRowHidden(row) ? 0 : RowHeightPoints(row) * EmuPerPoint;

        /// <summary>The offset from the sheet's origin to a column's left edge, in EMU.</summary>
        public double ColumnStartEmu(int column)
        {
            double offset = 0;
            // Each call sums every column to the left. Column 3 starts at ColumnEmu(1) +
            // ColumnEmu(2).
            for (var c = 1; c < column; c++) offset += ColumnEmu(c);
            return offset;
        }

        /// <summary>The offset from the sheet's origin to a row's top edge, in EMU.</summary>
        public double RowStartEmu(int row)
        {
            double offset = 0;
            // Hidden rows add nothing to the offset.
            for (var r = 1; r < row; r++) offset += RowEmu(r);
            return offset;
        }

        public CellRange? UsedRange { get; }

        /// <summary>
        /// The area that is actually rendered: the print area when one is set, otherwise the
        /// used range.  A print area may run to an entire column or row, and the part below or
        /// beside the content is blank whitespace, so whole-column/row areas resolve to the
        /// intersection with the used range.  Any other print area is honoured as-is.
        /// </summary>
        public CellRange? DrawRange
        {
            get
            {
                // With no print area this returns the used range, which is null on an empty sheet.
                if (!PrintArea.HasValue) return UsedRange;
                var area = PrintArea.Value;
                // When there is no used range, a whole-column or whole-row area is returned as it
                // stands.
                if ((area.IsWholeColumns || area.IsWholeRows) && UsedRange.HasValue)
                    return area.Intersect(UsedRange.Value);
                return area;
            }
        }

        public Cell GetCell(int row, int column) =>
            _cells.TryGetValue(new CellReference(row, column), out var cell) ? cell : null;

        /// <summary>
        /// A coordinate with no stored cell takes the sheet's default style.
        /// </summary>
        public CellStyle StyleAt(int row, int column) => GetCell(row, column)?.Style ?? DefaultStyle;

        /// <summary>The merged range containing a coordinate, if the coordinate is covered by one.</summary>
        public CellRange? MergeAt(int row, int column)
        {
            // The first containing range in list order wins.
            foreach (var range in MergedRanges)
                if (range.Contains(row, column)) return range;
            return null;
        }

        public bool IsRowHidden(int row) => _rows.TryGetValue(row, out var info) && info.Hidden;

        public bool IsColumnHidden(int column) =>
            ColumnAt(column)?.Hidden == true;

        /// <summary>
        /// A row without an explicit height uses the default. For example, 15 pt × 12700 = 190,500
        /// EMU.
        /// </summary>
        public double RowHeightPoints(int row) =>
            _rows.TryGetValue(row, out var info) && info.HeightPoints.HasValue
                ? info.HeightPoints.Value
                : DefaultRowHeightPoints;

        /// <summary>
        /// The width of a column in Excel's character-count units, or null when the sheet
        /// never set one and the default width applies.
        /// </summary>
        public double? ColumnWidth(int column)
        {
            var width = ColumnAt(column)?.Width;
            // A column entry with no width falls back to DefaultColumnWidth, which may itself be
            // null.
            return width ?? DefaultColumnWidth;
        }

        private ColumnInfo ColumnAt(int column)
        {
            // Entries are checked in order, and the first whose Min..Max covers the column wins.
            foreach (var info in _columns)
                if (column >= info.Min && column <= info.Max) return info;
            return null;
        }

        private CellRange? ComputeUsedRange()
        {
            CellRange? result = null;
            foreach (var cell in _cells.Values)
            {
                // Blank cells without borders do not widen the used range. Bordered empty cells
                // do, so their rules stay drawn.
                if (cell.DisplayText.Length == 0 && !cell.Style.Borders.Any) continue;
                var point = new CellRange(cell.Reference, cell.Reference);
                result = result.HasValue ? result.Value.Union(point) : point;
            }
            // Merged ranges count in full, even when only one cell of the merge has text.
            foreach (var range in MergedRanges)
                result = result.HasValue ? result.Value.Union(range) : range;
            return result;
        }
    }
}
