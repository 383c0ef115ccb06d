/*
 * Names the five roles a drawn line can have, from grid to slanted.
 */
namespace ScheduleLink.Ui.Drawing
{
public enum LineRole
{
    Grid,
    Outer,
    Header,
    Title,
    Slanted
}
}
