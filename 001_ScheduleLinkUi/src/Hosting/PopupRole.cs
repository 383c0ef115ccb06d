/*
 * Marks a popup button as normal, recommended or destructive.
 */
namespace ScheduleLink.Ui.Hosting
{
    public enum PopupRole
    {
        Normal,
        Recommended,
        Destructive
    }
}
