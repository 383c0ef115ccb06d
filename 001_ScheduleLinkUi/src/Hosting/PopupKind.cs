/*
 * Lists popup kinds: information, question, success, warning and error.
 */
namespace ScheduleLink.Ui.Hosting
{
public enum PopupKind
{
    Information,
    Question,
    Success,
    Warning,
    Error
}
}
