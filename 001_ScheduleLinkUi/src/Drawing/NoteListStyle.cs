/*
 * Lists the ways a note list can be marked: none, numbers, letters, bullets.
 */
namespace ScheduleLink.Ui.Drawing
{
public enum NoteListStyle
{
    None,
    Numbers,
    LowerLetters,
    UpperLetters,
    Bullet
}
}
