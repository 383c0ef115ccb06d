/*
 * Lists the actions that can be applied to a part, from update to duplicate.
 */
namespace ScheduleLink.Ui.Links
{
    public enum PartAction
    {
        Update,
        Create,
        MarkStale,
        KeepStale,
        Duplicate
    }
}
