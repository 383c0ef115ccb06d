using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;

namespace ScheduleLink.Ui.Windows;

/// <summary>
/// A small guide docked beside Revit while the user picks an element on screen, so they know what
/// the tool is waiting for.
/// </summary>
/// <remarks>
/// No-activate on purpose. A pick that stole focus from Revit would leave the ESC that ends it with
/// nothing to listen to it. Non-modal, and placed against its owner window.
/// </remarks>
public sealed class PickGuide : IDisposable
{
    private readonly Window _window;

    public static PickGuide Show(nint owner, string title, IReadOnlyList<string> steps,
        string hint = "Press Esc to cancel.")
    {
        // A null list of steps becomes an empty one, so the guide still shows its title and hint
        // with no rows.
        return new PickGuide(owner, title, steps ?? Array.Empty<string>(), hint);
    }

    private PickGuide(nint owner, string title, IReadOnlyList<string> steps, string hint)
    {
        // Any failure while building or showing the window is logged and leaves the guide without
        // a window, so the pick that opened it still goes on.
        try
        {
            // Steps wrap inside this width, and the window then sizes itself to the panel.
            var stack = new StackPanel { MaxWidth = 413 };
            stack.Children.Add(new TextBlock
            {
                Text = title,
                FontSize = 17,
                FontWeight = FontWeights.SemiBold,
                Foreground = Theme.Text,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 4)
            });
            // The marker text set here is replaced straight away by Step(0), which colours and
            // weights every row.
            for (int i = 0; i < steps.Count; i++)
            {
                // A row per step: a marker and a line of words.
                var row = new DockPanel { Margin = new Thickness(0) };
                var marker = new TextBlock
                {
                    Text = (i + 1).ToString(CultureInfo.InvariantCulture),
                    Width = 20,
                    FontSize = 15,
                    FontWeight = FontWeights.SemiBold,
                    TextAlignment = TextAlignment.Center
                };
                DockPanel.SetDock(marker, Dock.Left);
                var word = new TextBlock
                {
                    Text = steps[i],
                    FontSize = 15,
                    LineHeight = 21.75,
                    LineStackingStrategy = LineStackingStrategy.BlockLineHeight,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(4, 0, 0, 0)
                };
                // A short sequence keeps its numbers. A long one drops them, and word alone carries
                // the order, so the indent is never wasted on a number that costs as much room
                // again in width.
                if (!NoticePolicy.NumberSteps(steps.Count))
                {
                    // Collapsed rather than hidden, so the number's 20 units of width go as well
                    // and the words start at the edge.
                    marker.Visibility = Visibility.Collapsed;
                    word.Margin = new Thickness(0);
                }
                row.Children.Add(marker);
                row.Children.Add(word);
                stack.Children.Add(row);
                // The rows are kept in step order, so a row's place in the list matches the index
                // passed to Step.
                _rows.Add((marker, word));
            }

            // The hint goes under the steps rather than taking a column of its own, so it does not
            // widen the guide past what the words need.
            if (!string.IsNullOrEmpty(hint))
            {
                // The hint is indented by 24 only while steps are numbered: the 20-wide marker
                // plus the 4 margin on each step's words, so it lines up under them.
                stack.Children.Add(new TextBlock
                {
                    Text = hint,
                    FontSize = 15,
                    Foreground = Theme.Muted,
                    Margin = new Thickness(NoticePolicy.NumberSteps(steps.Count) ? 24 : 0, 4, 0, 0),
                    TextWrapping = TextWrapping.Wrap
                });
            }

            // A small accent dot beside the steps, so the guide reads as part of the tool that
            // opened it rather than a dialog thrown up beside it.
            var mark = new Border
            {
                Width = 10,
                Height = 10,
                CornerRadius = new CornerRadius(5),
                Background = Theme.Accent,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 7, 12, 0)
            };
            // Children are added close first, then mark, then steps, because a DockPanel fills its
            // last child into the room the docked ones leave.
            var body = new DockPanel();
            // The close sits at the top right and the mark on the left, rather than each on its
            // own row, so the first line of the steps still starts the guide.
            var close = PopupChrome.CloseButton(Dispose, "T.NoticeClose");
            // The negative right margin pulls the button out into the border's 20 of padding, so
            // its drawn x sits near the rounded corner.
            close.Margin = new Thickness(8, -4, -12, 0);
            body.Children.Add(close);
            DockPanel.SetDock(mark, Dock.Left);
            body.Children.Add(mark);
            body.Children.Add(stack);
            _window = new Window
            {
                WindowStyle = WindowStyle.None,
                // The corners have to fall away for the rounding to read.
                AllowsTransparency = true,
                Background = Brushes.Transparent,
                ShowActivated = false,
                ShowInTaskbar = false,
                Focusable = false,
                ResizeMode = ResizeMode.NoResize,
                // The window is the size of its panel, measured at run time, and never a number
                // typed here and hoped to match.
                SizeToContent = SizeToContent.WidthAndHeight,

                Content = new Border
                {
                    Background = Theme.Background,
                    BorderBrush = Theme.Divider,
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(10),
                    Padding = new Thickness(20, 16, 20, 16),
                    // Off the transparent edge, so the shadow has somewhere to fall.
                    Margin = new Thickness(12),
                    Child = body,
                    Effect = new System.Windows.Media.Effects.DropShadowEffect
                    {
                        BlurRadius = 16,
                        ShadowDepth = 3,
                        Opacity = 0.28
                    }
                }
            };
            // The tinted look belongs inside the panel, so the window itself stays transparent.
            Theme.Apply(_window, tint: false);
            // Escape only reaches this window when it has keyboard focus, since the window is
            // never activated.
            PopupChrome.CloseOnEscape(_window, Dispose);

