/*
 * Edits a settings model loaded from the stored user settings and writes it back only when the
 * user saves. Each control-building helper adds a refresh action to _refresh that copies a model
 * value into its control, and wires an event that writes the control's value back into the model
 * and then calls Changed. Fill runs every refresh action with _filling set, so text and selection
 * changes made in code are not written back, and then validates once. Validate turns the model's
 * keyed problems into red messages and borders and enables Save only when there are none. Save
 * loads the stored settings again, applies the model to them, writes them and sets Saved.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ScheduleLink.Ui.Diagnostics;
using ScheduleLink.Ui.Drawing;
using ScheduleLink.Ui.Hosting;
using ScheduleLink.Ui.Links;
using ScheduleLink.Ui.Settings;

namespace ScheduleLink.Ui.Windows;

/// <summary>The Settings window: the defaults for new links and the ribbon buttons, kept for the user. The
/// styles come from the catalogue, and a style a setting already names is offered as well.</summary>
public sealed class SettingsWindow : Window
{
    /// <summary>
    /// Line styles, weight texts and product-specific wording all come from this catalogue, so one
    /// window serves both the AutoCAD and the other host.
    /// </summary>
    private readonly StyleCatalog _catalog;
    /// <summary>
    /// The working copy that every control reads and writes; the stored settings are touched only
    /// in Save.
    /// </summary>
    private readonly SettingsModel _model;
    private readonly TextBlock _status = new()
    {
        Foreground = Theme.Muted, VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap,
    };
    private readonly Button _save;
    /// <summary>
    /// Problem message blocks keyed by the same keys the model's Validate returns, such as
    /// "ColumnWidth" or "ArrangeGap"; Row fills this when it is given a problem key.
    /// </summary>
    private readonly Dictionary<string, TextBlock> _problems = new(StringComparer.Ordinal);
    /// <summary>
    /// The input control for each problem key, so Validate can colour its border as well as show
    /// the message.
    /// </summary>
    private readonly Dictionary<string, Control> _fields = new(StringComparer.Ordinal);
    /// <summary>
    /// One action per control (or group of controls) that pushes the model's current value into it;
    /// Fill replays them all in the order the controls were built.
    /// </summary>
    private readonly List<Action> _refresh = new();
    private Action? _showRoles;
    private Expander? _moreOptions;
    /// <summary>
    /// True only while Fill runs; TextChanged and SelectionChanged fire when their values are set
    /// in code, and this flag keeps those echoes out of the model.
    /// </summary>
    private bool _filling;

    /// <param name="owner">the host window to sit above</param>
    public SettingsWindow(IntPtr owner, StyleCatalog catalog)
    {
        // A null catalogue falls back to the default one, so every later use of _catalog can skip
        // a null check.
        _catalog = catalog ?? StyleCatalog.Default;
        _model = SettingsModel.From(UserSettings.Load());

        Title = "Schedule Link: Settings";
        Icon = Icons.Vector(IconKind.Settings, Theme.IconTone);
        Theme.Apply(this, resizable: true);
        ShowInTaskbar = false;
        ResizeMode = ResizeMode.CanResizeWithGrip;
        NativeWindows.CentreOnOwner(this, owner);
        Width = 720;
        Height = WindowLayout.OpeningHeight(SystemParameters.WorkArea.Height, 480, WindowLayout.MaxOpeningHeight);
        MinWidth = 580;
        MinHeight = 480;
        NativeWindows.SetOwner(this, owner);
        AccessKeys.Attach(this);

        // Header goes in first and the button bar second so both dock at the edges before the
        // scroll viewer, added last, fills the remaining space.
        var layout = new DockPanel();
        layout.Children.Add(Theme.Header("Schedule Link", "Settings",
            "Defaults for new links, kept for you on this computer. Links already drawn keep their own settings.",
            Icons.Vector(IconKind.Settings, Theme.IconTone)));

        var reset = Theme.Button("Reset to defaults");
        reset.Margin = new Thickness(0);
        reset.VerticalAlignment = VerticalAlignment.Center;
        reset.Click += (_, _) => Reset();
        var cancel = Theme.Button("Cancel");
        cancel.IsCancel = true;
        cancel.Click += (_, _) => Close();
        // _save is created before any group is built, because Fill at the end of the constructor
        // calls Validate, which sets _save.IsEnabled.
        _save = Theme.Button("Save", isDefault: true);
        _save.IsDefault = true;
        _save.Click += (_, _) => Save();

        var okRow = new StackPanel { Orientation = Orientation.Horizontal };
        _save.Margin = new Thickness(0);
        okRow.Children.Add(_save);
        okRow.Children.Add(cancel);

        var bar = new DockPanel();
        DockPanel.SetDock(reset, Dock.Left);
        bar.Children.Add(reset);
        _status.Margin = new Thickness(12, 0, 8, 0);
        bar.Children.Add(_status);
        layout.Children.Add(Theme.ButtonBar(okRow, bar));

        var content = new StackPanel { Margin = new Thickness(24, 8, 24, 16), MaxWidth = 760 };
        var defaults = new StackPanel();
        defaults.Children.Add(TextGroup());
        defaults.Children.Add(ArrangeGapRow());
        defaults.Children.Add(ArrangeBorderRow());
        defaults.Children.Add(NotesWidthRow());
        content.Children.Add(Group("Defaults for new links", defaults));
        content.Children.Add(Group("Ribbon buttons", RibbonGroup()));

        // Everything below is kept one click away, under "More options".
        var lines = new StackPanel();
        lines.Children.Add(Group("Lines", LinesGroup()));
        lines.Children.Add(Group("Placing schedules", PlacementGroup()));
        var arrange = new StackPanel();
        arrange.Children.Add(ArrangeCornerRow());
        arrange.Children.Add(NotesAboveRow());
        lines.Children.Add(Group("Arrange and Word notes", arrange));
        lines.Children.Add(Group("Printing and export", PrintGroup()));

        var more = new StackPanel();
        more.Children.Add(new TextBlock { Text = "More options", FontWeight = FontWeights.SemiBold });
        more.Children.Add(new TextBlock
        {
            Text = "Line weights and styles, keep Excel's heavy borders, placing, printing and export",
            Foreground = Theme.Muted, TextWrapping = TextWrapping.Wrap,
        });
        _moreOptions = new Expander { Header = more, Content = lines, Margin = new Thickness(0, 12, 0, 0) };
        content.Children.Add(_moreOptions);

        layout.Children.Add(new ScrollViewer
        {
            Content = content, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Background = Theme.Background,
        });
        Content = layout;

        // Must come last: _refresh is filled while the groups above are built, and only now does
        // every control exist to receive its model value.
        Fill();
    }

    /// <summary>True once the user has saved.</summary>
    public bool Saved { get; private set; }

    // ---- The window's shape ------------------------------------------------------------------

    private static Border Group(string title, UIElement content)
    {
        var body = new StackPanel();
        var heading = Theme.Section(title);
        heading.Margin = new Thickness(0, 12, 0, 0);
        body.Children.Add(heading);
        body.Children.Add(content);
        return Theme.Card(body);
    }

    /// <summary>
    /// Lays out a two-column row: the label with its "Default:" line on the left and a 260-wide
    /// control column on the right. Given a problem key, it also adds a hidden red message under
    /// the control and registers both with Validate; a control that is not a Control, such as a
    /// Grid of two boxes, gets a message but no red border.
    /// </summary>
    private UIElement Row(string label, string defaultText, FrameworkElement control, string? problemKey = null)
    {
        var row = new Grid { Margin = new Thickness(0, 16, 0, 0) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(260) });
        var text = new StackPanel { Margin = new Thickness(0, 0, 16, 0), VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(new TextBlock { Text = label, TextWrapping = TextWrapping.Wrap });
        text.Children.Add(new TextBlock
        {
            Text = "Default: " + defaultText,
            Foreground = Theme.Muted, FontSize = 12, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0),
        });
        row.Children.Add(text);

        var columnWithProblems = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        columnWithProblems.Children.Add(control);
        if (problemKey is not null)
        {
            var problem = new TextBlock
            {
                Foreground = Theme.Bad, FontSize = 11.5, TextWrapping = TextWrapping.Wrap,
                Visibility = Visibility.Collapsed, Margin = new Thickness(0, 4, 0, 0),
            };
            _problems[problemKey] = problem;
            if (control is Control box) _fields[problemKey] = box;
            columnWithProblems.Children.Add(problem);
        }

        Grid.SetColumn(columnWithProblems, 1);
        row.Children.Add(columnWithProblems);
        return row;
    }

    /// <summary>
    /// Builds a checkbox whose content holds the label and its "Default:" line. Click fires only on
    /// user action, not when IsChecked is set by a refresh, so this handler needs no _filling
    /// guard.
    /// </summary>
    private UIElement Check(string label, string defaultText, Func<bool> get, Action<bool> set)
    {
        var text = new StackPanel();
        text.Children.Add(new TextBlock { Text = label, TextWrapping = TextWrapping.Wrap });
        text.Children.Add(new TextBlock
        {
            Text = "Default: " + defaultText,
            Foreground = Theme.Muted, FontSize = 12, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0),
        });
        var box = Theme.Toggle(new CheckBox { Content = text, Margin = new Thickness(0, 16, 0, 0) });
        box.Click += (_, _) => { set(box.IsChecked == true); Changed(); };
        _refresh.Add(() => box.IsChecked = get());
        return box;
    }

    /// <summary>The ribbon tools grouped by panel, each with a tick to show it.</summary>
    private UIElement RibbonGroup()
    {
        var body = new StackPanel();
        body.Children.Add(Theme.Hint(_catalog.IsAutoCad
            ? "Untick the tools you do not use to hide them from the ribbon. Hidden tools still run when their command name is typed (for example SCHEDLINK). Your choice is kept when Schedule Link is updated."
            : "Untick the tools you do not use to hide them from the ribbon. Tick them again to bring them back. Your choice is kept when Schedule Link is updated."));

        var panels = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
        TextBlock count = new()
        {
            Foreground = Theme.Muted, VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(12, 0, 0, 0),
        };
        // For example, with 12 tools and 3 of them hidden this passes 9 and 12; it runs on every
        // tick and, through _refresh, on every Fill.
        void ShowCount() => count.Text = RibbonTexts.Shown(
            RibbonTools.All.Count - _model.HiddenRibbonTools.Count, RibbonTools.All.Count);

        foreach (string name in RibbonTools.Panels)
        {
            var panel = new StackPanel { Width = 150 };
            panel.Children.Add(new TextBlock
            {
                Text = name, FontWeight = FontWeights.SemiBold, Foreground = Theme.Muted,
                Margin = new Thickness(0, 0, 0, 2),
            });
            // Tools are shown under the panel whose name matches; a tool whose panel is not in
            // RibbonTools.Panels gets no checkbox here.
            foreach (RibbonTool tool in RibbonTools.All.Where(t => t.Panel == name))
            {
                var box = new CheckBox { Content = tool.Label, Margin = new Thickness(0, 3, 0, 3) };
                box.Click += (_, _) =>
                {
                    // A ticked box means shown, so ticking removes the tool's key from the hidden
                    // list and unticking adds it.
                    if (box.IsChecked == true) _model.HiddenRibbonTools.Remove(tool.Key);
                    else _model.HiddenRibbonTools.Add(tool.Key);
                    ShowCount();
                    Changed();
                };
                _refresh.Add(() => box.IsChecked = !_model.HiddenRibbonTools.Contains(tool.Key));
                panel.Children.Add(box);
            }

            panels.Children.Add(new Border
            {
                Child = panel, BorderBrush = Theme.Divider, BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6), Padding = new Thickness(10, 8, 10, 8),
                Margin = new Thickness(0, 0, 8, 8),
            });
        }

        // Always shown, so there is nothing for the user to tick - and nothing to switch off by accident.
        var always = new StackPanel { Width = 150 };
        always.Children.Add(new TextBlock
        {
            Text = "Schedule Link (always shown)", FontWeight = FontWeights.SemiBold, Foreground = Theme.Muted,
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 2),
        });
        // These boxes are fixed at ticked and disabled, take no handler and are never written to
        // the model.
        foreach (string tool in RibbonTexts.AlwaysShownTools)
            always.Children.Add(new CheckBox
            {
                Content = tool, IsChecked = true, IsEnabled = false, Margin = new Thickness(0, 3, 0, 3),
            });
        panels.Children.Add(new Border
        {
            Child = always, BorderBrush = Theme.Divider, BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6), Padding = new Thickness(10, 8, 10, 8),
            Margin = new Thickness(0, 0, 8, 8),
        });
        body.Children.Add(panels);

        var showAll = Theme.Button("Show all");
        showAll.Margin = new Thickness(0);
        // Clearing the hidden list and rerunning Fill ticks every box and refreshes the count,
        // because both are among the refresh actions.
        showAll.Click += (_, _) => { _model.HiddenRibbonTools.Clear(); Fill(); };
        var showRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 0) };
        showRow.Children.Add(showAll);
        showRow.Children.Add(count);
        body.Children.Add(showRow);
        _refresh.Add(ShowCount);

        return body;
    }

    /// <summary>
    /// A free-text box bound to one of the model's text properties; the raw text is stored as
    /// typed, and it is the model's Validate that judges it.
    /// </summary>
    private TextBox Text(Func<string> get, Action<string> set)
    {
        var box = new TextBox();
        box.TextChanged += (_, _) => { if (!_filling) { set(box.Text); Changed(); } };
        _refresh.Add(() => box.Text = get());
        return box;
    }

    /// <summary>A style drop-down: the default style text first, then every line style in the catalogue, with
    /// the current value added under its own name when it is not one of them.</summary>
    private ComboBox Styles(Func<string> get, Action<string> set)
    {
        var box = new ComboBox();
        // A null selection, as when Items.Clear runs outside Fill, stores the empty key, which
        // stands for the default style.
        box.SelectionChanged += (_, _) => { if (!_filling) { set((box.SelectedItem as Choice)?.Key ?? string.Empty); Changed(); } };
        _refresh.Add(() =>
        {
            box.Items.Clear();
            box.Items.Add(new Choice(string.Empty, _catalog.DefaultStyleText));
            foreach (string line in _catalog.LineStyles) box.Items.Add(new Choice(line, line));
            string current = get();
            // A current value outside the catalogue's line styles is added as its own entry so it
            // is neither lost nor replaced; the name is matched case-insensitively against all
            // styles, so "Dashed" found only in AllStyles keeps its plain name, while a name found
            // nowhere reads "Dashed (not in this drawing)" under AutoCAD and "(not in this model)"
            // otherwise.
            if (current.Length > 0 && !_catalog.LineStyles.Contains(current, StringComparer.Ordinal))
                box.Items.Add(new Choice(current, _catalog.AllStyles.Contains(current, StringComparer.OrdinalIgnoreCase)
                    ? current : current + " (not in this " + (_catalog.IsAutoCad ? "drawing" : "model") + ")"));
            // First always finds a match: an empty value matches the default entry, a catalogue
            // style matches its own entry, and any other value was added just above.
            box.SelectedItem = box.Items.Cast<Choice>().First(c => string.Equals(c.Key, current, StringComparison.Ordinal));
        });
        return box;
    }

    private ComboBox Weights(Func<int> get, Action<int> set)
    {
        var box = new ComboBox();
        // A null selection stores weight 1, the same value the refresh below falls back to.
        box.SelectionChanged += (_, _) => { if (!_filling) { set((box.SelectedItem as Choice)?.Number ?? 1); Changed(); } };

        _refresh.Add(() =>
        {
            box.Items.Clear();
            box.Items.Add(new Choice(0, _catalog.StyleWeightText));
            // Weight 0 stands for the style's own weight; 1 to 5 are explicit weights, with labels
            // from the catalogue.
            for (int weight = 1; weight <= 5; weight++) box.Items.Add(new Choice(weight, _catalog.WeightText(weight)));
            // A stored weight outside 0 to 5 shows as weight 1 (Items[1]), but the model keeps its
            // value until the user picks another.
            box.SelectedItem = box.Items.Cast<Choice>().FirstOrDefault(c => c.Number == get()) ?? box.Items[1];
        });
        return box;
    }

    private UIElement LinesGroup()
    {
        var body = new StackPanel();

        var single = new StackPanel();
        single.Children.Add(Row(_catalog.LineStyleLabel, _catalog.DefaultStyleText,
            Styles(() => _model.LineStyle, v => _model.LineStyle = v)));
        single.Children.Add(Row("Line weight", _catalog.WeightText(1),
            Weights(() => _model.LineWeight, v => _model.LineWeight = v)));
        body.Children.Add(single);

        // The first check's "off" default explains itself: with it off, every border is drawn at
        // the chosen weight.
        body.Children.Add(Check("Keep Excel's medium and thick borders heavier", "off (every border at the chosen weight)",
            () => _model.KeepExcelWeights, v => _model.KeepExcelWeights = v));
        body.Children.Add(Check("A different style for each kind of line", "off",
            () => _model.PerRoleLines, v => _model.PerRoleLines = v));

        var roles = new StackPanel { Margin = new Thickness(24, 0, 0, 0) };
        // Each role gets its own style and weight pair; each setter reads the role's current line
        // and replaces just one part, so changing the weight keeps the chosen style and the
        // reverse.
        foreach (LineRole role in LineRoleNames.All)
        {
            var pair = new Grid();
            pair.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            pair.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(110) });
            var style = Styles(() => _model.RoleLine(role).Style,
                v => _model.SetRoleLine(role, _model.RoleLine(role).WithStyle(v)));
            var weights = Weights(() => _model.RoleLine(role).Weight,
                v => _model.SetRoleLine(role, _model.RoleLine(role).WithWeight(v)));
            weights.Margin = new Thickness(4, 0, 0, 0);
            Grid.SetColumn(weights, 1);
            pair.Children.Add(style);
            pair.Children.Add(weights);
            roles.Children.Add(Row(LineRoleNames.Label(role),
                _catalog.DefaultStyleText + ", " + _catalog.WeightText(SettingsModel.DefaultRoleLine(role).Weight), pair));
        }
        // Either the single style and weight rows or the per-role rows are visible, never both;
        // Changed calls this, so ticking the per-role check swaps them at once.
        _showRoles = () =>
        {
            roles.Visibility = _model.PerRoleLines ? Visibility.Visible : Visibility.Collapsed;
            single.Visibility = _model.PerRoleLines ? Visibility.Collapsed : Visibility.Visible;
        };
        _refresh.Add(_showRoles);
        body.Children.Add(roles);

        return body;
    }

    private UIElement TextGroup()
    {
        var body = new StackPanel();
        var font = new ComboBox();
        // The empty key stands for the default font, Arial Narrow.
        font.SelectionChanged += (_, _) => { if (!_filling) { _model.FontName = (font.SelectedItem as Choice)?.Key ?? string.Empty; Changed(); } };
        _refresh.Add(() =>
        {
            font.Items.Clear();
            font.Items.Add(new Choice(string.Empty, "Arial Narrow (Schedule Link default)"));
            // Installed families are read again on every refresh, so Fill and Reset pick up the
            // list as it stands then.
            foreach (string family in FontSupport.InstalledFamilies())
                // Arial Narrow is the default; listing it again would let the same choice be made twice, one
                // meaning "the default" and one meaning the family by name.
                if (!string.Equals(family, "Arial Narrow", StringComparison.OrdinalIgnoreCase))
                    font.Items.Add(new Choice(family, family));
            // Matching is case-insensitive, and anything unmatched falls back to the default
            // entry; a stored "arial narrow", for example, finds no entry since that family is
            // left out above, and so shows as the default.
            font.SelectedItem = font.Items.Cast<Choice>().FirstOrDefault(
                c => string.Equals(c.Key, _model.FontName, StringComparison.OrdinalIgnoreCase)) ?? font.Items[0];
        });
        body.Children.Add(Row("Font for schedule text", "Arial Narrow", font));

        body.Children.Add(Row("Column width (percent of Excel's widths)", 100.ToString() + "%",
            Text(() => _model.ColumnWidthText, v => _model.ColumnWidthText = v), "ColumnWidth"));
        return body;
    }

    private UIElement PlacementGroup()
    {
        var body = new StackPanel();
        body.Children.Add(Check(_catalog.PlaceOnSheetLabel, "on",
            () => _model.PlaceOnSheet, v => _model.PlaceOnSheet = v));
        return body;
    }

    private UIElement ArrangeGapRow()
    {
        return Row("Gap between arranged schedules (inches)", Inches.Format(0.5) + "\"",
            Text(() => _model.ArrangeGapText, v => _model.ArrangeGapText = v), "ArrangeGap");
    }

    private UIElement ArrangeBorderRow()
    {
        return Row("Border offset inside the Arrange area (inches)",
            Inches.Format(0.25) + "\"",
            Text(() => _model.ArrangeBorderText, v => _model.ArrangeBorderText = v), "ArrangeBorder");
    }

    private UIElement ArrangeCornerRow()
    {
        var topLeft = new RadioButton { Content = "Top left", GroupName = "corner" };
        var topRight = new RadioButton { Content = "Top right", GroupName = "corner" };
        // Click fires only for the user, so the refresh below can set both buttons without writing
        // back to the model.
        topLeft.Click += (_, _) => { _model.ArrangeFromTopRight = false; Changed(); };
        topRight.Click += (_, _) => { _model.ArrangeFromTopRight = true; Changed(); };
        // Both buttons are set from one flag, so exactly one of them is ticked after every
        // refresh.
        _refresh.Add(() => { topLeft.IsChecked = !_model.ArrangeFromTopRight; topRight.IsChecked = _model.ArrangeFromTopRight; });
        // The row's label ends with the catalogue's word for the area, so it reads "sheet area's"
        // or the host's own term.
        return Row("Start packing from the " + _catalog.SheetWord + " area's", "top left",
            Theme.Segmented(topLeft, topRight));
    }

    private UIElement NotesWidthRow()
    {
        return Row("Width of new Word notes (inches)",
            Inches.Format(6) + "\"",
            Text(() => _model.WordNotesWidthText, v => _model.WordNotesWidthText = v), "WordNotesWidth");
    }

    private UIElement NotesAboveRow()
    {
        return Check("Include the lines above note 1", "off",
            () => _model.WordNotesIncludeAbove, v => _model.WordNotesIncludeAbove = v);
    }

    private UIElement PrintGroup()
    {
        return Check("Warn before printing, plotting or exporting when a linked file changed", "on",
            () => _model.WarnBeforePrintExport, v => _model.WarnBeforePrintExport = v);
    }

    // ---- Values and validation ---------------------------------------------------------------

    private void Fill()
    {
        _filling = true;
        // Refreshing with _filling set keeps the programmatic text and selection changes from
        // reaching the model or calling Changed once per control.
        foreach (Action refresh in _refresh) refresh();
        _filling = false;
        // One validation after all controls hold their values replaces the per-control calls that
        // _filling suppressed.
        Validate();
    }

    /// <summary>Every edit routes through here: the per-kind line rows show or hide, and the values are
    /// checked again.</summary>
    private void Changed()
    {
        _showRoles?.Invoke();
        Validate();
    }

    /// <summary>
    /// Returns true when the model reports no problems. Every registered problem row is visited, so
    /// one fixed since the last call has its message hidden and its border brush cleared back to
    /// the style's own.
    /// </summary>
    private bool Validate()
    {
        IReadOnlyDictionary<string, string> problems = _model.Validate();
        foreach (KeyValuePair<string, TextBlock> row in _problems)
        {
            bool has = problems.TryGetValue(row.Key, out string? text);
            row.Value.Text = text ?? string.Empty;
            row.Value.Visibility = has ? Visibility.Visible : Visibility.Collapsed;
            if (_fields.TryGetValue(row.Key, out Control? box))
            {
                // ClearValue rather than a fixed brush, so the box goes back to whatever border
                // its theme gives it.
                if (has) box.BorderBrush = Theme.Bad;
                else box.ClearValue(Control.BorderBrushProperty);
            }
        }

        // A problem in a setting kept under "More options" opens it, so Save is not disabled in silence.
        if (problems.ContainsKey("StackGap") && _moreOptions is not null) _moreOptions.IsExpanded = true;

        // Save stays disabled while any problem remains, which covers problems with no row on
        // screen as well.
        _save.IsEnabled = problems.Count == 0;
        // With problems the text names one or many values; with none it confirms the defaults when
        // the model is all defaults, and is blank otherwise.
        SetStatus(problems.Count > 0
            ? problems.Count == 1 ? "Save turns on when the value marked in red is fixed."
                                  : "Save turns on when the values marked in red are fixed."
            : _model.IsDefault ? "All values are the Schedule Link defaults." : string.Empty, Theme.Muted);
        return problems.Count == 0;
    }

    private void Reset()
    {
        // Only the working model is reset; nothing is stored until Save, which the status says.
        _model.ResetToDefaults();
        Fill();
        // Set after Fill, whose Validate has just written its own status, so this message is the
        // one left showing.
        SetStatus("Defaults restored. Save to keep them.", Theme.Muted);
    }

    private void Save()
    {
        // Validating again here guards against a Save reached while problems remain, for example
        // by the Enter key through IsDefault.
        if (!Validate()) return;
        try
        {
            // The stored settings are loaded fresh and the model applied onto them, so anything
            // the model does not hold keeps its stored value.
            UserSettings settings = UserSettings.Load();
            // When ApplyTo reports false nothing is written, Saved stays false and the window
            // stays open.
            if (!_model.ApplyTo(settings)) return;
            settings.Save();
            Log.Info("Settings saved");
            Saved = true;
            Close();
        }
        catch (Exception error)
        {
            // Any failure while loading, applying or writing is logged and shown in red in the
            // status, and the window stays open so the user can try again.
            Log.Error("Saving settings", error);
            SetStatus("The settings could not be saved: " + error.Message, Theme.Bad);
        }
    }

    private void SetStatus(string text, Brush brush)
    {
        _status.Text = text;
        _status.Foreground = brush;
    }

    /// <summary>
    /// An item for the drop-downs: string choices carry a Key and leave Number at 0, numbered ones
    /// carry a Number and an empty Key.
    /// </summary>
    private sealed class Choice
    {
        public Choice(string key, string text) { Key = key; Text = text; }
        // A numbered choice, used by the line weight drop-downs.
        public Choice(int number, string text) { Key = string.Empty; Number = number; Text = text; }
        public string Key { get; }
        public int Number { get; }
        public string Text { get; }
        /// <summary>
        /// The ComboBox shows each item through ToString, so Text is what the user sees while Key
        /// or Number is what is stored.
        /// </summary>
        public override string ToString() => Text;
    }
}
