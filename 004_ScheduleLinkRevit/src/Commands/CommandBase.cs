using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI;
using ScheduleLink.Ui.Diagnostics;
using ScheduleLink.Ui.Hosting;
using ScheduleLink.Ui.Licensing;
using ScheduleLink.Ui.Windows;

namespace ScheduleLink.Revit.Commands;

/// <summary>What a command may touch: Revit's own objects, the window to own dialogs, and nothing usable after the command returns.</summary>
public sealed class CommandContext
{
    internal CommandContext(UIApplication app, UIDocument uidoc)
    {
        App = app;
        UiDocument = uidoc;
    }

    public UIApplication App { get; }
    public UIDocument UiDocument { get; }

    public Document Document => UiDocument.Document;

    /// <summary>Main window handle, so each command's dialogs are owned by it.</summary>
    public nint Owner => App.MainWindowHandle;

    /// <summary>
    /// Shows the outcome the model now has, in one place for every command.  The notice's mark is
    /// decided by <see cref="NoticePolicy"/>.
    /// </summary>
    public void Notice(HostResult result, string verbPast)
    {
        Notice(result, verbPast, "schedule", "schedules");
    }

    /// <summary>
    /// Shows the outcome when the link also carries its schedule's notes; the summary counts links.
    /// </summary>
    public void Notice(HostResult result, string verbPast, bool includesNotes)
    {
        // includesNotes does not change the notice beyond counting links instead of schedules.
        Notice(result, verbPast, "link", "links");
    }

    /// <summary>
    /// Shows the outcome the model now has, its summary naming the objects the command is about.
    /// </summary>
    public void Notice(HostResult result, string verbPast, string singular, string plural,
        IReadOnlyList<NoticeAction> actions = null)
    {
        // The mark comes from both Ok and Succeeded, so a partial success can carry its own mark.
        var kind = NoticePolicy.KindOf(result.Ok, result.Succeeded);
        // The log carries what the notice carries, and a failure is where it gets looked at.
        foreach (var problem in result.Problems)
            Log.Warn(verbPast + ": " + problem);

        // Problems go to the log before the notice is shown, so they are recorded even when the
        // notice fails.
        ResultNotice.Show(Owner, result.Summary(verbPast, singular, plural), result.Lines, kind, actions: actions);
    }
}

/// <summary>
/// The shape every command shares: the licence gate, the checks on the active document, and the
/// one catch-list, here once instead of in every handler.
/// </summary>
[Transaction(TransactionMode.Manual)]
public abstract class CommandBase : IExternalCommand
{
    /// <summary>What a log line or an error for this command is called.</summary>
    protected abstract string Name { get; }
    /// <summary>The command's own body; the base entry's catch-list wraps it.</summary>
    protected abstract Result Run(CommandContext context);

    /// <summary>Whether this command changes the model at all; the view-only ones overrule it.</summary>
    protected virtual bool Modifies => true;

    /// <summary>
    /// Checks the licence and the active document, then runs the command.  Anything the command
    /// throws is logged and shown as a dialog instead of escaping to Revit.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.SuppressMessage(
        "Design", "CA1031:Do not catch general exception types",
        Justification = "An unhandled command exception would escape to Revit; it is logged and reported instead.")]
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        try
        {
            UIApplication application = commandData.Application;
            // The licence is checked before the document, so a denied user is never told to open a
            // project first.
            LicenseResult licence = License.Current.Check(
                LicenseCheckPoint.Command, Name);
            if (!licence.Allowed)
            {
                // Owned by Revit's own window rather than free-floating, and only on a denial.
                IntPtr revitWindow = application.MainWindowHandle;
                LicensePrompt.Show(revitWindow, licence.Message,
                    () => new LicenseWindow(revitWindow, AddinInfo.HostName).ShowDialog());
                // Cancelled, not Failed, keeps Revit from showing its own error dialog over the
                // licence prompt.
                return Result.Cancelled;
            }

            // The reminders come before the command's own dialogs.
            ResultNotice.ShowTrialReminder(application.MainWindowHandle, licence.TrialReminder);

            ResultNotice.ShowLicenseNotice(application.MainWindowHandle, licence.Notice);

            UIDocument uidoc = application.ActiveUIDocument;
            // ActiveUIDocument is null when no document is open.
            if (uidoc == null)
            {
                ThemedTaskDialog.Show(PopupTexts.OpenProjectFirst());
                return Result.Cancelled;
            }

            // A family document has no linked schedule to act on.
            if (uidoc.Document.IsFamilyDocument)
            {
                ThemedTaskDialog.Show(PopupTexts.NotInFamilyEditor());
                return Result.Cancelled;
            }

            // Modifies is the command's own statement of whether it edits the model
            // (the view-only ones opt out).
            if (Modifies && uidoc.Document.IsReadOnly)
            {
                ThemedTaskDialog.Show(PopupTexts.ReadOnlyModel());
                return Result.Cancelled;
            }

            return Run(new CommandContext(application, uidoc));
        }
        catch (Autodesk.Revit.Exceptions.OperationCanceledException)
        {
            // Revit throws this when the user presses Esc during a pick.
            return Result.Cancelled; // the user backed out; that is not an error
        }
        catch (Exception ex)
        {
            Log.Error("Command " + Name, ex);
            // The dialog names the log file so the user can find the full exception.
            try { ThemedTaskDialog.Show(PopupTexts.Unexpected(Name, ex.Message, Log.CurrentFile)); }
            catch (Exception) { /* a failure being reported cannot be allowed to become another */ }
            return Result.Cancelled;
        }
    }
}
