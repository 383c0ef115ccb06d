using System;
using ScheduleLink.Core.Excel;

namespace ScheduleLink.Core.Layout
{
    /// <summary>Excel's own column widths, converted to and from the layout's printed inches.</summary>
    /// <remarks>
    /// The conversion uses the layout's own <see cref="ExcelUnits"/> so the two can never drift apart.
    /// </remarks>
    public static class ExcelColumnWidths
    {
        /// <summary>The digit width in pixels the stored widths are measured against.</summary>
        private const double MaxDigitWidthPixels = 7d;

        /// <summary>CSS pixels per inch.</summary>
        private const double PixelsPerInch = 96d;

        /// <summary>Excel's own ceiling on a column width, in characters.</summary>
        public const double MaxWidth = 255d;

        /// <summary>The column's width as the layout reserves it on the printed page, in inches.</summary>
        /// <remarks>
        /// Zero for a hidden column.
        /// </remarks>
        public static double PaperInches(Worksheet sheet, int column, LayoutOptions options = null)
        {
            if (sheet == null)
                throw new ArgumentNullException("sheet");
            return new ExcelUnits(sheet, options ?? new LayoutOptions()).ColumnInches(column);
        }

        /// <summary>The stored width at which Excel renders <paramref name="paperInches"/> inches at the layout's scale.</summary>
        /// <param name="sheet">The sheet the column belongs to; its default font fixes the automatic scale.</param>
        /// <param name="paperInches">The printed width to reproduce, in inches.</param>
        /// <param name="options">The scale under which the paper widths are measured; null uses the defaults.</param>
        /// <remarks>
        /// The printed width is rounded to whole pixels at the layout's scale; the stored width for that pixel count
        /// is returned, capped at <see cref="MaxWidth"/>.
        /// </remarks>
        public static double FromPaperInches(Worksheet sheet, double paperInches, LayoutOptions options = null)
        {
            if (sheet == null)
                throw new ArgumentNullException("sheet");
            if (double.IsNaN(paperInches) || double.IsInfinity(paperInches))
                throw new ArgumentOutOfRangeException("paperInches");
            var opts = options ?? new LayoutOptions();
            double scale = opts.ExcelScale ?? ExcelUnits.AutoScale(sheet, opts.BodyTextHeight);
            // Negative inches clamp to 0, and FromPixels then raises the count to at least 1
            // pixel.
            double pixels = Math.Round(Math.Max(0d, paperInches) / scale * PixelsPerInch);
            return Math.Min(MaxWidth, FromPixels(pixels));
        }

        /// <summary>The width Excel displays for a stored width, to two decimals.</summary>
        public static double ShownInExcel(double storedWidth)
        {
            if (double.IsNaN(storedWidth) || double.IsInfinity(storedWidth) || storedWidth <= 0d)
                return 0d;
            double pixels = ExcelUnits.StoredWidthToPixels(storedWidth);
            // Below 12 pixels, Excel shows the width as a share of one digit plus 5 pixels of
            // padding. Above that, it shows (pixels - 5) / 7 characters. For example, 75 pixels
            // display as 10.
            double characters = pixels < 5d + MaxDigitWidthPixels ? pixels / (5d + MaxDigitWidthPixels) : (pixels - 5d) / 7d;
            return Math.Truncate(characters * 100d + 0.5d) / 100d;
        }

        /// <summary>The stored width whose rendered pixels match <paramref name="pixels"/>.</summary>
        public static double FromPixels(double pixels)
        {
            // At least one pixel is required, so a request for zero still yields a small positive
            // width.
            double budget = Math.Max(1d, Math.Round(pixels));
            if (budget > 5d)
            {
                // Rounds to Excel's two-decimal displayed width, then to 1/256 of a character.
                // This candidate is used only if it renders exactly the requested pixel count.
                double characters = Math.Truncate((Math.Truncate((budget - 5d) / 7d * 100d + 0.5d) / 100d * 7d + 5d) / 7d * 256d) / 256d;
                if (ExcelUnits.StoredWidthToPixels(characters) == budget)
                    return characters;
            }
            // Inverse of StoredWidthToPixels, lowered by 17.5/256 so truncation lands on budget.
            // For example, 75 pixels give about 10.646.
            return Math.Max(0d, (budget * 256d / 7d - 17.5d) / 256d);
        }
    }
}
