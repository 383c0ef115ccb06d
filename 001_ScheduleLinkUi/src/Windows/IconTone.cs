/*
 * Chooses icon colouring for light or dark backgrounds.
 */
namespace ScheduleLink.Ui.Windows
{
    public enum IconTone
    {
        OnLight,
        OnDark
    }
}
