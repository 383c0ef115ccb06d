/*
 * Chooses the light or dark window theme.
 */
namespace ScheduleLink.Ui.Windows
{
    public enum ThemeMode
    {
        Light,
        Dark
    }
}
