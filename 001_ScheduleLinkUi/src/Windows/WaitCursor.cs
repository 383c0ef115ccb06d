using System;
using System.Windows.Input;

namespace ScheduleLink.Ui.Windows;

// Shows the wait cursor while work runs: the WPF override for this process's windows and the Win32
// cursor for the moment. Both are put back when the scope is disposed.
public sealed class WaitCursor : IDisposable
{
    // The system's wait cursor resource id.
    private const int IDC_WAIT = 32514;

    // The WPF override cursor to restore.
    private readonly Cursor? _before;

    // The native cursor to restore, or zero when none was replaced.
    private readonly IntPtr _nativeBefore;

    // Whether the WPF override was set, so Dispose only restores what was changed.
    private readonly bool _set;
    private bool _disposed;

    private WaitCursor()
    {
        // The WPF override may throw when called off the dispatcher thread or with no dispatcher;
        // the native cursor is still tried.
        try
        {
            _before = Mouse.OverrideCursor;
            Mouse.OverrideCursor = Cursors.Wait;
            _set = true;
        }
        catch (Exception e) when (e is InvalidOperationException or NotSupportedException)
        {
            // Leave the cursor alone rather than throw.
            _set = false;
        }

        try
        {
            // LoadCursor takes the resource id in place of a name, passed as an integer resource
            // pointer.
            IntPtr wait = LoadCursor(IntPtr.Zero, new IntPtr(IDC_WAIT));
            if (wait != IntPtr.Zero)
            {
                // The replaced cursor is kept only when a wait cursor loaded; zero means Dispose
                // leaves the native cursor alone.
                _nativeBefore = SetCursor(wait);
            }
        }
        catch (Exception e) when (e is EntryPointNotFoundException or DllNotFoundException)
        {
            _nativeBefore = IntPtr.Zero;
        }
    }

    // Loads a shared system cursor; it returns zero when the cursor cannot be loaded.
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern IntPtr LoadCursor(IntPtr instance, IntPtr name);

    // Returns the cursor it replaces.
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern IntPtr SetCursor(IntPtr cursor);

    // Show the wait arrow until the returned scope is disposed.
    public static WaitCursor Show() => new();

    public void Dispose()
    {
        // A second Dispose must not restore again, or it would put back a cursor another scope has
        // since set.
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        try
        {
            if (_set)
            {
                // Restores the earlier override, which may be null, so nested scopes unwind to
                // what the outer one showed.
                Mouse.OverrideCursor = _before;
            }
        }
        catch (Exception e) when (e is InvalidOperationException or NotSupportedException)
        {
            // Nothing to restore.
        }

        try
        {
            if (_nativeBefore != IntPtr.Zero)
            {
                SetCursor(_nativeBefore);
            }
        }
        catch (Exception e) when (e is EntryPointNotFoundException or DllNotFoundException)
        {
            // No native cursor API: nothing to restore.
        }
    }
}
