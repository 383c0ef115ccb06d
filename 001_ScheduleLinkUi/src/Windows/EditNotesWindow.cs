/*
 * A resizable modal editor for a linked notes block that shows one note a line in a multi-line
 * box. Write splits the text on newlines, passes the lines through NotesLines.Clean and hands them
 * to the caller's delegate together with the renumber choice. Success keeps the outcome and closes
 * the dialog with true. A refusal shows the problem under the box and keeps the window open for
 * another try.
 */
using System.Windows;
using System.Windows.Controls;
using ScheduleLink.Ui.Editing;

namespace ScheduleLink.Ui.Windows;

/// <summary>
/// Edits a linked notes block, one note a line, written to Excel or Word on Write. A refused
/// write is shown in the window, which stays open to try again or cancel.
/// </summary>
public sealed class EditNotesWindow : Window
{
    private readonly NotesEditInfo _info;
    private readonly Func<IReadOnlyList<string>, bool, EditOutcome> _write;
    private readonly TextBox _lines;
    private readonly CheckBox _renumber;
    private readonly TextBlock _problem;

    /// <summary>What was written; null until a write went through.</summary>
    public EditOutcome? Outcome { get; private set; }

    /// <summary>
    /// The note is an optional extra hint shown under the file line; null adds nothing. The lines
    /// are joined with "\n" for display, the same separator Write splits on.
    /// </summary>
    public EditNotesWindow(IntPtr owner, NotesEditInfo info, IReadOnlyList<string> lines, string? note,
        Func<IReadOnlyList<string>, bool, EditOutcome> write)
    {
        _info = info ?? throw new ArgumentNullException(nameof(info));
        _write = write ?? throw new ArgumentNullException(nameof(write));

        Title = "Schedule Link: Edit Notes";
        Icon = Icons.Vector(IconKind.EditNotes, Theme.IconTone);
        Width = 640;
        Height = 560;
        ShowInTaskbar = false;
        Theme.Apply(this, resizable: true);
        NativeWindows.CentreOnOwner(this, owner);
        NativeWindows.SetOwner(this, owner);

        var head = new StackPanel();
        head.Children.Add(Theme.Section(info.LinkName));
        // When SheetName is null, only the file name is shown.
        head.Children.Add(Theme.Hint(info.SheetName is null ? info.FileName : $"{info.FileName}, sheet {info.SheetName}"));
        if (note is not null)
            head.Children.Add(Theme.Hint(note));
        head.Children.Add(Theme.Label($"One note a line, as {info.Program} will hold them"));
        DockPanel.SetDock(head, Dock.Top);

        _renumber = new CheckBox { Content = "Number the notes again from 1", IsChecked = true, Margin = new Thickness(0, 8, 0, 0) };
        _problem = new TextBlock { Foreground = Theme.Bad, TextWrapping = TextWrapping.Wrap, Visibility = Visibility.Collapsed, Margin = new Thickness(0, 6, 0, 0) };
        var under = new StackPanel();
        under.Children.Add(_renumber);
        under.Children.Add(_problem);
        DockPanel.SetDock(under, Dock.Bottom);

        _lines = new TextBox
        {
            Text = string.Join("\n", lines),
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Margin = new Thickness(0, 4, 0, 0)
        };

        // The head and under panels are docked before _lines is added, so the text box, as the
        // DockPanel's last child, fills the space left between them.
        var body = new DockPanel { Margin = new Thickness(24, 16, 24, 16) };
        body.Children.Add(head);
        body.Children.Add(under);
        body.Children.Add(_lines);

        // Write is not the default button, so Enter is left to the multi-line box, which accepts
        // returns.
        Content = Theme.WriteCancelFrame(body, Write, writeIsDefault: false, $"A backup of the {_info.Program} file is kept.");

        AccessKeys.Attach(this);
        Loaded += (_, _) => _lines.Focus();
    }

    private void Write()
    {
        // The check "IsChecked == true" turns the nullable check state into a bool, so an
        // indeterminate state counts as false.
        EditOutcome outcome = _write(NotesLines.Clean(_lines.Text.Split('\n')), _renumber.IsChecked == true);
        if (outcome.Ok)
        {
            Outcome = outcome;
            DialogResult = true;
            return;
        }
        // The error wording names the program held in _info, where the cell editor always says
        // Excel.
        ShownProblem shown = EditMessages.Show(outcome.Problem, "Write", _info.Program);
        _problem.Text = shown.Under.Length > 0 ? shown.Footer + " " + shown.Under : shown.Footer;
        _problem.Visibility = Visibility.Visible;
    }
}
