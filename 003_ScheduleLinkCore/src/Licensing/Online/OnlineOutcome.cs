/*
 * Outcome of an online call: success, refused, unreachable, or disabled.
 */
namespace ScheduleLink.Core.Licensing.Online
{
    public enum OnlineOutcome
    {
        Success,
        Refused,
        Unreachable,
        Disabled
    }
}
