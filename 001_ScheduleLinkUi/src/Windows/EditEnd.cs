/*
 * Lists how an edit ended: written, unchanged, cancelled or refused.
 */
namespace ScheduleLink.Ui.Windows
{
public enum EditEnd
{
    Written,
    Unchanged,
    Cancelled,
    Refused
}
}
