/*
 * Runs the add-in's load and unload inside AutoCAD. Initialize logs the version, installs the
 * registry machine id and offline switch, and checks the license; when AutoCAD has a user
 * interface, it hands startup to the first Idle event. OnFirstIdle then starts the ribbon, the
 * out-of-date monitor, the grip overrule, the double-click editor and online startup, guarded by
 * _started. Terminate stops these parts only if that flag was set.
 */
using System;
using System.Runtime.CompilerServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using ScheduleLink.AutoCad.Checks;
using ScheduleLink.AutoCad.Editing;
using ScheduleLink.AutoCad.Hosting;
using ScheduleLink.AutoCad.Ribbon;
using ScheduleLink.Ui.Diagnostics;
using ScheduleLink.Ui.Licensing;
using ScheduleLink.Ui.Platform;
using ShellApplication = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace ScheduleLink.AutoCad;

/// <summary>AutoCAD add-in lifecycle. Grips, the ribbon and the out-of-date check start only where AutoCAD has a user interface.</summary>
public sealed class App : IExtensionApplication
{
    private OutOfDateMonitor? _monitor;
    private ColumnGripOverrule? _grips;
    private DoubleClickEditor? _doubleClick;
    private bool _started;

    /// <summary>Loaded into AutoCAD: checks the license, logs the version,
    /// and starts the user interface once AutoCAD is ready for it.</summary>
    public void Initialize()
    {
        try
        {
            Log.Info("Schedule Link " + AddinInfo.Version + " starting in " + AddinInfo.HostName + " (" + AddinInfo.Series + ")");
            RegistryMachineId.Install();
            RegistryOfflineSwitch.Install();
            LicenseResult granted = License.Current.Check(LicenseCheckPoint.Startup, "Startup");
            // A denied license is only logged; loading still goes on.
            if (!granted.Allowed) { Log.Warn("License check at startup: " + granted.Message); }

            if (!HostUi.Available)
            {
                Log.Info("No AutoCAD user interface (Core Console): ribbon and out-of-date checks are off.");
                return;
            }

            // The parts are not started here but on the first Idle event, once AutoCAD is ready
            // for them.
            ShellApplication.Idle += OnFirstIdle;
        }
        catch (System.Exception ex)
        {
            Log.Error("Startup", ex);
        }
    }

    private void OnFirstIdle(object? sender, EventArgs e)
    {
        // The handler is removed first, so it runs at most once even if a later step throws.
        ShellApplication.Idle -= OnFirstIdle;
        try
        {
            // _started also tells Terminate whether there is anything to stop.
            if (_started) { return; }
            _started = true;
            StartUserInterface();
            OnlineStartup.Start();
            Log.Info("User interface parts started (main window " + (HostUi.MainHandle == IntPtr.Zero ? "not found" : "found") + ").");
        }
        catch (System.Exception ex)
        {
            Log.Error("Startup (user interface)", ex);
        }
    }

    /// <summary>Unloaded from AutoCAD: stops every user-interface part that was started.</summary>
    public void Terminate()
    {
        try
        {
            // This covers an unload that happens before any Idle event fired.
            ShellApplication.Idle -= OnFirstIdle;
            if (!_started) { return; }
            StopUserInterface();
        }
        catch (System.Exception ex)
        {
            Log.Error("Shutdown", ex);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void StartUserInterface()
    {
        ScheduleRibbon.Start();
        _monitor = new OutOfDateMonitor();
        _monitor.Attach();
        _grips = new ColumnGripOverrule();
        _grips.Attach();
        _doubleClick = new DoubleClickEditor();
        _doubleClick.Attach();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void StopUserInterface()
    {
        // Parts stop in the reverse of their start order, and each field is nulled so a second
        // call does nothing.
        if (_doubleClick is not null) { _doubleClick.Dispose(); _doubleClick = null; }
        if (_grips != null) { _grips.Detach(); _grips.Dispose(); _grips = null; }
        if (_monitor is not null) { _monitor.Dispose(); _monitor = null; }
        if (HostUi.Available) { ScheduleRibbon.Stop(); }
    }
}
