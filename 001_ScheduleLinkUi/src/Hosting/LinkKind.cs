/*
 * Distinguishes Excel schedule links from Word notes links.
 */
namespace ScheduleLink.Ui.Hosting
{
public enum LinkKind
{
    ExcelSchedule,
    WordNotes
}
}
