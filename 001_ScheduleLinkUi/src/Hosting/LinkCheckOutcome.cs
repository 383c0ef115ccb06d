/*
 * Lists how a link check ended: linked, cancelled, or went back.
 */
namespace ScheduleLink.Ui.Hosting
{
    public enum LinkCheckOutcome
    {
        Linked,
        Cancelled,
        Back
    }
}
