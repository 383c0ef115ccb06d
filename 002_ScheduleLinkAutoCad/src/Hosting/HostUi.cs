using System;
using System.Diagnostics;
using System.Linq;
using ScheduleLink.AutoCad.Logic;

namespace ScheduleLink.AutoCad.Hosting;

/// <summary>
/// Whether AutoCAD shows a user interface: full AutoCAD has a main window, the Core Console has none.
/// </summary>
public static class HostUi
{
    /// <summary>True when the host has a main window and is not the Core Console.</summary>
    public static bool Available =>
        MainHandle != IntPtr.Zero
        && !HostKind.IsCoreConsole(Process.GetCurrentProcess().ProcessName,
            () => AppDomain.CurrentDomain.GetAssemblies().Any(a => string.Equals(a.GetName().Name, "acmgd", StringComparison.OrdinalIgnoreCase)));

    /// <summary>The host's main window, the owner of Schedule Link's windows; zero when there is none.</summary>
    public static IntPtr MainHandle
    {
        get
        {
            try { return Process.GetCurrentProcess().MainWindowHandle; }
            catch (InvalidOperationException) { return IntPtr.Zero; }
        }
    }
}
