using ScheduleLink.Core.Licensing;
using ScheduleLink.Core.Licensing.Online;

namespace ScheduleLink.Ui.Licensing;

/// <summary>
/// The real check. The license service is built lazily, the first evaluation is
/// logged, and a failure inside the licensing code lets the command through rather
/// than locking anybody out over a bug.
/// </summary>
public sealed class FileLicenseCheck : ILicenseCheck
{
    public const string WhereToAdd =
        "Choose Enter license key to open About / License (also on the Schedule Link tab) and activate with your license key, or Buy a license to see the prices.";

    private readonly Func<LicenseService> _factory;
    private readonly Func<bool> _offline;
    private readonly Func<DateTime> _today;
    private LicenseService? _service;
    /// <summary>
    /// Set only by Status. Once it is set, CurrentStatus returns it instead of a peek, until
    /// Refresh clears both.
    /// </summary>
    private LicenseStatus? _status;
    private LicenseStatus? _peek;
    private OnlineLicensing? _online;

    public FileLicenseCheck()
        : this(LicenseService.CreateDefault)
    {
    }

    /// <summary>
    /// Guards the lazy service, the online seam and both cached statuses. Status and Online take it
    /// and then reach Service, which takes it again; C# lock is re-entrant, so the nested entry
    /// does not block.
    /// </summary>
    private readonly object _gate = new();

    public FileLicenseCheck(Func<LicenseService> factory, Func<bool>? offline = null, Func<DateTime>? today = null)
    {
        _factory = factory ?? throw new ArgumentNullException(nameof(factory));
        // Without overrides, the offline switch and the local date are read fresh on every use
        // rather than once here.
        _offline = offline ?? OfflineSwitch.IsSet;
        _today = today ?? (() => DateTime.Today);
    }

    /// <summary>Built on first use, so nothing is resolved until somebody asks.</summary>
    public LicenseService Service
    {
        get
        {
            // If the factory throws, _service stays null and the next access calls the factory
            // again.
            lock (_gate)
                return _service ??= _factory();
        }
    }

    /// <summary>
    /// The seam the settings and the online checks share. Just as lazy, so nothing
    /// is resolved until somebody connects a key or asks for updates.
    /// </summary>
    public OnlineLicensing Online
    {
        get
        {
            lock (_gate)
                return _online ??= new OnlineLicensing(Service,
                    new OnlineLicensingClient(Service.Build.VersionText),
                    _offline, _today, Diagnostics.Log.Info);
        }
    }

    public LicenseStatus Status
    {
        get
        {
            lock (_gate)
            {
                if (_status != null)
                    return _status;
                _status = Service.Evaluate();
                // The peek is never read while _status is set, so it is dropped here.
                _peek = null;
                Diagnostics.Log.Info("License: " + _status.Mode + " - " + _status.Headline
                    + (_status.SourcePath != null ? " (" + _status.SourcePath + ")" : string.Empty)
                    + TestBuildNote());
                // Only a trial without an online verdict nudges the background worker. Current is
                // null when OnlineStartup did not run or was switched off.
                if (_status.Mode == LicenseMode.Trial && _status.Verdict is null)
                    OnlineBackground.Current?.Poke();
                return _status;
            }
        }
    }

    /// <summary>
    /// The status without starting a trial: the evaluated one when there is one,
    /// otherwise a peek that is kept until the next refresh.
    /// </summary>
    public LicenseStatus CurrentStatus
    {
        get
        {
            lock (_gate)
            {
                if (_status != null)
                    return _status;
                if (_peek != null)
                    return _peek;
                // Cached and logged once until Refresh. If Status evaluates in the meantime, the
                // evaluated status replaces it.
                _peek = Service.Peek();
                Diagnostics.Log.Info("License (startup, trial not started by this): " + _peek.Mode + " - " + _peek.Headline + TestBuildNote());
                return _peek;
            }
        }
    }

    /// <summary>
    /// The unkeyed build is read-only about licenses, so its log says so.
    /// </summary>
    private string TestBuildNote() => Service.AcceptsLicenses ? string.Empty : " [UNKEYED TEST BUILD: licenses not accepted]";

    public void Refresh()
    {
        lock (_gate)
        {
            bool hadStatus = _status != null;
            _status = null;
            _peek = null;
            // Re-evaluates only when a full status existed before. Otherwise both stay empty, so
            // the next CurrentStatus peeks again instead of evaluating.
            if (hadStatus)
                _ = Status;
        }
    }

