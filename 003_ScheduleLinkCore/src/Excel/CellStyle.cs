/*
 * Immutable formatting descriptions for a cell: a font, a set of border weights, and a style that
 * combines one of each with alignment, wrapping, number format and text rotation. Each class sets
 * its values once in its constructor and stores them unchecked. Each class also exposes a shared
 * static default, and CellStyle.Default is built from FontInfo.Default and CellBorders.None. Raw
 * rotation values are kept as given and turned into degrees only when RotationDegrees is read.
 */
namespace ScheduleLink.Core.Excel
{
    public sealed class FontInfo
    {
        public FontInfo(string name, double sizePoints, bool bold, bool italic, UnderlineStyle underline)
        {
            Name = name;
            SizePoints = sizePoints;
            Bold = bold;
            Italic = italic;
            Underline = underline;
        }

        public string Name { get; }
        public double SizePoints { get; }
        public bool Bold { get; }
        public bool Italic { get; }
        public UnderlineStyle Underline { get; }

        /// <summary>
        /// Because the object is immutable, this single instance can be shared by every caller.
        /// </summary>
        public static FontInfo Default { get; } =
            new FontInfo("Calibri", 11, false, false, UnderlineStyle.None);
    }

    public sealed class CellBorders
    {
        public CellBorders(BorderWeight left, BorderWeight right, BorderWeight top, BorderWeight bottom,
            BorderWeight diagonalDown = BorderWeight.None, BorderWeight diagonalUp = BorderWeight.None)
        {
            Left = left;
            Right = right;
            Top = top;
            Bottom = bottom;
            DiagonalDown = diagonalDown;
            DiagonalUp = diagonalUp;
        }

        public BorderWeight Left { get; }
        public BorderWeight Right { get; }
        public BorderWeight Top { get; }
        public BorderWeight Bottom { get; }
        public BorderWeight DiagonalDown { get; }
        public BorderWeight DiagonalUp { get; }

        /// <summary>
        /// Diagonals are counted only here. Any ignores them, so a cell with only a diagonal line
        /// has Any false and AnyDiagonal true.
        /// </summary>
        public bool AnyDiagonal => DiagonalDown != BorderWeight.None || DiagonalUp != BorderWeight.None;

        public bool Any => Left != BorderWeight.None || Right != BorderWeight.None
            || Top != BorderWeight.None || Bottom != BorderWeight.None;

        /// <summary>
        /// All six edges, including both diagonals, are None, so Any and AnyDiagonal are both
        /// false.
        /// </summary>
        public static CellBorders None { get; } = new CellBorders(
            BorderWeight.None, BorderWeight.None, BorderWeight.None, BorderWeight.None,
            BorderWeight.None, BorderWeight.None);
    }

    /// <summary>The formatting applied to a non-empty cell.</summary>
    public sealed class CellStyle
    {
        /// <summary>
        /// Nothing is validated here. A textRotation outside the documented raw values is stored as
        /// it is and later reads back as 0 degrees.
        /// </summary>
        public CellStyle(FontInfo font, CellBorders borders, HorizontalAlignment horizontal,
            VerticalAlignment vertical, bool wrapText, int numberFormatId, string numberFormatCode, int textRotation = 0)
        {
            TextRotation = textRotation;
            Font = font;
            Borders = borders;
            Horizontal = horizontal;
            Vertical = vertical;
            WrapText = wrapText;
            NumberFormatId = numberFormatId;
            NumberFormatCode = numberFormatCode;
        }

        /// <summary>
        /// Raw text rotation: 0 none, 1-90 a counter-clockwise angle, 91-180
        /// clockwise, 255 stacked.
        /// </summary>
        public int TextRotation { get; }

        /// <summary>
        /// The rotation in degrees counter-clockwise, computed from the raw
        /// value: the angular ranges are not contiguous.
        /// </summary>
        public double RotationDegrees
        {
            get
            {
                if (TextRotation >= 1 && TextRotation <= 90) return TextRotation;            // counter-clockwise
                // Clockwise angles come back negative. For example, 135 gives 90-135 = -45, and
                // 180 gives -90.
                if (TextRotation >= 91 && TextRotation <= 180) return 90 - TextRotation;     // clockwise
                // Stacked text (255) also yields 0 degrees, so callers need IsStackedText to tell
                // it apart from no rotation. Values from 181 to 254 also fall through to 0 here.
                return 0;                                                                    // none, or stacked
            }
        }

        public bool IsStackedText => TextRotation == 255;

        public FontInfo Font { get; }
        public CellBorders Borders { get; }
        public HorizontalAlignment Horizontal { get; }
        public VerticalAlignment Vertical { get; }
        public bool WrapText { get; }

        /// <summary>Excel's numFmtId, e.g. 0 General, 164 custom, 2 built-in.</summary>
        public int NumberFormatId { get; }

        /// <summary>The resolved format code, e.g. "General", "0.00", "dd/mm/yyyy".</summary>
        public string NumberFormatCode { get; }

        /// <summary>The style a cell has when none is specified at all.</summary>
        public static CellStyle Default { get; } = new CellStyle(
            FontInfo.Default, CellBorders.None, HorizontalAlignment.General, VerticalAlignment.Bottom,
            false, 0, "General", 0);
    }
}
