/*
 * Builds a modal dialog in which the user ticks linked tables, picks how the arrangement area is
 * chosen, the starting corner, and the gap and border in inches, and gets back an ArrangeRequest.
 * Each change of a tick and each edit of the two inch fields runs Validate, which enables or
 * disables the Preview button, sets the status line and moves the step indicator between the first
 * two steps. Preview runs Confirm, which writes the corner, gap and border to the user settings,
 * saves them, stores Request and closes the dialog with a true result. An accepted file drop
 * closes it with a false result and fills DroppedFiles, and the hosting constructor can reopen it
 * from an earlier ArrangeRequest plus the ids of newly added tables. Snapshot reads the same
 * controls at any time without saving or closing.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using ScheduleLink.Core.Layout;
using ScheduleLink.Ui.Hosting;
using ScheduleLink.Ui.Links;
using ScheduleLink.Ui.Settings;

namespace ScheduleLink.Ui.Windows;

/// <summary>
/// The Arrange flow in one window: tick the linked tables, choose the area, the corner and the
/// spacing, then confirm the arrangement.
/// </summary>
public sealed class ArrangeWindow : ScheduleLinkWindow
{
    /// <summary>
    /// Labels for the step indicator built by Flow; this class moves it to index 0 or 1 in Validate
    /// and to 2 in Confirm.
    /// </summary>
    public static readonly string[] StepNames = { "Choose the tables", "Choose the area", "Check the arrangement", "Arrange" };

    /// <summary>
    /// Supplies the starting choices and the fallback values in Snapshot, and is written and saved
    /// by Confirm.
    /// </summary>
    private readonly UserSettings _settings;
    /// <summary>
    /// Items of the list view, in the order fixed by the constructor; Validate counts the ticked
    /// rows here.
    /// </summary>
    private readonly ObservableCollection<Row> _rows;
    private readonly ListView _list;
    private readonly RadioButton _topLeft;
    private readonly RadioButton _topRight;
    private readonly TextBox _gap;
    private readonly TextBox _border;
    private readonly RadioButton _saved;
    private readonly RadioButton _drag;
    private readonly RadioButton _corners;
    private readonly RadioButton _polyline;
    private readonly Button _ok;

    /// <summary>
    /// The Excel files dropped onto this window. Empty when nothing was dropped.
    /// </summary>
    public IReadOnlyList<string> DroppedFiles { get; private set; } = Array.Empty<string>();

    /// <summary>
    /// Accepts file drops on the whole window: drag-over shows a copy cursor for file data, and a
    /// drop is either refused with a warning in the status line or stored in DroppedFiles and
    /// passed to the callback. Preview events tunnel from the window down, so marking them handled
    /// stops child controls such as the text boxes from taking the drop themselves.
    /// </summary>
    private void AcceptExcelDrops(System.Action<IReadOnlyList<string>> dropped)
    {
        AllowDrop = true;
        PreviewDragOver += (s, e) =>
        {
            // Anything that is not a file drop is left unhandled, so the default drag feedback
            // applies.
            if (!e.Data.GetDataPresent(DataFormats.FileDrop)) { return; }
            e.Effects = DragDropEffects.Copy;
            e.Handled = true;
        };
        PreviewDrop += (s, e) =>
        {
            if (!e.Data.GetDataPresent(DataFormats.FileDrop)) { return; }
            e.Handled = true;
            // A non-null message from ArrangeDrop.Refusal keeps the window open and shows the
            // message as a warning instead of taking the files.
            string refused = ArrangeDrop.Refusal(e.Data.GetData(DataFormats.FileDrop) as string[]);
            if (refused != null) { SetStatus(refused, Theme.Warning); return; }
            DroppedFiles = ArrangeDrop.ExcelFiles(e.Data.GetData(DataFormats.FileDrop) as string[]);
            // In this class the callback sets DialogResult to false, which closes the dialog.
            dropped(DroppedFiles);
        };
    }

    /// <summary>
    /// Re-fits every column after the check-box column to its measured contents.
    /// </summary>
    private static void FitColumns(GridView grid)
    {
        // The first column holds the check boxes at a fixed width of 34 and is left alone.
        foreach (GridViewColumn column in grid.Columns.Skip(1))
        {
            // An auto-sized column already has a NaN width, so assigning NaN again would not
            // re-measure it; pinning it to its current width first makes the next line a real
            // change. Columns given a fixed width, such as the 130 and 230 ones, become auto-sized
            // by the next line as well.
            if (double.IsNaN(column.Width)) { column.Width = column.ActualWidth; }
            column.Width = double.NaN;
        }
    }

    public ArrangeWindow(
        IReadOnlyList<ArrangeCandidate> candidates,
        bool topRight, double gapInches, double borderInches,
        UserSettings settings)
    {
        Title = "Arrange linked tables";
        _settings = settings;

        // Tables on this sheet first, then by name.
        _rows = new ObservableCollection<Row>();
        // OrderBy is stable, so ThenBy sorts by name within each group: tables on this sheet come
        // first, then all others.
        foreach (ArrangeCandidate candidate in candidates
            .OrderBy(c => c.OnThisSheet ? 0 : 1)
            .ThenBy(c => c.Name))
        {
            Row row = new(candidate);
            // Each row that changes its tick runs Validate, so the button and status follow the
            // ticks.
            row.Changed += Validate;
            _rows.Add(row);
        }

        StackPanel flow = Flow(StepNames);
        Body.Children.Add(flow);
        // Steps is taken from the first StepList inside the flow panel; Validate and Confirm call
        // it with ?. so a missing list is tolerated.
        Steps = flow.Children.OfType<StepList>().First();

        Body.Children.Add(Card(
            "The linked tables",
            "Tick each table that belongs together. Word notes need Word to be installed.",
            out StackPanel step1));

        // The control brush is overridden inside the list so that it paints transparent.
        _list = new ListView
        {
            ItemsSource = _rows, SelectionMode = SelectionMode.Single,
            Height = 220, BorderThickness = new Thickness(0),
            Resources = { [SystemColors.ControlBrushKey] = Brushes.Transparent },
        };
        GridView grid = new();
        grid.Columns.Add(new GridViewColumn { Header = "", Width = 34, CellTemplate = CheckTemplate() });
        grid.Columns.Add(new GridViewColumn { Header = "Name", CellTemplate = TextTemplate("Name") });
        grid.Columns.Add(new GridViewColumn { Header = "Listing", Width = 130, CellTemplate = TextTemplate("Type") });
        grid.Columns.Add(new GridViewColumn { Header = "Where", Width = 230, CellTemplate = TextTemplate("Where") });
        grid.Columns.Add(new GridViewColumn { Header = "Source", Width = 230, CellTemplate = TextTemplate("Source") });
        _list.View = grid;
        step1.Children.Add(_list);

        StackPanel buttons = new() { Orientation = Orientation.Horizontal, Margin = new Thickness(0, S.Gap, 0, 0) };
        // Each row whose tick actually changes raises Changed, so Validate runs once per changed
        // row; rows already in the wanted state raise nothing.
        buttons.Children.Add(this.TextLink("Select all", (s, e) =>
        { foreach (Row r in _rows) { r.Selected = true; } }));
        buttons.Children.Add(this.TextLink("Select none", (s, e) =>
        { foreach (Row r in _rows) { r.Selected = false; } }));
        step1.Children.Add(buttons);

        // Fitted once the window has loaded, when the columns have been measured.
        Loaded += (s, e) => Dispatcher.BeginInvoke(new System.Action(() => FitColumns(grid)), DispatcherPriority.Background);

        Body.Children.Add(Card(
            "Total area",
            "Place the arrangement in an area that is free of keep-out limits and does not overlap other sheet content.",
            out StackPanel step2));
        WrapPanel options = new() { Orientation = Orientation.Horizontal, Margin = new Thickness(0, S.Small, 0, 0) };
        options.Children.Add(_saved = this.RadioChoice("savedArea", "Saved area on this sheet", 0,
            "Place it in an area saved on this sheet with Define Total Area."));
        options.Children.Add(_drag = this.RadioChoice("dragArea", "Choose a rectangle on this sheet", 1,
            "Drag a rectangle on the sheet when you continue."));
        options.Children.Add(_corners = this.RadioChoice("pickCorners", "Choose corners on this sheet", 2,
            "Click two corners when you continue."));
        options.Children.Add(_polyline = this.RadioChoice("pickPolyline", "Choose a boundary on this sheet", 3,
            "Click a diagonal boundary when you continue."));
        // The saved-area flag wins over ArrangeAreaMode; a mode that matches none of the three
        // listed values also lands on the saved-area choice.
        if (settings.ArrangeFromSavedArea) { _saved.IsChecked = true; }
        else if (settings.ArrangeAreaMode == ArrangeAreaMode.Polyline) { _polyline.IsChecked = true; }
        else if (settings.ArrangeAreaMode == ArrangeAreaMode.Corners) { _corners.IsChecked = true; }
        else if (settings.ArrangeAreaMode == ArrangeAreaMode.Rectangle) { _drag.IsChecked = true; }
        else { _saved.IsChecked = true; }
        step2.Children.Add(options);
        _topLeft = this.RadioChoice("topLeft", "Top-left", 0, "");
        _topRight = this.RadioChoice("topRight", "Top-right", 1, "");
        // Child 1 of the panel is the top-right choice and child 0 the top-left one, as they are
        // passed to Vertical.
        StackPanel corner = this.Vertical(_topLeft, _topRight);
        ((RadioButton)corner.Children[settings.ArrangeFromTopRight ? 1 : 0]).IsChecked = true;
        step2.Children.Add(corner);
        // Three columns: a 72-wide label, a 56-wide field and the rest for the unit text; the
        // border grid below repeats this layout.
        Grid between = new() { Margin = new Thickness(0, S.Small, 0, 0) };
        between.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(72) });
        between.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(56) });
        between.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        between.Children.Add(this.FieldLabel("Between tables", "Use at least half an inch for bid documents."));
        // The "0.##" format keeps at most two decimals, so a saved 0.5 shows as 0.5 and 1.0 shows
        // as 1.
        Grid.SetColumn(_gap = this.Field(settings.ArrangeGapInches.ToString("0.##")), 1);
        between.Children.Add(_gap);
        TextBlock inches = this.Secondary("inches");
        Grid.SetColumn(inches, 2);
        between.Children.Add(inches);
        step2.Children.Add(between);
        Grid border = new() { Margin = new Thickness(0, S.Gap, 0, 0) };
        border.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(72) });
        border.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(56) });
        border.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        border.Children.Add(this.FieldLabel("From the border", "Use 1/4\" against an unmarked edge, or your catalogue's clear zone."));
        Grid.SetColumn(_border = this.Field(settings.ArrangeBorderInches.ToString("0.##")), 1);
        border.Children.Add(_border);
        TextBlock measured = this.Secondary("inches");
        Grid.SetColumn(measured, 2);
        border.Children.Add(measured);
        step2.Children.Add(border);

        // The two fields only get their handlers after their starting text is in place, so
        // Validate runs for later edits; by then _ok, which Validate reads, has been created.
        _gap.TextChanged += (s, e) => Validate();
        // Any accepted drop of Excel files closes the window with a false result. The caller can
        // tell it apart from Cancel by DroppedFiles not being empty.
        AcceptExcelDrops(files => DialogResult = false);
        _border.TextChanged += (s, e) => Validate();

        StackPanel foot = new() { Margin = new Thickness(0, S.Gap, 0, 0) };
        // Cancel closes with a false result and no Request; Preview runs Confirm.
        foot.Children.Add(this.Actions(
            (s, e) => DialogResult = false,
            _ok = Primary("Preview", (s, e) => Confirm()),
            null));
        Body.Children.Add(foot);
        // Sets the button, status and step for the starting state before the window is shown.
        Validate();
    }

    /// <summary>
    /// The window as the hosts open it: over their window, the area choices named for the title
    /// block, and, when it comes back after files were dropped on it, as it was left with the
    /// newly linked tables ticked too.
    /// </summary>
    public ArrangeWindow(System.IntPtr owner, UserSettings settings, IReadOnlyList<ArrangeCandidate> candidates,
        string titleBlock, bool hasSavedArea, bool offersPolyline, ArrangeRequest? again = null,
        IReadOnlyList<string>? added = null)
        : this(candidates, settings.ArrangeFromTopRight, settings.ArrangeGapInches, settings.ArrangeBorderInches, settings)
    {
        // Ties the dialog to the host window handle and centres it over that window.
        NativeWindows.SetOwner(this, owner);
        NativeWindows.CentreOnOwner(this, owner);
        // The labels of the three area choices depend on the title block and on whether a saved
        // area exists.
        _saved.Content = ArrangeTexts.SavedAreaChoice(titleBlock, hasSavedArea);
        _drag.Content = ArrangeTexts.DragAreaChoice(titleBlock, hasSavedArea);
        _corners.Content = ArrangeTexts.CornersAreaChoice(hasSavedArea);
        _polyline.Visibility = offersPolyline ? Visibility.Visible : Visibility.Collapsed;
        // Without a saved area there is none to use, so the area is dragged.
        _saved.IsEnabled = hasSavedArea;
        // With the saved choice disabled, a saved-area start from the settings is moved to the
        // drag choice.
        if (!hasSavedArea && _saved.IsChecked == true)
        {
            _drag.IsChecked = true;
        }

        // A first opening keeps the state taken from the settings; the rest restores an earlier
        // request.
        if (again == null)
        {
            return;
        }

        // Earlier ids and newly added ids are joined with exact, case-sensitive matching; with ids
        // A and B before and C added, rows A, B and C end up ticked and every other row unticked,
        // each change running Validate.
        var ticked = new HashSet<string>(again.Ids.Concat(added ?? Array.Empty<string>()), System.StringComparer.Ordinal);
        foreach (Row row in _rows)
        {
            row.Selected = ticked.Contains(row.Candidate.Id);
        }
        ((again.Corner == PackCorner.TopRight) ? _topRight : _topLeft).IsChecked = true;
        // Setting the text raises TextChanged, which runs Validate again.
        _gap.Text = again.GapInches.ToString("0.##");
        // The area choice that follows falls back to the drag choice when the saved mode has no
        // saved area, when the boundary mode is not offered, or for any other mode value.
        _border.Text = again.BorderInches.ToString("0.##");
        (again.AreaMode switch
        {
            ArrangeAreaMode.Saved when hasSavedArea => _saved,
            ArrangeAreaMode.Corners => _corners,
            ArrangeAreaMode.Polyline when offersPolyline => _polyline,
            _ => _drag
        }).IsChecked = true;
    }

    /// <summary>
    /// Reads the current choices without checking, saving or closing: a gap or border that does not
    /// parse, or is above 12, is replaced by the value in the settings, so a gap of 15 gives the
    /// saved gap. Unlike Confirm, it passes ArrangeAreaMode.Saved as the mode when the saved choice
    /// is ticked.
    /// </summary>
    public ArrangeRequest Snapshot()
    {
        double gap = Inches.TryParse(_gap.Text, out double g) && g <= 12 ? g : _settings.ArrangeGapInches;
        double border = Inches.TryParse(_border.Text, out double b) && b <= 12 ? b : _settings.ArrangeBorderInches;
        // The first ticked choice in the order saved, corners, boundary wins; otherwise the drag
        // rectangle is assumed.
        ArrangeAreaMode mode = _saved.IsChecked == true ? ArrangeAreaMode.Saved
            : _corners.IsChecked == true ? ArrangeAreaMode.Corners
            : _polyline.IsChecked == true ? ArrangeAreaMode.Polyline
            : ArrangeAreaMode.Rectangle;
        return new ArrangeRequest(
            _rows.Where(r => r.Selected).Select(r => r.Candidate.Id).ToList(),
            _topRight.IsChecked == true ? PackCorner.TopRight : PackCorner.TopLeft,
            gap, mode == ArrangeAreaMode.Saved, border, mode);
    }

    /// <summary>
    /// Set only by Confirm, so it stays null when the dialog is cancelled or closed by a drop.
    /// </summary>
    public ArrangeRequest Request { get; private set; }

    /// <summary>
    /// Checks run in order and the first problem wins: with no tables ticked and a gap of 20, the
    /// message is about the ticks. With no problem the status reads, for example, "2 of 5
    /// selected." and the indicator moves to the second step.
    /// </summary>
    private void Validate()
    {
        string problem = null;
        if (_rows.Count == 0) { problem = "There are no linked tables to arrange on this sheet."; }
        else if (!_rows.Any(r => r.Selected)) { problem = "Tick at least one table."; }
        else if (!Inches.TryParse(_gap.Text, out double g) || g > 12) { problem = "Enter a gap such as 1/2\" or 0.25."; }
        else if (!Inches.TryParse(_border.Text, out double b) || b > 12) { problem = "Enter a border offset such as 1/4\" or 0.25."; }
        _ok.IsEnabled = problem == null;
        // WPF does not show tooltips on disabled controls by default, so this lets the disabled
        // button still explain why.
        ToolTipService.SetShowOnDisabled(_ok, true);
        _ok.ToolTip = problem;
        SetStatus(problem ?? $"{_rows.Count(r => r.Selected)} of {_rows.Count} selected.",
            problem == null ? null : Theme.Warning);
        Steps?.SetCurrent(problem == null ? 1 : 0);
    }

    /// <summary>
    /// Validate keeps the button disabled while either field fails to parse or is above 12, so the
    /// early returns here only guard against text that fails to parse.
    /// </summary>
    private void Confirm()
    {
        if (!Inches.TryParse(_gap.Text, out double gap)) { return; }
        if (!Inches.TryParse(_border.Text, out double border)) { return; }
        PackCorner corner = _topRight.IsChecked == true ? PackCorner.TopRight : PackCorner.TopLeft;
        // Only the corner, gap and border are written to the settings here, before Request is
        // built.
        _settings.ArrangeFromTopRight = corner == PackCorner.TopRight;
        _settings.ArrangeGapInches = gap;
        _settings.ArrangeBorderInches = border;
        _settings.Save();
        Steps?.SetCurrent(2);
        // The saved choice travels in the boolean argument; the mode value is corners, boundary,
        // or otherwise the rectangle.
        Request = new ArrangeRequest(_rows.Where(r => r.Selected).Select(r => r.Candidate.Id).ToList(),
            corner, gap, _saved.IsChecked == true, border,
            _corners.IsChecked == true ? ArrangeAreaMode.Corners
                : _polyline.IsChecked == true ? ArrangeAreaMode.Polyline
                : ArrangeAreaMode.Rectangle);
        // A true DialogResult closes the dialog and is returned from ShowDialog.
        DialogResult = true;
    }

    /// <summary>
    /// One linked table in the list, ticked until the user unticks it.
    /// </summary>
    private sealed class Row : INotifyPropertyChanged
    {
        /// <summary>
        /// New rows start ticked, so the whole list is selected on opening.
        /// </summary>
        private bool _selected = true;
        public Row(ArrangeCandidate candidate) { Candidate = candidate; }
        public event PropertyChangedEventHandler PropertyChanged;
        public event System.Action Changed;
        public ArrangeCandidate Candidate { get; }
        public string Name => Candidate.Name;
        /// <summary>
        /// Word-notes links show as "Word notes" and every other kind as "Excel schedule".
        /// </summary>
        public string Type => Candidate.Kind == LinkKind.WordNotes ? "Word notes" : "Excel schedule";
        public string Where => Candidate.Where;
        public string Source => Candidate.Source;
        public bool Selected
        {
            get => _selected;
            set
            {
                // Assigning the same value raises nothing, which keeps Select all on an already
                // ticked list from running Validate.
                if (_selected == value) { return; }
                _selected = value;
                // PropertyChanged updates the bound check box; Changed tells the window to
                // validate.
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Selected)));
                Changed?.Invoke();
            }
        }
    }

    /// <summary>A check box per row, in its own column.</summary>
    private static DataTemplate CheckTemplate()
    {
        // Two-way with the PropertyChanged trigger, so a click writes Selected at once, which in
        // turn runs Validate.
        FrameworkElementFactory box = new(typeof(CheckBox));
        box.SetBinding(ToggleButton.IsCheckedProperty,
            new System.Windows.Data.Binding("Selected") { Mode = System.Windows.Data.BindingMode.TwoWay, UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged });
        box.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        return new DataTemplate { VisualTree = box };
    }

    /// <summary>
    /// Builds a text cell bound to the named row property, with the same value as its tooltip, so
    /// text trimmed with an ellipsis can still be read in full on hover.
    /// </summary>
    private static DataTemplate TextTemplate(string property)
    {
        FrameworkElementFactory text = new(typeof(TextBlock));
        text.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding(property));
        text.SetBinding(FrameworkElement.ToolTipProperty, new System.Windows.Data.Binding(property));
        text.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
        return new DataTemplate { VisualTree = text };
    }
}
