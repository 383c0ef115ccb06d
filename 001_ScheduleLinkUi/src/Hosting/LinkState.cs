/*
 * Lists the states a link can be in, from checking to sheet missing.
 */
namespace ScheduleLink.Ui.Hosting
{
public enum LinkState
{
    Checking,
    UpToDate,
    Changed,
    NotFound,
    FoundOnlyAtOriginalPath,
    Error,
    SheetMissing
}
}
