using System.Globalization;
using System.Windows;
using System.Windows.Media;

namespace ScheduleLink.Ui.Windows;

/// <summary>
/// Each row is one part of the mark in the format below, drawn in order, so later parts paint over
/// earlier ones.
/// </summary>
internal static class ProductArt
{
    // A part is "fill|stroke|weight|caps+joins|geometry". In the caps+joins code, r means round;
    // any other letter means flat caps or mitred joins.
    internal const string Name = "Schedule Link";

    internal static readonly string[] Tile =
    [
        "#0F2A2E||0|bm|M56 0 H200 A56 56 0 0 1 256 56 V200 A56 56 0 0 1 200 256 H56 A56 56 0 0 1 0 200 V56 A56 56 0 0 1 56 0 Z",
        "|#E6F4EE|16|rr|M58 48 H166 A18 18 0 0 1 184 66 V150 A18 18 0 0 1 166 168 H58 A18 18 0 0 1 40 150 V66 A18 18 0 0 1 58 48 Z",
        "#E6F4EE||0|bm|M40 66 A18 18 0 0 1 58 48 H166 A18 18 0 0 1 184 66 V88 H40 Z",
        "|#E6F4EE|10|rr|M48 128 H176 M112 88 V160",
        "|#0F2A2E|36|rr|M143.816 196.142 L163.615 176.343 A17 17 -45 0 1 187.657 176.343 L187.657 176.343 A17 17 -45 0 1 187.657 200.385 L167.858 220.184 A17 17 -45 0 1 143.816 220.184 L143.816 220.184 A17 17 -45 0 1 143.816 196.142 Z",
        "|#0F2A2E|36|rr|M176.343 163.615 L196.142 143.816 A17 17 -45 0 1 220.184 143.816 L220.184 143.816 A17 17 -45 0 1 220.184 167.858 L200.385 187.657 A17 17 -45 0 1 176.343 187.657 L176.343 187.657 A17 17 -45 0 1 176.343 163.615 Z",
        "|#5FD3B3|16|rr|M143.816 196.142 L163.615 176.343 A17 17 -45 0 1 187.657 176.343 L187.657 176.343 A17 17 -45 0 1 187.657 200.385 L167.858 220.184 A17 17 -45 0 1 143.816 220.184 L143.816 220.184 A17 17 -45 0 1 143.816 196.142 Z",
        "|#5FD3B3|16|rr|M176.343 163.615 L196.142 143.816 A17 17 -45 0 1 220.184 143.816 L220.184 143.816 A17 17 -45 0 1 220.184 167.858 L200.385 187.657 A17 17 -45 0 1 176.343 187.657 L176.343 187.657 A17 17 -45 0 1 176.343 163.615 Z"
    ];

    // Same glyph seated on its dark ground with a lighter ring, for the dark theme where the
    // ground alone would sink into the dark surroundings.
    internal static readonly string[] TileOnDark =
    [
        "#0F2A2E||0|bm|M56 0 H200 A56 56 0 0 1 256 56 V200 A56 56 0 0 1 200 256 H56 A56 56 0 0 1 0 200 V56 A56 56 0 0 1 56 0 Z",
        "|#28545B|8|bm|M56 4 H200 A52 52 0 0 1 252 56 V200 A52 52 0 0 1 200 252 H56 A52 52 0 0 1 4 200 V56 A52 52 0 0 1 56 4 Z",
        "|#E6F4EE|16|rr|M58 48 H166 A18 18 0 0 1 184 66 V150 A18 18 0 0 1 166 168 H58 A18 18 0 0 1 40 150 V66 A18 18 0 0 1 58 48 Z",
        "#E6F4EE||0|bm|M40 66 A18 18 0 0 1 58 48 H166 A18 18 0 0 1 184 66 V88 H40 Z",
        "|#E6F4EE|10|rr|M48 128 H176 M112 88 V160",
        "|#0F2A2E|36|rr|M143.816 196.142 L163.615 176.343 A17 17 -45 0 1 187.657 176.343 L187.657 176.343 A17 17 -45 0 1 187.657 200.385 L167.858 220.184 A17 17 -45 0 1 143.816 220.184 L143.816 220.184 A17 17 -45 0 1 143.816 196.142 Z",
        "|#0F2A2E|36|rr|M176.343 163.615 L196.142 143.816 A17 17 -45 0 1 220.184 143.816 L220.184 143.816 A17 17 -45 0 1 220.184 167.858 L200.385 187.657 A17 17 -45 0 1 176.343 187.657 L176.343 187.657 A17 17 -45 0 1 176.343 163.615 Z",
        "|#5FD3B3|16|rr|M143.816 196.142 L163.615 176.343 A17 17 -45 0 1 187.657 176.343 L187.657 176.343 A17 17 -45 0 1 187.657 200.385 L167.858 220.184 A17 17 -45 0 1 143.816 220.184 L143.816 220.184 A17 17 -45 0 1 143.816 196.142 Z",
        "|#5FD3B3|16|rr|M176.343 163.615 L196.142 143.816 A17 17 -45 0 1 220.184 143.816 L220.184 143.816 A17 17 -45 0 1 220.184 167.858 L200.385 187.657 A17 17 -45 0 1 176.343 187.657 L176.343 187.657 A17 17 -45 0 1 176.343 163.615 Z"
    ];

