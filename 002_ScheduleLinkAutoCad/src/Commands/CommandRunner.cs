using System;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace ScheduleLink.AutoCad.Commands;

/// <summary>Runs command workers so one failed action never escapes into AutoCAD or closes the drawing.</summary>
public static class CommandRunner
{
    /// <summary>
    /// Shows a command's license prompt on the AutoCAD window, opening the
    /// licence window when the user asks for it.
    /// </summary>
    internal static void ShowLicensePrompt(string message)
    {
        // With no main window, as in the Core Console, there is nothing to show the prompt on.
        if (!AutoCad.Hosting.HostUi.Available)
        {
            return;
        }
        var owner = AutoCad.Hosting.HostUi.MainHandle;
        Ui.Windows.LicensePrompt.Show(owner, message,
            () => AcadApp.ShowModalWindow(owner, new ScheduleLink.Ui.Windows.LicenseWindow(owner, AddinInfo.HostName), false));
    }

    /// <summary>Runs one command action for the current drawing, reporting failures instead of crashing.</summary>
    public static void Run(string name, Action<CommandContext> body)
    {
        Document? doc = null;
        try
        {
            doc = AcadApp.DocumentManager.MdiActiveDocument;
            if (doc == null)
            {
                // With no active drawing, the command does nothing, not even the licence check.
                return; // no drawing open
            }
            // the licence gate every feature command passes before its work starts
            var licence = Ui.Licensing.License.Current.Check(Ui.Licensing.LicenseCheckPoint.Command, name);
            if (!licence.Allowed)
            {
                // When the check gives no reason, a default text is used for the command line.
                var reason = licence.Message ?? "Schedule Link is not licensed on this computer.";
                // Paragraph breaks are folded into spaces so the reason fits on one command-line
                // line.
                doc.Editor.WriteMessage("\n" + reason.Replace("\n\n", " ") + " Type SCHEDLICENSE to open About / License.");
                // the reason also in a dialog when there is a window to show it on
                if (AutoCad.Hosting.HostUi.Available)
                {
                    ShowLicensePrompt(licence.Message!);
                }
                return;
            }
            // The licence is checked before the window, so a refusal is reported even in the Core
            // Console.
            if (!AutoCad.Hosting.HostUi.Available)
            {
                doc.Editor.WriteMessage("\nSchedule Link needs the full AutoCAD window; it does not run in the Core Console.");
                return;
            }
            // An allowed check may still carry a message; it is shown before the work starts.
            if (!string.IsNullOrEmpty(licence.Message))
            {
                doc.Editor.WriteMessage("\n" + licence.Message);
            }
            ScheduleLink.Ui.Windows.ResultNotice.ShowTrialReminder(
                AutoCad.Hosting.HostUi.MainHandle, licence.TrialReminder);
            if (!string.IsNullOrEmpty(licence.Notice))
            {
                doc.Editor.WriteMessage("\n" + licence.Notice);
                ScheduleLink.Ui.Windows.ResultNotice.ShowLicenseNotice(
                    AutoCad.Hosting.HostUi.MainHandle, licence.Notice);
            }
            // The worker runs only after the licence, the window and every reminder or notice have
            // passed.
            body(new CommandContext(doc));
        }
        catch (Exception ex) // deliberately broad: the command worker must never escape into the host or close the drawing
        {
            ScheduleLink.Ui.Diagnostics.Log.Error("Command " + name, ex);
            // Reporting may fail too; this inner try keeps that failure from escaping as well.
            try
            {
                var message = name + " stopped because of an unexpected problem:\n\n" + ex.Message +
                    "\n\nDetails were written to " + ScheduleLink.Ui.Diagnostics.Log.CurrentFile;
                // The document is null when the failure came before or while it was fetched.
                doc?.Editor.WriteMessage("\n" + message.Replace("\n\n", " "));
                if (AutoCad.Hosting.HostUi.Available) // a dialog belongs to a real window; the Core Console editor has none
                {
                    AutoCad.Hosting.Dialogs.Show(ScheduleLink.Ui.Hosting.PopupTexts.Unexpected(
                        name, ex.Message, ScheduleLink.Ui.Diagnostics.Log.CurrentFile));
                }
            }
            catch (Exception)
            {
                // the report itself failed; there is nothing more to show
            }
        }
    }
}
