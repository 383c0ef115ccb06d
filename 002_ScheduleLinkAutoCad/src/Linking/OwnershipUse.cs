/*
 * Two values, Replace and Unlink; nothing else is declared here.
 */
namespace ScheduleLink.AutoCad.Linking
{
    internal enum OwnershipUse
    {
        Replace,
        Unlink,
    }
}
