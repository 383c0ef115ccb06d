/*
 * Builds the online half of a license page in code and drives it: the constructor lays out a key
 * row, a hidden name row, a shared result line and a row of action buttons. Each button handler
 * that goes over the network checks the shared busy flag and, for moving or converting, asks for
 * consent first. It then passes one call on the online licensing object to Run, which disables the
 * inputs, runs the call on a worker thread, rereads the license and refreshes the page. The
 * handler then colors the returned message, or sends failures toward the offline panel. Update
 * takes the current license status and chooses which action buttons show.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using ScheduleLink.Core.Licensing;
using ScheduleLink.Core.Licensing.Online;
using ScheduleLink.Ui.Diagnostics;
using ScheduleLink.Ui.Hosting;
using ScheduleLink.Ui.Licensing;

namespace ScheduleLink.Ui.Windows;

/// <summary>
/// The online side of the License page: enter a key and activate, check in,
/// move this seat to another computer, switch to an offline license, buy a
/// license. Every call leaves the computer, so each one sits under a button
/// press.
/// </summary>
internal sealed class OnlineActivationPanel : StackPanel
{
    /// <summary>
    /// The same address serves as the buy button's tooltip, the target it opens, and the text shown
    /// when it cannot be opened.
    /// </summary>
    public const string BuyPage = "https://velvifen.com/pricing";

    private readonly FileLicenseCheck _check;
    private readonly string _product;
    private readonly Action _refresh;
    private readonly Action<bool> _revealOffline;
    private readonly TextBox _key;
    private readonly StackPanel _nameRow;
    private readonly TextBox _name;
    private readonly Grid _keyRow;
    private readonly Grid _nameLine;
    private readonly TextBlock _result;
    private readonly Button _checkIn;
    private readonly Button _move;
    private readonly Button _convert;
    private readonly Button _buy;
    /// <summary>
    /// Set only inside Run and checked first by every networked handler, so a second click while a
    /// call is in flight does nothing.
    /// </summary>
    private bool _busy;

    public OnlineActivationPanel(FileLicenseCheck check, string product, Action refresh,
                                 Action<bool> revealOffline)
    {
        _check = check;
        _product = product;
        _refresh = refresh;
        _revealOffline = revealOffline;

        Children.Add(Theme.Section("Enter license key"));
        Children.Add(Theme.Hint(
            "Enter the license key from your order email. " + product + " sends the key, this computer's code, the product "
            + "and its version to velvifen.com, and installs the license file it gets back. Nothing else is sent."));

        _key = new TextBox { VerticalContentAlignment = VerticalAlignment.Center, MinHeight = 30 };
        _nameRow = new StackPanel { Visibility = Visibility.Collapsed, Margin = new Thickness(0, 8, 0, 0) };
        _name = new TextBox { VerticalContentAlignment = VerticalAlignment.Center, MinHeight = 30 };

        // The Activate button sits in column 1 of this grid, beside the key box, until a name is
        // needed.
        _keyRow = new Grid { Margin = new Thickness(0, 8, 0, 0) };
        _nameLine = new Grid();
        _keyRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        _keyRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        _key.FontFamily = Theme.MonoFont;
        _key.ToolTip = "Your license key, for example ABCDE-FGHJK-MNPQR-STVWX";
        AutomationProperties.SetName(_key, "License key");

        var keyPair = new StackPanel();
        keyPair.Children.Add(Theme.Label("License key"));
        keyPair.Children.Add(_key);

        Activate = Theme.Button("Activate", primary: true);
        Activate.VerticalAlignment = VerticalAlignment.Bottom;
        Activate.Click += async (_, _) => await OnActivate();
        // The attached column value stays on the button when ShowNameRow moves it into _nameLine,
        // so it lands in that grid's column 1 as well.
        Grid.SetColumn(Activate, 1);

        _keyRow.Children.Add(keyPair);
        _keyRow.Children.Add(Activate);
        Children.Add(_keyRow);

        AutomationProperties.SetName(_name, "Your name");
        _nameRow.Children.Add(Theme.Label("Your name"));
        _nameLine.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        _nameLine.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        _nameLine.Children.Add(_name);
        _nameRow.Children.Add(_nameLine);
        _nameRow.Children.Add(Theme.Hint(
            "A firm license names each user. Your name is sent with the key and shown to your firm's license contact."));
        Children.Add(_nameRow);

        _result = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };
        Children.Add(_result);

        // The negative left margin cancels the 8-unit left margin each button gets below, so the
        // first button lines up with the panel edge.
        var actions = new WrapPanel { Margin = new Thickness(-8, 4, 0, 0) };
        var offline = Theme.SmallButton("Activate offline");
        offline.ToolTip = "Get a license file with this computer's code instead, from the activation page or by email.";
        // This link passes false to the offline callback, while the failure paths in ShowFailure
        // and Run pass true.
        offline.Click += (_, _) => _revealOffline(false);
        _checkIn = Theme.SmallButton("Check in now");
        _checkIn.ToolTip = "Renews the online lease of this computer's license now. " + _product + " also does this by itself.";
        _checkIn.Click += async (_, _) => await OnCheckIn();
        _move = Theme.SmallButton("Move this license to another computer");
        _move.ToolTip = "Releases this computer so you can activate the license on another one. Up to 2 moves in 12 months.";
        _move.Click += async (_, _) => await OnMove();
        _convert = Theme.SmallButton("Switch to an offline license");
        _convert.ToolTip = "Replaces this computer's online license with an offline license file that never needs a check-in. For a computer IT sets to offline only, or a network that blocks velvifen.com.";
        _convert.Click += async (_, _) => await OnConvert();
        _buy = Theme.SmallButton("Buy a license");
        _buy.ToolTip = BuyPage;
        _buy.Click += (_, _) => OpenBuyPage();
        foreach (var button in new[] { offline, _checkIn, _move, _convert, _buy })
        {
            button.Margin = new Thickness(8, 0, 0, 4);
            actions.Children.Add(button);
        }

        Children.Add(actions);
    }

    public Button Activate { get; }

    public void Update(LicenseStatus status)
    {
        // Both a seat in the verdict and a lease end date are needed; a license with either
        // missing counts as not leased and hides all three lease actions.
        var leased = status.Verdict?.Seat is not null && status.Data?.LeaseUntil is not null;
        // The comparison ignores case, so a path that differs from the per-user file location only
        // in letter case still counts as the per-user license.
        var perUser = string.Equals(status.SourcePath, _check.Service.Locations.PerUserFile,
                                    StringComparison.OrdinalIgnoreCase);
        _checkIn.Visibility = leased ? Visibility.Visible : Visibility.Collapsed;
        _move.Visibility = leased && perUser ? Visibility.Visible : Visibility.Collapsed;
        _convert.Visibility = leased && perUser ? Visibility.Visible : Visibility.Collapsed;
        // The buy button is hidden only for a licensed status whose edition is not Trial. For
        // example, a licensed Trial still shows it. A licensed status with no data also hides it,
        // because the null edition compares unequal to Trial.
        _buy.Visibility = status.Mode == LicenseMode.Licensed && status.Data?.Edition != LicenseEdition.Trial
            ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// The single status line for progress, success and failure; each call overwrites the previous
    /// text and color.
    /// </summary>
    public void Show(string text, Brush brush)
    {
        _result.Text = text;
        _result.Foreground = brush;
    }

    private async Task OnActivate()
    {
        if (_busy)
            return;
        // The key is also read here rather than inside the lambda, because Run executes that
        // lambda on a worker thread.
        var key = _key.Text;
        // The name box is visible only when the key needs one, so the name is
        // read only when it will be sent. Read it on the UI thread, not inside
        // the lambda.
        string? name = _nameRow.Visibility == Visibility.Visible ? _name.Text : null;
        // With the name row hidden, name stays null and this check is skipped.
        if (_nameRow.Visibility == Visibility.Visible && string.IsNullOrWhiteSpace(name))
        {
            Show("Type your name, then click Activate.", Theme.Warning);
            _name.Focus();
            return;
        }

        var result = await Run("Connecting to velvifen.com...",
            online => online.ActivateAsync(key, name));
        // Null means Run caught an exception and has already shown a message and opened the
        // offline panel.
        if (result is null)
            return;

        switch (result.Kind)
        {
            case OnlineResultKind.Done:
                // After success the key box is emptied and the name row is collapsed, which also
                // moves Activate back beside the key.
                _key.Clear();
                ShowNameRow(false);
                Show(result.Message, result.Verdict?.State == LicenseState.Valid ? Theme.Good : Theme.Warning);
                break;
            case OnlineResultKind.NeedsUserName:
                // Moves Activate under the name box, so the next click sends the same key together
                // with the typed name.
                ShowNameRow(true);
                Show("Type your name, then click Activate.", Theme.Warning);
                _name.Focus();
                break;
            default:
                ShowFailure(result);
                break;
        }
    }

    private void ShowNameRow(bool show)
    {
        _nameRow.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        // The button lives in whichever row is shown.
        var hide = show ? _keyRow : _nameLine;
        var shown = show ? _nameLine : _keyRow;
        // A WPF element cannot be added while it is still a child of another panel, so removal
        // comes first. The Contains checks make a repeated call with the same value a no-op.
        if (hide.Children.Contains(Activate))
            hide.Children.Remove(Activate);
        if (!shown.Children.Contains(Activate))
            shown.Children.Add(Activate);
    }

    private async Task OnCheckIn()
    {
        if (_busy)
            return;
        // NothingToDo is shown muted rather than as a failure; any other kind that is not Done
        // goes to ShowFailure.
        var result = await Run("Checking in with velvifen.com...", online => online.CheckInAsync(false));
        if (result is null)
            return;
        if (result.Kind == OnlineResultKind.Done)
            Show(result.Message, Theme.Good);
        else if (result.Kind == OnlineResultKind.NothingToDo)
            Show("This license does not need a check-in.", Theme.Muted);
        else
            ShowFailure(result);
    }

    private async Task OnMove()
    {
        if (_busy)
            return;
        var consent = MessageWindow.Show(Window.GetWindow(this), default,
            new DialogSpec(PopupTexts.MoveLicense(_product, "velvifen.com"))
            {
                Title = _product
            });
        // Any answer other than "Do", including closing the dialog, returns before anything is
        // sent.
        if (consent != "Do")
            return;

        var result = await Run("Releasing this computer...", online => online.DeactivateAsync());
        if (result is null)
            return;
        if (result.Kind == OnlineResultKind.Done)
            Show(result.Message, Theme.Good);
        else
            ShowFailure(result);
    }

    private async Task OnConvert()
    {
        if (_busy)
            return;
        var consent = MessageWindow.Show(Window.GetWindow(this), default,
            new DialogSpec(PopupTexts.ConvertToOffline(_product, "velvifen.com", "support@velvifen.com"))
            {
                Title = _product
            });
        if (consent != "Do")
            return;

        var result = await Run("Getting an offline license file from velvifen.com...",
                               online => online.ConvertToOfflineAsync());
        if (result is null)
            return;
        // Success is still shown as a warning when the reread verdict is not Valid.
        if (result.Kind == OnlineResultKind.Done)
            Show(result.Message, result.Verdict?.State == LicenseState.Valid ? Theme.Good : Theme.Warning);
        else
            ShowFailure(result);
    }

    /// <summary>
    /// When the result offers offline activation, show the reason with how to
    /// activate offline and open the offline panel; otherwise show the failure.
    /// </summary>
    private void ShowFailure(OnlineResult result)
    {
        // Warning color and the offline panel replace the red failure text only when the result
        // says offline activation is an option.
        if (result.OfferOffline)
        {
            Show(result.Message + " Activate offline instead: copy this computer's code below and get a license " +
                 "file from the activation page at velvifen.com or by email from support@velvifen.com.", Theme.Warning);
            _revealOffline(true);
            return;
        }

        Show(result.Message, Theme.Bad);
    }

    /// <summary>
    /// Runs one call off the UI thread with the controls disabled, then rereads
    /// the license.
    /// </summary>
    private async Task<OnlineResult?> Run(string working,
                                          Func<OnlineLicensing, Task<OnlineResult>> action)
    {
        // Flag and disabled controls are set before the first await, so clicks that arrive during
        // the call are ignored or blocked.
        _busy = true;
        SetEnabled(false);
        Show(working, Theme.Muted);
        try
        {
            // The online object is read on the UI thread and handed to the worker, so the worker
            // touches no control.
            var online = _check.Online;
            return await Task.Run(() => action(online));
        }
        catch (Exception e)
        {
            Log.Error("Online licensing", e);
            Show("Could not reach velvifen.com.", Theme.Bad);
            _revealOffline(true);
            return null;
        }
        finally
        {
            // This block runs on success and on failure alike, and before the caller shows the
            // result message. The license is reread and the page refreshed after every call, and
            // the caller's text then replaces the working message.
            _busy = false;
            SetEnabled(true);
            _check.Refresh();
            _refresh();
        }
    }

    private void SetEnabled(bool enabled)
    {
        // The offline and buy buttons are not in this list, so they stay usable during a call.
        Activate.IsEnabled = enabled;
        _checkIn.IsEnabled = enabled;
        _move.IsEnabled = enabled;
        _convert.IsEnabled = enabled;
        _key.IsEnabled = enabled;
        _name.IsEnabled = enabled;
    }

    private void OpenBuyPage()
    {
        try
        {
            // UseShellExecute is needed to hand a web address to the default browser; without it
            // the address would be started as a program.
            Process.Start(new ProcessStartInfo(BuyPage) { UseShellExecute = true });
        }
        catch (Exception e) when (e is Win32Exception or InvalidOperationException)
        {
            Show("Open " + BuyPage + " in your browser to buy a license.", Theme.Muted);
        }
    }
}
