using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Shell;
using ScheduleLink.Ui.Diagnostics;

namespace ScheduleLink.Ui.Windows;

// Replaces the operating system's title bar with ours, without giving up the system window behaviour:
// the window keeps its standard frame, so snapping, minimise, maximise and the taskbar behave as they do
// in any application, and a resizable window stays resizable.
//
// A window opts in by calling Attach with its own style dictionary before it is shown.
public static class WindowFrame
{
    // Height of the custom caption bar.
    public const double CaptionHeight = 32;

    // Installs the custom title bar if the window has a standard frame and the style dictionary carries
    // the window template.
    internal static void Attach(Window window, ResourceDictionary styles)
    {
        // Borderless and transparent windows keep whatever they asked for.
        if (window.WindowStyle == WindowStyle.None || window.AllowsTransparency)
        {
            return;
        }
        // Without the template the window keeps the system title bar untouched; no chrome is set.
        if (styles["T.WindowTemplate"] is not ControlTemplate template)
        {
            return;
        }

        try
        {
            // The glyph the template's title bar shows.
            window.Resources["T.ProductIcon"] = ProductIcon.Glyph();
            // The chrome is set before the template, so the template's caption row is laid out
            // against it.
            var chrome = new WindowChrome
            {
                // The caption row: dragging it moves the window, double-clicking it maximises it.
                CaptionHeight = CaptionHeight,

                // A one-DIP frame around the window.
                GlassFrameThickness = new Thickness(1),

                // Square corners.
                CornerRadius = new CornerRadius(0),

                // The title bar paints its own buttons, not the DWM caption buttons.
                UseAeroCaptionButtons = false,

                // The hit band around the edge, equal to the system resize border, or zero when the
                // window cannot be resized.
                ResizeBorderThickness = ResizeBorder(window.ResizeMode)
            };
            WindowChrome.SetWindowChrome(window, chrome);
            window.Template = template;

            // The resize band follows later changes to ResizeMode; a band left behind would allow
            // resizing a window that no longer may be.
            var resizeModeDescriptor = DependencyPropertyDescriptor.FromProperty(Window.ResizeModeProperty, typeof(Window));
            EventHandler onResizeModeChanged = (_, _) => chrome.ResizeBorderThickness = ResizeBorder(window.ResizeMode);
            resizeModeDescriptor?.AddValueChanged(window, onResizeModeChanged);
            window.Closed += (_, _) => resizeModeDescriptor?.RemoveValueChanged(window, onResizeModeChanged);

            // The title bar's buttons live in this window's own template, so the system commands are bound
            // here.
            window.CommandBindings.Add(new CommandBinding(SystemCommands.CloseWindowCommand, (_, _) => SystemCommands.CloseWindow(window)));
            // Minimise and maximise share one rule: both are enabled only for resizable windows.
            window.CommandBindings.Add(new CommandBinding(
                SystemCommands.MinimizeWindowCommand, (_, _) => SystemCommands.MinimizeWindow(window),
                (_, e) => e.CanExecute = Resizable(window.ResizeMode)));
            window.CommandBindings.Add(new CommandBinding(
                SystemCommands.MaximizeWindowCommand, (_, _) => SystemCommands.MaximizeWindow(window),
                (_, e) => e.CanExecute = Resizable(window.ResizeMode)));
            window.CommandBindings.Add(new CommandBinding(SystemCommands.RestoreWindowCommand, (_, _) => SystemCommands.RestoreWindow(window)));

            // Measure again once the window handle exists, so the layout takes the chrome into account.
            window.SourceInitialized += (_, _) => window.InvalidateMeasure();

            // Once the content has rendered, keep a window that sizes to its content centred.
            window.ContentRendered += (_, _) => Refit(window);
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            // The title bar is chrome, not the work: a window without one is still usable.
            Log.Error("Title bar could not be applied; the system title bar is used", e);
        }
    }

    // Whether the resize mode lets the user resize the window.
    internal static bool Resizable(ResizeMode mode) => mode is ResizeMode.CanResize or ResizeMode.CanResizeWithGrip;

    // The hit band around the window edge, zero for windows that cannot be resized at all.
    private static Thickness ResizeBorder(ResizeMode mode) =>
        Resizable(mode) ? SystemParameters.WindowResizeBorderThickness : new Thickness(0);

    // Lets a window that sizes to its content settle again, and, when it was centred at startup, moves it
    // by half of any change in size so it stays centred.
    private static void Refit(Window window)
    {
        try
        {
            SizeToContent size = window.SizeToContent;
            // A window sized by hand, or minimised or maximised, is left as it is.
            if (size == SizeToContent.Manual || window.WindowState != WindowState.Normal)
            {
                return;
            }

            // The size before the window settles again.
            double width = window.ActualWidth, height = window.ActualHeight;
            // Toggling through Manual makes WPF size to the content again, now that the chrome is
            // in place.
            window.SizeToContent = SizeToContent.Manual;
            window.SizeToContent = size;
            window.UpdateLayout();

            // Only a window that was centred at startup is moved.
            if (window.WindowStartupLocation == WindowStartupLocation.Manual)
            {
                return;
            }
            // Positive when the window shrank: a window 20 wide narrower moves 10 right to keep
            // its centre.
            double shrunkWidth = width - window.ActualWidth, shrunkHeight = height - window.ActualHeight;
            // Changes under one unit are ignored, so rounding does not nudge the window.
            if (System.Math.Abs(shrunkWidth) >= 1)
            {
                window.Left += shrunkWidth / 2;
            }
            if (System.Math.Abs(shrunkHeight) >= 1)
            {
                window.Top += shrunkHeight / 2;
            }
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            // A window that stays where it opened is a cosmetic defect, not a failure to show it.
            Log.Warn("Title bar refit: " + e.Message);
        }
    }
}
