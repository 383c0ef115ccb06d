using System.Globalization;

namespace ScheduleLink.AutoCad.Logic
{
    /// <summary>
    /// How many drawing units make one inch for the drawing's units code
    /// (AutoCAD's INSUNITS value). The schedule's physical size on the page is
    /// a fixed number of inches, so the size used when it is drawn has to be
    /// expressed in the drawing's own units.
    /// </summary>
    public sealed class UnitsChoice
    {
        internal UnitsChoice(double unitsPerInch, string name, string warning, string refusal)
        {
            UnitsPerInch = unitsPerInch;
            Name = name;
            Warning = warning;
            Refusal = refusal;
        }

        /// <summary>Drawing units per inch. Always greater than zero.</summary>
        public double UnitsPerInch { get; }

        /// <summary>Short name of the unit, for messages.</summary>
        public string Name { get; }

        /// <summary>
        /// Set when the drawing's units are missing but drawing one is still
        /// reasonable; the caller should say so. Pure code never raises alerts.
        /// </summary>
        public string Warning { get; }

        /// <summary>
        /// Set when this table cannot say how big an inch is (an unknown
        /// INSUNITS value); the caller should refuse the operation and show
        /// this text.
        /// </summary>
        public string Refusal { get; }
    }

    public static class DrawingUnits
    {
        public const int Inches = 1;

        /// <summary>
        /// The drawing's units code and how big an inch is in each AutoCAD
        /// unit.
        /// </summary>
        public static UnitsChoice For(int insunits)
        {
            // Codes not listed here, including 3 (miles) and the other large or tiny units, fall
            // to the default and come back with a Refusal rather than a guessed size.
            switch (insunits)
            {
                // Unitless keeps one unit per inch like case 1, but carries a Warning so the
                // caller can tell the user the drawing was read as inches.
                case 0:
                    return new UnitsChoice(1, "unitless",
                        "The drawing has no insertion units set (INSUNITS = 0), so it is treated as inches.", null);
                case 1:
                    return new UnitsChoice(1.0, "inches", null, null);
                case 2:
                    // A foot is 12 inches, so one inch is 1/12 of a drawing unit; a 6-inch
                    // schedule is drawn 0.5 units tall.
                    return new UnitsChoice(1.0 / 12.0, "feet", null, null);
                case 4:
                    // In millimetres the same 6-inch schedule is 6 × 25.4 = 152.4 units.
                    return new UnitsChoice(25.4, "millimeters", null, null);
                case 5:
                    return new UnitsChoice(2.54, "centimeters", null, null);
                case 6:
                    return new UnitsChoice(0.0254, "meters", null, null);
                case 10:
                    return new UnitsChoice(1.0 / 36.0, "yards", null, null);
                case 14:
                    return new UnitsChoice(0.254, "decimeters", null, null);
                case 21:
                    return new UnitsChoice(0.08333316666666667, "US survey feet", null, null);
                case 22:
                    return new UnitsChoice(0.9999979999999998, "US survey inches", null, null);
                // UnitsPerInch is still set to 1 so the documented rule that it is always above
                // zero holds even for a refused code.
                default:
                    var code = insunits.ToString(CultureInfo.InvariantCulture);
                    return new UnitsChoice(1.0, "INSUNITS " + code, null,
                        "The drawing's insertion units (INSUNITS = " + code +
                        ") are not supported. Use inches, feet or a metric unit.");
            }
        }
    }
}
