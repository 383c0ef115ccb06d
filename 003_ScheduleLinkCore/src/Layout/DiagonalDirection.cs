/*
 * Says whether a diagonal runs down or up.
 */
namespace ScheduleLink.Core.Layout
{
    public enum DiagonalDirection
    {
        Down,
        Up
    }
}
