using System.Collections.Generic;

namespace ScheduleLink.Core.Excel
{
    /// <summary>
    /// A straight drawn line from a sheet: the lines a schedule uses to set a total off from
    /// the rows under it are shapes, and measuring them says more about a block than the
    /// banding of its rows, which often is not there at all.
    /// </summary>
    public sealed class ExcelLine
    {
        internal ExcelLine(double x1, double y1, double x2, double y2, double widthPoints, bool dashed)
        {
            X1 = x1;
            Y1 = y1;
            X2 = x2;
            Y2 = y2;
            WidthPoints = widthPoints;
            IsDashed = dashed;
        }

        public double X1 { get; }
        public double Y1 { get; }
        public double X2 { get; }
        public double Y2 { get; }
        public double WidthPoints { get; }
        public bool IsDashed { get; }

        /// <summary>
        /// The weight this line is drawn with, on the bands the sheet's own borders use.
        /// </summary>
        public BorderWeight Weight
        {
            get
            {
                // Bands in points: below 0.5 hair, below 1.25 thin, below 2 medium, otherwise
                // thick; a 0.75-point line is thin and a 1.5-point one medium.
                if (WidthPoints < 0.5)
                {
                    return BorderWeight.Hair;
                }

                if (WidthPoints < 1.25)
                {
                    return BorderWeight.Thin;
                }

                if (WidthPoints < 2)
                {
                    return BorderWeight.Medium;
                }

                return BorderWeight.Thick;
            }
        }
    }

    /// <summary>
    /// Everything a sheet draws above or below its cells: the lines, and a count of what the
    /// reader could not understand, so the difference report can say so instead of failing.
    /// </summary>
    public sealed class SheetShapes
    {
        internal SheetShapes(IReadOnlyList<ExcelLine> lines, IReadOnlyDictionary<string, int> unsupported)
        {
            Lines = lines;
            Unsupported = unsupported;
        }

        public IReadOnlyList<ExcelLine> Lines { get; }

        /// <summary>Shapes present but not understood, counted by kind.</summary>
        public IReadOnlyDictionary<string, int> Unsupported { get; }

        public int UnsupportedCount
        {
            get
            {
                // Sum over every kind, so a drawing with three pictures and one chart counts 4.
                int n = 0;
                foreach (KeyValuePair<string, int> kv in Unsupported)
                {
                    n += kv.Value;
                }

                return n;
            }
        }

        /// <summary>
        /// One shared empty instance, returned whenever a sheet draws and counts nothing.
        /// </summary>
        public static SheetShapes None { get; } =
            new SheetShapes(new ExcelLine[0], new Dictionary<string, int>());
    }
}
