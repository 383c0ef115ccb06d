using ScheduleLink.AutoCad.Logic;
using ScheduleLink.Ui.Hosting;
using ScheduleLink.Ui.Windows;

namespace ScheduleLink.AutoCad.Hosting;

/// <summary>The add-in's questions, in the house-style message window on AutoCAD's main window.</summary>
public static class Dialogs
{
    private const string QuietId = "Quiet";

    /// <summary>Shows the message; returns the id of the button or link chosen.</summary>
    public static string Show(PopupMessage message) => MessageWindow.Show(null, HostUi.MainHandle, message);

    /// <summary>Tells that linked files are missing; true when the user asked not to be reminded.</summary>
    public static bool MissingFiles(string title, string body, string checkText, string checkHint) =>
        Show(PopupTexts.MissingFiles(title, body)
            .Link(QuietId, checkText, checkHint)
            .Button(PopupMessage.OkId, PopupMessage.OkId)
            .Cancel(PopupMessage.OkId)) == QuietId;

    /// <summary>
    /// Asks before a print or export with out-of-date links: answers <see cref="PrintGuard.ReloadId"/>,
    /// <see cref="PrintGuard.ContinueId"/> or <see cref="PrintGuard.StopId"/>.
    /// </summary>
    public static string AskPrint(string message, string what, bool canReload)
    {
        var popup = PopupTexts.PrintCheck(message);
        if (canReload) popup.Button(PrintGuard.ReloadId, PrintGuard.ReloadText(what), PopupRole.Recommended);
        return Show(popup
            .Button(PrintGuard.ContinueId, PrintGuard.ContinueText(what))
            .Button(PrintGuard.StopId, PrintGuard.StopText(what))
            .Cancel(PrintGuard.StopId));
    }
}
