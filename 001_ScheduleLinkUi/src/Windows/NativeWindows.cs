using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using ScheduleLink.Ui.Diagnostics;
using ScheduleLink.Ui.Hosting;

namespace ScheduleLink.Ui.Windows;

/// <summary>
/// A WPF window over the host's own window, which WPF only knows by its handle.
/// </summary>
public static class NativeWindows
{
    /// <summary>Owned by the host window, so it stays above it and is minimised with it.</summary>
    public static void SetOwner(Window window, IntPtr owner)
    {
        if (owner == IntPtr.Zero)
            return;
        new WindowInteropHelper(window).Owner = owner;
    }

    /// <summary>Opens centred on the host window, or on the screen when there is none.</summary>
    public static void CentreOnOwner(Window window, IntPtr owner)
    {
        window.WindowStartupLocation = owner != IntPtr.Zero || window.Owner != null
            ? WindowStartupLocation.CenterOwner
            : WindowStartupLocation.CenterScreen;
    }

    /// <summary>
    /// Puts a measured popup near the top of the host window, centred on it and inside the screen
    /// (<see cref="PopupPlacement.TopCentre"/>); without a host window, centred on the work area.
    /// </summary>
    public static void PlacePopup(Window window, IntPtr owner)
    {
        double width = window.ActualWidth, height = window.ActualHeight;
        try
        {
            if (owner != IntPtr.Zero && GetWindowRect(owner, out Rect32 rect))
            {
                var monitor = new MonitorInfo { Size = Marshal.SizeOf(typeof(MonitorInfo)) };
                if (GetMonitorInfo(MonitorFromWindow(owner, MonitorDefaultToNearest), ref monitor))
                {
                    var (left, top) = PopupPlacement.TopCentre(rect.ToPixels(), Dpi(owner),
                        monitor.Work.ToPixels(), width, height);
                    window.Left = left;
                    window.Top = top;
                    return;
                }
            }
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            Log.Warn("Popup placement: " + ex.Message);
        }
        Rect work = SystemParameters.WorkArea;
        window.Left = work.Left + (work.Width - width) / 2;
        window.Top = work.Top + (work.Height - height) / 2;
    }

    // Windows 10 1607 and later say the DPI of the window's monitor; before that it is 96.
    private static int Dpi(IntPtr owner)
    {
        try { return (int)GetDpiForWindow(owner); }
        catch (EntryPointNotFoundException) { return 96; }
    }

    private const uint MonitorDefaultToNearest = 2;

    [StructLayout(LayoutKind.Sequential)]
    private struct Rect32
    {
        public int Left, Top, Right, Bottom;

        public PixelRect ToPixels() => new(Left, Top, Right, Bottom);
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MonitorInfo
    {
        public int Size;
        public Rect32 Monitor;
        public Rect32 Work;
        public uint Flags;
    }

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetWindowRect(IntPtr hWnd, out Rect32 rect);

    [DllImport("user32.dll")]
    private static extern IntPtr MonitorFromWindow(IntPtr hWnd, uint flags);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetMonitorInfo(IntPtr monitor, ref MonitorInfo info);

    [DllImport("user32.dll")]
    private static extern uint GetDpiForWindow(IntPtr hWnd);
}
