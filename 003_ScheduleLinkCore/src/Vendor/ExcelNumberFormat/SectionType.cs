/*
 * Number format section kinds: general, number, fraction, exponential, date, duration, or text.
 */
namespace ScheduleLink.Core.Vendor.ExcelNumberFormat
{
    internal enum SectionType
    {
        General,
        Number,
        Fraction,
        Exponential,
        Date,
        Duration,
        Text
    }
}