    // Simplified to survive 16px.
    internal static readonly string[] Glyph =
    [
        "#0F2A2E||0|bm|M3.5 0 H12.5 A3.5 3.5 0 0 1 16 3.5 V12.5 A3.5 3.5 0 0 1 12.5 16 H3.5 A3.5 3.5 0 0 1 0 12.5 V3.5 A3.5 3.5 0 0 1 3.5 0 Z",
        "|#E6F4EE|1|bm|M4 3.5 H10 A1.5 1.5 0 0 1 11.5 5 V10 A1.5 1.5 0 0 1 10 11.5 H4 A1.5 1.5 0 0 1 2.5 10 V5 A1.5 1.5 0 0 1 4 3.5 Z",
        "#E6F4EE||0|bm|M3 4 H11 V6 H3 Z",
        "#000000|#E6F4EE|1|bm|M7.5 6 V11 M3 8.5 H11",
        "#000000|#0F2A2E|4|rm|M10 13.5 L13.5 10",
        "#000000|#5FD3B3|2|rm|M10 13.5 L13.5 10"
    ];
}

/// <summary>
/// The product's mark, generated in code rather than shipped as binary art: a full tile, a
/// variant of it for dark themes, and a coarser glyph for 16px.
/// </summary>
public static class ProductIcon
{
    /// <summary>The rounded tile at its biggest size, what a ribbon Large button or an About/empty-state mark wants. On-dark variant when asked for, so the ground has somewhere to sit.</summary>
    public static ImageSource Tile(bool onDark) => Image(Parts(onDark ? ProductArt.TileOnDark : ProductArt.Tile, 256));

    /// <summary>The tile for the current theme: the on-dark variant in dark mode, unless high contrast is on.</summary>
    public static ImageSource Tile()
    {
        // High contrast always gets the plain tile, even in dark mode.
        bool onDark = Theme.Mode == ThemeMode.Dark && !Theme.HighContrast;
        return Tile(onDark);
    }

    /// <summary>The small mark without the ground, at 16px.</summary>
    public static ImageSource Glyph() => Image(Parts(ProductArt.Glyph, 16));

    /// <summary>A drawing scaled from the canvas it is drawn on to an arbitrary render size, so a call site can ask for 32px and get a correctly-proportioned 32px mark.</summary>
    public static System.Windows.Media.Drawing Scaled(bool small, bool onDark, double box)
    {
        // Tile coordinates are on a 256 canvas and the glyph's on 16. Asking for 32 scales a tile
        // by 0.125 and a glyph by 2.
        double native = small ? 16 : 256;
        var group = new DrawingGroup
        {
            Transform = new ScaleTransform(box / native, box / native)
        };
        group.Children.Add(Parts(small ? ProductArt.Glyph : onDark ? ProductArt.TileOnDark : ProductArt.Tile, native));
        // Frozen so it can be shared and used from other threads without being copied.
        group.Freeze();
        return group;
    }

    private static ImageSource Image(System.Windows.Media.Drawing drawing)
    {
        var image = new DrawingImage(drawing);
        image.Freeze();
        return image;
    }

    private static DrawingGroup Parts(string[] parts, double size)
    {
        var group = new DrawingGroup();
        using (DrawingContext dc = group.Open())
        {
            // A transparent square the full size of the canvas sets the drawing's bounds, so
            // scaling always starts at the canvas origin and not the edge of the art.
            dc.DrawRectangle(System.Windows.Media.Brushes.Transparent, null, new Rect(0, 0, size, size));
            foreach (string part in parts)
            {
                // Splitting into at most 5 fields keeps the whole geometry in the last field, even
                // if it holds a bar.
                string[] field = part.Split('|', 5);
                // An empty fill field means no fill, and an empty stroke field means no pen, so a
                // part can be fill only, outline only or both.
                System.Windows.Media.Brush fill = field[0].Length > 0
                    ? Theme.Frozen((Color)System.Windows.Media.ColorConverter.ConvertFromString(field[0]))
                    : null;
                System.Windows.Media.Pen pen = null;
                if (field[1].Length > 0)
                {
                    // The first letter picks the caps and the second the joins; the code field has
                    // to hold two letters whenever a stroke is given.
                    char mode = field[3][0];
                    PenLineCap cap = mode == 'r' ? PenLineCap.Round : PenLineCap.Flat;
                    pen = new System.Windows.Media.Pen(Theme.Frozen((Color)System.Windows.Media.ColorConverter.ConvertFromString(field[1])),
                        double.Parse(field[2], CultureInfo.InvariantCulture))
                    {
                        StartLineCap = cap,
                        EndLineCap = cap,
                        LineJoin = field[3][1] == 'r' ? PenLineJoin.Round : PenLineJoin.Miter,
                        MiterLimit = 4
                    };
                    // Frozen so the brush and pen can be shared with the frozen drawing.
                    pen.Freeze();
                }
                dc.DrawGeometry(fill, pen, Geometry.Parse(field[4]));
            }
        }
        group.Freeze();
        return group;
    }
}
