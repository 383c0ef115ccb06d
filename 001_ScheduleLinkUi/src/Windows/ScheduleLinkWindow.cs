using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ScheduleLink.Ui.Hosting;
using ScheduleLink.Ui.Settings;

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
            // While Alt is held, every access key works as usual.
            if ((Keyboard.Modifiers & ModifierKeys.Alt) == ModifierKeys.Alt)
                return;
            if (!AccessKeyPlan.NeedsAlt(e.Key))
                return;
            // Clearing both scope and target and marking the press handled means no button is
            // activated.
            e.Scope = null;
            e.Target = null;
            e.Handled = true;
        });
        // Assigned after Loaded, so buttons added by the window's constructor are found too.
        window.Loaded += (_, _) => Assign(window);
    }

    private static void Assign(Window window)
    {
        var buttons = new List<Button>();
        Collect(window, buttons);
        // The cast holds because Collect only gathers buttons whose content is a non-empty string.
        // The letters are matched to the buttons by index.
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
            // A button with text is not searched further. The search follows the logical tree
            // only, so buttons generated by templates are not found.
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
/// The common frame of the step windows: the steps across the top, the page in the middle, and
/// the status line and the action buttons along the bottom. The pieces the windows build their
/// pages from are here too, so every window reads alike.
/// </summary>
public abstract class ScheduleLinkWindow : Window
{
    /// <summary>The spacing between the parts of a page.</summary>
    protected static class S
    {
        public const double Gap = 12;
        public const double Small = 6;
    }

    /// <summary>
    /// Not focusable, so Tab passes over the wrapper straight to the page.
    /// </summary>
    private readonly ContentControl _centre = new() { Focusable = false };
    private readonly TextBlock _status = new() { TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
    private readonly StackPanel _top = new();

    /// <summary>A plain page that scrolls; the window adds its steps and cards to it.</summary>
    protected ScheduleLinkWindow()
    {
        Frame();
        Width = 860;
        // The height follows the content, capped at the work area, and the ScrollViewer takes any
        // overflow. Because sizing is not Manual, this window neither restores nor saves a
        // remembered size.
        SizeToContent = SizeToContent.Height;
        MaxHeight = SystemParameters.WorkArea.Height;
        _centre.Content = new ScrollViewer
        {
            Content = Body,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        };
    }

    /// <summary>A step window whose page is set through <see cref="BodyInner"/>.</summary>
    protected ScheduleLinkWindow(string title, IReadOnlyList<string> stepNames, string hint, string completeLabel)
    {
        Frame();
        Title = title;
        Width = 760;
        Height = WindowLayout.DefaultHeight(SystemParameters.WorkArea.Height, 560, 860);
        // The last step is named by what finishing does, as the button that finishes it is.
        var names = stepNames.ToList();
        // Only when there is at least one step and a label is given; otherwise the names are kept
        // as they are.
        if (names.Count > 0 && !string.IsNullOrEmpty(completeLabel))
            names[names.Count - 1] = completeLabel;
        Head(names, hint);
    }

    /// <summary>A step window of a given size whose page is <see cref="Controls"/>.</summary>
    protected ScheduleLinkWindow(string title, double width, double height, IEnumerable<RevitVersionChoice> versions,
        string initialVersion, string hint, string[] stepNames, UserSettings settings)
    {
        Frame();
        Title = title;
        Width = width;
        Height = height;
        Head(stepNames, hint);
        _centre.Content = Controls;
    }

    /// <summary>The page of a plain window, in the order its parts are added.</summary>
    protected StackPanel Body { get; } = new();

    /// <summary>The page of a sized window: its parts one under the other, the last one taking the room left.</summary>
    protected Panel Controls { get; } = new FillLast();

    /// <summary>The buttons at the bottom right.</summary>
    protected StackPanel ActionPanel { get; } = new() { Orientation = Orientation.Horizontal };

    /// <summary>The window's own page in place of the frame's.</summary>
    protected UIElement BodyInner { set => _centre.Content = value; }

    /// <summary>The steps across the top; null in a window without them.</summary>
    protected StepList? Steps { get; set; }

    /// <summary>
    /// The width of a window's side pane, kept with its size between sessions; null in a window
    /// without one.
    /// </summary>
    protected virtual double? PaneWidth
    {
        // The base has no pane, so 0 is saved for it and a remembered pane width is ignored. Only
        // windows that override this keep one.
        get => null;
        set { }
    }

    private void Frame()
    {
        Theme.Apply(this, resizable: true);
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        MinWidth = 560;
        MinHeight = 360;

        var footer = new DockPanel { Margin = new Thickness(0, S.Gap, 0, 0) };
        // Docked right before _status is added, so the status line takes the rest of the footer
        // width.
        DockPanel.SetDock(ActionPanel, Dock.Right);
        footer.Children.Add(ActionPanel);
        footer.Children.Add(_status);
        DockPanel.SetDock(footer, Dock.Bottom);
        DockPanel.SetDock(_top, Dock.Top);
        var root = new DockPanel { Margin = new Thickness(20, 12, 20, 16) };
        root.Children.Add(_top);
        root.Children.Add(footer);
        // Added last, so with the DockPanel's default last-child fill the page takes whatever room
        // the top and footer leave. Changing this order changes which part fills.
        root.Children.Add(_centre);
        Content = root;

        AccessKeys.Attach(this);
        // Escape closes the window unless a control has used it, as a filter box clearing its text does.
        KeyDown += (_, e) =>
        {
            // Escape that a control already handled leaves the window open.
            if (e.Key != Key.Escape || e.Handled)
                return;
            e.Handled = true;
            Close();
        };
        // Each window opens at the size it last had, fitted to this screen.
        string key = GetType().Name;
        SourceInitialized += (_, _) =>
        {
            // When Fit gives nothing back, the size set by the constructor stays.
            if (WindowMemory.Fit(WindowMemory.Read(key), SystemParameters.WorkArea.Width,
                    SystemParameters.WorkArea.Height, MinWidth, MinHeight) is not { } size)
                return;
            // Only manually sized windows take the remembered width and height.
            if (SizeToContent == SizeToContent.Manual)
            {
                Width = size.Width;
                Height = size.Height;
            }
            if (size.Pane > 0)
                Loaded += (_, _) => PaneWidth = size.Pane;
        };
        Closing += (_, _) =>
        {
            // Only a normal, manually sized window is saved, so maximised or minimised bounds are
            // never stored as its size.
            if (WindowState == WindowState.Normal && SizeToContent == SizeToContent.Manual)
                WindowMemory.Write(key, new WindowSize(ActualWidth, ActualHeight, PaneWidth ?? 0));
        };
    }

    private void Head(IReadOnlyList<string> stepNames, string hint)
    {
        if (stepNames.Count > 0)
        {
            Steps = new StepList(stepNames);
            _top.Children.Add(Steps);
        }
        if (!string.IsNullOrEmpty(hint))
            _top.Children.Add(Theme.Hint(hint));
    }

    /// <summary>The line at the bottom: what the window is waiting for, or what went wrong.</summary>
    protected void SetStatus(string text, Brush? brush)
    {
        _status.Text = text;
        // Without a brush, the line is muted, which is how a plain waiting message looks.
        _status.Foreground = brush ?? Theme.Muted;
    }

    /// <summary>Asks over this window; returns the id of the answer.</summary>
    protected string Ask(PopupMessage message) => MessageWindow.Show(this, IntPtr.Zero, message);

    /// <summary>The steps, ready to go at the top of a plain page.</summary>
    protected StackPanel Flow(string[] stepNames)
    {
        var flow = new StackPanel();
        flow.Children.Add(new StepList(stepNames));
        return flow;
    }

    /// <summary>A card with a title and a hint; its parts go in <paramref name="content"/>.</summary>
    protected UIElement Card(string title, string hint, out StackPanel content)
    {
        var stack = new StackPanel();
        stack.Children.Add(new TextBlock { Text = title, Style = (Style)FindResource("Section"), Margin = new Thickness(0, 0, 0, 2) });
        stack.Children.Add(Theme.Hint(hint));
        content = new StackPanel();
        stack.Children.Add(content);
        return Theme.Card(stack);
    }

    /// <summary>The button that moves the window on, pressed by Enter.</summary>
    protected Button Primary(string text, RoutedEventHandler click)
    {
        // As the default button, it is pressed by Enter from anywhere in the window.
        var button = Theme.Button(text, primary: true, isDefault: true);
        button.Click += click;
        return button;
    }

    protected Button OkButton(RoutedEventHandler click) => Primary("OK", click);

    protected Button CancelButton(RoutedEventHandler click)
    {
        // Not IsCancel: that would close the dialog before the handler ran. Escape is the frame's.
        var button = Theme.Button("Cancel");
        button.Click += click;
        return button;
    }

    /// <summary>The options most people leave alone, folded away.</summary>
    protected Expander MoreOptions(string header, UIElement content) => new()
    {
        Header = header,
        Content = content,
        Foreground = Theme.Text,
        Margin = new Thickness(0, S.Gap, 0, 0)
    };

    /// <summary>What to draw: the print area or used range, or a range typed in the box.</summary>
    protected void RangePickers(out RadioButton defaultRange, out RadioButton customRange, out TextBox range)
    {
        defaultRange = new RadioButton { Content = "Print area, or the used range", GroupName = "DrawRange", Margin = new Thickness(0, 4, 0, 0) };
        customRange = new RadioButton { Content = "Range:", GroupName = "DrawRange", Margin = new Thickness(0, 4, 8, 0) };
        // Starts disabled. Enabling it when the custom range is chosen is left to the window that
        // uses it.
        range = new TextBox { MinWidth = 140, IsEnabled = false, VerticalContentAlignment = VerticalAlignment.Center };
    }

    /// <summary>Words that act like a link.</summary>
    protected UIElement TextLink(string text, RoutedEventHandler click)
    {
        var link = new System.Windows.Documents.Hyperlink(new System.Windows.Documents.Run(text)) { Foreground = Theme.Accent };
        link.Click += click;
        return new TextBlock(link) { Margin = new Thickness(0, 0, S.Gap, 0) };
    }

    /// <summary>One of a set of choices; the choices sharing a panel are one set.</summary>
    protected RadioButton RadioChoice(string name, string text, int index, string tip) => new()
    {
        Name = name,
        Content = text,
        TabIndex = index,
        ToolTip = string.IsNullOrEmpty(tip) ? null : tip,
        Margin = new Thickness(0, S.Small, S.Gap, 0)
    };

    protected StackPanel Vertical(params UIElement[] children)
    {
        var stack = new StackPanel { Margin = new Thickness(0, S.Small, 0, 0) };
        foreach (UIElement child in children)
            stack.Children.Add(child);
        return stack;
    }

    protected UIElement FieldLabel(string text, string tip) => new TextBlock
    {
        Text = text,
        ToolTip = tip,
        VerticalAlignment = VerticalAlignment.Center
    };

    protected TextBox Field(string text) => new()
    {
        Text = text,
        VerticalContentAlignment = VerticalAlignment.Center,
        Padding = new Thickness(2)
    };

    protected TextBlock Secondary(string text) => new()
    {
        Text = text,
        Foreground = Theme.Muted,
        VerticalAlignment = VerticalAlignment.Center,
        Margin = new Thickness(S.Small, 0, 0, 0)
    };

    /// <summary>The row of a page's buttons: the primary one and Cancel at the right, anything else at the left.</summary>
    protected UIElement Actions(RoutedEventHandler cancel, Button primary, UIElement? extra)
    {
        var buttons = new StackPanel { Orientation = Orientation.Horizontal };
        // The primary button comes before Cancel. The optional extra, added last, fills the row to
        // the left of them.
        buttons.Children.Add(primary);
        buttons.Children.Add(CancelButton(cancel));
        var row = new DockPanel();
        DockPanel.SetDock(buttons, Dock.Right);
        row.Children.Add(buttons);
        if (extra != null)
            row.Children.Add(extra);
        return row;
    }

    /// <summary>Parts one under the other; the last one is given whatever height is left.</summary>
    private sealed class FillLast : Panel
    {
        protected override Size MeasureOverride(Size available)
        {
            double used = 0, width = 0;
            for (int i = 0; i < InternalChildren.Count; i++)
            {
                UIElement child = InternalChildren[i];
                bool last = i == InternalChildren.Count - 1;
                // Parts before the last are measured with unlimited height. The last gets what is
                // left, never below zero. For example, with 500 available and parts of 100 and
                // 150, the last is measured at 250.
                child.Measure(new Size(available.Width, last ? Math.Max(0, available.Height - used) : double.PositiveInfinity));
                used += child.DesiredSize.Height;
                width = Math.Max(width, child.DesiredSize.Width);
            }
            return new Size(width, used);
        }

        protected override Size ArrangeOverride(Size final)
        {
            double top = 0;
            for (int i = 0; i < InternalChildren.Count; i++)
            {
                UIElement child = InternalChildren[i];
                bool last = i == InternalChildren.Count - 1;
                // The last part gets at least its desired height, even if that runs past the
                // panel's height.
                double height = last ? Math.Max(child.DesiredSize.Height, final.Height - top) : child.DesiredSize.Height;
                child.Arrange(new Rect(0, top, final.Width, height));
                top += height;
            }
            return final;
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

    public AreaFullWindow(IntPtr owner, AreaFullQuestion question)
    {
        _q = question ?? throw new ArgumentNullException(nameof(question));
        Title = "Schedule Link: Arrange";
        Width = 600;
        NativeWindows.SetOwner(this, owner);
        // The owner is set before centring, so the window is centred over that owner.
        NativeWindows.CentreOnOwner(this, owner);

        Body.Children.Add(new TextBlock { Text = ArrangeTexts.AreaFullHeading(_q), Style = (Style)FindResource("Section"), TextWrapping = TextWrapping.Wrap });
        foreach (string reason in _q.Reasons)
            Body.Children.Add(Theme.Hint(reason));

        _drawing = new RadioButton { GroupName = "AreaFull", Margin = new Thickness(0, S.Gap, 0, 0),
            Content = Choice("Continue in a new drawing", "The tables that do not fit go on the same layout in a new drawing beside this one.") };
        _layout = new RadioButton { GroupName = "AreaFull", Margin = new Thickness(0, S.Gap, 0, 0),
            Content = Choice("Continue on a new layout", "The tables that do not fit go on a new layout in this drawing, with the same page setup and title block.") };
        _name = Field(_q.DrawingName);
        _number = Field(_q.NewNumber ?? string.Empty);
        _sheetName = Field(_q.NewSheetName);
        _facts = Theme.Hint(string.Empty);
        _drawingFields = new StackPanel { Margin = new Thickness(24, S.Small, 0, 0) };

        if (_q.AutoCad)
        {
            // A drawing that cannot be made leaves the new layout as the only way on.
            _drawing.IsEnabled = _q.NoNewDrawing == null;
            ToolTipService.SetShowOnDisabled(_drawing, true);
            _drawing.ToolTip = _q.NoNewDrawing;
            // Exactly one choice starts checked: the new drawing when it can be made, otherwise
            // the new layout.
            _drawing.IsChecked = _q.NoNewDrawing == null;
            _layout.IsChecked = _q.NoNewDrawing != null;
            Body.Children.Add(_drawing);
            _drawingFields.Children.Add(Theme.Label("Name of the new drawing"));
            _drawingFields.Children.Add(_name);
            _drawingFields.Children.Add(_facts);
            Body.Children.Add(_drawingFields);
            Body.Children.Add(_layout);
        }
        else
        {
            Body.Children.Add(Theme.Hint("The tables that do not fit go on a new sheet with the same title block."));
            Body.Children.Add(Theme.Label("Number of the new sheet"));
            Body.Children.Add(_number);
            Body.Children.Add(Theme.Label("Name of the new sheet"));
            Body.Children.Add(_sheetName);
        }

        // Subscribed only after the initial checks are set, so Refresh first runs once, at the end
        // of the constructor.
        _drawing.Checked += OnDrawingChecked;
        _layout.Checked += OnLayoutChecked;
        _name.TextChanged += OnNameChanged;
        _number.TextChanged += OnNumberChanged;
        _sheetName.TextChanged += OnSheetNameChanged;

        ActionPanel.Children.Add(_continue = Primary("Continue", OnContinue));
        ActionPanel.Children.Add(CancelButton(OnCancel));
        Refresh();
    }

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
        // Guards against a call before Continue has been created.
        if (_continue == null)
            return;
        string? reason = null;
        // When the new layout is chosen in AutoCAD, no reason is ever found, so Continue is always
        // enabled.
        if (_q.AutoCad)
        {
            _drawingFields.IsEnabled = _drawing.IsChecked == true;
            _drawingFields.Opacity = _drawing.IsChecked == true ? 1 : 0.55;
            if (_drawing.IsChecked == true)
            {
                string name = _name.Text.Trim();
                reason = OverflowNames.Problem(name);
                // Whether the drawing already exists is checked only for a name that passed the
                // name check.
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
            // The checks run in order and only the first problem is reported: a missing number, a
            // number already in the model, then a missing name.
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
        // A disabled Continue never finishes the dialog, whatever route reaches this method.
        if (go && !_continue.IsEnabled)
            return;
        // Cancel also leaves an answer, with Continue false. For AutoCAD, the number comes from
        // the question rather than from a field.
        Answer = new AreaFullAnswer
        {
            Continue = go,
            NewDrawing = _q.AutoCad && _drawing.IsChecked == true,
            DrawingName = _name.Text.Trim(),
            Number = _q.AutoCad ? _q.NewNumber : _number.Text.Trim(),
            SheetName = _sheetName.Text.Trim()
        };
        // Cancel also sets DialogResult to true, so callers read Answer.Continue. Escape closes
        // through the frame instead and leaves Answer null.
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
