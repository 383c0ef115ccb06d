using ScheduleLink.Ui.Hosting;
using ScheduleLink.Ui.Licensing;

namespace ScheduleLink.Ui.Windows;

/// <summary>
/// "Schedule Link needs a license", shown when a command is refused: enter a key, buy one, or
/// close. Its words are <see cref="LicensePromptText"/>.
/// </summary>
public static class LicensePrompt
{
    public static void Show(IntPtr owner, string? message, Action openLicenseWindow)
    {
        string answer = MessageWindow.Show(null, owner, LicensePromptText.Popup(message));
        if (answer == LicensePromptText.EnterKeyId)
        {
            openLicenseWindow();
        }
        else if (answer == LicensePromptText.BuyId && !WebLinks.Open(WebLinks.Pricing))
        {
            // No browser came up, so the address is given to type instead.
            MessageWindow.Show(null, owner, PopupMessage.Ok(PopupKind.Information,
                LicensePromptText.BuyFallbackHeading, LicensePromptText.BuyFallback));
        }
    }
}
