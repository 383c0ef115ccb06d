using System;
using ScheduleLink.Core.Excel;

namespace ScheduleLink.Core.Layout
{
    /// <summary>Excel's own column and row sizes in layout inches.</summary>
    internal sealed class ExcelUnits
    {
        private const double MaxDigitWidthPixels = 7d;
        private const double PixelsPerInch = 96d;

        /// <summary>Cap height relative to the em; the basis of the automatic scale.</summary>
        private const double CapHeightPerEm = 0.716;

        private readonly Worksheet _sheet;

        public ExcelUnits(Worksheet sheet, LayoutOptions options)
        {
            _sheet = sheet;
            // An explicit scale overrides the automatic one, which FromPaperInches also
            // reproduces.
            Scale = options.ExcelScale ?? AutoScale(sheet, options.BodyTextHeight);
        }

        /// <summary>Layout inches per Excel inch; 1.0 draws at Excel's own size.</summary>
        public double Scale { get; }

        /// <summary>The scale at which body text reads with the layout's body text height.</summary>
        public static double AutoScale(Worksheet sheet, double bodyTextHeight)
        {
            double fontPoints = sheet.DefaultStyle.Font.SizePoints > 0d ? sheet.DefaultStyle.Font.SizePoints : 11d;
            // Sizes the default font's cap height to the body text height. For example, 11 pt
            // gives about 0.1094 in of cap height, so a body height of 0.1 gives a scale of about
            // 0.914.
            return bodyTextHeight / (fontPoints / 72d * CapHeightPerEm);
        }

        /// <summary>Column width in layout inches; zero for a hidden column.</summary>
        public double ColumnInches(int column)
        {
            if (_sheet.IsColumnHidden(column))
                return 0d;
            double pixels;
            // Pixel widths supplied by the sheet take priority over its stored character widths.
            if (_sheet.ColumnPixels != null && _sheet.ColumnPixels.TryGetValue(column, out pixels))
                return pixels / PixelsPerInch * Scale;
            double? width = _sheet.ColumnWidth(column);
            double digitWidth = width.HasValue
                ? StoredWidthToPixels(width.Value)
                : DefaultWidthPixels(_sheet.BaseColumnWidth);
            return digitWidth / PixelsPerInch * Scale;
        }

        public double RowInches(int row)
        {
            return _sheet.IsRowHidden(row) ? 0d : _sheet.RowHeightPoints(row) / 72d * Scale;
        }

        /// <summary>Excel's stored column width to its rendered pixels.</summary>
        internal static double StoredWidthToPixels(double width)
        {
            // Adds 18/256 of a digit before truncating. With a 7-pixel digit, a width of 10 gives
            // 70.49, which truncates to 70 pixels.
            return Math.Truncate((256d * width + Math.Truncate(128d / MaxDigitWidthPixels)) / 256d * MaxDigitWidthPixels);
        }

        /// <summary>The default column width in pixels for a sheet's <paramref name="baseColumnWidth"/>.</summary>
        internal static double DefaultWidthPixels(double baseColumnWidth)
        {
            // Default widths include 5 pixels of padding and round up to a multiple of 8. For
            // example, a base of 8 gives 61, which rounds up to 64 pixels.
            return Math.Ceiling((baseColumnWidth * MaxDigitWidthPixels + 5d) / 8d) * 8d;
        }
    }
}
