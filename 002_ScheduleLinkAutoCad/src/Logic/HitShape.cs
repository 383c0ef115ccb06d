/*
 * Two values, TextBox and Segment; the file holds no logic.
 */
namespace ScheduleLink.AutoCad.Logic
{
    public enum HitShape
    {
        TextBox,
        Segment,
    }
}
