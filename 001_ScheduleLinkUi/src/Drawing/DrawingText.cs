using ScheduleLink.Core.Excel;
using ScheduleLink.Core.Layout;

namespace ScheduleLink.Ui.Drawing;

/// <summary>A piece of text ready to draw, with everything needed to hit-test and edit it.</summary>
public sealed class PlannedText
{
    public PlannedText(string text, double x, double baselineY, double height, TextAnchor anchor,
        bool bold, bool italic, UnderlineStyle underline, bool isTitle, CellReference source,
        int noteBlock = -1, double rotation = 0)
    {
        Rotation = rotation;
        NoteBlock = noteBlock;
        Text = text;
        X = x;
        BaselineY = baselineY;
        Height = height;
        Anchor = anchor;
        Bold = bold;
        Italic = italic;
        Underline = underline;
        IsTitle = isTitle;
        Source = source;
    }

    public string Text { get; }
    public double X { get; }

    /// <summary>Top-down y, the same frame the layout uses.</summary>
    public double BaselineY { get; }
    public double Height { get; }
    public TextAnchor Anchor { get; }
    public bool Bold { get; }
    public bool Italic { get; }
    public UnderlineStyle Underline { get; }
    public bool IsTitle { get; }

    /// <summary>The worksheet cell this text came from (the title's anchor cell for the title text).</summary>
    public CellReference Source { get; }

    /// <summary>
    /// The label's own rotation, in degrees counter-clockwise: 90 for text that runs up the page.
    /// Zero for an upright label.
    /// </summary>
    public double Rotation { get; }

    /// <summary>True when the label is drawn sideways.</summary>
    public bool IsRotated => Math.Abs(Rotation) >= 1;

    public int NoteBlock { get; }
    /// <summary>
    /// -1, the default, marks text outside any notes block; block indexes start at zero.
    /// </summary>
    public bool IsInNoteBlock => NoteBlock >= 0;
}

/// <summary>A straight line ready to draw.</summary>
public sealed class PlannedLine
{
    public PlannedLine(double x1, double y1, double x2, double y2, int weight, LineRole role = LineRole.Grid,
        string style = null)
    {
        // A missing style is stored as empty, so callers can compare it without a null check.
        Style = style ?? string.Empty;
        Role = role;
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
    public int Weight { get; }

    /// <summary>
    /// How the line was drawn in the workbook (OOXML <c>ST_BorderStyle</c>: "hair",
    /// "thin", "medium", "thick", "dashed", "dotted", "double", …). Empty when no style was given.
    /// </summary>
    public string Style { get; }
    public LineRole Role { get; }

    /// <summary>
    /// The straight distance between the two ends; (0,0) to (3,4) has length 5.
    /// </summary>
    public double Length => Math.Sqrt((X2 - X1) * (X2 - X1) + (Y2 - Y1) * (Y2 - Y1));
}

/// <summary>A column's horizontal extent within a page, for the "Column n" finder.</summary>
public sealed class PlannedColumn
{
    public PlannedColumn(int column, double left, double right, double top, double bottom)
    {
        Column = column;
        Left = left;
        Right = right;
        Top = top;
        Bottom = bottom;
    }

    public int Column { get; }
    public double Left { get; }
    public double Right { get; }
    public double Top { get; }
    public double Bottom { get; }
    /// <summary>
    /// Negative if Right is left of Left; the constructor does not check the order.
    /// </summary>
    public double Width => Right - Left;
}
