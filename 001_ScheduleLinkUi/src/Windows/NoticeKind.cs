/*
 * Lists notice kinds: success, warning, error and info.
 */
namespace ScheduleLink.Ui.Windows
{
    public enum NoticeKind
    {
        Success,
        Warning,
        Error,
        Info
    }
}
