/*
 * Result kinds of an online operation, from done or nothing to do through refusal, missing user
 * name, unreachable, disabled and unusable.
 */
namespace ScheduleLink.Core.Licensing.Online
{
    public enum OnlineResultKind
    {
        Done,
        NothingToDo,
        Refused,
        NeedsUserName,
        Unreachable,
        Disabled,
        Unusable
    }
}
