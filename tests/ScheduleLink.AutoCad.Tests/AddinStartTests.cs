using ScheduleLink.AutoCad;
using ScheduleLink.AutoCad.Commands;
using ScheduleLink.Core.Licensing;
using ScheduleLink.Ui.Licensing;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace ScheduleLink.AutoCad.Tests;

/// <summary>The add-in started on the AutoCAD stand-in as the example host starts it: no main window, as in the Core Console.</summary>
public class AddinStartTests
{
    [Fact]
    public void Loaded_without_a_window_it_reports_the_licence_and_a_worker_command_stops_after_the_licence_check()
    {
        // The add-in's own licence check, reading a fresh licence folder: the trial.
        using var s = new Sources();
        var folder = Path.Combine(s.Folder, "licence");
        License.Current = new FileLicenseCheck(() => new LicenseService(
            new LicenseLocations(Path.Combine(folder, "user"), Path.Combine(folder, "all")),
            BuildStamp.Current, ThisComputer.Read(MachineIdSources.Default), () => DateTime.Today));
        var app = new App();

        app.Initialize();
        AcadApp.RaiseIdle();
        s.Drawing.RunCommand(LicenseCommands.Command, LicenseCommands.License);
        s.Drawing.RunCommand("SCHEDRELOAD", Commands.Commands.Reload);
        app.Terminate();

        var lines = string.Concat(s.Drawing.Editor.Messages).Split('\n');
        Assert.Contains("Schedule Link " + AddinInfo.Version + ": Trial: 30 days left. Buy a license to keep going.", lines);
        Assert.Contains("Schedule Link needs the full AutoCAD window; it does not run in the Core Console.", lines);
    }
}
