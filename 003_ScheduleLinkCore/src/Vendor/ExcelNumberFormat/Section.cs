/*
 * Describes one format section: its type, text, and optional colour and condition.
 */
namespace ScheduleLink.Core.Vendor.ExcelNumberFormat;

internal class Section
{
    public SectionType Type { get; set; }

    public string? Text { get; set; }

    public Color? Color { get; set; }

    public Condition? Condition { get; set; }
}
