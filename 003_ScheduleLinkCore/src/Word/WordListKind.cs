/*
 * List kinds in Word text: none, numbered, lettered, or bulleted.
 */
namespace ScheduleLink.Core.Word
{
    public enum WordListKind { None, Numbered, Lettered, Bulleted }
}
