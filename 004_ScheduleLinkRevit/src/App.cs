/*
 * Runs the add-in's session lifetime inside Revit. OnStartup logs the version, calls the registry
 * installers and a startup licence check, attaches the theme, adds the ribbon and licence button,
 * then creates the two monitors and the view opener. OnShutdown undoes this: it detaches the
 * theme, then detaches, disposes and clears each monitor and disposes the opener. The three fields
 * carry these objects from one call to the other.
 */
using System;
using Autodesk.Revit.UI;
using ScheduleLink.Revit.Checks;
using ScheduleLink.Revit.Editing;
using ScheduleLink.Revit.Commands;
using ScheduleLink.Ui.Diagnostics;
using ScheduleLink.Ui.Licensing;
using ScheduleLink.Ui.Platform;

namespace ScheduleLink.Revit;

public sealed class App : IExternalApplication
{
    // Live for the session: watches whether our links are out of date.
    private OutOfDateMonitor? _monitor;

    // Live for the session: notices direct edits to linked tables.
    private DirectEditMonitor? _directEdits;

    // The one place that opens a link view.
    private ViewOpener? _viewOpener;

    public Result OnStartup(UIControlledApplication application)
    {
        try
        {
            Log.Info($"Schedule Link {AddinInfo.Version} starting in {AddinInfo.HostName}");
            RegistryMachineId.Install();
            RegistryOfflineSwitch.Install();

            // A licence refused at startup is logged, not fatal.
            LicenseResult know = License.Current.Check(LicenseCheckPoint.Startup, "Startup");
            if (!know.Allowed)
                Log.Warn($"License check at startup: {know.Message}");

            HostTheme.Attach(application);
            Ribbon.Build(application);
            LicenseCommand.AddButton(application);

            // Each monitor is attached to this application and must be detached from it in
            // OnShutdown before it is disposed.
            _monitor = new OutOfDateMonitor();
            _monitor.Attach(application);
            _directEdits = new DirectEditMonitor();
            _directEdits.Attach(application);
            _viewOpener = new ViewOpener();
            OnlineStartup.Start();

            return Result.Succeeded;
        }
        catch (Exception ex)
        {
            // Any throw returns Failed, but fields already set stay set, and OnShutdown's null
            // checks clean up whichever exist.
            Log.Error("Startup", ex);
            return Result.Failed;
        }
    }

    public Result OnShutdown(UIControlledApplication application)
    {
        try
        {
            HostTheme.Detach(application);
            // Each object is nulled after disposal, so a second shutdown call skips it.
            if (_monitor is not null)
            {
                _monitor.Detach(application);
                _monitor.Dispose();
                _monitor = null;
            }
            _viewOpener?.Dispose();
            _viewOpener = null;
            if (_directEdits is not null)
            {
                _directEdits.Detach(application);
                _directEdits.Dispose();
                _directEdits = null;
            }
        }
        catch (Exception ex)
        {
            // Errors are logged and not rethrown, so shutdown always reports Succeeded, but a
            // throw skips the cleanup steps after it.
            Log.Error("Shutdown", ex);
        }
        return Result.Succeeded;
    }
}
