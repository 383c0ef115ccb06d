/*
 * Lists the points where a license is checked: startup or command.
 */
namespace ScheduleLink.Ui.Licensing
{
public enum LicenseCheckPoint
{
    Startup,
    Command
}
}
