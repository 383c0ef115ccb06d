/*
 * Classifies typed number text as a Number, NotANumber, or a flagged form such as leading zero,
 * exponent, bad grouping, non-finite or ambiguous.
 */
using ScheduleLink.Core.Vendor.ExcelNumberFormat;

namespace ScheduleLink.Core.WriteBack
{
    internal enum TypedNumberKind
    {
        Number,
        NotANumber,
        LeadingZero,
        Exponent,
        BadGrouping,
        NonFinite,
        Ambiguous
    }
}
