/*
 * Tells whether a file is unchanged, changed, or missing.
 */
namespace ScheduleLink.Core.Links
{
    public enum FileChangeStatus
    {
        Unchanged,
        Changed,
        Missing
    }
}
