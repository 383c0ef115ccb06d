/*
 * Whether a marker is written as digits, upper-case letters, or lower-case letters.
 */
namespace ScheduleLink.Core.WriteBack
{
    internal enum MarkerKind
    {
        Digits,
        UpperLetter,
        LowerLetter
    }
}
