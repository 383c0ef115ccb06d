/*
 * Converts a value to text, giving doubles 15 and floats 7 significant digits; every other type
 * goes to Convert.ToString.
 */
namespace ScheduleLink.Core.Vendor.ExcelNumberFormat;

internal static class CompatibleConvert
{
    public static string? ToString(object value, IFormatProvider? provider)
    {
        if (value is double d)
        {
            return d.ToString("G15", provider);
        }

        if (value is float f)
        {
            return f.ToString("G7", provider);
        }

        return Convert.ToString(value, provider);
    }
}
