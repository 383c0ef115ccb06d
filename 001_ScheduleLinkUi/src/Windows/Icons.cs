using System.Globalization;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Color = System.Windows.Media.Color;

namespace ScheduleLink.Ui.Windows;

/// <summary>
/// The command icons, drawn from the path tables in <see cref="IconArt"/> the way
/// <see cref="ProductIcon"/> draws the product's mark.
/// </summary>
public static class Icons
{
    // Every icon is drawn on a 32-unit canvas.
    private const double Canvas = 32;

    /// <summary>The full drawing, for a window's icon or header; it scales without losing detail.</summary>
    public static ImageSource Vector(IconKind kind, IconTone tone)
    {
        var image = new DrawingImage(Draw(kind, false, tone, Canvas));
        image.Freeze();
        return image;
    }

    /// <summary>
    /// The icon at a ribbon size in pixels; 16 pixels and smaller take the simpler small drawing.
    /// </summary>
    public static BitmapSource Bitmap(IconKind kind, int pixels, IconTone tone)
    {
        var visual = new DrawingVisual();
        using (DrawingContext dc = visual.RenderOpen())
        {
            dc.PushTransform(new ScaleTransform(pixels / Canvas, pixels / Canvas));
            dc.DrawDrawing(Draw(kind, pixels <= 16, tone, Canvas));
            dc.Pop();
        }
        var bitmap = new RenderTargetBitmap(pixels, pixels, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        bitmap.Freeze();
        return bitmap;
    }

    private static System.Windows.Media.Drawing Draw(IconKind kind, bool small, IconTone tone, double size)
    {
        var group = new DrawingGroup();
        using (DrawingContext dc = group.Open())
        {
            // The full canvas as a transparent square, so the drawing always scales from its origin.
            dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, size, size));
            foreach (string part in IconArt.Parts(kind, small))
            {
                // "role|weight|path": weight 0 fills the path, any other weight strokes it.
                string[] field = part.Split(new[] { '|' }, 3);
                Brush brush = Role(field[0], tone);
                double weight = double.Parse(field[1], CultureInfo.InvariantCulture);
                Pen? pen = null;
                if (weight > 0)
                {
                    pen = new Pen(brush, weight)
                    {
                        StartLineCap = PenLineCap.Round,
                        EndLineCap = PenLineCap.Round,
                        LineJoin = PenLineJoin.Round
                    };
                    pen.Freeze();
                }
                dc.DrawGeometry(weight > 0 ? null : brush, pen, Geometry.Parse(field[2]));
            }
        }
        group.Freeze();
        return group;
    }

    // The role letters of IconArt: p page, b header, i ink, k halo, a accent. The halo is the
    // ground the icon stands on, so it parts the accent from the ink.
    private static Brush Role(string role, IconTone tone)
    {
        bool dark = tone == IconTone.OnDark;
        string hex = role switch
        {
            "p" => dark ? "#2B3134" : "#FFFFFF",
            "b" => dark ? "#23403B" : "#E6F4EE",
            "i" => dark ? "#E8ECEC" : "#1B2426",
            "k" => dark ? "#1F2426" : "#FFFFFF",
            _ => dark ? "#5FD3B3" : "#0F7A6C"
        };
        return Theme.Frozen((Color)ColorConverter.ConvertFromString(hex));
    }
}
