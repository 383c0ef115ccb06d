using System;
using System.Collections.Generic;
using ScheduleLink.Core.Excel;

namespace ScheduleLink.Core.Layout;

/// <summary>An axis-aligned rectangle in inches, Y growing downward from the layout's top-left corner.</summary>
public readonly struct LayoutRect
{
    public LayoutRect(double x, double y, double width, double height)
    {
        X = x;
        Y = y;
        Width = width;
        Height = height;
    }

    public double X { get; }
    public double Y { get; }
    public double Width { get; }
    public double Height { get; }
    public double Right => X + Width;
    public double Bottom => Y + Height;

    public override string ToString() => $"({X:0.###}, {Y:0.###}, {Width:0.###} x {Height:0.###})";
}

/// <summary>One rendered text line: anchored at its horizontal alignment, baselined where the lines sit.</summary>
public sealed class TextRun
{
    internal TextRun(string text, double x, double baselineY, double height, TextAnchor anchor,
        UnderlineStyle underline, bool bold, bool italic, CellReference source, double rotation = 0,
        TextAnchor? cellAlignment = null)
    {
        Rotation = rotation;
        // With no separate alignment given, the cell's alignment is the line's own anchor.
        CellAlignment = cellAlignment ?? anchor;
        Text = text;
        X = x;
        BaselineY = baselineY;
        Height = height;
        Anchor = anchor;
        Underline = underline;
        Bold = bold;
        Italic = italic;
        Source = source;
    }

    public string Text { get; }
    public double X { get; }
    public double BaselineY { get; }
    public double Height { get; }
    public TextAnchor Anchor { get; }
    public UnderlineStyle Underline { get; }
    public bool Bold { get; }
    public bool Italic { get; }
    public CellReference Source { get; }

    /// <summary>Degrees rotated upward; 0 for ordinary horizontal text.</summary>
    public double Rotation { get; }

    /// <summary>The cell's horizontal alignment; the same as <see cref="Anchor"/> unless given separately.</summary>
    public TextAnchor CellAlignment { get; }

    /// <summary>
    /// Angles under one degree count as horizontal, so a tiny stored rotation is drawn level.
    /// </summary>
    public bool IsRotated => Math.Abs(Rotation) >= 1;
}

/// <summary>One grid cell: its <see cref="Bounds"/> are the area it covers, its <see cref="Text"/> the lines placed in it.</summary>
public sealed class LayoutCell
{
    internal LayoutCell(CellRange source, LayoutRect bounds, bool isTitle, IReadOnlyList<TextRun> text,
        double minimumWidth = 0)
    {
        MinimumWidth = minimumWidth;
        Source = source;
        Bounds = bounds;
        IsTitle = isTitle;
        Text = text;
    }

    public CellRange Source { get; }
    public LayoutRect Bounds { get; }
    public bool IsTitle { get; }
    public IReadOnlyList<TextRun> Text { get; }

    /// <summary>
    /// The narrowest this cell's column span may be, or 0 when nothing requires one; set for cells
    /// split by a diagonal border.
    /// </summary>
    public double MinimumWidth { get; }
}

/// <summary>A stroked border edge in inches; horizontal when <c>Y1 == Y2</c>.</summary>
public sealed class BorderSegment
{
    internal BorderSegment(double x1, double y1, double x2, double y2, BorderWeight weight)
    {
        X1 = x1;
        Y1 = y1;
        X2 = x2;
        Y2 = y2;
        Weight = weight;
    }

    public double X1 { get; }
    public double Y1 { get; }
    public double X2 { get; }
    public double Y2 { get; }
    public BorderWeight Weight { get; }
    /// <summary>
    /// Exact equality holds here because a horizontal edge gets the same Y for both ends.
    /// </summary>
    public bool IsHorizontal => Y1 == Y2;
}

/// <summary>A diagonal border line across a cell or merged range.</summary>
public sealed class DiagonalSegment
{
    internal DiagonalSegment(CellRange source, DiagonalDirection direction, LayoutRect bounds, BorderWeight weight)
    {
        Source = source;
        Direction = direction;
        Bounds = bounds;
        Weight = weight;
    }

    public CellRange Source { get; }

    /// <summary>Which way the line slopes.</summary>
    public DiagonalDirection Direction { get; }

    public LayoutRect Bounds { get; }
    public BorderWeight Weight { get; }

    /// <summary>The line runs from the left edge of <see cref="Bounds"/> to its right edge.</summary>
    public double X1 => Bounds.X;
    /// <summary>
    /// Every direction except Down rises from the bottom-left corner to the top-right corner, since
    /// Y grows downward.
    /// </summary>
    public double Y1 => Direction != DiagonalDirection.Down ? Bounds.Bottom : Bounds.Y;
    public double X2 => Bounds.Right;
    public double Y2 => Direction != DiagonalDirection.Down ? Bounds.Y : Bounds.Bottom;
}

/// <summary>A free-standing line in inches, optionally dashed.</summary>
public sealed class ShapeSegment
{
    internal ShapeSegment(double x1, double y1, double x2, double y2, BorderWeight weight, bool dashed)
    {
        X1 = x1;
        Y1 = y1;
        X2 = x2;
        Y2 = y2;
        Weight = weight;
        IsDashed = dashed;
    }

    public double X1 { get; }
    public double Y1 { get; }
    public double X2 { get; }
    public double Y2 { get; }
    public BorderWeight Weight { get; }
    public bool IsDashed { get; }
    public double Length => Math.Sqrt((X2 - X1) * (X2 - X1) + (Y2 - Y1) * (Y2 - Y1));
}
