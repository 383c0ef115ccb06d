using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using ScheduleLink.Ui.Hosting;

namespace ScheduleLink.Ui.Windows;

/// <summary>
/// Access keys on a window's buttons: a key that needs Alt only activates a
/// button while Alt is held, and the buttons get their access keys once the
/// window has loaded.
/// </summary>
public static class AccessKeys
{
    /// <summary>
    /// Drops an access key press that needs Alt when Alt is not held, and
    /// assigns the access keys when the window loads.
    /// </summary>
    public static void Attach(Window window)
    {
        AccessKeyManager.AddAccessKeyPressedHandler(window, (_, e) =>
        {
            if ((Keyboard.Modifiers & ModifierKeys.Alt) == ModifierKeys.Alt)
                return;
            if (!AccessKeyPlan.NeedsAlt(e.Key))
                return;
            e.Scope = null;
            e.Target = null;
            e.Handled = true;
        });
        window.Loaded += (_, _) => Assign(window);
    }

    private static void Assign(Window window)
    {
        var buttons = new List<Button>();
        Collect(window, buttons);
        var letters = AccessKeyPlan.Assign(buttons.Select(b => (string)b.Content).ToList());
        for (var i = 0; i < buttons.Count; i++)
            buttons[i].Content = letters[i];
    }

    /// <summary>
    /// Buttons inside this window only, found through the logical tree; a button
    /// without text is searched like any other element.
    /// </summary>
    private static void Collect(DependencyObject parent, List<Button> buttons)
    {
        foreach (var child in LogicalTreeHelper.GetChildren(parent))
        {
            if (child is Button button && button.Content is string { Length: > 0 })
            {
                buttons.Add(button);
                continue;
            }
            if (child is DependencyObject nested)
                Collect(nested, buttons);
        }
    }
}

/// <summary>
/// Asks where the rest goes when a schedule no longer fits: a new drawing beside
/// this one, or a new sheet in the model.
/// </summary>
public sealed class AreaFullWindow : ScheduleLinkWindow
{
    private readonly AreaFullQuestion _q;
    private readonly RadioButton _drawing;
    private readonly RadioButton _layout;
    private readonly TextBox _name;
    private readonly TextBox _number;
    private readonly TextBox _sheetName;
    private readonly StackPanel _drawingFields;
    private readonly TextBlock _facts;
    private readonly Button _continue;

    public AreaFullAnswer? Answer { get; private set; }

    private static StackPanel Choice(string title, string hint)
    {
        var stack = new StackPanel();
        stack.Children.Add(new TextBlock { Text = title, FontWeight = FontWeights.SemiBold });
        stack.Children.Add(new TextBlock
        {
            Text = hint,
            TextWrapping = TextWrapping.Wrap,
            Foreground = Theme.Muted,
            MaxWidth = 500
        });
        return stack;
    }

    /// <summary>
    /// Continue is enabled only when the new drawing's name, or the new sheet's
    /// number and name, can be used; otherwise the reason is shown.
    /// </summary>
    private void Refresh()
    {
        if (_continue == null)
            return;
        string? reason = null;
        if (_q.AutoCad)
        {
            _drawingFields.IsEnabled = _drawing.IsChecked == true;
            _drawingFields.Opacity = _drawing.IsChecked == true ? 1 : 0.55;
            if (_drawing.IsChecked == true)
            {
                string name = _name.Text.Trim();
                reason = OverflowNames.Problem(name);
                if (reason == null && _q.DrawingExists(name))
                    reason = "A drawing named " + name + ".dwg is already in this folder. Type another name.";
                _facts.Text = string.Join("\n",
                    "- Saved in the same folder as " + _q.DrawingFile + ".",
                    "- Layout tab named \u201c" + _q.SheetName + "\u201d, like this drawing.",
                    _q.OldNumber != null && _q.NewNumber != null
                        ? "- Title block number " + _q.OldNumber + " becomes " + _q.NewNumber + "."
                        : "- The title block is copied as it is; change its sheet number if it needs one.");
                _facts.Foreground = Theme.Muted;
            }
        }
        else
        {
            string number = _number.Text.Trim();
            if (number.Length == 0)
                reason = "Type a number for the new sheet.";
            else if (_q.UsedNumbers.Contains(number))
                reason = "Sheet " + number + " is already in the model. Type another number.";
            else if (_sheetName.Text.Trim().Length == 0)
                reason = "Type a name for the new sheet.";
        }
        _continue.IsEnabled = reason == null;
        ToolTipService.SetShowOnDisabled(_continue, true);
        _continue.ToolTip = reason;
        SetStatus(reason ?? "Nothing has changed yet. Next you check the arrangement.",
            reason == null ? null : Theme.Warning);
    }

    private void Finish(bool go)
    {
        if (go && !_continue.IsEnabled)
            return;
        Answer = new AreaFullAnswer
        {
            Continue = go,
            NewDrawing = _q.AutoCad && _drawing.IsChecked == true,
            DrawingName = _name.Text.Trim(),
            Number = _q.AutoCad ? _q.NewNumber : _number.Text.Trim(),
            SheetName = _sheetName.Text.Trim()
        };
        DialogResult = true;
    }

    private void OnDrawingChecked(object s, RoutedEventArgs e)
    {
        Refresh();
    }

    private void OnLayoutChecked(object s, RoutedEventArgs e)
    {
        Refresh();
    }

    private void OnNameChanged(object s, TextChangedEventArgs e)
    {
        Refresh();
    }

    private void OnNumberChanged(object s, TextChangedEventArgs e)
    {
        Refresh();
    }

    private void OnSheetNameChanged(object s, TextChangedEventArgs e)
    {
        Refresh();
    }

    private void OnCancel(object s, RoutedEventArgs e)
    {
        Finish(false);
    }

    private void OnContinue(object s, RoutedEventArgs e)
    {
        Finish(true);
    }
}
