using System;
using System.Windows;
using ScheduleLink.Ui.Hosting;

namespace ScheduleLink.Ui.Windows;

/// <summary>
/// The popup that asks what to do about a saved path that no longer exists.
/// </summary>
public static class OriginalPathPrompt
{
    public static string Ask(IntPtr owner, string fileWord, string folderWord, string name,
                             string path)
    {
        var message = PopupTexts.OriginalPath(fileWord, folderWord, name, path,
            "Yes", "Yes to all", "No", "No to all");
        // There is no WPF owner window, only a native handle, so the popup is parented through
        // owner. The returned string is the label of the button that was clicked.
        return MessageWindow.Show(null, owner, message);
    }
}
