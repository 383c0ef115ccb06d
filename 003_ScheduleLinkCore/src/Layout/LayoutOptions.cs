using System;

namespace ScheduleLink.Core.Layout
{
    /// <summary>
    /// Text and printing settings. The defaults reproduce our drawings: a 1/8 in. block
    /// under a 1/4 in. title. Column widths are not set here — they come from the sheet itself.
    /// </summary>
    public sealed class LayoutOptions
    {
        /// <summary>
        /// All sizes are inches. Validate rejects zero, negative, NaN and infinite heights.
        /// </summary>
        public double TitleTextHeight { get; set; } = 0.25;

        public double BodyTextHeight { get; set; } = 0.125;

        public string FontName { get; set; } = "Arial Narrow";

        /// <summary>Horizontal letterform stretch: 1.0 is the font's own widths,
        /// 0.8 compresses letters 20%. Independent of the line height.</summary>
        public double WidthFactor { get; set; } = 1.0;

        /// <summary>Blank space at each end of a cell's text.</summary>
        public double HorizontalPadding { get; set; } = 0.0625;

        /// <summary>Blank space above and below a cell's first and last lines.</summary>
        public double VerticalPadding { get; set; } = 0.0625;

        /// <summary>Distance between successive lines of wrapped text, as a multiple of the
        /// body height.</summary>
        public double LineSpacing { get; set; } = 10.0 / 6.0;

        /// <summary>Vertical and horizontal gap between the table and the note block.</summary>
        public double NotesGap { get; set; } = 0.25;

        /// <summary>
        /// How long rotated text may run going up the diagonal before it wraps onto another
        /// line.
        /// </summary>
        public double RotatedWrapLength { get; set; } = 1.5;

        /// <summary>
        /// Line spacing for rotated text, as a multiple of the height. Rotated lines must
        /// not tangle into one another: wrapped text overshoots its line's target by up to
        /// (word + height) * sin(angle) / (2 * sin(angle) + spacing) inches, so the
        /// spacing has to exceed ~0.82 * height at any angle where wrapping occurs.
        /// </summary>
        public double StackedLineSpacing { get; set; } = 1.3;

        /// <summary>
        /// An optional scale for the sheet's Excel geometry; must be positive when set.
        /// </summary>
        public double? ExcelScale { get; set; }

        /// <summary>Checked every time a layout is built.</summary>
        public void Validate()
        {
            // NaN fails these checks too, because Positive tests value > 0, which is false for
            // NaN.
            Positive(TitleTextHeight, nameof(TitleTextHeight));
            Positive(BodyTextHeight, nameof(BodyTextHeight));
            Positive(WidthFactor, nameof(WidthFactor));
            Positive(LineSpacing, nameof(LineSpacing));
            Positive(RotatedWrapLength, nameof(RotatedWrapLength));
            Positive(StackedLineSpacing, nameof(StackedLineSpacing));
            // Paddings and the notes gap may be zero; only negatives are refused. NaN passes these
            // three tests.
            if (HorizontalPadding < 0) throw new ArgumentOutOfRangeException(nameof(HorizontalPadding));
            if (VerticalPadding < 0) throw new ArgumentOutOfRangeException(nameof(VerticalPadding));
            if (NotesGap < 0) throw new ArgumentOutOfRangeException(nameof(NotesGap));
            if (ExcelScale.HasValue) Positive(ExcelScale.Value, nameof(ExcelScale));

            // Blank or whitespace-only font names are refused, not only null.
            if (string.IsNullOrWhiteSpace(FontName))
                throw new ArgumentException("A font name is required.", nameof(FontName));
        }

        private static void Positive(double value, string name)
        {
            // Written as !(value > 0) so that NaN, which compares false every way, is rejected
            // along with zero and negatives.
            if (!(value > 0) || double.IsInfinity(value))
                throw new ArgumentOutOfRangeException(name);
        }
    }
}
