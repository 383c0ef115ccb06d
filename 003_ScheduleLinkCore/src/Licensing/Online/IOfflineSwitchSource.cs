/*
 * Reports, as a single boolean, whether the offline switch is currently set.
 */
namespace ScheduleLink.Core.Licensing.Online
{
    public interface IOfflineSwitchSource
    {
        bool IsSet();
    }
}
