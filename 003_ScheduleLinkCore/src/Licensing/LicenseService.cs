namespace ScheduleLink.Core.Licensing
{
    using System;
    using System.IO;
    using System.Linq;

    /// <summary>
    /// Finds and checks this computer's licence file, and runs the trial when there is no valid one.
    /// </summary>
    public sealed class LicenseService
    {
        private readonly Func<DateTime> _today;

        public LicenseService(LicenseLocations locations, BuildStamp build, ThisComputer computer, Func<DateTime> today)
        {
            Locations = locations ?? throw new ArgumentNullException(nameof(locations));
            Build = build ?? throw new ArgumentNullException(nameof(build));
            Computer = computer ?? throw new ArgumentNullException(nameof(computer));
            _today = today ?? throw new ArgumentNullException(nameof(today));
        }

        public static LicenseService CreateDefault()
        {
            return new LicenseService(LicenseLocations.Default(), BuildStamp.Current,
                ThisComputer.Read(MachineIdSources.Default), () => DateTime.Today);
        }

        public LicenseLocations Locations { get; }

        public BuildStamp Build { get; }

        public ThisComputer Computer { get; }

        /// <summary>False in an unkeyed test build: it trusts no key, so no licence file can be valid.</summary>
        public bool AcceptsLicenses => TrustedKey.Built.Count > 0;

        /// <summary>The status, starting the trial when there is no valid licence and it has not begun.</summary>
        public LicenseStatus Evaluate()
        {
            return Status(startTrial: true);
        }

        /// <summary>The status without starting anything.</summary>
        public LicenseStatus Peek()
        {
            return Status(startTrial: false);
        }

        /// <summary>
        /// Checks the text and saves it as the per-user licence file, keeping the file it replaces as .bak. Text that
        /// is not a genuine licence, or one for other computers, is refused and nothing is written.
        /// </summary>
        public LicenseVerdict Install(string licenseText)
        {
            var verdict = Check(licenseText);
            if (verdict.State == LicenseState.Invalid || verdict.State == LicenseState.OtherComputer)
                return verdict;

            Directory.CreateDirectory(Locations.PerUserFolder);
            if (File.Exists(Locations.PerUserFile))
                File.Copy(Locations.PerUserFile, Locations.PerUserFile + ".bak", true);
            File.WriteAllText(Locations.PerUserFile, licenseText);
            return verdict;
        }

        /// <summary>Deletes the per-user licence file; a file IT placed for all users stays.</summary>
        public void RemovePerUser()
        {
            if (File.Exists(Locations.PerUserFile))
                File.Delete(Locations.PerUserFile);
        }

        internal LicenseVerdict Check(string text)
        {
            var file = LicenseFile.Parse(text, out var problem);
            if (file == null)
                return new LicenseVerdict(LicenseState.Invalid, "Not a valid license: " + problem);

            var key = TrustedKey.Built.FirstOrDefault(k => k.KeyId == file.KeyId);
            if (key == null || !key.Verifies(file.Signed, file.Signature))
                return new LicenseVerdict(LicenseState.Invalid, AcceptsLicenses
                    ? "The license file's signature does not verify, so it was changed or is not from Schedule Link."
                    : "This test build has no production license key, so it accepts no license file.", file);

            var data = file.Data!;
            var today = _today().Date;
            var trialFile = data.Edition == LicenseEdition.Trial && data.Expires != null;
            var seat = data.SeatFor(Computer.Code);
            if (!trialFile && seat == null)
                return new LicenseVerdict(LicenseState.OtherComputer, "License " + data.LicenseId + " is for other computers; "
                    + (Computer.Known ? "this computer's code " + Computer.Code + " is not listed in it." : Computer.Problem), file, key);
            if (data.Expires != null && today > data.Expires.Value)
                return new LicenseVerdict(LicenseState.TrialFileExpired, "The trial license ended on " + LicenseData.FriendlyDate(data.Expires.Value) + ".", file, key, seat);
            if (data.LeaseUntil != null && today > data.LeaseUntil.Value)
                return new LicenseVerdict(LicenseState.CheckInRequired, "The online lease ended on " + LicenseData.FriendlyDate(data.LeaseUntil.Value)
                    + "; check in to renew it.", file, key, seat);
            if (data.UpdatesUntil != null && Build.ReleaseDate > data.UpdatesUntil.Value)
                return new LicenseVerdict(LicenseState.UpdatesEnded, "Its updates ended on " + LicenseData.FriendlyDate(data.UpdatesUntil.Value)
                    + ", before this version was released on " + LicenseData.FriendlyDate(Build.ReleaseDate) + ".", file, key, seat);
            return new LicenseVerdict(LicenseState.Valid, "License " + data.LicenseId + " is valid on this computer.", file, key, seat);
        }

        private LicenseStatus Status(bool startTrial)
        {
            // The per-user file comes first; the first valid file wins, else the first one found is reported.
            string? source = null;
            LicenseVerdict? verdict = null;
            foreach (var path in new[] { Locations.PerUserFile, Locations.AllUsersFile })
            {
                if (!File.Exists(path))
                    continue;
                var found = Check(File.ReadAllText(path));
                if (found.State == LicenseState.Valid || verdict == null)
                {
                    source = path;
                    verdict = found;
                }
                if (found.State == LicenseState.Valid)
                    break;
            }

            if (verdict?.State == LicenseState.Valid)
            {
                var data = verdict.File!.Data!;
                var headline = data.Edition == LicenseEdition.Trial && data.Expires != null
                    ? TrialHeadline((data.Expires.Value - _today().Date).Days + 1)
                    : "Licensed to " + (data.Organization.Length > 0 ? data.Organization : data.Licensee) + ".";
                return new LicenseStatus(LicenseMode.Licensed, headline, Build, source, verdict, null);
            }

            var trial = Trial(startTrial);
            if (trial.DaysLeft > 0)
                return new LicenseStatus(LicenseMode.Trial, TrialHeadline(trial.DaysLeft), Build, source, verdict, trial);
            return new LicenseStatus(LicenseMode.NotLicensed, "The trial ended on " + LicenseData.FriendlyDate(trial.LastDay) + "."
                + (verdict != null ? " " + verdict.Message : string.Empty), Build, source, verdict, trial);
        }

        private TrialPeriod Trial(bool start)
        {
            var today = _today().Date;
            if (File.Exists(Locations.TrialFile))
            {
                // A trial file that can't be read, or that starts after today, counts as a trial that has ended.
                var read = LicenseData.TryParseDate(File.ReadAllText(Locations.TrialFile), out var started) && started.Date <= today;
                return new TrialPeriod(read ? started : today.AddDays(-TrialPeriod.Days), false, today);
            }
            if (!start)
                return new TrialPeriod(today, true, today);
            Directory.CreateDirectory(Locations.PerUserFolder);
            File.WriteAllText(Locations.TrialFile, LicenseData.FormatDate(today));
            return new TrialPeriod(today, false, today);
        }

        private static string TrialHeadline(int daysLeft)
        {
            return "Trial: " + (daysLeft == 1 ? "1 day" : daysLeft + " days") + " left. Buy a license to keep going.";
        }
    }

    /// <summary>Where licence files and the licensing state are kept.</summary>
    public sealed class LicenseLocations
    {
        private const string FileName = "ScheduleLink.lic";

        public LicenseLocations(string perUserFolder, string allUsersFolder)
        {
            PerUserFolder = perUserFolder;
            AllUsersFolder = allUsersFolder;
        }

        /// <summary>%APPDATA%\ScheduleLink and %ProgramData%\ScheduleLink.</summary>
        public static LicenseLocations Default()
        {
            return new LicenseLocations(
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ScheduleLink"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ScheduleLink"));
        }

        public string PerUserFolder { get; }

        /// <summary>Where IT places a licence for everybody on the computer.</summary>
        public string AllUsersFolder { get; }

        public string PerUserFile => Path.Combine(PerUserFolder, FileName);

        internal string AllUsersFile => Path.Combine(AllUsersFolder, FileName);

        /// <summary>The online side's remembered facts: notices, the latest release, the days reminders were shown.</summary>
        public string OnlineStateFile => Path.Combine(PerUserFolder, "online-state.txt");

        internal string TrialFile => Path.Combine(PerUserFolder, "trial.txt");
    }
}