    public LicenseResult Check(LicenseCheckPoint point, string feature)
    {
        LicenseStatus status;
        try
        {
            // A command check reads CurrentStatus, so it does not evaluate a status that was not
            // already evaluated. Every other point evaluates through Status.
            status = point == LicenseCheckPoint.Command ? CurrentStatus : Status;
        }
        catch (Exception ex)
        {
            Diagnostics.Log.Error("License check", ex);
            // A failure while getting the status allows the command, as the class summary says.
            return LicenseResult.Allow();
        }

        switch (status.Mode)
        {
            case LicenseMode.Licensed:
                // Outside a command check, a licensed user gets no notices at all.
                if (point != LicenseCheckPoint.Command)
                    return LicenseResult.Allow();
                return LicenseResult.AllowWithNotice(LeaseNotice(status))
                    .WithTrialReminder(TrialReminder(status));
            case LicenseMode.Trial:
                return LicenseResult.Allow("Schedule Link trial: " + DaysLeft(status) + " left.")
                    .WithTrialReminder(point == LicenseCheckPoint.Command ? TrialReminder(status) : null);
            // Every mode other than Licensed and Trial denies.
            default:
                return LicenseResult.Deny(feature + " needs a Schedule Link license. " + status.Headline
                    + "\n\n" + WhereToAdd
                    + "\n\nSchedules already drawn stay in your drawings and models.");
        }
    }

    /// <summary>
    /// The trial reminder for today, if one is due. Every failure is swallowed.
    /// </summary>
    private string? TrialReminder(LicenseStatus status)
    {
        try
        {
            string? text = TrialNotice.TakeDaily(status, Service.Locations.OnlineStateFile, _today());
            if (text != null)
                Diagnostics.Log.Info("License notice: " + text);
            return text;
        }
        catch (Exception)
        {
            // This line may never cost anybody a command.
            return null;
        }
    }

    /// <summary>
    /// The lease reminder for today, if the license has a lease and one is due, the
    /// copy set by whether the computer might simply be offline.
    /// </summary>
    private string? LeaseNotice(LicenseStatus status)
    {
        if (status.Data?.LeaseUntil == null)
            return null;
        bool mayBeOffline;
        try
        {
            mayBeOffline = _offline();
        }
        catch (Exception)
        {
            // If the switch cannot be read, the computer is treated as possibly offline.
            mayBeOffline = true;
        }
        string? text = LeaseWarning.TakeDaily(status, mayBeOffline, Service.Locations.OnlineStateFile, _today());
        if (text != null)
            Diagnostics.Log.Info("License notice: " + text);
        return text;
    }

    public UpdateNoticeText? UpdateNoticeText()
    {
        try
        {
            // Reads CurrentStatus, so showing the update notice does not evaluate a status on its
            // own.
            return UpdateNotice.For(CurrentStatus, Service.Locations.OnlineStateFile, Service.Build);
        }
        catch (Exception ex)
        {
            Diagnostics.Log.Error("Update notice", ex);
            return null;
        }
    }

    /// <summary>
    /// About / License's explicit check: fetches the latest release and compares
    /// it with this build and the current license.
    /// </summary>
    public async Task<UpdateCheckResult> CheckForUpdatesAsync()
    {
        try
        {
            using var client = new OnlineLicensingClient(Service.Build.VersionText);
            (bool available, LatestRelease latest) = await client.LatestAsync().ConfigureAwait(true);
            var result = UpdateCheck.Result(CurrentStatus?.Verdict?.File?.Data, latest, Service.Build, available);
            Diagnostics.Log.Info("Check for updates: " + result.Text);
            return result;
        }
        catch (Exception ex)
        {
            Diagnostics.Log.Error("Check for updates", ex);
            // A failure still produces a result that says no release was available, so the caller
            // always has something to show.
            return UpdateCheck.Result(null, null, Service.Build, false);
        }
    }

    public string? LeaseWarningText()
    {
        try
        {
            bool mayBeOffline;
            try
            {
                mayBeOffline = _offline();
            }
            catch (Exception)
            {
                mayBeOffline = true;
            }
            return LeaseWarning.For(CurrentStatus, mayBeOffline, Service.Locations.OnlineStateFile, _today());
        }
        catch (Exception ex)
        {
            Diagnostics.Log.Error("Lease warning", ex);
            return null;
        }
    }

    private static string DaysLeft(LicenseStatus status)
    {
        // A missing trial counts as 0 days. For example, 1 gives "1 day" and 0 gives "0 days".
        int days = status.Trial?.DaysLeft ?? 0;
        return days == 1 ? "1 day" : days + " days";
    }
}
