/*
 * Runs FileLicenseCheck over LicenseServiceTests.Service in a temporary folder. At startup on the
 * fixed day it allows the command and gives the days left. Sixty days later, past the 30-day
 * trial, it refuses a command with a message naming the command and saying where to add a licence.
 */
using ScheduleLink.Ui.Licensing;

namespace ScheduleLink.Tests.Licensing;

/// <summary>The check every command of both add-ins passes, on a fixed day in a temporary licence folder.</summary>
public class FileLicenseCheckTests
{
    [Fact]
    public void The_trial_allows_with_the_days_left_and_after_it_the_check_says_where_to_add_a_license()
    {
        var folder = TestFiles.TempFolder();
        var day = LicenseServiceTests.Day0;
        FileLicenseCheck Check(DateTime today) =>
            new(() => LicenseServiceTests.Service(folder, today), offline: () => true, today: () => today);

        var startup = Check(day).Check(LicenseCheckPoint.Startup, "Link Schedules");
        Assert.True(startup.Allowed);
        Assert.Equal("Schedule Link trial: 30 days left.", startup.Message);

        var after = Check(day.AddDays(60)).Check(LicenseCheckPoint.Command, "Link Schedules");
        Assert.False(after.Allowed);
        Assert.StartsWith("Link Schedules needs a Schedule Link license.", after.Message);
        Assert.Contains(FileLicenseCheck.WhereToAdd, after.Message);
    }
}
