namespace ScheduleLink.Core.Layout
{
    /// <summary>
    /// Width of text in Arial Narrow, from proportional advances scaled to
    /// Arial Narrow's relative width and converted by its cap height.
    /// </summary>
    public sealed class ArialNarrowTextMeasurer : ITextMeasurer
    {
        // Advance widths in thousandths of an em for printable ASCII (space .. ~).
        private static readonly int[] Ascii = new int[]
        {
            278, 278, 355, 556, 556, 889, 667, 191, 333, 333, 389, 584, 278, 333, 278, 278, // space..'/'
            556, 556, 556, 556, 556, 556, 556, 556, 556, 556, 278, 278, 584, 584, 584, 556, // '0'..'?'
            1015, 667, 667, 722, 722, 667, 611, 778, 722, 278, 500, 667, 556, 833, 722, 778, // '@'..'O'
            667, 778, 722, 667, 611, 722, 667, 944, 667, 667, 611, 278, 278, 278, 469, 556, // 'P'..'_'
            333, 556, 556, 500, 556, 556, 278, 556, 556, 222, 222, 500, 222, 833, 556,       // '`'..'n'
            556, 556, 556, 333, 500, 278, 556, 500, 722, 500, 500, 500, 334, 260, 334, 584, // o..~
        };

        // Cap height as a fraction of an em; the text height is taken as the cap height.
        private const double CapHeightPerEm = 0.716;
        private const double NarrowFactor = 0.82;
        /// <summary>
        /// Bold text is taken as a flat 7 percent wider than regular.
        /// </summary>
        private const double BoldFactor = 1.07;
        private const int DefaultAdvance = 556;

        private readonly double _widthFactor;

        // Arial Narrow's width relative to the proportional advances; 0.82 unless given.
        private readonly double _relativeWidth;

        /// <summary>
        /// widthFactor scales every result, on top of the narrow width.
        /// </summary>
        public ArialNarrowTextMeasurer(double widthFactor = 1.0)
            : this(widthFactor, NarrowFactor)
        {
        }

        public ArialNarrowTextMeasurer(double widthFactor, double relativeWidth)
        {
            _widthFactor = widthFactor;
            _relativeWidth = relativeWidth;
        }

        public double MeasureWidth(string text, double textHeight, bool bold)
        {
            double widthUnits = 0.0;  // in thousandths of an em
            foreach (char ch in text)
            {
                widthUnits += Advance(ch);
            }

            // Text height is the cap height, so height 0.716 is one em; the letter A, 667 units,
            // then measures 0.667 * 0.82 ≈ 0.547 at the default factors.
            double emPerCap = textHeight / CapHeightPerEm;
            return widthUnits / 1000.0 * emPerCap
                   * _relativeWidth * _widthFactor
                   * (bold ? BoldFactor : 1.0);
        }

        private static int Advance(char ch)
        {
            // The table covers codes 32 through 126 in order, so the index is the code minus 32.
            if (ch >= 32 && ch <= 126)
            {
                return Ascii[ch - 32];
            }

            switch (ch)
            {
                case '°': return 400;
                case '±': return 584;
                case '²': case '³': return 333;
                case '¼': case '½': return 834;
                case 'Ø': return 778;
                case '–': return DefaultAdvance;  // en dash
                case '—': return 1000;            // em dash
                // Any other character gets the advance of a digit.
                default: return DefaultAdvance;
            }
        }
    }
}
