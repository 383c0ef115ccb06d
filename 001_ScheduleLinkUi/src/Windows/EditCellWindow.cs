/*
 * A modal editor for one linked cell. The typed text is read as a date or number on each
 * keystroke, and Write hands it to the caller's write delegate. On success the outcome is kept and
 * DialogResult is set to true, which closes the dialog. On refusal the problem text is shown under
 * the field and the window stays open. Read runs once at construction and again on every
 * TextChanged, so the preview and choice buttons follow the current text.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using ScheduleLink.Ui.Editing;

namespace ScheduleLink.Ui.Windows;

/// <summary>
/// Edits one cell of a linked schedule: the value is typed here and written to the workbook on
/// Write. A refused write is shown in the window, which stays open to try again or cancel.
/// </summary>
public sealed class EditCellWindow : Window
{
    private readonly CellEditInfo _info;
    /// <summary>
    /// This is supplied by the caller and run with the field's text on each Write; the window
    /// writes nothing itself and only reads Ok and Problem from what comes back.
    /// </summary>
    private readonly Func<string, EditOutcome> _write;
    private readonly TextBox _value;
    private readonly TextBlock _reading;
    private readonly WrapPanel _choices;
    private readonly TextBlock _problem;

    /// <summary>What was written; null until a write went through.</summary>
    public EditOutcome? Outcome { get; private set; }

    /// <summary>
    /// When typed is true, the text in current came from the drawing, and only an explanatory hint
    /// is added. The owner may be IntPtr.Zero; NativeWindows then centres the window on the screen
    /// and sets no owner.
    /// </summary>
    public EditCellWindow(IntPtr owner, CellEditInfo info, string current, bool typed, Func<string, EditOutcome> write)
    {
        _info = info ?? throw new ArgumentNullException(nameof(info));
        _write = write ?? throw new ArgumentNullException(nameof(write));

        Title = "Schedule Link: Edit Cell";
        Icon = Icons.Vector(IconKind.EditCell, Theme.IconTone);
        Width = 520;
        SizeToContent = SizeToContent.Height;
        ShowInTaskbar = false;
        Theme.Apply(this);
        NativeWindows.CentreOnOwner(this, owner);
        NativeWindows.SetOwner(this, owner);

        var body = new StackPanel { Margin = new Thickness(24, 16, 24, 16) };
        body.Children.Add(Theme.Section(info.LinkName));
        body.Children.Add(Theme.Hint($"{info.FileName}, sheet {info.SheetName}, cell {info.Cell}"));
        // Row label and heading are joined with a comma when both have text; otherwise
        // concatenation gives whichever one is non-empty, or an empty string, and no label is
        // added. For example, "Level 2" and "Area" give "Level 2, Area", while "" and "Area" give
        // "Area".
        string where = info.RowLabel.Length > 0 && info.Heading.Length > 0
            ? info.RowLabel + ", " + info.Heading
            : info.Heading + info.RowLabel;
        if (where.Length > 0)
            body.Children.Add(Theme.Label(where));
        if (typed)
            body.Children.Add(Theme.Hint("What you typed in the drawing is shown below. Write sends it to Excel; Cancel puts the drawing back as it was."));
        _value = new TextBox { Text = current, Margin = new Thickness(0, 4, 0, 0), Padding = new Thickness(4, 3, 4, 3) };
        _value.TextChanged += (_, _) => Read();
        body.Children.Add(_value);
        _reading = Theme.Hint(string.Empty);
        body.Children.Add(_reading);
        _choices = new WrapPanel();
        body.Children.Add(_choices);
        body.Children.Add(Theme.Hint(info.TypeHint));
        _problem = new TextBlock { Foreground = Theme.Bad, TextWrapping = TextWrapping.Wrap, Visibility = Visibility.Collapsed, Margin = new Thickness(0, 6, 0, 0) };
        body.Children.Add(_problem);

        Content = Theme.WriteCancelFrame(body, Write, writeIsDefault: true, "A backup of the workbook is kept.");

        AccessKeys.Attach(this);
        Loaded += (_, _) => { _value.Focus(); _value.SelectAll(); };
        // This first call makes the preview match the initial text, because the TextChanged
        // handler was attached after the initializer set Text and so never fired for it.
        Read();
    }

    // What the typed text will be stored as, and the two readings when it can be read two ways.
    private void Read()
    {
        CultureInfo culture = CultureInfo.CurrentCulture;
        // A date reading wins; the number preview is asked for only when DatePreview returns null.
        // Both read the text with the user's current culture.
        string? reading = _info.DatePreview(_value.Text, culture) ?? _info.NumberPreview(_value.Text, culture);
        _reading.Text = reading ?? string.Empty;
        _reading.Visibility = reading is null ? Visibility.Collapsed : Visibility.Visible;
        // The choices are cleared on every change, so no choice button outlives the text that
        // produced it.
        _choices.Children.Clear();
        if (_info.NumberChoices(_value.Text, culture) is { } choices)
        {
            foreach (string value in new[] { choices.Value, choices.Alternative })
            {
                var pick = Theme.SmallButton(value);
                pick.Margin = new Thickness(0, 0, 8, 4);
                // Each handler captures its own loop value. Setting the text fires TextChanged,
                // which reruns Read and rebuilds these buttons.
                pick.Click += (_, _) => _value.Text = value;
                _choices.Children.Add(pick);
            }
        }
    }

    private void Write()
    {
        EditOutcome outcome = _write(_value.Text);
        if (outcome.Ok)
        {
            Outcome = outcome;
            // Setting DialogResult on a window shown with ShowDialog closes it and makes
            // ShowDialog return true.
            DialogResult = true;
            return;
        }
        // The problem is worded with "Write" and "Excel"; the under text is appended after the
        // footer only when it has text.
        ShownProblem shown = EditMessages.Show(outcome.Problem, "Write", "Excel");
        _problem.Text = shown.Under.Length > 0 ? shown.Footer + " " + shown.Under : shown.Footer;
        _problem.Visibility = Visibility.Visible;
    }
}
