/*
 * Chooses between the print area or used range and a specific range.
 */
namespace ScheduleLink.Ui.Links;

public enum DrawRangeMode
{
    PrintAreaOrUsedRange,
    Range
}
