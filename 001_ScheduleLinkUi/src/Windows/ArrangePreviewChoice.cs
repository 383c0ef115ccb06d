/*
 * Lists the choices that close the arrange preview, including cancel and back.
 */
namespace ScheduleLink.Ui.Windows
{
    public enum ArrangePreviewChoice
    {
        Cancel,
        Back,
        Arrange,
        LinkFiles
    }
}
