/*
 * Shows the license state of the current session and lets the user install, remove or activate a
 * license from one window. The constructor builds the whole control tree once and keeps the parts
 * that change in fields. ShowStatus then reads the check's CurrentStatus and rewrites the headline
 * card, the detail rows, the activation text, the lease warning and the update notice, and decides
 * where the online key panel sits. Each action that changes the license file (Install, Remove)
 * calls _check.Refresh and then ShowStatus, so the screen follows the fresh status. Messages go to
 * one of two lines: _result under the offline steps and _topResult near the top. The online panel
 * is optional; without it, More options opens expanded on the offline steps.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using ScheduleLink.Core.Licensing;
using ScheduleLink.Core.Licensing.Online;
using ScheduleLink.Ui.Diagnostics;
using ScheduleLink.Ui.Licensing;
using ScheduleLink.Ui.Hosting;

namespace ScheduleLink.Ui.Windows
{
    /// <summary>
    /// The license window: what version this is, who is licensed, how to get a license, and where
    /// the logs are.
    /// </summary>
    public sealed class LicenseWindow : Window
    {
        /// <summary>
        /// The shared check from License.Current when it is a FileLicenseCheck, so this window
        /// reads the same state as the rest of the add-in; otherwise a fresh check of its own.
        /// </summary>
        private readonly FileLicenseCheck _check;
        private readonly string _hostName;

        /// <summary>
        /// Badge at the right of the headline card; ShowStatus replaces its content on every
        /// refresh.
        /// </summary>
        private readonly ContentControl _chip = new ContentControl { Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, Focusable = false };
        /// <summary>
        /// Square behind the status glyph; ShowStatus tints its background from the headline brush.
        /// </summary>
        private readonly Border _tile = new Border { Width = 40, Height = 40, CornerRadius = new CornerRadius(10), Margin = new Thickness(0, 0, 12, 0), VerticalAlignment = VerticalAlignment.Center };
        private readonly TextBlock _glyph = new TextBlock { FontSize = 18, FontWeight = FontWeights.SemiBold, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        private readonly TextBlock _headline = new TextBlock { TextWrapping = TextWrapping.Wrap, FontWeight = FontWeights.SemiBold, FontSize = 15 };
        private readonly TextBlock _headlineDetail = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 12, Margin = new Thickness(0) };
        /// <summary>
        /// Two-column label/value grid that ShowStatus clears and refills, rows and row definitions
        /// both.
        /// </summary>
        private readonly Grid _details = new Grid { Margin = new Thickness(0, 4, 0, 0) };
        private readonly Grid _computer = new Grid { Margin = new Thickness(0, 4, 0, 0) };
        private readonly TextBlock _activation = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };
        /// <summary>
        /// Collapsed until the check returns lease warning text.
        /// </summary>
        private readonly TextBlock _leaseWarning = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 12), FontWeight = FontWeights.SemiBold, Visibility = Visibility.Collapsed };
        /// <summary>
        /// Update notice row at the top, collapsed while the check has no notice to show.
        /// </summary>
        private readonly DockPanel _update = new DockPanel { Margin = new Thickness(0, 0, 0, 12), LastChildFill = true, Visibility = Visibility.Collapsed };
        private readonly TextBlock _updateText = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 12, VerticalAlignment = VerticalAlignment.Center };
        private readonly Button _updateLink;
        /// <summary>
        /// The address OpenUpdateLink opens. The top notice and the manual check both write it, so
        /// whichever ran last decides where both Download buttons go; empty means there is nothing
        /// to open.
        /// </summary>
        private string _updateUrl = string.Empty;
        /// <summary>
        /// Paste box for license text; it accepts Return so multi-line license files paste intact,
        /// and it is cleared after a successful install.
        /// </summary>
        private readonly TextBox _paste = new TextBox
        {
            AcceptsReturn = true,
            TextWrapping = TextWrapping.NoWrap,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            Height = 110
        };
        /// <summary>
        /// Message line under the offline steps, written by SetResult for code, request and file
        /// actions.
        /// </summary>
        private readonly TextBlock _result = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) };
        /// <summary>
        /// Message line near the top, written by SetTop for help, update, log folder and
        /// copy-details actions.
        /// </summary>
        private readonly TextBlock _topResult = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };
        private readonly TextBlock _checkAnswer = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 12, VerticalAlignment = VerticalAlignment.Center };
        /// <summary>
        /// Row for the manual update check's answer, hidden until a check has run.
        /// </summary>
        private readonly DockPanel _checkAnswerRow = new DockPanel { Margin = new Thickness(0, 6, 0, 0), LastChildFill = true, Visibility = Visibility.Collapsed };
        // The Download button beside the update check's answer; null when that check is not offered.
        private Button? _checkLink;
        /// <summary>
        /// Enabled by ShowStatus only while a per-user license file exists.
        /// </summary>
        private readonly Button _remove;
        private readonly Button _close;
        /// <summary>
        /// Online activation panel; null when the offline switch is set, and every use checks for
        /// that.
        /// </summary>
        private readonly OnlineActivationPanel? _online;
        /// <summary>
        /// Highlighted box near the top that hosts the key panel while this computer is not
        /// licensed; PlaceKeyBox shows or hides it.
        /// </summary>
        private readonly Border _keyBox = new Border
        {
            CornerRadius = new CornerRadius(10),
            BorderThickness = new Thickness(1.5),
            Padding = new Thickness(20, 0, 20, 16),
            Margin = new Thickness(0, 0, 0, 16),
            Visibility = Visibility.Collapsed
        };
        /// <summary>
        /// Parent for the online panel inside _keyBox, used while not licensed.
        /// </summary>
        private readonly StackPanel _keyHost = new StackPanel();
        /// <summary>
        /// Parent for the online panel inside More options, used once licensed.
        /// </summary>
        private readonly StackPanel _moreKeyHost = new StackPanel();
        /// <summary>
        /// The offline activation steps; collapsed at start when the online panel exists, and shown
        /// by RevealOffline.
        /// </summary>
        private readonly StackPanel _offline = new StackPanel();
        /// <summary>
        /// Section title whose wording RevealOffline changes when the online service could not be
        /// reached.
        /// </summary>
        private readonly TextBlock _offlineTitle;
        private readonly Expander _more = new Expander { Margin = new Thickness(0, 16, 0, 0) };

        /// <summary>
        /// owner is a native window handle, used both to centre this window and to set it as the
        /// owner.
        /// </summary>
        public LicenseWindow(IntPtr owner, string hostName)
        {
            _check = ScheduleLink.Ui.Licensing.License.Current as FileLicenseCheck ?? new FileLicenseCheck();
            // Refresh runs before any status is read, so the window opens on the current state of
            // the license files.
            _check.Refresh();
            _hostName = hostName;

            Title = "Schedule Link: About / License";
            Icon = ProductIcon.Glyph();
            Theme.Apply(this);
            ShowInTaskbar = false;
            ResizeMode = ResizeMode.CanResize;
            NativeWindows.CentreOnOwner(this, owner);
            Width = 720;
            // The height is chosen by WindowLayout.DefaultHeight from the screen's work area, so
            // the window fits smaller screens.
            Height = WindowLayout.DefaultHeight(SystemParameters.WorkArea.Height, 620, 860);
            MinWidth = 540;
            MinHeight = 460;

            NativeWindows.SetOwner(this, owner);

            AccessKeys.Attach(this);

            _paste.FontFamily = Theme.MonoFont;
            _paste.VerticalContentAlignment = VerticalAlignment.Top;
            _keyBox.BorderBrush = Theme.Coral;
            _keyBox.Background = Theme.CoralWash;

            var root = new DockPanel { LastChildFill = true };

            BuildStamp build = _check.Service.Build;
            root.Children.Add(Theme.Header("Schedule Link", "About / License",
                "Version, license and where the logs are.", Icons.Vector(IconKind.License, Theme.IconTone), null));

            var actions = new StackPanel { Orientation = Orientation.Horizontal };
            _close = Theme.Button("Close");
            // IsCancel makes Escape close the window.
            _close.IsCancel = true;
            _close.Click += (s, e) => Close();

            // F1 opens the same quick start as the Help button.
            Button help = Theme.Button("Help");
            help.ToolTip = "Opens the Schedule Link quick start in your browser (F1): https://velvifen.com/help/schedule-link";
            help.Click += (s, e) => OpenHelp();
            // PreviewKeyDown sees F1 before focused children such as the paste box do; marking it
            // handled stops the key from going any further.
            PreviewKeyDown += (s, e) =>
            {
                if (e.Key != Key.F1)
                    return;
                e.Handled = true;
                OpenHelp();
            };

            actions.Children.Add(help);
            actions.Children.Add(_close);
            var footer = new TextBlock
            {
                Text = "Questions? support@velvifen.com",
                Foreground = Theme.Muted,
                VerticalAlignment = VerticalAlignment.Center,
                TextWrapping = TextWrapping.Wrap
            };
            // The button bar is added before the scroll viewer, which must stay the last child so
            // LastChildFill gives it the remaining space.
            root.Children.Add(Theme.ButtonBar(actions, footer));

            var stack = new StackPanel { Margin = new Thickness(24, 16, 24, 20) };

            // The headline card: the plain answer to "am I licensed?", with a matching badge.
            _tile.Child = _glyph;
            var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            text.Children.Add(_headline);
            text.Children.Add(_headlineDetail);

            var head = new DockPanel { Margin = new Thickness(0, 12, 0, 0) };
            DockPanel.SetDock(_tile, Dock.Left);
            DockPanel.SetDock(_chip, Dock.Right);
            head.Children.Add(_tile);
            head.Children.Add(_chip);
            head.Children.Add(text);
            stack.Children.Add(Theme.Card(head));

            // A build that does not accept licenses says so in red under the card, and CopyDetails
            // repeats the same sentence.
            if (!_check.Service.AcceptsLicenses)
                stack.Children.Add(new TextBlock
                {
                    Text = "Test build: licenses not accepted. This build has no production license key, so no license file can be installed; "
                        + "it runs on the trial only. Do not distribute it.",
                    Foreground = Theme.Bad,
                    FontWeight = FontWeights.SemiBold,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, -4, 0, 12)
                });

            stack.Children.Add(_leaseWarning);

            // How this product finds out about updates.
            _updateText.Foreground = Theme.Muted;
            _updateLink = Theme.SmallButton("Download");
            _updateLink.VerticalAlignment = VerticalAlignment.Center;
            _updateLink.Margin = new Thickness(4, 0, 0, 0);
            _updateLink.Click += (s, e) => OpenUpdateLink();
            DockPanel.SetDock(_updateLink, Dock.Right);
            _update.Children.Add(_updateLink);
            _update.Children.Add(_updateText);
            stack.Children.Add(_update);

            // Enter a license key and activate offline sit near the top, where a new person looks first; the card
            // states the status above it. The box is moved when the status changes.
            if (!OfflineSwitch.IsSet())
            {
                // The panel receives ShowStatus and RevealOffline as callbacks, so after an
                // activation it can refresh this window or open the offline steps.
                _online = new OnlineActivationPanel(_check, "Schedule Link", ShowStatus, RevealOffline);
                _keyBox.Child = _keyHost;
                _offline.Visibility = Visibility.Collapsed;
            }
            else
            {
                _close.IsDefault = true;
            }

            stack.Children.Add(_keyBox);

            stack.Children.Add(Theme.Section("Version"));
            // The settings path goes through FriendlyPath so the user's profile folder shows as
            // %APPDATA%.
            stack.Children.Add(Theme.Hint(
                "Schedule Link " + build.VersionText + (build.IsPreV1 ? " early access" : string.Empty)
                + " for Autodesk® Revit® and AutoCAD®. Running in " + _hostName
                + ". Released " + LicenseData.FriendlyDate(build.ReleaseDate) + ". Settings and logs: " + FriendlyPath(AppPaths.Root)));

            var logs = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 12, 0, 0) };
            Button openLogs = Theme.Button("Open log folder");
            openLogs.Margin = new Thickness(0, 0, 8, 0);
            openLogs.ToolTip = AppPaths.Logs;
            openLogs.Click += (s, e) => OpenFolder(AppPaths.Logs);
            Button copyDetails = Theme.Button("Copy details for support");
            copyDetails.Margin = new Thickness(0);
            copyDetails.ToolTip = "Copies the version, license status and this computer's code, to paste into an email to support@velvifen.com.";
            copyDetails.Click += (s, e) => CopyDetails();
            logs.Children.Add(openLogs);
            logs.Children.Add(copyDetails);
            stack.Children.Add(logs);

            // The manual update check is built only when UpdateCheck.Released is set; otherwise
            // _checkLink stays null and CheckForUpdates is never wired.
            if (UpdateCheck.Released)
            {
                var manual = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 0) };
                Button check = Theme.Button("Check for updates");
                // The button is passed in so CheckForUpdates can disable it while the request
                // runs.
                check.Click += async (s, e) => await CheckForUpdates(check);
                manual.Children.Add(check);
                manual.Children.Add(new TextBlock
                {
                    Text = "Asks velvifen.com for the newest version. Sends only the product name.",
                    Foreground = Theme.Muted,
                    FontSize = 12,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(8, 0, 0, 0),
                    TextWrapping = TextWrapping.Wrap
                });
                stack.Children.Add(manual);

                _checkLink = Theme.SmallButton("Download");
                _checkLink.VerticalAlignment = VerticalAlignment.Center;
                _checkLink.Margin = new Thickness(8, 0, 0, 0);
                _checkLink.Click += (s, e) => OpenUpdateLink();
                DockPanel.SetDock(_checkLink, Dock.Right);
                _checkAnswerRow.Children.Add(_checkLink);
                _checkAnswerRow.Children.Add(_checkAnswer);
                stack.Children.Add(_checkAnswerRow);
            }

            stack.Children.Add(_topResult);

            // Everything about getting a license starts collapsed: the trial covers most people, and an
            // expanded "how to get a license file" section would be the first thing under the heading.
            var more = new StackPanel();
            more.Children.Add(Theme.Section("License details"));
            _details.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(120) });
            _details.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            more.Children.Add(_details);
            more.Children.Add(_activation);

            // The enter-a-key box moves here once this computer is licensed (it is created before this, in the card).
            more.Children.Add(_moreKeyHost);

            // _offlineTitle is readonly, so it has to be assigned here in the constructor before
            // RevealOffline can change its text.
            _offlineTitle = Theme.Section("Activate offline");
            _offline.Children.Add(_offlineTitle);
            more.Children.Add(_offline);
            StackPanel offline = _offline;
            // The copyable code, with its copy button to its right.
            offline.Children.Add(Theme.Label("1. Copy this computer's code"));
            _computer.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            _computer.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var codeLabel = new TextBlock { Text = "This computer's code", Foreground = Theme.Muted, Margin = new Thickness(0) };
            // A read-only text box rather than a text block, so the user can select the code by
            // hand; it shows "Not available" when the computer's code could not be read.
            var code = new TextBox
            {
                Text = _check.Service.Computer.Code ?? "Not available",
                IsReadOnly = true,
                BorderThickness = new Thickness(0),
                Background = Brushes.Transparent,
                Padding = new Thickness(0),
                FontFamily = Theme.MonoFont,
                FontSize = 18,
                FontWeight = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center
            };
            var codeStack = new StackPanel();
            codeStack.Children.Add(codeLabel);
            codeStack.Children.Add(code);
            Button copyCode = Theme.Button("Copy");
            copyCode.VerticalAlignment = VerticalAlignment.Bottom;
            copyCode.ToolTip = "Copies this computer's code.";
            copyCode.Click += (s, e) => CopyCode();
            Grid.SetColumn(copyCode, 1);
            _computer.Children.Add(codeStack);
            _computer.Children.Add(copyCode);
            offline.Children.Add(_computer);
            offline.Children.Add(Theme.Hint("The code is the same for every VelviFen product on this computer."));

            offline.Children.Add(Theme.Label("2. Get your license file"));
            offline.Children.Add(Theme.Hint("On any computer with internet, go to velvifen.com/activate. Enter your order number and email, then this code and your name, and download the license file. "
                + "Or email this code, your name and your order number to support@velvifen.com, and we email the file back within one business day. "
                + "This offline way sends nothing from Schedule Link."));
            Button copyRequest = Theme.SmallButton("Copy an email request instead");
            copyRequest.HorizontalAlignment = HorizontalAlignment.Left;
            copyRequest.ToolTip = "Copies a ready-to-send activation request with this computer's code, for support@velvifen.com.";
            copyRequest.Click += (s, e) => CopyRequest();
            offline.Children.Add(copyRequest);

            offline.Children.Add(Theme.Label("3. Install the license file"));
            offline.Children.Add(Theme.Hint("Your license file (ScheduleLink.lic) was emailed to you or downloaded from the activation page. "
                + "Install it, or paste its text below. It is checked on this computer; nothing is sent anywhere."));
            Button browse = Theme.Button("Install license file...");
            browse.Margin = new Thickness(0, 8, 0, 8);
            browse.HorizontalAlignment = HorizontalAlignment.Left;
            browse.Click += (s, e) => Browse();
            offline.Children.Add(browse);
            offline.Children.Add(_paste);
            var paste = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
            Button install = Theme.Button("Install pasted license");
            install.Margin = new Thickness(0);
            // The second argument only describes the source in log lines; Browse passes the file
            // name instead.
            install.Click += (s, e) => Install(_paste.Text, "the pasted text");
            _remove = Theme.Button("Remove my license file");
            _remove.Click += (s, e) => Remove();
            paste.Children.Add(install);
            paste.Children.Add(_remove);
            offline.Children.Add(paste);
            offline.Children.Add(_result);

            more.Children.Add(Theme.Hint(
                "For a firm license, IT can place ScheduleLink.lic in " + _check.Service.Locations.AllUsersFolder
                + " for every user (the installer's /LICENSE= option does this). To turn every online licensing call off on a computer, "
                + "IT sets Offline = 1 under HKLM\\SOFTWARE\\VelviFen\\ScheduleLink (or SELFSAME_OFFLINE=1). "
                + "Linked schedules already drawn always stay in your drawings, licensed or not."));

            var legal = Theme.Hint(
                "Schedule Link is made by VelviFen LLC. Copyright (c) 2026 VelviFen LLC. All rights reserved. "
                + "Licensed, not sold: copying or reselling it is not allowed (see the License Agreement). "
                + "Autodesk, Revit and AutoCAD are registered trademarks of Autodesk, Inc.");
            legal.Margin = new Thickness(0, 12, 0, 0);
            more.Children.Add(legal);

            var header = new StackPanel();
            header.Children.Add(new TextBlock { Text = "More options", FontWeight = FontWeights.SemiBold });
            header.Children.Add(new TextBlock
            {
                Text = "Enter a license key, activate offline, install a license file, remove my license",
                Foreground = Theme.Muted,
                TextWrapping = TextWrapping.Wrap
            });
            _more.Header = header;
            _more.Content = more;
            stack.Children.Add(_more);

            // Only the body scrolls; the header and button bar stay fixed.
            root.Children.Add(new ScrollViewer { Content = stack, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
            Content = root;

            // No internet to activate by code: show the offline steps instead.
            if (_online == null)
                _more.IsExpanded = true;

            // ShowStatus runs first and passes the status to the online panel; ShowNotice then
            // writes any pending notice into that panel afterwards.
            ShowStatus();
            ShowNotice();
        }

        internal static string FriendlyPath(string path)
        {
            string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            return appData.Length > 0 && path.StartsWith(appData, StringComparison.OrdinalIgnoreCase)
                ? "%APPDATA%" + path.Substring(appData.Length)
                : path;
        }

        // The licensing code's last word, shown once where it belongs rather than in a message box.
        private void ShowNotice()
        {
            // The notice is shown inside the online panel, so without one there is nowhere to put
            // it.
            if (_online == null)
                return;
            try
            {
                // An empty notice shows nothing; file or access errors are logged and the window
                // still opens.
                string notice = _check.Online.TakeNotice();
                if (notice.Length > 0)
                    _online.Show(notice, Theme.Bad);
            }
            catch (IOException e) { Log.Error("License notice", e); }
            catch (UnauthorizedAccessException e) { Log.Error("License notice", e); }
        }

        /// <summary>
        /// Called by the online panel. It opens More options, makes the offline steps visible and
        /// retitles them to "instead" wording when the online service could not be reached.
        /// </summary>
        private void RevealOffline(bool becauseUnreachable)
        {
            _more.IsExpanded = true;
            _offline.Visibility = Visibility.Visible;
            _offlineTitle.Text = becauseUnreachable ? "Activate offline instead" : "Activate offline";

            // Show the activation box rather than the card's headline: rendering waits for the layout changes above,
            // so the box stays in view instead of being pushed off the bottom.
            Dispatcher.BeginInvoke(new Action(() => _offlineTitle.BringIntoView()), System.Windows.Threading.DispatcherPriority.Loaded);
        }

        /// <summary>
        /// A file that the check reports as licensed but whose data is a trial edition with an
        /// expiry date is treated as a trial everywhere in this window, not as a purchased license.
        /// </summary>
        private static bool IsTrialFile(LicenseStatus status)
            => status.Mode == LicenseMode.Licensed && status.Data?.Edition == LicenseEdition.Trial && status.Data.Expires != null;

        /// <summary>Who the license is for, by company name when there is one.</summary>
        private static string Who(LicenseData d)
            => d.Organization.Length > 0 ? d.Organization : d.Licensee;

        /// <summary>The one-line truth when a license is installed, written in a person's own terms.</summary>
        private string LicensedLine(LicenseStatus status)
        {
            // Requires Data to be non-null; ShowStatus calls this only in the licensed branch,
            // where that has been checked.
            LicenseData d = status.Data!;
            // Seats 0 means unlimited, so 0 reads "unlimited computers", 1 reads "1 computer" and
            // 3 reads "3 computers".
            string seats = d.Seats == 0 ? "unlimited computers"
                : d.Seats == 1 ? "1 computer"
                : d.Seats.ToString(CultureInfo.InvariantCulture) + " computers";

            var line = new StringBuilder(Edition(d)).Append(", ").Append(seats).Append(". This computer is listed.");
            // The check-in line appears only for a leased license whose verdict found this
            // computer's seat; every other license shows its updates-until date instead.
            if (d.LeaseUntil != null && status.Verdict?.Seat != null)
            {
                // The check-in is 30 days before the lease ends, but never before today.
                DateTime check = d.LeaseUntil.Value.AddDays(-30);
                // A lease ending in 45 days gives a check-in about 15 days from now; one ending in
                // 10 days would fall in the past, so today is shown instead.
                if (check < DateTime.Today)
                    check = DateTime.Today;

                line.Append(" Next check-in about ").Append(LicenseData.FormatDate(check)).Append('.');
            }
            else
                line.Append(" Updates until ").Append(UpdatesUntil(status)).Append('.');
            return line.ToString();
        }

        /// <summary>
        /// Puts the license-key box near the top (shown only when this computer is not yet licensed).
        /// </summary>
        private void PlaceKeyBox(bool noLicense)
        {
            // Without the online panel there is nothing to place, and the default button set in
            // the constructor stays as it is.
            if (_online == null)
                return;

            // A WPF element can have only one logical parent, so the panel is detached from its
            // current host before it is added to the other one.
            if (_online.Parent is Panel oldParent)
                oldParent.Children.Remove(_online);

            (noLicense ? _keyHost : _moreKeyHost).Children.Add(_online);
            _keyBox.Visibility = noLicense ? Visibility.Visible : Visibility.Collapsed;
            // Exactly one default button at a time: Activate while not licensed, so Enter
            // activates, and Close once licensed.
            _online.Activate.IsDefault = noLicense;
            _close.IsDefault = !noLicense;
        }

        // ----- refresh ----------------------------------------------------------------------

        private void ShowStatus()
        {
            // Sorts the status into three cases: licensed (licensed mode, not a trial file, data
            // present), trial (a trial file or trial mode), and otherwise not licensed. Each case
            // sets the headline text, the glyph and one brush that colours the glyph, tile and
            // chip.
            LicenseStatus status = _check.CurrentStatus;
            LicenseData? data = status.Data;
            bool trial = IsTrialFile(status);
            bool licensed = status.Mode == LicenseMode.Licensed && !trial && data != null;

            Brush headline;
            if (licensed)
            {
                _headline.Text = "Licensed to " + Who(data!);
                _headlineDetail.Text = LicensedLine(status);
                headline = Theme.Good;
                _glyph.Text = "✓";
            }
            else if (trial || status.Mode == LicenseMode.Trial)
            {
                // The status headline is split at its first ". ": "Trial: 12 days left. Buy a
                // license to keep using it." gives the headline "Trial: 12 days left" and the
                // detail "Buy a license to keep using it.". Without a separator, the whole text
                // minus its trailing dots becomes the headline and the detail stays empty, which
                // collapses it below.
                int sentence = status.Headline.IndexOf(". ", StringComparison.Ordinal);
                _headline.Text = sentence > 0 ? status.Headline.Substring(0, sentence) : status.Headline.TrimEnd('.');
                _headlineDetail.Text = sentence > 0 ? status.Headline.Substring(sentence + 2) : string.Empty;
                headline = Theme.Warning;
                _glyph.Text = "i";
            }
            else
            {
                _headline.Text = "Not licensed";
                _headlineDetail.Text = status.Headline;
                headline = Theme.Bad;
                _glyph.Text = "!";
            }

            _headlineDetail.Foreground = Theme.Muted;
            _headlineDetail.Visibility = _headlineDetail.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
            _glyph.Foreground = headline;
            // In normal colours the tile is the headline colour blended 16% toward the window
            // background; in high contrast, or with a brush that is not solid, it falls back to
            // Surface2.
            _tile.Background = headline is SolidColorBrush color && !Theme.HighContrast
                ? Theme.Frozen(Theme.Mix(color.Color, ((SolidColorBrush)Theme.Background).Color, 0.16))
                : Theme.Surface2;
            // A trial file reports licensed mode but is not counted as licensed here, so its chip
            // falls through to "Trial", as does trial mode.
            _chip.Content = Theme.Chip(licensed ? "Licensed" : status.Mode == LicenseMode.NotLicensed ? "Not licensed" : "Trial", headline);

            // The place for entering a license key depends on this computer, so it is decided by the verdict rather
            // than left as it happened to be: with none, the box at the top says so; once licensed, it is down by
            // Activate offline, where the rest of the licensing happens.
            PlaceKeyBox(!licensed);

            // Rows are rebuilt from scratch on each refresh; without clearing both the children
            // and the row definitions, every refresh would append another copy of the rows.
            _details.Children.Clear();
            _details.RowDefinitions.Clear();
            // A trial file shows only its end date and id; a real license shows the full set, with
            // Replaces, Signed by and Notes added only when they have values.
            if (data != null && trial)
            {
                Row("Trial ends", LicenseData.FriendlyDate(data.Expires!.Value));
                Row("License id", data.LicenseId);
            }
            else if (data != null)
            {
                Row("Licensee", data.Licensee);
                Row("Company", data.Organization);
                Row("Email", data.Email);
                Row("Edition", Edition(data));
                Row("Seats", data.Seats == 0 ? "Unlimited" : data.Seats.ToString(CultureInfo.InvariantCulture));
                Row("License id", data.LicenseId);
                Row("Updates until", UpdatesUntil(status));
                Row("Issued", LicenseData.FriendlyDate(data.Issued));
                if (data.Replaces.Length > 0)
                    Row("Replaces", data.Replaces);
                TrustedKey? key = status.Verdict?.SignedBy;
                if (key != null)
                    Row("Signed by", (key.Role == KeyRole.Web ? "Web key " : "Offline key ") + key.KeyId);
                if (data.Notes.Length > 0)
                    Row("Notes", data.Notes);
            }

            // Trial progress is listed only while not in licensed mode, and a trial that has not
            // started says when it will.
            if (status.Trial != null && status.Mode != LicenseMode.Licensed)
                Row("Trial", status.Trial.IsNotStarted
                    ? "Not started yet: it starts the first time you use a command"
                    : "Started " + LicenseData.FriendlyDate(status.Trial.Started) + ", last day " + LicenseData.FriendlyDate(status.Trial.LastDay));
            // With no license file found, the row names both folders that were searched.
            Row("License file", status.SourcePath ?? "None found in " + _check.Service.Locations.PerUserFolder + " or " + _check.Service.Locations.AllUsersFolder);

            if (data?.LeaseUntil != null)
            {
                DateTime lease = data.LeaseUntil.Value;
                // The lease row appears only when this computer holds a seat; a CheckInRequired
                // verdict switches the text from "Until" to "Ended".
                if (status.Verdict?.Seat != null)
                    Row("Online lease", status.Verdict.State == LicenseState.CheckInRequired
                        ? "Ended " + LicenseData.FriendlyDate(lease) + ". Check in to keep using this license."
                        : "Until " + LicenseData.FriendlyDate(lease) + ". Renewed by itself when this computer is online.");
            }
            _remove.IsEnabled = File.Exists(_check.Service.Locations.PerUserFile);

            // The remaining panels refresh from the same status, and the online panel comes last
            // so it sees what was just shown.
            ShowActivation(status);
            ShowLeaseWarning();
            ShowUpdateNotice();
            _online?.Update(status);
        }

        // ----- how this product finds out about updates -------------------------------------
        private void ShowUpdateNotice()
        {
            // A null notice hides the row and clears the shared link address, so a Download button
            // does not keep opening an old notice's link.
            UpdateNoticeText? notice = _check.UpdateNoticeText();
            if (notice == null)
            {
                _update.Visibility = Visibility.Collapsed;
                _updateUrl = string.Empty;
                return;
            }

            _updateText.Text = notice.Text;
            _updateUrl = notice.LinkUrl;
            _updateLink.Content = notice.LinkText;
            _updateLink.ToolTip = notice.LinkUrl;
            // The Download button shows only when the notice carries a link.
            _updateLink.Visibility = notice.LinkUrl.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
            _update.Visibility = Visibility.Visible;
        }

        private async Task CheckForUpdates(Button button)
        {
            // The button stays disabled while the request runs, so a second click cannot start an
            // overlapping check; finally turns it back on even when the await throws.
            button.IsEnabled = false;
            try
            {
                UpdateCheckResult result = await _check.CheckForUpdatesAsync();
                _checkAnswer.Text = result.Text;
                // A problem answer shows in the warning colour, and any other answer in muted
                // text.
                _checkAnswer.Foreground = result.Problem ? Theme.Warning : Theme.Muted;
                // Overwrites the address set by the top notice, so both Download buttons now open
                // this answer's link.
                _updateUrl = result.LinkUrl;

                if (_checkLink != null)
                {
                    _checkLink.Content = result.LinkText;
                    _checkLink.ToolTip = result.LinkUrl;
                    _checkLink.Visibility = result.LinkUrl.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
                }
                _checkAnswerRow.Visibility = Visibility.Visible;
            }
            finally
            {
                button.IsEnabled = true;
            }
        }

        // ----- help --------------------------------------------------------------------------
        private void OpenHelp()
        {
            // WebLinks.Open reports whether the browser could be started; when it could not, the
            // address is shown as text instead.
            if (WebLinks.Open("https://velvifen.com/help/schedule-link"))
                return;

            SetTop("Open velvifen.com/help/schedule-link in your browser for the quick start.", Theme.Muted);
        }

        private void OpenUpdateLink()
        {
            // An empty address means no notice or answer offered a link, so there is nothing to
            // open.
            if (_updateUrl.Length == 0)
                return;

            try
            {
                // UseShellExecute hands the address to the shell, which opens it in the default
                // browser; when the shell cannot, the address is shown for the user to open by
                // hand.
                Process.Start(new ProcessStartInfo(_updateUrl) { UseShellExecute = true });
            }
            catch (Exception e) when (e is Win32Exception || e is InvalidOperationException)
            {
                SetTop("Open " + _updateUrl + " in your browser.", Theme.Muted);
            }
        }

        private void ShowLeaseWarning()
        {
            // A null text hides the warning; only builds with the online panel add the hint about
            // switching to an offline license.
            string? text = _check.LeaseWarningText();
            if (text == null)
            {
                _leaseWarning.Visibility = Visibility.Collapsed;
                return;
            }
            // Online builds add the recovery hint.
            _leaseWarning.Text = text + (_online == null ? string.Empty : " Or choose Switch to an offline license below while this computer can still reach velvifen.com.");
            _leaseWarning.Foreground = Theme.Warning;
            _leaseWarning.Visibility = Visibility.Visible;
        }

        private void ShowActivation(LicenseStatus status)
        {
            // The cases are tried in order: an unreadable computer code wins over everything else,
            // then no license or a trial file, then a license whose verdict lists this computer's
            // seat, and last a license issued for other computers.
            ThisComputer computer = _check.Service.Computer;
            LicenseVerdict? verdict = status.Verdict;
            LicenseData? data = status.Data;
            var text = new StringBuilder();
            Brush brush;
            if (!computer.Known)
            {
                text.Append("This computer's code could not be read: ").Append(computer.Problem);
                brush = Theme.Bad;
            }
            else if (data == null || IsTrialFile(status))
            {
                // The wording depends on whether online activation exists, so it only points to a
                // key box that is actually shown.
                text.Append(_online == null
                    ? "No license file is installed. The trial needs no activation."
                    : "No license is installed. The trial needs no activation; enter your license key below once you have bought one.");
                brush = Theme.Muted;
            }
            else
            {
                SeatActivation? seat = verdict?.Seat;
                if (seat != null)
                {
                    text.Append("Activated: this computer is listed in license ").Append(data.LicenseId);
                    if (seat.User.Length > 0)
                        text.Append(" for ").Append(seat.User);
                    text.Append('.');
                    brush = Theme.Good;
                }
                else
                {
                    text.Append("Not activated: license ").Append(data.LicenseId).Append(" is for other computers. ")
                        .Append(_online == null
                            ? "Copy this computer's code and send it with your order number to activate it."
                            : "Enter your license key below to activate this computer, or use Activate offline.");
                    brush = Theme.Warning;
                }
            }

            // For real licenses, every computer in the file is listed: this computer's exact code
            // in full with "(this computer)", any other code through ComputerCode.Mask, and "none"
            // when the list is empty.
            if (data != null && !IsTrialFile(status))
            {
                text.Append("\nComputers in the license file: ");
                IReadOnlyList<string> listed = data.AllComputers();
                for (int i = 0; i < listed.Count; i++)
                {
                    if (i > 0)
                        text.Append(", ");
                    // The comparison is ordinal, so a code that differs only in letter case is
                    // treated as another computer and masked.
                    text.Append(string.Equals(listed[i], computer.Code, StringComparison.Ordinal)
                        ? listed[i] + " (this computer)"
                        : ComputerCode.Mask(listed[i]));
                }
                if (listed.Count == 0)
                    text.Append("none");
            }

            _activation.Text = text.ToString();
            _activation.Foreground = brush;
        }

        // ----- actions ----------------------------------------------------------------------
        private void CopyCode()
        {
            try
            {
                // A null code puts an empty string on the clipboard.
                Clipboard.SetText(_check.Service.Computer.Code ?? string.Empty);
                SetResult("Copied this computer's code. Next: step 2.", Theme.Muted);
            }
            catch (COMException) { SetResult("The clipboard is busy; try again.", Theme.Warning); }
        }

        private void CopyRequest()
        {
            LicenseStatus status = _check.CurrentStatus;
            try
            {
                // The request includes the installed license id when there is one, so a request to
                // move or add a seat names the license it belongs to.
                Clipboard.SetText(ActivationRequest.EmailText("Schedule Link", _check.Service.Computer, status.Data?.LicenseId));
                SetResult("Copied: this computer's code and a ready-to-send activation request. Use it on the activation page at velvifen.com"
                    + ", or paste it into an email to support@velvifen.com with your order number.", Theme.Muted);
            }
            catch (COMException) { SetResult("The clipboard is busy; try again.", Theme.Warning); }
        }

        /// <summary>
        /// Any edition not listed here, including values added later, reads as "Single License".
        /// </summary>
        private static string Edition(LicenseData d) => d.Edition switch
        {
            LicenseEdition.Founding => "Founding user (early access)",
            LicenseEdition.Firm => "Firm License",
            LicenseEdition.Site => "Site",
            LicenseEdition.Trial => "Evaluation",
            LicenseEdition.Complimentary => "Complimentary",
            _ => "Single License"
        };

        /// <summary>
        /// Requires Data to be non-null; callers reach it only where data has been checked first.
        /// </summary>
        private static string UpdatesUntil(LicenseStatus status) => status.Data!.UpdatesText(status.Verdict);

        // ----- detail rows ------------------------------------------------------------------
        private void Row(string label, string value)
        {
            // The last argument is true only for the License id and License file rows.
            Theme.DetailRow(_details, label, value, label == "License id" || label == "License file");
        }

        // ----- license file -----------------------------------------------------------------
        private void Browse()
        {
            // CheckFileExists makes the dialog refuse names that do not exist, so the read below
            // deals only with files that were present.
            var dialog = new OpenFileDialog { Title = "Schedule Link license file", Filter = "Schedule Link license (*.lic)|*.lic|All files (*.*)|*.*", CheckFileExists = true };
            if (dialog.ShowDialog(this) != true)
                return;

            string text;
            try
            {
                // Anything over 64 KiB is refused before it is read, so a wrongly chosen large
                // file is never loaded into memory.
                if (new FileInfo(dialog.FileName).Length > 64 * 1024)
                {
                    SetResult("That file is too large to be a license file.", Theme.Bad);
                    return;
                }
                text = File.ReadAllText(dialog.FileName);
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                SetResult("The file could not be read: " + e.Message, Theme.Bad);
                return;
            }

            Install(text, Path.GetFileName(dialog.FileName));
        }

        private void Install(string text, string what)
        {
            // Empty or whitespace-only text never reaches the service, and the paste box is left
            // as it was.
            if (string.IsNullOrWhiteSpace(text))
            {
                SetResult("Paste the license text first, or browse for the file.", Theme.Warning);
                return;
            }

            string target = _check.Service.Locations.PerUserFile;
            // Recorded before Install writes to the same path, because afterwards the file exists
            // whether or not there was one before.
            bool hadOne = File.Exists(target);

            LicenseVerdict verdict;
            try
            {
                // Save errors are logged and reported; a refused license is not an exception but a
                // verdict, handled below.
                verdict = _check.Service.Install(text);
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                Log.Error("License install", e);
                SetResult("The license could not be saved to " + _check.Service.Locations.PerUserFile + ": " + e.Message, Theme.Bad);
                return;
            }

            // The status is refreshed before the verdict is reported, so the card and rows already
            // show the new state when the message appears.
            _check.Refresh();
            ShowStatus();

            // Valid and the default case clear the paste box because the file was saved; Invalid
            // and OtherComputer leave the text so the user can see what was refused. The default
            // case covers every other state, reported as saved but not covering this version.
            switch (verdict.State)
            {
                case LicenseState.Valid:
                    Log.Info("License installed: " + verdict.File!.Data!.LicenseId);
                    _paste.Clear();
                    SetResult("License installed. Thank you!", Theme.Good);
                    break;
                case LicenseState.Invalid:
                    Log.Warn("License refused from " + what + ": " + verdict.Message);
                    SetResult("Not installed: " + verdict.Message, Theme.Bad);
                    break;
                case LicenseState.OtherComputer:
                    Log.Warn("License for other computers refused from " + what + ": " + verdict.File!.Data!.LicenseId);
                    SetResult("Not installed: " + verdict.Message, Theme.Bad);
                    break;
                default:
                    Log.Info("License installed but does not cover this build: " + verdict.File!.Data!.LicenseId);
                    _paste.Clear();
                    // The backup sentence appears only when a per-user file existed before this
                    // install.
                    string backup = hadOne ? " Your previous license file is kept as " + Path.GetFileName(target) + ".bak in " + Path.GetDirectoryName(target) + "." : string.Empty;
                    SetResult("Saved, but it does not cover this version: " + verdict.Message + backup, Theme.Warning);
                    break;
            }
        }

        private void Remove()
        {
            // Nothing is removed unless the confirmation window returns "Do"; closing it or
            // choosing anything else leaves the file in place.
            if (MessageWindow.Show(this, IntPtr.Zero, PopupTexts.RemoveLicense(_check.Service.Locations.PerUserFolder)) != "Do")
                return;

            try
            {
                _check.Service.RemovePerUser();
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                SetResult("The license file could not be removed: " + e.Message, Theme.Bad);
                return;
            }

            // After a removal the status falls back to whatever else is found, such as an
            // all-users file or the trial.
            _check.Refresh();
            ShowStatus();
            SetResult("Your license file was removed.", Theme.Muted);
        }

        private void CopyDetails()
        {
            LicenseStatus status = _check.CurrentStatus;
            var text = new StringBuilder();
            // Builds plain text for an email to support: version and host, the test-build note
            // when licenses are not accepted, status, license summary, this computer's code or the
            // reason it is missing, the verdict with the signing key, and the file path.
            text.AppendLine("Schedule Link " + status.Build.VersionText + " (released " + LicenseData.FormatDate(status.Build.ReleaseDate) + ") in " + _hostName);
            if (!_check.Service.AcceptsLicenses)
                text.AppendLine("Test build: licenses not accepted. This build has no production license key, so no license file can be installed; it runs on the trial only. Do not distribute it.");
            text.AppendLine("Status: " + status.Mode + ". " + status.Headline);
            if (status.Data != null)
            {
                text.AppendLine("License: " + status.Data.LicenseId + ", " + LicenseData.EditionText(status.Data.Edition)
                    + ", " + status.Data.Licensee + ", " + status.Data.Organization);
                text.AppendLine("Updates until: " + UpdatesUntil(status));
            }
            text.AppendLine("This computer's code: " + (_check.Service.Computer.Code ?? "not available (" + _check.Service.Computer.Problem + ")"));
            if (status.Verdict != null)
                text.AppendLine("License check: " + status.Verdict.State
                    + (status.Verdict.SignedBy != null ? ", signed by the " + status.Verdict.SignedBy.Role.ToString().ToLowerInvariant() + " key " + status.Verdict.SignedBy.KeyId : string.Empty));
            text.AppendLine("File: " + (status.SourcePath ?? "none"));

            try
            {
                Clipboard.SetText(text.ToString());
                // The result goes to the top line because the copy button sits near the top of the
                // window.
                SetTop("Details copied. Paste them into an email to support.", Theme.Muted);
            }
            catch (COMException) { SetTop("The clipboard is busy; try again.", Theme.Warning); }
        }

        private void OpenFolder(string folder)
        {
            try
            {
                // The log folder may not exist yet, so it is created first; CreateDirectory does
                // nothing when it already exists.
                Directory.CreateDirectory(folder);
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                SetTop("The folder could not be opened: " + e.Message, Theme.Bad);
                return;
            }
            // When the folder cannot be opened, its path is shown so the user can find it by hand.
            if (!WebLinks.OpenFolder(folder))
                SetTop("The folder could not be opened. It is " + folder + ".", Theme.Bad);
        }

        private void SetResult(string text, Brush brush)
        {
            // Each message replaces the previous one on this line rather than adding to it.
            _result.Text = text;
            _result.Foreground = brush;
        }

        private void SetTop(string text, Brush brush)
        {
            // Same as SetResult, but for the line above More options.
            _topResult.Text = text;
            _topResult.Foreground = brush;
        }
    }
}
