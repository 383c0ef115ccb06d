/*
 * Chooses the top-left or top-right corner as the packing corner.
 */
namespace ScheduleLink.Core.Layout
{
    public enum PackCorner
    {
        TopLeft,
        TopRight
    }
}
