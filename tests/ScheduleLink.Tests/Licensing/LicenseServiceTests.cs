/*
 * Checks LicenseService on fixed days in a temporary licence folder. Peek reports without starting
 * the trial while Evaluate starts it, and the trial ends after its last day. A moved or spoilt
 * trial file can't revive the trial, and this build refuses licence files. Service fixes the build
 * stamp and the computer, so a result depends only on the folder and the day passed in.
 */
using ScheduleLink.Core.Licensing;

namespace ScheduleLink.Tests.Licensing;

/// <summary>The licence check as FileLicenseCheck drives it, in a temporary licence folder on fixed days.</summary>
public class LicenseServiceTests
{
    internal static readonly DateTime Day0 = new DateTime(2026, 6, 1);

    /// <summary>
    /// The day is passed as a function, and tests build a new service per day over the same folder,
    /// so the trial state stored there carries across days.
    /// </summary>
    internal static LicenseService Service(string folder, DateTime today) =>
        new LicenseService(new LicenseLocations(Path.Combine(folder, "user"), Path.Combine(folder, "all")),
            new BuildStamp(new Version(1, 0, 0), new DateTime(2026, 5, 1), null),
            ThisComputer.FromCode(ComputerCode.FromMachineGuid("{6f1c2b9e-0d4a-4c1e-9a7b-3e2f1d0c5b8a}")),
            () => today);

    [Fact]
    public void Peek_starts_nothing_and_Evaluate_starts_the_trial()
    {
        var folder = TestFiles.TempFolder();

        // Peek on a fresh folder shows a trial not yet started, so the trial starts on the day
        // Evaluate first runs.
        var peek = Service(folder, Day0).Peek();
        Assert.Equal(LicenseMode.Trial, peek.Mode);
        Assert.True(peek.Trial!.IsNotStarted);

        // Started five days after Day0, the trial counts from that day and has 30 days left, not
        // 25.
        var started = Service(folder, Day0.AddDays(5)).Evaluate();
        Assert.False(started.Trial!.IsNotStarted);
        Assert.Equal(Day0.AddDays(5), started.Trial.Started);
        Assert.Equal(30, started.Trial.DaysLeft);
        Assert.Equal("Trial: 30 days left. Buy a license to keep going.", started.Headline);

        // Twelve days after the start leaves 18 days: 30 minus 12.
        var later = Service(folder, Day0.AddDays(17)).Peek();
        Assert.Equal(LicenseMode.Trial, later.Mode);
        Assert.Equal(18, later.Trial!.DaysLeft);
    }

    [Fact]
    public void After_the_last_trial_day_the_computer_is_not_licensed()
    {
        var folder = TestFiles.TempFolder();
        // LastDay is the last day on which Evaluate still reports Trial.
        var lastDay = Service(folder, Day0).Evaluate().Trial!.LastDay;

        Assert.Equal(LicenseMode.Trial, Service(folder, lastDay).Evaluate().Mode);
        var after = Service(folder, lastDay.AddDays(1)).Evaluate();
        Assert.Equal(LicenseMode.NotLicensed, after.Mode);
        // Days left stays at 0 once the trial is over.
        Assert.Equal(0, after.Trial!.DaysLeft);
        Assert.StartsWith("The trial ended on", after.Headline);

        // A trial file moved past today, or spoilt, ends the trial rather than lengthening or restarting it.
        foreach (var text in new[] { "2099-01-01", "garbled" })
        {
            // The trial state lives in trial.txt in the per-user folder.
            File.WriteAllText(Path.Combine(folder, "user", "trial.txt"), text);
            Assert.Equal(LicenseMode.NotLicensed, Service(folder, lastDay).Evaluate().Mode);
        }
    }

    [Fact]
    public void A_license_file_is_refused_by_this_build_and_the_status_stays()
    {
        var folder = TestFiles.TempFolder();
        var service = Service(folder, Day0);
        var before = service.Evaluate();
        // This build accepts no licences, so every Install below is refused.
        Assert.False(service.AcceptsLicenses);

        // Even a well-formed licence for this computer's code is Invalid and names the missing
        // production key. It has no signer, and nothing is written to the per-user file.
        var refused = service.Install(LicenseText(service.Computer.Code));
        Assert.Equal(LicenseState.Invalid, refused.State);
        Assert.Contains("no production license key", refused.Message);
        Assert.Null(refused.SignedBy);
        Assert.False(File.Exists(service.Locations.PerUserFile));

        // Text that isn't a licence at all is refused the same way.
        Assert.Equal(LicenseState.Invalid, service.Install("not a license").State);

        // A file IT put in place by hand is read but not believed.
        Directory.CreateDirectory(service.Locations.AllUsersFolder);
        File.WriteAllText(Path.Combine(service.Locations.AllUsersFolder, "ScheduleLink.lic"), LicenseText(service.Computer.Code));
        // The all-users file is read, so its verdict shows as Invalid, but the mode and headline
        // stay as before and no licence data is taken from it.
        var after = service.Evaluate();
        Assert.Equal(before.Mode, after.Mode);
        Assert.Equal(before.Headline, after.Headline);
        Assert.Equal(LicenseState.Invalid, after.Verdict!.State);
        Assert.Null(after.Data);
    }

    /// <summary>A well-formed licence for the given computer, signed with a key no build carries.</summary>
    internal static string LicenseText(string computerCode) =>
        "Schedule Link license\n"
        + "License-Id: SL-TEST-1\nEdition: Standard\nLicensee: Pat Example\nSeats: 1\nIssued: 2026-05-01\n"
        + "Computer: " + computerCode + " | Pat Example\n"
        + "Signature: unknown-key " + Convert.ToBase64String(new byte[256]) + "\n";
}
