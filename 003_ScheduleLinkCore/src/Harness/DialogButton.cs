/*
 * Dialog buttons with fixed integer values; 9 is unused, so TryAgain is 10 and Continue 11.
 */
namespace ScheduleLink.Core.Harness
{
    public enum DialogButton
    {
        Ok = 1,
        Cancel = 2,
        Abort = 3,
        Retry = 4,
        Ignore = 5,
        Yes = 6,
        No = 7,
        Close = 8,
        TryAgain = 10,
        Continue = 11
    }
}
