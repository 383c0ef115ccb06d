/*
 * Holds one section's colour as an optional string value.
 */
namespace ScheduleLink.Core.Vendor.ExcelNumberFormat;

internal class Color
{
    public string? Value { get; set; }
}
