/*
 * Chooses whether notes are placed on a sheet or a view/model.
 */
namespace ScheduleLink.Ui.Hosting
{
public enum NotesPlacement
{
    Sheet,
    ViewOrModel
}
}
