/*
 * Horizontal anchor for text: left, center or right.
 */
namespace ScheduleLink.Core.Layout
{
    public enum TextAnchor
    {
        Left,
        Center,
        Right
    }
}
