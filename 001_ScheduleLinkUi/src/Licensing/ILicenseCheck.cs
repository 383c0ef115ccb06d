/*
 * Checks a license for a feature at a given check point.
 */
namespace ScheduleLink.Ui.Licensing
{
    public interface ILicenseCheck
    {
        LicenseResult Check(LicenseCheckPoint point, string feature);
    }
}
