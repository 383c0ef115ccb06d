using ScheduleLink.Core.Licensing.Online;
using ScheduleLink.Ui.Diagnostics;
using ScheduleLink.Ui.Hosting;
using ScheduleLink.Ui.Windows;

namespace ScheduleLink.Ui.Licensing;

/// <summary>
/// Immutable apart from TrialReminder, which WithTrialReminder sets on the instance itself. A
/// result therefore belongs to one check.
/// </summary>
public sealed class LicenseResult
{
    private LicenseResult(bool allowed, string? message, string? notice = null)
    {
        Allowed = allowed;
        Message = message;
        Notice = notice;
    }

    public bool Allowed { get; }

    /// <summary>The text to show with the answer; null in silence.</summary>
    public string? Message { get; }

    /// <summary>A lease reminder delivered by a command check; null when there is none.</summary>
    public string? Notice { get; }

    /// <summary>The trial reminder, at most one each day.</summary>
    public string? TrialReminder { get; private set; }

    /// <summary>Attaches the trial reminder and hands back the same result.</summary>
    public LicenseResult WithTrialReminder(string? reminder)
    {
        TrialReminder = reminder;
        return this;
    }

    public static LicenseResult Allow(string? message = null) => new(true, message);

    public static LicenseResult AllowWithNotice(string notice) => new(true, null, notice);

    public static LicenseResult Deny(string message) => new(false, message);
}

/// <summary>
/// Allows everything, so commands can be exercised without a license.
/// </summary>
public sealed class PermissiveLicenseCheck : ILicenseCheck
{
    public LicenseResult Check(LicenseCheckPoint point, string feature) => LicenseResult.Allow();
}

/// <summary>
/// The shared seam is mutable on purpose, so the real check can be swapped for
/// another one without threading one more parameter through every command.
/// </summary>
public static class License
{
    /// <summary>
    /// Creating the default check resolves nothing, because its service is built on first use. If
    /// Current is replaced with any other type, the online worker below finds no seam to use and no
    /// status to refresh.
    /// </summary>
    public static ILicenseCheck Current { get; set; } = new FileLicenseCheck();
}

public static class LicensePromptText
{
    public const string EnterKeyId = "EnterKey";
    public const string BuyId = "Buy";
    /// <summary>
    /// The close id is also the button's label and the cancel answer, so Escape and the close
    /// button both report "Close".
    /// </summary>
    public const string CloseId = "Close";
    public const string Heading = "Schedule Link needs a license";
    public const string EnterKey = "Enter license key";
    public const string EnterKeyHint = "Opens About / License, where you type the key from your order email and choose Activate.";
    public const string Buy = "Buy a license";
    public const string BuyHint = "Opens velvifen.example/pricing in your browser.";
    public const string BuyFallbackHeading = "The browser did not open";
    public const string BuyFallback = "Open velvifen.example/pricing in your browser to buy a license.";
    public const string Fallback = "Schedule Link is not licensed on this computer.";

    /// <summary>
    /// A blank or whitespace-only message falls back to the generic unlicensed line.
    /// </summary>
    public static PopupMessage Popup(string? message) =>
        new PopupMessage(PopupKind.Warning, Heading,
                string.IsNullOrWhiteSpace(message) ? Fallback : message, null)
            .Link(EnterKeyId, EnterKey, EnterKeyHint, true)
            .Link(BuyId, Buy, BuyHint, false)
            .Button(CloseId, CloseId, PopupRole.Normal)
            .Cancel(CloseId);
}

/// <summary>
/// Starts the background online licensing once per session, unless it is
/// switched off on this computer or already running.
/// </summary>
public static class OnlineStartup
{
    public static void Start()
    {
        try
        {
            // The choice is made once, at startup, so the log records what
            // actually happened.
            if (OfflineSwitch.IsSet())
            {
                Log.Info("Online licensing is off on this computer (IT setting SOFTWARE\\VelviFen\\ScheduleLink\\Offline or SELFSAME_OFFLINE): no network calls.");
                return;
            }
            // Starting again in the same session does nothing once a worker exists.
            if (OnlineBackground.Current != null)
                return;
            // The seam is looked up when the worker needs it, not now, so it follows whatever
            // License.Current is at that moment.
            var background = new OnlineBackground(() => (License.Current as FileLicenseCheck)?.Online);
            // Subscribed before Start, so a run that finishes quickly is not missed. The refresh
            // re-evaluates only if a full status had already been evaluated.
            background.Completed += (result) =>
            {
                Log.Info("Online licensing (background): " + result.Kind
                    + (result.Message.Length > 0 ? " - " + result.Message : string.Empty));
                (License.Current as FileLicenseCheck)?.Refresh();
            };
            // Published before Start, so a status evaluated while the worker runs can already
            // reach it through Poke.
            OnlineBackground.Current = background;
            background.Start();
        }
        catch (Exception ex)
        {
            // Nothing here is worth a raised exception while CAD loads.
            Log.Error("Online licensing startup", ex);
        }
    }
}
