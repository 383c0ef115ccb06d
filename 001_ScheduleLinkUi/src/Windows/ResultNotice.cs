/*
 * Shows borderless, non-activating notices that report a command's result. Show drops blank lines
 * and asks NoticePolicy whether the notice stays open. A notice that does not stay gets a fade
 * time from its kind and line count, and Copy is offered as NoticePolicy.ShowsCopy decides.
 * Present builds the window and, on Loaded, places it below the notices in the shared static Open
 * list, and removes it from that list when it closes. The licence and trial helpers do nothing for
 * blank text, and ShowBrief uses the brief timeout with no buttons.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using ScheduleLink.Ui.Diagnostics;
using ScheduleLink.Ui.Hosting;
using VerticalAlignment = System.Windows.VerticalAlignment;

namespace ScheduleLink.Ui.Windows;

/// <summary>
/// What a command did, in a notice near the top of the host window that does not take the
/// keyboard. <see cref="NoticePolicy"/> decides how long it stays and what it offers.
/// </summary>
public static class ResultNotice
{
    // Open notices, so a new one sits under them instead of over them.
    private static readonly List<Window> Open = new();

    /// <summary>The result of a command: a heading, its lines and any follow-up buttons.</summary>
    public static void Show(IntPtr owner, string title, IEnumerable<string>? lines, NoticeKind kind,
        IEnumerable<NoticeAction>? actions = null)
    {
        // Null lines become an empty list and blank lines are dropped, so only shown lines count
        // toward the fade time; for example, {"Done", "", " "} leaves one line.
        var shown = (lines ?? Enumerable.Empty<string>()).Where(l => !string.IsNullOrWhiteSpace(l)).ToList();
        bool stays = NoticePolicy.StaysOpen(kind);
        // A fade time of 0 tells Present to start no timer, so a notice that stays remains until
        // it is closed.
        Present(owner, title, shown, kind, actions?.ToList() ?? new List<NoticeAction>(),
            stays ? 0 : NoticePolicy.FadeSeconds(kind, shown.Count), NoticePolicy.ShowsCopy(stays));
    }

    /// <summary>One line that goes by itself after a few seconds.</summary>
    public static void ShowBrief(IntPtr owner, string text, NoticeKind kind) =>
        Present(owner, text, new List<string>(), kind, new List<NoticeAction>(), NoticePolicy.BriefSeconds, false);

    /// <summary>A licence notice, ending with where a key goes; nothing when there is none.</summary>
    public static void ShowLicenseNotice(IntPtr owner, string? notice)
    {
        // A null, empty or whitespace notice shows nothing.
        if (string.IsNullOrWhiteSpace(notice))
            return;
        // This is shown as a Warning, with a body that NoticePolicy builds from the notice text.
        Show(owner, NoticePolicy.LicenseHeading, new[] { NoticePolicy.LicenseBody(notice) }, NoticeKind.Warning);
    }

    /// <summary>The trial's daily reminder; nothing when there is none today.</summary>
    public static void ShowTrialReminder(IntPtr owner, string? reminder)
    {
        if (string.IsNullOrWhiteSpace(reminder))
            return;
        // The reminder is known to be non-null after the check above.
        Show(owner, NoticePolicy.LicenseHeading, new[] { reminder! }, NoticeKind.Info);
    }

    private static void Present(IntPtr owner, string title, IReadOnlyList<string> lines, NoticeKind kind,
        IReadOnlyList<NoticeAction> actions, int fadeSeconds, bool copy)
    {
        try
        {
            // The window is declared before it is built so that Close, handed to the close button
            // and to Escape before the window exists, can close it later; Close does nothing while
            // the window is still null.
            Window? window = null;
            void Close() => window?.Close();

            // The words are kept 80 units under the border's maximum width, leaving room for the
            // padding, dot and close button in the same row.
            var words = new StackPanel { MaxWidth = NoticePolicy.MaxWidth - 80 };
            words.Children.Add(new TextBlock
            {
                Text = title,
                FontSize = NoticePolicy.HeadingSize,
                FontWeight = FontWeights.SemiBold,
                Foreground = Theme.Text,
                TextWrapping = TextWrapping.Wrap
            });
            foreach (string line in lines)
            {
                words.Children.Add(new TextBlock
                {
                    Text = line,
                    FontSize = NoticePolicy.BodySize,
                    LineHeight = NoticePolicy.BodySize * NoticePolicy.BodyLineHeight,
                    Foreground = Theme.Text,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 6, 0, 0)
                });
            }
            var buttons = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
            foreach (NoticeAction action in actions)
            {
                var button = Theme.SmallButton(action.Label);
                button.Margin = new Thickness(0, 4, 8, 0);
                // Each action runs inside a try, so a failing follow-up is only logged; the notice
                // is not closed by a click.
                button.Click += (_, _) =>
                {
                    try { action.Run(); }
                    catch (Exception ex) { Log.Error("Notice: " + action.Label, ex); }
                };
                buttons.Children.Add(button);
            }
            if (copy)
            {
                var button = Theme.SmallButton("Copy");
                button.Margin = new Thickness(0, 4, 8, 0);
                button.ToolTip = "Copies this notice and the log file's name, for an email to support.";
                // The copy text is built at click time from the title, the shown lines and the
                // current log file name.
                button.Click += (_, _) => Clipboard.SetText(NoticePolicy.CopyText(title, lines, Log.CurrentFile));
                buttons.Children.Add(button);
            }
            // The button row is added only when it holds at least one button, so plain notices
            // carry no empty margin.
            if (buttons.Children.Count > 0)
                words.Children.Add(buttons);

            var row = new DockPanel();
            // The close button is added first; the words are added last and fill the rest of the
            // row.
            row.Children.Add(PopupChrome.CloseButton(Close));
            var dot = new Ellipse
            {
                Width = NoticePolicy.DotSize,
                Height = NoticePolicy.DotSize,
                Fill = MessageWindow.Dot(NoticePolicy.DotColour(kind)),
                Margin = new Thickness(0, 8, NoticePolicy.DotGap, 0),
                VerticalAlignment = VerticalAlignment.Top
            };
            DockPanel.SetDock(dot, Dock.Left);
            row.Children.Add(dot);
            row.Children.Add(words);

            // No chrome and no activation, so the notice appears without taking the keyboard; the
            // visible card is the Border, and its outer margin leaves transparent room around it
            // for the shadow.
            window = new Window
            {
                WindowStyle = WindowStyle.None,
                AllowsTransparency = true,
                Background = Brushes.Transparent,
                ShowActivated = false,
                ShowInTaskbar = false,
                ResizeMode = ResizeMode.NoResize,
                SizeToContent = SizeToContent.WidthAndHeight,
                Content = new Border
                {
                    Background = Theme.Background,
                    BorderBrush = Theme.Divider,
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(NoticePolicy.Radius),
                    Padding = new Thickness(20, 16, 20, 16),
                    Margin = new Thickness(12),
                    MaxWidth = NoticePolicy.MaxWidth,
                    Child = row,
                    Effect = new DropShadowEffect { BlurRadius = 16, ShadowDepth = 3, Opacity = 0.28 }
                }
            };
            Theme.Apply(window, tint: false);
            // The background is set to transparent again after Theme.Apply, so only the rounded
            // border shows, whatever Theme.Apply set.
            window.Background = Brushes.Transparent;
            PopupChrome.CloseOnEscape(window, Close);
            NativeWindows.SetOwner(window, owner);
            // This is a non-null copy of window for the handlers below, which run after this
            // method has returned.
            Window shownWindow = window;
            shownWindow.Loaded += (_, _) =>
            {
                // The notice is first placed near the top of the host, then moved down below the
                // notices already open.
                NativeWindows.PlacePopup(shownWindow, owner);
                // Under the notices already open, or centred on the screen when they fill it.
                double? top = PopupPlacement.BelowOpen(shownWindow.Top, shownWindow.ActualHeight,
                    Open.Where(w => w != shownWindow).Select(w => (w.Top, w.Top + w.ActualHeight)),
                    SystemParameters.WorkArea.Bottom);
                // When BelowOpen returns null, the notice is centred vertically in the work area.
                shownWindow.Top = top ?? SystemParameters.WorkArea.Top + (SystemParameters.WorkArea.Height - shownWindow.ActualHeight) / 2;
            };
            // Removal on close means later notices are no longer placed below one that has gone.
            shownWindow.Closed += (_, _) => Open.Remove(shownWindow);
            if (fadeSeconds > 0)
            {
                // The timer fires once, because it is stopped on its first tick.
                var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(fadeSeconds) };
                timer.Tick += (_, _) =>
                {
                    timer.Stop();
                    // A notice the pointer rests on is being read; it goes when the pointer leaves.
                    if (shownWindow.IsMouseOver)
                        shownWindow.MouseLeave += (_, _) => shownWindow.Close();
                    else
                        shownWindow.Close();
                };
                timer.Start();
            }
            // The window is added to Open before Show, and the Loaded handler leaves it out when
            // stacking it under the others.
            Open.Add(shownWindow);
            shownWindow.Show();
        }
        catch (Exception ex)
        {
            // A notice is a report of work already done; failing to show it must not undo that.
            Log.Error("Could not show the notice: " + title, ex);
        }
    }
}
