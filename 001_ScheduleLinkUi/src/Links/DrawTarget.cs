/*
 * Chooses whether drawing goes to a sheet or a drafting view.
 */
namespace ScheduleLink.Ui.Links;

public enum DrawTarget
{
    Sheet,
    DraftingView
}