            // Set again after the theme has been applied, so the corners outside the rounded
            // border stay see-through whatever the theme set.
            _window.Background = Brushes.Transparent;
            // Owned by the host window, so the guide stays above it and is minimised with it.
            NativeWindows.SetOwner(_window, owner);
            // The style bits can only be changed once the native handle exists, which is why this
            // waits for SourceInitialized.
            _window.SourceInitialized += (_, _) => NoActivate(_window);
            // Placed once loaded, when the content has been measured and the window has its final
            // size.
            _window.Loaded += (_, _) => Place(_window, owner);
            Step(0);
            _window.Show();
        }
        catch (Exception ex)
        {
            ScheduleLink.Ui.Diagnostics.Log.Error(
                "Could not show the step guide: " + title, ex);
            // A null window leaves Dispose with nothing to close, so calling it after a failed
            // start does nothing.
            _window = null;
        }
    }

    /// <summary>Close the guide. Safe to call more than once.</summary>
    public void Dispose()
    {
        // The null check is what lets Dispose run on a guide whose window never came up.
        try { _window?.Close(); }
        catch (Exception ex) { ScheduleLink.Ui.Diagnostics.Log.Error("Closing the step guide", ex); }
    }

    // The wording of a step is fixed, but which of them the tool is waiting on is not, so the
    // marks for the steps already taken are redrawn between digits and ticks as it moves on.
    private readonly List<(TextBlock Mark, TextBlock Word)> _rows = new();

    /// <summary>
    /// Move the guide on to the step at that position. Passing every step count marks the lot
    /// done, which is how a sequence that ended is shown rather than just left behind.
    /// </summary>
    public void Step(int index)
    {
        // Only the look of each row changes here, never the number of rows.
        try
        {
            for (int i = 0; i < _rows.Count; i++)
            {
                var (mark, word) = _rows[i];
                // With 3 steps, Step(1) ticks the first, highlights the second and mutes the
                // third; Step(3) ticks all three and leaves none current.
                bool done = i < index, current = i == index;
                // Rows ahead of the index have their numbers put back, so moving back to an
                // earlier step also works.
                mark.Text = done ? "\u2713" : (i + 1).ToString(CultureInfo.InvariantCulture);
                mark.Foreground = done ? Theme.Good : current ? Theme.Accent : Theme.Muted;
                word.Foreground = current ? Theme.Text : Theme.Muted;
                word.FontWeight = current ? FontWeights.SemiBold : FontWeights.Normal;
            }
        }
        catch (Exception ex)
        {
            ScheduleLink.Ui.Diagnostics.Log.Error("Step guide", ex);
        }
    }

    // The shared placement does the geometry.
    private static void Place(Window window, nint owner) => NativeWindows.PlacePopup(window, owner);

    // A tool window that never takes the foreground, and never shows on the taskbar, so it cannot
    // knock Revit off the form it is pointing at.
    [DllImport("user32.dll")]
    private static extern int GetWindowLong(nint hWnd, int nIndex);

    [DllImport("user32.dll")]
    private static extern int SetWindowLong(nint hWnd, int nIndex, int dwNewLong);

    /// <summary>
    /// The extended-style slot of the window.
    /// </summary>
    private const int GwlExStyle = -20;
    /// <summary>
    /// Clicking the window does not bring it to the foreground.
    /// </summary>
    private const int WsExNoActivate = 0x08000000;
    /// <summary>
    /// Keeps the window off the taskbar and out of Alt+Tab.
    /// </summary>
    private const int WsExToolWindow = 0x00000080;

    private static void NoActivate(Window window)
    {
        nint handle = new WindowInteropHelper(window).Handle;
        // With no native handle yet there is nothing to restyle, so the window keeps its normal
        // activation.
        if (handle == IntPtr.Zero) return;
        // The current style is read back first, so the styles already set are kept and both
        // flags are added to them.
        int style = GetWindowLong(handle, GwlExStyle);
        // Both bits are ORed into what is already set, so the styles WPF set for the transparent
        // window are kept.
        SetWindowLong(handle, GwlExStyle, style | WsExNoActivate | WsExToolWindow);
    }
}
