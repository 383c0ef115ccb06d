namespace ScheduleLink.Core.Licensing.Online
{
    using System;

    /// <summary>The trial reminder, at most once a day.</summary>
    public static class TrialNotice
    {
        private const string DayKey = "trialNoticeDay";

        /// <summary>The reminder when the status is a running trial (or a trial file) and none was shown today.</summary>
        public static string? TakeDaily(LicenseStatus status, string onlineStateFile, DateTime today)
        {
            int days;
            if (status.Mode == LicenseMode.Trial && status.Trial != null)
                days = status.Trial.DaysLeft;
            else if (status.Mode == LicenseMode.Licensed && status.Data?.Edition == LicenseEdition.Trial && status.Data.Expires != null)
                days = (status.Data.Expires.Value - today.Date).Days + 1;
            else
                return null;
            if (!OnlineState.TakeDay(onlineStateFile, DayKey, today))
                return null;
            return "Schedule Link trial: " + (days == 1 ? "1 day" : days + " days") + " left. Buy a license to keep going.";
        }
    }

    /// <summary>The warning that an online lease is about to end, or has, without a check-in.</summary>
    public static class LeaseWarning
    {
        private const string DayKey = "leaseNoticeDay";

        /// <summary>Days before the lease ends that the warning starts.</summary>
        private const int Days = 14;

        /// <summary>The warning, at most once a day.</summary>
        public static string? TakeDaily(LicenseStatus status, bool mayBeOffline, string stateFile, DateTime today)
        {
            var text = For(status, mayBeOffline, stateFile, today);
            return text != null && OnlineState.TakeDay(stateFile, DayKey, today) ? text : null;
        }

        /// <summary>The warning whenever it applies; this does not use up the day's warning.</summary>
        public static string? For(LicenseStatus status, bool mayBeOffline, string stateFile, DateTime today)
        {
            var lease = status.Data?.LeaseUntil;
            if (lease == null || status.Verdict?.Seat == null || lease.Value.AddDays(-Days) > today.Date)
                return null;
            var when = lease.Value < today.Date ? "ended on " : "ends on ";
            var kind = mayBeOffline ? LeaseWarningKind.OfflineSwitch : LeaseWarningKind.CheckInFailing;
            return "This computer's online license " + when + LicenseData.FriendlyDate(lease.Value) + ". "
                + (kind == LeaseWarningKind.OfflineSwitch
                    ? "Online licensing is off on this computer, so it cannot renew by itself: ask IT, or install an offline license file."
                    : "It renews by itself when this computer reaches the license server; choose Check in now in About / License.");
        }
    }

    /// <summary>The line About / License shows about a newer release the background pass found.</summary>
    public static class UpdateNotice
    {
        /// <summary>Null when no newer release is known. Reads only the stored state; nothing is sent.</summary>
        public static UpdateNoticeText? For(LicenseStatus status, string stateFile, BuildStamp build)
        {
            var latest = OnlineLicensing.StoredLatest(stateFile);
            if (latest == null || latest.Version <= build.Version)
                return null;
            var result = UpdateCheck.Result(status.Data, latest, build, true);
            return new UpdateNoticeText(result.Text, result.LinkUrl, result.LinkText);
        }
    }

    public sealed class UpdateNoticeText
    {
        internal UpdateNoticeText(string text, string linkUrl, string linkText)
        {
            Text = text;
            LinkUrl = linkUrl;
            LinkText = linkText;
        }

        public string Text { get; }

        /// <summary>The download address; "" when there is nothing to open.</summary>
        public string LinkUrl { get; }

        public string LinkText { get; }
    }

    /// <summary>Compares the latest release with this build and what the licence's updates cover.</summary>
    public static class UpdateCheck
    {
        /// <summary>Whether About / License offers "Check for updates".</summary>
        public static readonly bool Released = true;

        /// <remarks>With the offline switch set the client sends nothing, and an unanswered check says so.</remarks>
        public static UpdateCheckResult Result(LicenseData? license, LatestRelease? latest, BuildStamp build, bool available)
        {
            if (!available || latest == null)
                return new UpdateCheckResult(OfflineSwitch.IsSet() ? OnlineLicensingClient.OffText
                    : "Could not check for updates: the update service did not answer.", string.Empty, string.Empty, true);
            var name = "Schedule Link " + latest.Version.ToString(3);
            if (latest.Version <= build.Version)
                return new UpdateCheckResult("Schedule Link " + build.VersionText + " is the latest version.", string.Empty, string.Empty, false);
            if (license?.UpdatesUntil != null && latest.Released > license.UpdatesUntil.Value)
                return new UpdateCheckResult(name + " is available, but your license's updates ended on "
                    + LicenseData.FriendlyDate(license.UpdatesUntil.Value) + ", so it would not run licensed.", string.Empty, string.Empty, false);
            return new UpdateCheckResult(name + " is available (released " + LicenseData.FriendlyDate(latest.Released) + ").",
                latest.Url, "Download", false);
        }
    }

    public sealed class UpdateCheckResult
    {
        internal UpdateCheckResult(string text, string linkUrl, string linkText, bool problem)
        {
            Text = text;
            LinkUrl = linkUrl;
            LinkText = linkText;
            Problem = problem;
        }

        public string Text { get; }

        /// <summary>The download address; "" when there is nothing to open.</summary>
        public string LinkUrl { get; }

        public string LinkText { get; }

        /// <summary>True when the check itself failed.</summary>
        public bool Problem { get; }
    }
}
