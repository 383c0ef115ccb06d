using System.Diagnostics;
using Autodesk.Revit.UI;
using ScheduleLink.Ui.Hosting;
using ScheduleLink.Ui.Windows;

namespace ScheduleLink.Revit;

// Revit's task dialog, drawn in the add-in's own house style instead of the
// host's skin.
public sealed class ThemedTaskDialog
{
    private readonly PopupMessage _message;

    public ThemedTaskDialog(PopupMessage message) => _message = message ?? throw new System.ArgumentNullException(nameof(message));

    public TaskDialogResult DefaultButton { get; set; }

    public bool AllowCancellation { get; set; }

    // The command-link ids carry their own result value, under the same names.
    public void AddCommandLink(TaskDialogCommandLinkId id, string text, string? description = null)
        => _message.Link(id.ToString(), text, description);

    public TaskDialogResult Show()
    {
        // A Cancel button is added only if the message has none, so cancellation always has a
        // target.
        if (AllowCancellation && _message.CancelId.Length == 0) _message.Cancel("Cancel");
        if (DefaultButton != TaskDialogResult.None) _message.Default(DefaultButton.ToString());

        string chose = Show(_message);
        // The OK id is mapped by hand; every other id goes through enum parsing by name.
        if (chose == "OK") return TaskDialogResult.Ok;
        // An empty or unknown answer, such as closing the window, counts as Cancel.
        return System.Enum.TryParse(chose, out TaskDialogResult pressed) ? pressed : TaskDialogResult.Cancel;
    }

    public static string Show(PopupMessage message) => MessageWindow.Show(null, RevitWindow(), message);

    // Derived, never captured at start-up: the window exists by the time any
    // command runs.
    internal static nint RevitWindow()
    {
        // Zero means no owner window; the dialog still shows, just unparented.
        try { return Process.GetCurrentProcess().MainWindowHandle; }
        catch (System.InvalidOperationException) { return nint.Zero; }
    }
}
