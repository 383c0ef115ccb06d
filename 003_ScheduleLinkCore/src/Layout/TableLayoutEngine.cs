using System;
using System.Collections.Generic;
using System.Linq;
using ScheduleLink.Core.Excel;

namespace ScheduleLink.Core.Layout
{
    /// <summary>
    /// Turns a worksheet into a compact, backend-independent schedule table.
    ///
    /// The table is built from the printable Excel extent: columns and rows that carry
    /// sizing, print or drawing information. Ordinary empty cells hold no data and are
    /// not given a slot, so a detached title, note, table or picture never leaves a
    /// broad empty band in the image. Columns inside the table extent that Excel has not
    /// sized still get a normal default width, because collapsing them would distort real
    /// schedules such as equipment tags at Column B. Cells joined by a merge become one
    /// wider slot whose text is centred, as Excel draws it.
    /// </summary>
    public sealed class TableLayoutEngine
    {
        private readonly ITextMeasurer _measurer;
        private readonly LayoutOptions _options;

        /// <summary>The supplied measurer, or an Arial Narrow measurer sized by <paramref name="options"/> when null.</summary>
        public TableLayoutEngine(ITextMeasurer measurer = null, LayoutOptions options = null)
        {
            _options = options ?? new LayoutOptions();
            // Options are validated once here, so a bad setting fails at construction rather than
            // during a layout.
            _options.Validate();
            _measurer = measurer ?? new ArialNarrowTextMeasurer(_options.WidthFactor);
        }

        /// <summary>Analyses <paramref name="sheet"/> into a backend-independent layout.</summary>
        public TableLayout Layout(Worksheet sheet)
        {
            return LayoutDetailed(sheet).Layout;
        }

        /// <summary>Full result, including the geometries, used by the splitter and previews.</summary>
        internal Detail LayoutDetailed(Worksheet sheet)
        {
            if (sheet == null) throw new ArgumentNullException(nameof(sheet));

            var drawRange = sheet.DrawRange;
            if (drawRange == null)
            {
                // With nothing printable, the result is an empty layout, and the grid, regions and
                // units are all null.
                return new Detail(Empty(sheet), null, null, null);
            }

            // Classification is scoped to the printable extent, so the scan depends on the
            // drawn content rather than on how far the sheet extends.
            var regions = SheetRegions.Analyze(sheet, drawRange.Value);
            var units = new ExcelUnits(sheet, _options);
            var origin = OriginColumn(regions);

            GridGeometry grid = null;
            IReadOnlyList<LayoutCell> cells = Array.Empty<LayoutCell>();
            IReadOnlyList<BorderSegment> borders = Array.Empty<BorderSegment>();
            IReadOnlyList<DiagonalSegment> diagonals = Array.Empty<DiagonalSegment>();

            if (regions.Grid.HasValue)
            {
                // The grid's left edge is measured from the origin column without grid geometry,
                // since the grid does not exist yet.
                var originX = new ColumnPositions(origin, units, null)
                    .LeftOf(regions.Grid.Value.First.Column);
                (grid, cells) = new GridBuilder(sheet, _options, units, _measurer)
                    .Build(regions, regions.Grid.Value, originX);
                borders = new BorderBuilder(sheet, grid).Build();
                diagonals = DiagonalBuilder.Build(grid);
            }

            // A second set of positions is built once the grid exists, so notes and shapes line up
            // with the grid's own column widths.
            var positions = new ColumnPositions(origin, units, grid);
            var notes = BuildNotes(sheet, regions, positions, grid);
            var (shapes, unsupported) = new ShapeBuilder(
                sheet, units, positions, grid, drawRange.Value, origin).Build();

            // The extent is the farthest right and bottom edge reached by the grid, any note block
            // or any shape line, measured from the origin; with nothing placed it stays zero.
            var width = Math.Max(grid?.Right ?? 0.0,
                notes.Select(n => n.Bounds.Right).DefaultIfEmpty(0.0).Max());
            var height = Math.Max(grid?.Bottom ?? 0.0,
                notes.Select(n => n.Bounds.Bottom).DefaultIfEmpty(0.0).Max());
            // Shape lines may run in either direction, so the larger of the two end coordinates is
            // taken on each axis.
            width = Math.Max(width, shapes.Select(l => Math.Max(l.X1, l.X2)).DefaultIfEmpty(0.0).Max());
            height = Math.Max(height, shapes.Select(l => Math.Max(l.Y1, l.Y2)).DefaultIfEmpty(0.0).Max());

            // Only the first title cell with text is used; its lines are joined with single
            // spaces, and the title stays null when no such cell exists.
            var title = cells.Where(c => c.IsTitle && c.Text.Count > 0)
                             .Select(c => string.Join(" ", c.Text.Select(t => t.Text)))
                             .FirstOrDefault();

            var layout = new TableLayout(
                sheet.Name, title, width, height, cells, borders, notes,
                diagonals, shapes, sheet.Shapes.Unsupported, unsupported);

            return new Detail(layout, grid, regions, units);
        }

