using System.Globalization;

namespace ScheduleLink.Ui.Links
{
    /// <summary>
    /// The drawing box is given in inches in the dialog. Fractions are accepted because nobody types
    /// 7.874015748031496 by hand. Pure so it is covered by tests without a Revit host.
    /// </summary>
    public static class Inches
    {
        /// <summary>Invariant, so "," never appears and a value round-trips through the textbox.</summary>
        public static string Format(double inches)
        {
            // At most four decimals are kept, so 7.874015748031496 shows as 7.874 and reads back
            // as that rounded value.
            return inches.ToString("0.####", CultureInfo.InvariantCulture);
        }

        public static bool TryParse(string text, out double inches)
        {
            inches = 0;
            if (string.IsNullOrWhiteSpace(text)) return false;
            string value = text.Trim();
            // A single trailing '"' or "in" unit, in any letter case, is removed; only one of the
            // two is removed.
            if (value.EndsWith("\"", System.StringComparison.Ordinal)) value = value.Substring(0, value.Length - 1);
            else if (value.EndsWith("in", System.StringComparison.OrdinalIgnoreCase)) value = value.Substring(0, value.Length - 2);
            value = value.Trim();
            // A leading '-' is rejected here, before the '-' below is used as a separator, so
            // negative sizes are never accepted.
            if (value.Length == 0 || value[0] == '-') return false;

            // A space or a hyphen separates a whole part from a fraction: "7 7/8" and "7-7/8" both
            // give 7.875.
            var whole = value.Split(new[] { ' ', '-' }, System.StringSplitOptions.RemoveEmptyEntries);
            if (whole.Length == 2)
            {
                double feet, fraction;
                // The second part must be a fraction, so "7 8" is rejected; the first part is a
                // number that is added to it directly.
                if (!Number(whole[0], out feet) || !Fraction(whole[1], out fraction) || feet < 0) return false;
                inches = feet + fraction;
                return true;
            }
            if (whole.Length != 1) return false;
            // A single part is a plain number when it has no '/', and a fraction such as "3/4"
            // (giving 0.75) when it has one.
            return whole[0].IndexOf('/') < 0 ? Number(whole[0], out inches) : Fraction(whole[0], out inches);
        }

        /// <remarks>Invariant first so the file format is steady; the local form is accepted as well.</remarks>
        private static bool Number(string text, out double value)
        {
            // When the invariant parse fails, the current culture is tried, so "7,5" reads as 7.5
            // under a culture that uses a decimal comma. NaN and infinity are refused.
            return (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value)
                || double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out value))
                && !double.IsNaN(value) && !double.IsInfinity(value);
        }

        private static bool Fraction(string text, out double value)
        {
            value = 0;
            var parts = text.Split('/');
            if (parts.Length != 2) return false;
            int numerator, denominator;
            // Digits only are accepted, so the numerator cannot be negative.
            if (!int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out numerator)) return false;
            // A zero denominator is refused rather than allowed to produce an infinity.
            if (!int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out denominator) || denominator == 0) return false;
            value = numerator / (double)denominator;
            return true;
        }
    }
}
