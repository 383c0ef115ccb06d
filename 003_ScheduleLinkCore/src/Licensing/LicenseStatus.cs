namespace ScheduleLink.Core.Licensing
{
    using System;

    /// <summary>
    /// Where this computer stands: licensed, in its trial, or neither, with the licence file and trial behind it.
    /// </summary>
    public sealed class LicenseStatus
    {
        internal LicenseStatus(LicenseMode mode, string headline, BuildStamp build, string? sourcePath,
                               LicenseVerdict? verdict, TrialPeriod? trial)
        {
            Mode = mode;
            Headline = headline;
            Build = build;
            SourcePath = sourcePath;
            Verdict = verdict;
            Trial = trial;
        }

        public LicenseMode Mode { get; }

        /// <summary>One or two sentences, e.g. "Trial: 12 days left. Buy a license to keep going."</summary>
        public string Headline { get; }

        public BuildStamp Build { get; }

        /// <summary>The licence file the status comes from; null when none was found.</summary>
        public string? SourcePath { get; }

        public LicenseVerdict? Verdict { get; }

        /// <summary>The data of a licence whose signature verified; null otherwise.</summary>
        public LicenseData? Data => Verdict?.SignedBy != null ? Verdict.File?.Data : null;

        /// <summary>The trial on this computer; null when a valid licence makes it irrelevant.</summary>
        public TrialPeriod? Trial { get; }
    }

    /// <summary>The trial's days, counted from the first day it was used.</summary>
    public sealed class TrialPeriod
    {
        internal const int Days = 30;

        internal TrialPeriod(DateTime started, bool notStarted, DateTime today)
        {
            Started = started.Date;
            IsNotStarted = notStarted;
            LastDay = Started.AddDays(Days - 1);
            DaysLeft = Math.Max(0, (LastDay - today.Date).Days + 1);
        }

        public DateTime Started { get; }

        public DateTime LastDay { get; }

        /// <summary>Days left including today; 0 once the last day has passed.</summary>
        public int DaysLeft { get; }

        /// <summary>True when nothing has started the trial yet; the dates are then those it would have from today.</summary>
        public bool IsNotStarted { get; }
    }
}
