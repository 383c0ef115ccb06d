using System.Windows;
using ScheduleLink.Ui.Hosting;

namespace ScheduleLink.Ui.Windows;

/// <summary>
/// What an edit needs of the host program: its window, the open document, a way to show a window
/// or a question, and a redraw of the edited link.
/// </summary>
public sealed class EditHost
{
    private readonly Func<Window, bool?> _showModal;
    private readonly Func<PopupMessage, string> _ask;
    private readonly Func<HostResult> _reload;

    public EditHost(IntPtr owner, string? documentPath, Func<Window, bool?> showModal,
        Func<PopupMessage, string> ask, Func<HostResult> reload, Action<string>? say)
    {
        Owner = owner;
        DocumentPath = documentPath;
        _showModal = showModal ?? throw new ArgumentNullException(nameof(showModal));
        _ask = ask ?? throw new ArgumentNullException(nameof(ask));
        _reload = reload ?? throw new ArgumentNullException(nameof(reload));
        Say = say;
    }

    /// <summary>The host's main window, which owns the edit windows and notices.</summary>
    public IntPtr Owner { get; }

    /// <summary>The open document's path, which relative links are read against.</summary>
    public string? DocumentPath { get; }

    /// <summary>The host's name in messages, as in "Undo in Revit".</summary>
    public string HostWord { get; set; } = string.Empty;

    /// <summary>Writes a line where the host keeps its messages; null when it has no such place.</summary>
    public Action<string>? Say { get; }

    public bool? ShowModal(Window window) => _showModal(window);

    public string Ask(PopupMessage message) => _ask(message);

    public HostResult Reload() => _reload();
}
