/*
 * Chooses when a checklist applies: now, when shown, or never.
 */
namespace ScheduleLink.Ui.Links
{
public enum ChecklistTiming
{
    Now,
    WhenShown,
    Never
}
}
