/*
 * Which lease warning applies: none, the offline switch, or failing check-ins.
 */
namespace ScheduleLink.Core.Licensing.Online
{
    public enum LeaseWarningKind
    {
        None,
        OfflineSwitch,
        CheckInFailing
    }
}
