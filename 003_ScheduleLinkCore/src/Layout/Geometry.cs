using System.Collections.Generic;
using ScheduleLink.Core.Excel;

namespace ScheduleLink.Core.Layout;

/// <summary>
/// The merged grid in inches: <see cref="Rows"/> and <see cref="Columns"/> are its excel indices,
/// <see cref="X"/> and <see cref="Y"/> the edge offsets from the layout origin (top left), and
/// <see cref="Coverage"/> maps every visible cell to its span.
/// </summary>
internal sealed class GridGeometry
{
    public GridGeometry(IReadOnlyList<int> rows, IReadOnlyList<int> columns, double[] x, double[] y,
        GridSpan[,] coverage, IReadOnlyList<GridSpan> spans)
    {
        Rows = rows;
        Columns = columns;
        X = x;
        Y = y;
        Coverage = coverage;
        Spans = spans;
    }

    public IReadOnlyList<int> Rows { get; }
    public IReadOnlyList<int> Columns { get; }
    public double[] X { get; }
    public double[] Y { get; }
    /// <summary>
    /// Coverage holds the same span object in every cell a merge covers; it is empty when the grid
    /// has no visible cells.
    /// </summary>
    public GridSpan[,] Coverage { get; }
    public IReadOnlyList<GridSpan> Spans { get; }
    public double Right => X[X.Length - 1];
    public double Top => Y[0];
    public double Bottom => Y[Y.Length - 1];
}

/// <summary>
/// FirstRow through LastColumn are indices into the visible rows and columns, while Source and
/// Anchor are sheet positions.
/// </summary>
internal sealed class GridSpan
{
    public GridSpan(int firstRow, int firstColumn, int lastRow, int lastColumn, CellRange source,
        CellReference anchor, string text, CellStyle style, bool isTitle, bool isExcelMerge)
    {
        FirstRow = firstRow;
        FirstColumn = firstColumn;
        LastRow = lastRow;
        LastColumn = lastColumn;
        Source = source;
        Anchor = anchor;
        Text = text;
        Style = style;
        IsTitle = isTitle;
        IsExcelMerge = isExcelMerge;
    }

    public int FirstRow { get; }
    public int FirstColumn { get; }
    public int LastRow { get; }
    public int LastColumn { get; }
    public CellRange Source { get; }
    public CellReference Anchor { get; }
    public string Text { get; }
    public CellStyle Style { get; }
    public bool IsTitle { get; }
    public bool IsExcelMerge { get; }
}