        /// <summary>Places every isolated note block below the grid or beside it.</summary>
        private List<NoteBlock> BuildNotes(Worksheet sheet, SheetRegions regions,
            ColumnPositions positions, GridGeometry grid)
        {
            var builder = new NotesBuilder(sheet, _options, _measurer, positions);
            var lastColumn = regions.Range.Last.Column;
            // Notes below start one notes gap under the grid, or at the top when there is no grid.
            var belowTop = grid == null
                ? 0.0
                : grid.Bottom + _options.NotesGap;
            // Notes below are handed the right edge of the grid or of the last extent column,
            // whichever is wider.
            var belowLeft = Math.Max(grid?.Right ?? 0.0, positions.RightOf(lastColumn));

            var notes = builder.Build(regions.NotesBelow, NotePlacement.Below, belowLeft, _ => belowTop).ToList();

            // Notes beside are placed only when a grid exists, since their vertical position is
            // taken from grid rows.
            if (grid != null && regions.NotesBeside.Count > 0)
            {
                // Side notes start to the right of both the extent and the rightmost side-note
                // column, so they never overlap either.
                var left = positions.RightOf(Math.Max(lastColumn,
                    regions.NotesBeside.Max(c => c.Reference.Column)));
                notes.AddRange(builder.Build(regions.NotesBeside, NotePlacement.Beside, left,
                    row =>
                    {
                        // A side note aligns with the first grid row at or below its own row; past
                        // the last grid row it falls back to the grid top.
                        for (var r = 0; r < grid.Rows.Count; r++)
                            if (grid.Rows[r] >= row) return grid.Y[r];
                        return grid.Top;
                    }));
            }

            return notes;
        }

        /// <summary>
        /// The extent column the layout starts from. Data and isolated notes are all laid
        /// from the table's own columns, so empty extent columns to their left never add a
        /// leading band of empty width.
        /// </summary>
        private static int OriginColumn(SheetRegions regions)
        {
            // The origin is the leftmost column holding the grid or any note, and it falls back to
            // the extent's first column only when neither exists.
            var columns = regions.NotesBelow.Select(c => c.Reference.Column)
                .Concat(regions.NotesBeside.Select(c => c.Reference.Column)).ToList();
            if (regions.Grid.HasValue) columns.Add(regions.Grid.Value.First.Column);
            if (columns.Count > 0) return columns.Min();
            return regions.Range.First.Column;
        }

        private static TableLayout Empty(Worksheet sheet)
        {
            // The empty layout passes null for diagonals and shapes, unlike the empty arrays in
            // the full path.
            return new TableLayout(sheet.Name, null, 0, 0,
                Array.Empty<LayoutCell>(), Array.Empty<BorderSegment>(),
                Array.Empty<NoteBlock>(), null, null, sheet.Shapes.Unsupported, 0);
        }

        /// <summary>The layout together with the geometries it was built from.</summary>
        internal sealed class Detail
        {
            public Detail(TableLayout layout, GridGeometry grid, SheetRegions regions, ExcelUnits units)
            {
                Layout = layout;
                Grid = grid;
                Regions = regions;
                Units = units;
            }

            public TableLayout Layout { get; }
            public GridGeometry Grid { get; }
            public SheetRegions Regions { get; }
            public ExcelUnits Units { get; }
        }
    }
}
