/*
 * Five values: Block, Viewport, Text, Line and Other, with no logic.
 */
namespace ScheduleLink.AutoCad.Logic
{
    public enum LayoutObjectKind
    {
        Block,
        Viewport,
        Text,
        Line,
        Other,
    }
}
