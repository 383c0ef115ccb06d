/*
 * Places a note either below or beside.
 */
namespace ScheduleLink.Core.Layout
{
    public enum NotePlacement
    {
        Below,
        Beside
    }
}
