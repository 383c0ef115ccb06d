/*
 * Lists every link the host reports, checks each link's file in the background, and sends the
 * user's choices back to the host. On load, and again on Refresh, F5 or Check files again,
 * `Refresh` rebuilds `_rows` from `ILinkHost.ReadLinks` and keeps the previous selection by id. It
 * then checks each row off the UI thread and posts every result back through the dispatcher, where
 * `_checkVersion` discards results from an older pass. One view over `_rows` is shared by the
 * pills, the search box, the opening subset in `_only` and header sorting. `SelectionChanged`
 * turns the current selection into the count line, the card text and which card buttons are
 * enabled. Card actions call the host, show its `HostResult` through `Report`, then refresh.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using ScheduleLink.Ui.Diagnostics;
using ScheduleLink.Ui.Hosting;
using ScheduleLink.Ui.Links;
using ScheduleLink.Ui.Settings;
using Microsoft.Win32;

namespace ScheduleLink.Ui.Windows;

/// <summary>
/// Every link in the model or the drawing in one list, with what you can do about each.
/// </summary>
/// <remarks>
/// <para>
/// No business logic lives here. Reload, relink and unlink are the host's methods -- the same
/// ones the page and the edit windows call -- so this window is only a way of choosing a
/// record and reading what came back.
/// </para>
/// </remarks>
public sealed class ManageLinksWindow : ScheduleLinkWindow
{
    private readonly ILinkHost _host;
    private readonly UserSettings _settings;
    private readonly LinkStatusChecker _checker;

    /// <summary>
    /// The list's only item source; rows are replaced wholesale on each `Refresh` and updated in
    /// place by `Row.Apply` as checks come back.
    /// </summary>
    private readonly ObservableCollection<Row> _rows = [];

    /// <summary>
    /// Raised by one on every `Refresh`; a queued check result carries the value it started with
    /// and is dropped if a newer pass has begun since.
    /// </summary>
    private int _checkVersion = 0;

    // The pills are views, not filters built into a combine: each one is a single predicate and
    // the search box layers its own on top.
    private readonly TextBlock _selectedCount;
    private readonly RadioButton _pillAll;
    private readonly RadioButton _pillAttention;
    private readonly RadioButton _pillUpToDate;
    private readonly ListView _list;
    private readonly TextBox _filter;
    private readonly TextBlock _details;
    private readonly TextBlock _empty;
    private readonly Button _showAll;
    private readonly StackPanel _actions;
    private Button? _selectChanged;

    /// <summary>
    /// Card buttons that work on any non-empty selection; `SelectionChanged` enables them when at
    /// least one row is picked.
    /// </summary>
    private readonly List<Button> _needsSelection = [];
    /// <summary>
    /// Card buttons that work on exactly one row, such as Relink, Open the file and Go to it;
    /// enabled only when the selection count is 1.
    /// </summary>
    private readonly List<Button> _needsOne = [];
    /// <summary>
    /// Assigned in the constructor before any selection event can run; `SelectionChanged` still
    /// guards it against null.
    /// </summary>
    private Button _reload = null!;

    /// <summary>
    /// Ids of the links the window opened on; non-null narrows the view to them until Show all sets
    /// it back to null.
    /// </summary>
    private HashSet<string>? _only;
    /// <summary>
    /// Set after the first `Refresh`, so the opening subset is added to the selection once and
    /// later refreshes keep only what the user picked.
    /// </summary>
    private bool _firstFillDone;

    private readonly GridViewColumn _statusColumn;
    private readonly GridViewColumn _nameColumn;
    private GridViewColumn _placedColumn;
    private readonly GridViewColumn _sourceColumn;

    // The card column's width, kept between 200 and 420 when it is put back.
    private ColumnDefinition? _cardColumn;
    /// <summary>
    /// Reads and restores the card column's width; a restored value is clamped, so 500 becomes 420
    /// and 150 becomes 200, and a null value or a missing column is ignored.
    /// </summary>
    protected override double? PaneWidth
    {
        get => this._cardColumn?.ActualWidth;
        set
        {
            if (value is { } paned && this._cardColumn is not null)
                this._cardColumn.Width = new GridLength(Math.Max(200, Math.Min(420, paned)));
        }
    }

    /// <summary>
    /// Opens on every link the host holds; <paramref name="startWith"/>, when it names any, is
    /// picked and shown on its own until Show all.
    /// </summary>
    public ManageLinksWindow(ILinkHost host, UserSettings settings, IEnumerable<string>? startWith = null)
    {
        this._host = host ?? throw new ArgumentNullException(nameof(host));
        this._settings = settings ?? throw new ArgumentNullException(nameof(settings));
        this._checker = new LinkStatusChecker();
        // Empty and null ids are dropped; if none are left, `_only` stays null and the window
        // opens on the whole list with Show all hidden.
        var only = startWith?.Where(id => !string.IsNullOrEmpty(id)).ToList();
        this._only = only is { Count: > 0 } ? new HashSet<string>(only, StringComparer.Ordinal) : null;

        this.Title = "Schedule Link: Manage Links";
        this.SizeToContent = SizeToContent.Manual;
        // Opening width is the layout default, but never wider than the work area less 40 pixels,
        // so the window fits on a small screen.
        this.Width = Math.Min(ListLayout.ManageLinksOpeningWidth, SystemParameters.WorkArea.Width - 40);
        this.Height = WindowLayout.DefaultHeight(SystemParameters.WorkArea.Height, 480, 640);
        this.MinWidth = ListLayout.MinWindowWidth;
        NativeWindows.SetOwner(this, host.OwnerWindow);
        NativeWindows.CentreOnOwner(this, host.OwnerWindow);

        // The views along the top, and the search box.
        this._pillAll = Pill("All", true);
        // The three pills share one radio group, so checking one unchecks the others and each
        // check reapplies the filter.
        this._pillAttention = Pill("Needs attention", false);
        this._pillUpToDate = Pill("Up to date", false);
        this._filter = new TextBox { Width = 220, VerticalContentAlignment = VerticalAlignment.Center, ToolTip = "Find by name, file, sheet or status (Ctrl+F)" };
        this._filter.TextChanged += this.OnFilterTextChanged;
        // Escape inside the box clears the search text first; see `OnFilterKeyDown`.
        this._filter.KeyDown += this.OnFilterKeyDown;
        this._showAll = Theme.SmallButton("Show all links");
        this._showAll.Margin = new Thickness(S.Gap, 0, 0, 0);
        // Show all is only worth showing when the window opened on a subset.
        this._showAll.Visibility = this._only is null ? Visibility.Collapsed : Visibility.Visible;
        this._showAll.Click += this.OnShowAllClick;
        var views = new StackPanel { Orientation = Orientation.Horizontal };
        views.Children.Add(this._pillAll);
        views.Children.Add(this._pillAttention);
        views.Children.Add(this._pillUpToDate);
        views.Children.Add(this._showAll);
        var find = Placeholder.Wrap(this._filter, "Find");
        DockPanel.SetDock(find, Dock.Right);
        var top = new DockPanel { Margin = new Thickness(0, 0, 0, S.Small) };
        top.Children.Add(find);
        top.Children.Add(views);
        DockPanel.SetDock(top, Dock.Top);

        // The list of links.
        this._statusColumn = new GridViewColumn { Header = "Status", CellTemplate = StatusTemplate() };
        // Each text column trims with an ellipsis and shows its full value as a tooltip, via
        // `TrimmedTemplate`.
        this._nameColumn = new GridViewColumn { Header = "Schedule or notes", CellTemplate = TrimmedTemplate(nameof(Row.Name)) };
        this._placedColumn = new GridViewColumn { Header = "Where", CellTemplate = TrimmedTemplate(nameof(Row.Placed)) };
        this._sourceColumn = new GridViewColumn { Header = "Source", CellTemplate = TrimmedTemplate(nameof(Row.FileName)) };
        var grid = new GridView();
        grid.Columns.Add(this._statusColumn);
        grid.Columns.Add(this._nameColumn);
        grid.Columns.Add(this._placedColumn);
        grid.Columns.Add(this._sourceColumn);
        this._list = new ListView
        {
            View = grid,
            ItemsSource = this._rows,
            SelectionMode = SelectionMode.Extended,
            Background = Theme.Surface,
            Foreground = Theme.Text,
            BorderBrush = Theme.Divider
        };
        // Header clicks bubble up to the list, so one handler serves every column; columns that
        // `ManageLinksSort` does not map are ignored there.
        this._list.AddHandler(GridViewColumnHeader.ClickEvent, new RoutedEventHandler(this.SortByHeader));
        this._list.SizeChanged += this.OnListSizeChanged;
        this._list.SelectionChanged += this.OnListSelectionChanged;
        this._list.MouseDoubleClick += this.OnListDoubleClick;
        this._list.KeyDown += this.OnListKeyDown;
        // Keeps the empty-list message in step with the row count, not with what the filter shows.
        this._rows.CollectionChanged += this.OnRowsChanged;
        this._empty = new TextBlock
        {
            Text = "Nothing is linked here yet. Link Schedules and Link Word Notes add links to this list.",
            Foreground = Theme.Muted,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(24),
            IsHitTestVisible = false,
            Visibility = Visibility.Collapsed
        };
        var listArea = new Grid();
        listArea.Children.Add(this._list);
        listArea.Children.Add(this._empty);

        // Under the list: the count and the ways to pick.
        this._selectedCount = new TextBlock { Foreground = Theme.Muted, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, S.Gap, 0) };
        // Select all and Select none act on the list control, so the selection change flows
        // through `OnListSelectionChanged` like a click would.
        var selectAll = Theme.SmallButton("Select all");
        selectAll.Click += this.OnSelectAllClick;
        var selectNone = Theme.SmallButton("Select none");
        selectNone.Click += this.OnSelectNoneClick;
        // Kept in a field because `SelectionChanged` shows this button only when nothing is picked
        // and at least one row has a changed file.
        this._selectChanged = Theme.SmallButton("Select the changed ones");
        this._selectChanged.Click += this.OnSelectChangedClick;
        var refresh = Theme.SmallButton("Refresh");
        refresh.ToolTip = "Read the links again and check their files (F5)";
        refresh.Click += this.OnRefreshClick;
        var picking = new WrapPanel { Margin = new Thickness(0, S.Small, 0, 0) };
        picking.Children.Add(this._selectedCount);
        foreach (var button in new[] { selectAll, selectNone, this._selectChanged, refresh })
        {
            button.Margin = new Thickness(0, 0, S.Small, 0);
            picking.Children.Add(button);
        }
        DockPanel.SetDock(picking, Dock.Bottom);
        var left = new DockPanel();
        left.Children.Add(picking);
        left.Children.Add(listArea);

        // The card beside the list: what the picked link is, and what can be done with it.
        this._details = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = Theme.Text };
        // The action stack is hidden while nothing is selected; `SelectionChanged` sets its
        // visibility.
        this._actions = new StackPanel { Margin = new Thickness(0, S.Gap, 0, 0) };
        this._actions.Children.Add(GroupLabel("Update", first: true));
        // Reload goes in the many-row group, but `SelectionChanged` then overrides its enabled
        // state by the picked rows' states.
        this._reload = this.Action("Reload", this.Reload, many: true);
        this._actions.Children.Add(this._reload);
        this._actions.Children.Add(GroupLabel("Source"));
        this._actions.Children.Add(this.Action("Relink...", this.Relink, many: false));
        this._actions.Children.Add(this.Action("Open the file", this.OpenInExcel, many: false));
        this._actions.Children.Add(this.Action("Open its folder", this.OpenFolder, many: false));
        // The group label and later messages say model when the host name starts with Revit, and
        // drawing otherwise.
        this._actions.Children.Add(GroupLabel("In the " + (host.HostName.StartsWith("Revit", StringComparison.Ordinal) ? "model" : "drawing")));
        this._actions.Children.Add(this.Action("Go to it", this.GoTo, many: false));
        this._actions.Children.Add(this.Action("Unlink", this.Unlink, many: true));
        var cardStack = new StackPanel();
        cardStack.Children.Add(this._details);
        cardStack.Children.Add(this._actions);
        var card = new Border
        {
            Background = Theme.Surface,
            BorderBrush = Theme.Divider,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(14),
            Child = new ScrollViewer { Content = cardStack, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }
        };

        var columns = new Grid();
        columns.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MinWidth = 300 });
        columns.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
        // The card column starts at the layout default and is bounded to 200 to 420 both here and
        // in `PaneWidth`, so dragging the splitter and restoring a width obey the same range.
        this._cardColumn = new ColumnDefinition { Width = new GridLength(ListLayout.ManageLinksSideCard), MinWidth = 200, MaxWidth = 420 };
        columns.ColumnDefinitions.Add(this._cardColumn);
        columns.Children.Add(left);
        // The splitter resizes the list column and the card column on either side of it and leaves
        // its own 10-pixel column alone.
        var splitter = new GridSplitter { Width = 10, HorizontalAlignment = HorizontalAlignment.Stretch, Background = Brushes.Transparent, ResizeBehavior = GridResizeBehavior.PreviousAndNext };
        Grid.SetColumn(splitter, 1);
        columns.Children.Add(splitter);
        Grid.SetColumn(card, 2);
        columns.Children.Add(card);

        var page = new DockPanel();
        page.Children.Add(top);
        page.Children.Add(columns);
        this.BodyInner = page;

        var recheck = Theme.Button("Check files again");
        recheck.Click += this.OnRecheckClick;
        var close = Theme.Button("Close", isDefault: false);
        close.Click += this.OnCloseClick;
        this.ActionPanel.Children.Add(recheck);
        this.ActionPanel.Children.Add(close);

        // Both key handlers sit on the window, so F5 and Ctrl+F work whichever control has focus.
        this.KeyDown += this.OnRefreshKey;
        this.KeyDown += this.OnFindKey;
        // The first fill waits until the window is loaded, so the list, the view and the status
        // line exist before rows arrive.
        this.Loaded += (_, _) => this.Refresh();
    }

    private RadioButton Pill(string text, bool chosen)
    {
        var pill = new RadioButton { Content = text, GroupName = "ManageLinksView", IsChecked = chosen, Margin = new Thickness(0, 0, S.Gap, 0), VerticalAlignment = VerticalAlignment.Center };
        pill.Checked += this.OnPillChecked;
        return pill;
    }

    /// <summary>
    /// The record the user asked to go to; null when the window was closed without that.
    /// </summary>
    public string? GoToLinkId { get; private set; }

    /// <summary>
    /// A card button that runs <paramref name="action"/>, logs and reports what it throws, and is
    /// enabled by the selection.
    /// </summary>
    private Button Action(string text, Action action, bool many)
    {
        // Stretched to the card's width so the action buttons line up as one column.
        var button = new Button
        {
            Content = text,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
            Margin = new Thickness(0, 0, 0, 6),
        };
        button = Theme.CardButton(button);
        button.Click += (_, _) =>
        {
            // Any exception from the action is logged and shown in a popup with the log file's
            // location, so a failing host call does not escape the click handler.
            try { action(); }
            catch (Exception ex)
            {
                Log.Error($"Manage Links: {text}", ex);
                this.Ask(ScheduleLink.Ui.Hosting.PopupTexts.ActionFailed(text, ex.Message, Log.CurrentFile));
            }
        };
        (many ? _needsSelection : _needsOne).Add(button);
        return button;
    }

    private static TextBlock GroupLabel(string text, bool first = false)
    {
        return new TextBlock
        {
            Text = text,
            FontSize = 12,
            FontWeight = FontWeights.SemiBold,
            Foreground = Theme.Muted,
            Margin = new Thickness(0, first ? 0 : 10, 0, 4),
        };
    }

    private string? _sortedBy;
    private bool _sortDescending;

    /// <summary>
    /// Sorts the list by the header that was clicked: the column's binding, through the view.
    /// </summary>
    private void SortByHeader(object sender, RoutedEventArgs e)
    {
        // Only clicks on a real column header count; clicks on the padding header beyond the last
        // column have no column and are ignored.
        if (e.OriginalSource is not GridViewColumnHeader { Column: { } column }) return;
        var property = ManageLinksSort.PropertyFor(column.Header as string);
        if (property is null) return; // not a sortable column

        // Clicking the same column again flips the direction; a different column always starts
        // ascending. Clicking Name three times gives ascending, descending, ascending.
        _sortDescending = _sortedBy == property && !_sortDescending;
        _sortedBy = property;

        var view = CollectionViewSource.GetDefaultView(_list.ItemsSource);
        if (view is null) return;
        view.SortDescriptions.Clear();
        view.SortDescriptions.Add(new SortDescription(property,
            _sortDescending ? ListSortDirection.Descending : ListSortDirection.Ascending));
        // Rows that tie on the chosen column are then ordered by name, ascending, whatever the
        // main direction.
        if (property != nameof(Row.Name))
            view.SortDescriptions.Add(new SortDescription(nameof(Row.Name), ListSortDirection.Ascending));
        view.Refresh();
    }

    /// <summary>
    /// Applies the search text, the chosen pill and the opening subset to the list's view.
    /// </summary>
    private void ApplyFilter()
    {
        var view = CollectionViewSource.GetDefaultView(this._list.ItemsSource);
        if (view is null) return;

        var text = this._filter.Text;
        var attention = this._pillAttention.IsChecked == true;
        var upToDate = this._pillUpToDate.IsChecked == true;
        var only = this._only;

        // With no search text, no narrowing pill and no subset, the filter is set to null, so the
        // view shows every row without testing each one.
        view.Filter = string.IsNullOrWhiteSpace(text) && !attention && !upToDate && only is null ? null
            : o => o is Row row
                && (only is null || only.Contains(row.Record.Id))
                && (!attention || row.NeedsAttention)
                && (!upToDate || row.State == LinkState.UpToDate && row.IsPlaced)
                && (string.IsNullOrWhiteSpace(text)
                    || ListFilter.Matches(text, row.Name, row.FileName, row.Sheet, row.Type, row.Status, row.Placements));

        // The on-screen count depends on the filter, so the count line and the buttons are brought
        // up to date after every change to it.
        this.SelectionChanged();
    }

    /// <summary>
    /// The pills count the rows before the filter has its say.
    /// </summary>
    private void UpdatePills()
    {
        // Counts come from all rows, so a pill's number does not shrink when the search text hides
        // some of them.
        this._pillAll.Content = $"All {this._rows.Count}";
        this._pillAttention.Content = $"Needs attention {this._rows.Count(r => r.NeedsAttention)}";
        this._pillUpToDate.Content = $"Up to date {this._rows.Count(r => r.State == LinkState.UpToDate && r.IsPlaced)}";
    }

    private void SelectChanged()
    {
        // Replaces the selection with every row whose state is Changed, including rows the filter
        // hides from view.
        this._list.SelectedItems.Clear();
        foreach (var row in this._rows.Where(r => r.State == LinkState.Changed))
            this._list.SelectedItems.Add(row);

        // When nothing is picked, the status line says why, rather than leaving an empty selection
        // unexplained.
        if (this._list.SelectedItems.Count == 0)
            this.SetStatus("No link has a changed file.", null);
        this._list.Focus();
    }

    private void OpenFolder()
    {
        var row = this.Selected.FirstOrDefault();
        if (row is null) return;
        // A path that no longer leads to a folder gets a popup naming its directory, or the whole
        // path when it has no directory part.
        if (!WebLinks.OpenFolder(row.ResolvedPath))
            this.Ask(ScheduleLink.Ui.Hosting.PopupTexts.FolderNotFound(Path.GetDirectoryName(row.ResolvedPath) ?? row.ResolvedPath));
    }

    /// <summary>
    /// A fresh list each time it is read, so callers can work through it while the selection
    /// changes.
    /// </summary>
    private IReadOnlyList<Row> Selected => this._list.SelectedItems.Cast<Row>().ToList();

    private void SelectionChanged()
    {
        var chosen = this.Selected;

        // The filter decides which rows are on screen; without one the count is them all.
        var view = CollectionViewSource.GetDefaultView(this._list.ItemsSource);
        // Counts the rows that pass the filter; with 10 rows, 3 needing attention and that pill
        // on, one pick reads as 1 of 3 selected.
        var shown = view is { Filter: not null } ? this._rows.Count(r => view.Filter(r)) : this._rows.Count;

        this._selectedCount.Text = $"{chosen.Count} of {shown} selected";

        foreach (var button in this._needsSelection) button.IsEnabled = chosen.Count > 0;
        foreach (var button in this._needsOne) button.IsEnabled = chosen.Count == 1;
        if (this._reload is not null)
        {
            // Reload is enabled only when `ManageLinksTexts.CanReload` accepts the picked rows'
            // states, and a disabled Reload with rows picked explains why in its tooltip.
            this._reload.IsEnabled = ManageLinksTexts.CanReload(chosen.Select(r => r.State));
            this._reload.ToolTip = chosen.Count > 0 && !this._reload.IsEnabled
                ? ManageLinksTexts.ReloadOffReason(chosen.Select(r => r.State))
                : null;
            // A disabled button shows no tooltip unless this is set, and without it the reason
            // would never appear.
            ToolTipService.SetShowOnDisabled(this._reload, true);
        }

        this._actions.Visibility = chosen.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        if (this._selectChanged is not null)
            this._selectChanged.Visibility = chosen.Count == 0 && this._rows.Any(r => r.State == LinkState.Changed)
                ? Visibility.Visible : Visibility.Collapsed;

        // One pick fills the card with its path, its source within the file and its status; a Word
        // notes link shows its note option, an Excel link its sheet, or "(first)" when none is
        // named.
        if (chosen.Count == 1)
        {
            var row = chosen[0];
            this._details.Text = ManageLinksTexts.Details(row.Name,
                ManageLinksTexts.Breakable(row.Record.Link.FullPath), row.Record.Link.RelativePath,
                row.Record.Kind == LinkKind.WordNotes,
                row.Record.Kind == LinkKind.WordNotes
                    ? (row.Record.WordOptions?.IncludeLinesAboveFirstNote == true
                        ? "Including the lines above note 1" : "From note 1")
                    : row.Sheet.Length == 0 ? "(first)" : row.Sheet,
                row.Status, row.Message,
                row.State is LinkState.NotFound or LinkState.FoundOnlyAtOriginalPath);
        }
        else
        {
            // Several picks only give a count, since the card's details describe a single link.
            this._details.Text = chosen.Count == 0
                ? "Pick a link to see what you can do with it."
                : $"{chosen.Count} links picked.";
        }
    }

    /// <summary>
    /// Shares the list's width among the columns, less room for the scroll bar.
    /// </summary>
    private void FitColumns()
    {
        // Before the first layout the width is zero, so there is nothing to share out yet.
        if (this._list.ActualWidth <= 0) return;
        // 24 pixels are set aside for the vertical scroll bar, and the width passed on never goes
        // below zero.
        var (status, name, placed, read) = ListLayout.ManageLinksFit(Math.Max(0, this._list.ActualWidth - 24));
        this._statusColumn.Width = status;
        this._nameColumn.Width = name;
        this._placedColumn.Width = placed;
        this._sourceColumn.Width = read;
    }

    /// <summary>
    /// The Status cell as a pill: the word that is the verdict now, in its own colour, with a dot
    /// to it. What it said without the pill still does.
    /// </summary>
    /// <remarks>
    /// The colours change per theme but the layout does not, so the values are bindings to brushes
    /// rather than a converter per state.
    /// </remarks>
    private static DataTemplate StatusTemplate()
    {
        // The pill's background, the dot's fill and the text's colour are all bound to row
        // properties, so `Row.Apply` raising their change events is enough to recolour a cell.
        var root = new FrameworkElementFactory(typeof(Border));
        root.SetValue(Border.CornerRadiusProperty, new CornerRadius(10));
        root.SetValue(Border.PaddingProperty, new Thickness(7, 1, 9, 2));
        root.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Left);
        root.SetBinding(Border.BackgroundProperty, new Binding(nameof(Row.StatusTint)));

        var panel = new FrameworkElementFactory(typeof(DockPanel));

        var dot = new FrameworkElementFactory(typeof(System.Windows.Shapes.Ellipse));
        dot.SetValue(WidthProperty, 7.0);
        dot.SetValue(HeightProperty, 7.0);
        dot.SetValue(MarginProperty, new Thickness(0, 1, 6, 0));
        dot.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        dot.SetBinding(System.Windows.Shapes.Shape.FillProperty, new Binding(nameof(Row.StatusBrush)));

        var text = new FrameworkElementFactory(typeof(TextBlock));
        text.SetBinding(TextBlock.TextProperty, new Binding(nameof(Row.Status)));
        text.SetBinding(TextBlock.ForegroundProperty, new Binding(nameof(Row.StatusBrush)));
        text.SetValue(TextBlock.FontWeightProperty, FontWeights.SemiBold);
        text.SetValue(TextBlock.FontSizeProperty, 11.5);
        text.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
        text.SetBinding(ToolTipProperty, new Binding(nameof(Row.Status)));

        // The dot is docked on the left, and the text, as the last child, fills what remains and
        // trims when the column is narrow.
        dot.SetValue(DockPanel.DockProperty, Dock.Left);
        panel.AppendChild(dot);
        panel.AppendChild(text);
        root.AppendChild(panel);

        return new DataTemplate { VisualTree = root };
    }

    /// <summary>
    /// A plain column does not trim, so the full path sat as far as it went before reading stopped;
    /// the cell trims and shows the whole of it in a tip.
    /// </summary>
    private static DataTemplate TrimmedTemplate(string property)
    {
        // A single trimming text block; its tooltip is bound to the same property, so the hidden
        // part can still be read.
        var root = new FrameworkElementFactory(typeof(TextBlock));
        root.SetBinding(TextBlock.TextProperty, new Binding(property));
        root.SetBinding(ToolTipProperty, new Binding(property));
        root.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
        root.SetValue(TextBlock.TextWrappingProperty, TextWrapping.NoWrap);
        return new DataTemplate { VisualTree = root };
    }

    /// <summary>
    /// Asks the host for the links and then asks each file, so the UI thread is not waiting a
    /// second per sheet before it sends anything.
    /// </summary>
    private void Refresh()
    {
        // Opening the list and reopening it after a change put the selection back on the first row,
        // which read as if the program had picked that schedule for the user.
        var kept = new HashSet<string>(Selected.Select(r => r.Record.Id));
        // On the first fill only, the opening subset is added to the ids to select, whether or not
        // the user had picked them.
        if (this._only is not null && !this._firstFillDone)
            kept.UnionWith(this._only); // the rows it opens with, picked or not
        this._firstFillDone = true;

        // Rows are rebuilt from scratch, so the saved ids rather than object references restore
        // the selection.
        this._rows.Clear();
        IReadOnlyList<LinkRecord> records;
        try
        {
            // A failure to read links leaves an empty list and an error on the status line rather
            // than closing the window.
            records = this._host.ReadLinks();
        }
        catch (Exception ex)
        {
            Log.Error("Manage Links: reading links", ex);
            records = [];
            this.SetStatus("The links could not be read; see the log.", Theme.Bad);
        }

        // Rows start in name order, case ignored in the current culture, until a header click
        // sorts the view.
        foreach (var record in records.OrderBy(r => r.Name, StringComparer.CurrentCultureIgnoreCase))
            this._rows.Add(new Row(record));

        // Ids that no longer exist after the reread are simply not found, so those rows drop out
        // of the selection.
        foreach (var row in this._rows.Where(r => kept.Contains(r.Record.Id)))
            this._list.SelectedItems.Add(row);

        this.UpdatePills();
        this.ApplyFilter();
        this.SetStatus(this._rows.Count == 0
            ? $"No linked schedules or notes in this {(this._host.HostName.StartsWith("Revit", StringComparison.Ordinal) ? "model." : "drawing.")}"
            : "Checking files...", null);

        // Taken before the background work starts; every result posted back compares against it.
        var version = ++this._checkVersion;
        var path = this._host.DocumentPath;
        // A copy of the rows, so the background loop is not affected when a later `Refresh` clears
        // `_rows`.
        var rows = this._rows.ToList();
        var failed = false;

        // Reading a workbook from a network share takes as long as it takes, and on the UI thread
        // the window sat unable even to close while it did.
        Task.Run(() =>
        {
            foreach (var row in rows)
            {
                try
                {
                    // Each row's file check and sheet check runs on the worker thread; only the
                    // result is sent to the UI thread.
                    var check = this._checker.CheckSheet(this._checker.FullCheck(row.Record, path));
                    this.Dispatcher.BeginInvoke(() =>
                    {
                        // A stale result is discarded, so a row from an old pass is never updated
                        // under a newer list.
                        if (version != this._checkVersion) return; // a later Refresh has the say
                        row.Apply(check);
                        this.UpdatePills();
                        // Pill counts and the filter are redone per result, so Needs attention and
                        // Up to date fill in as checks arrive.
                        this.ApplyFilter();

                        // The rest of the list can be sorted underneath the selection, so check it
                        // is still the one row being checked before reading what just came back.
                        if (this._list.SelectedItems.Count == 1 && ReferenceEquals(this._list.SelectedItem, row))
                            this.SelectionChanged();
                    });
                }
                catch (Exception ex)
                {
                    // One row's failure is logged and marked, and the loop goes on to the next
                    // row.
                    Log.Error($"Manage Links: status check for {row.Name}", ex);
                    failed = true;
                }
            }
        }).ContinueWith(t => this.Dispatcher.BeginInvoke(() =>
        {
            // The final status line also belongs only to the newest pass.
            if (version != this._checkVersion) return;
            if (t.IsFaulted)
            {
                // A throw in the checks surfaces here and nowhere else.
                Log.Error("Manage Links: status check", t.Exception!.GetBaseException());
            }
            // With rows present, any failure wins over the summary; otherwise the footer sums up
            // the states and the unplaced count, in the warning colour if any row needs attention.
            // With no rows, the earlier message stays.
            if (rows.Count > 0 && (failed || t.IsFaulted))
                this.SetStatus("Some files could not be checked; see the log.", Theme.Bad);
            else if (rows.Count > 0)
                this.SetStatus(ManageLinksTexts.Footer(rows.Select(r => r.State), rows.Count(r => !r.IsPlaced)),
                    rows.Any(r => r.NeedsAttention) ? Theme.Warning : Theme.Good);
        }), TaskScheduler.Default);
    }

    /// <summary>
    /// Sends the picked rows to the host as one reload, then rereads the list so the new states
    /// show.
    /// </summary>
    private void Reload()
    {
        var chosen = this.Selected;
        if (chosen.Count == 0) return;

        // A record whose file is gone is taken out here and the others are reloaded.
        if (chosen.Any(r => r.State == LinkState.NotFound))
        {
            // Rows whose file is not found are named in one notice and left out, and the rest go
            // ahead.
            var skipped = chosen.Where(r => r.State == LinkState.NotFound).Select(r => r.Name).ToList();
            this.Ask(ScheduleLink.Ui.Hosting.PopupTexts.FilesSkipped(skipped.Count, string.Join("\n", skipped)));
        }

        var ids = chosen.Where(r => r.State != LinkState.NotFound).Select(r => r.Record.Id).ToList();
        // When every picked row was not found, nothing is left for the host to do.
        if (ids.Count == 0) return;

        HostResult result;
        using (WaitCursor.Show())
            result = this._host.Reload(ids);
        this.Report(result, "Reloaded");
        this.Refresh();
    }

    /// <summary>
    /// Points one link at a file, either the one it already resolves to or one the user picks, by
    /// way of the Word notes or Excel options window, and may then move the other links that used
    /// the old file.
    /// </summary>
    private void Relink()
    {
        var row = this.Selected.FirstOrDefault();
        if (row is null) return;

        // A file that was found goes straight to the options window; one that was not is asked
        // for first.
        var folder = row.State is LinkState.UpToDate or LinkState.Changed or LinkState.SheetMissing
            ? row.ResolvedPath : null;

        // For other states, such as not found or found only at the original path, the user must
        // pick a file.
        if (folder is null)
        {
            var kind = row.Record.Kind == LinkKind.WordNotes;
            var dialog = new OpenFileDialog
            {
                Filter = kind ? "Word documents (*.docx)|*.docx"
                                 : "Excel workbooks (*.xlsx;*.xlsm)|*.xlsx;*.xlsm|All files (*.*)|*.*",
                Title = ManageLinksTexts.PickTitle(row.Name, kind),
                CheckFileExists = true,
                Multiselect = false,
            };
            // The dialog opens in the nearest existing folder on the recorded path, if there is
            // one.
            var start = ManageLinksTexts.NearestFolder(row.Record.Link.FullPath, Directory.Exists);
            if (start is not null) dialog.InitialDirectory = start;
            // Cancelling the file dialog leaves the link untouched.
            if (dialog.ShowDialog(this) != true) return;
            folder = dialog.FileName;
        }

        if (row.Record.Kind == LinkKind.WordNotes)
        {
            // The options window opens on the chosen file with the row's current Word options; its
            // request supplies the final path and options.
            var notes = new WordNotesWindow(new System.Windows.Interop.WindowInteropHelper(this).Handle,
                this._settings, new NotesPlacementChoices(), folder, row.Record.WordOptions, true, row.Name);
            if (notes.ShowDialog() != true || notes.Request is null) return;
            var result = this._host.RelinkWordNotes(row.Record.Id, notes.Request.Path, notes.Request.Options);

            // Other notes rows on the same source keep their own options where they have them.
            var notesPath = notes.Request.Path;
            // Other Word notes rows keep their own options when they have them, and otherwise take
            // the ones just chosen.
            RelinkOthers(row, notesPath, result,
                other => this._host.RelinkWordNotes(other.Id, notesPath, other.WordOptions ?? notes.Request.Options));

            this.Report(result, "Relinked");
            this.Refresh();
            return;
        }

        // The Excel options window opens on the chosen file with the row's current options;
        // cancelling it, or closing it without a request, changes nothing.
        var window = new LinkWindow(new System.Windows.Interop.WindowInteropHelper(this).Handle,
            this._settings, false, folder, row.Record.Options, true, null, row.Name, false, null);
        if (window.ShowDialog() != true || window.Request is null) return;
        var newPath = window.Request.Path;

        HostResult linkResult;
        using (WaitCursor.Show())
            linkResult = this._host.Relink(row.Record.Id, newPath, window.Request.Options);

        // Other rows keep their own options and only take the new path.
        RelinkOthers(row, newPath, linkResult, other => this._host.Relink(other.Id, newPath, other.Options));
        this.Report(linkResult, "Relinked");
        this.Refresh();
    }

    /// <summary>
    /// Points the rows that followed the chosen one along with <paramref name="newPath"/>.
    /// </summary>
    private void RelinkOthers(Row row, string newPath, HostResult result,
        Func<LinkRecord, HostResult> relink)
    {
        // Others follow only when the chosen relink succeeded for at least one link.
        if (!result.Ok || result.Succeeded == 0) return;

        // The same file as before: nothing moved, so nothing follows.
        if (string.Equals(row.Record.Link.FullPath, newPath, StringComparison.OrdinalIgnoreCase)) return;
        // `BatchRelink.Others` chooses which of the listed records go with the chosen one.
        var others = BatchRelink.Others(this._rows.Select(r => r.Record), row.Record);
        if (others.Count == 0) return;

        // Only the RelinkAll answer goes ahead; any other answer leaves the other links as they
        // were.
        if (this.Ask(ScheduleLink.Ui.Hosting.PopupTexts.RelinkOthers(others.Count, BatchRelink.Question(others.Count,
                Path.GetFileName(row.Record.Link.FullPath), Path.GetFileName(newPath)))) != "RelinkAll") return;

        using (WaitCursor.Show())
        {
            // Each relink's result is merged into the chosen row's result, so the single report
            // that follows covers every link moved.
            foreach (var other in others) result.Merge(relink(other));
        }
    }

    /// <summary>
    /// Opens the row's resolved file with whatever program Windows has for it; a missing file gets
    /// a popup instead.
    /// </summary>
    private void OpenInExcel()
    {
        var row = this.Selected.FirstOrDefault();
        if (row is null) return;

        // Not found, an empty path and a path with no file all end in the same not-found popup.
        if (row.State == LinkState.NotFound || row.ResolvedPath.Length == 0 || !File.Exists(row.ResolvedPath))
        {
            this.Ask(ScheduleLink.Ui.Hosting.PopupTexts.FileNotFound(row.Record.Kind == LinkKind.WordNotes, row.ResolvedPath));
            return;
        }
        // A file found only at its original path opens only after the user confirms it with Open.
        if (row.State == LinkState.FoundOnlyAtOriginalPath
            && this.Ask(ScheduleLink.Ui.Hosting.PopupTexts.OpenAtOriginalPath(row.ResolvedPath)) != "Open") return;

        // The path came from the document, so Open opens it on Windows; nothing here writes it
        // back.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(row.ResolvedPath) { UseShellExecute = true });
    }

    /// <summary>
    /// Keeps the chosen record for the caller and closes the window.
    /// </summary>
    private void GoTo()
    {
        // The caller reads `GoToLinkId` after the window closes; it stays null when the window is
        // closed any other way.
        var row = this.Selected.FirstOrDefault();
        if (row is null) return;
        this.GoToLinkId = row.Record.Id;
        this.Close();
    }

    /// <summary>
    /// Asks once for all picked rows, then unlinks them in one host call and reports the names that
    /// were picked.
    /// </summary>
    private void Unlink()
    {
        var chosen = this.Selected;
        if (chosen.Count == 0) return;

        // The question names the count, the first picked link and the host's word; any answer
        // other than Unlink cancels.
        if (this.Ask(ScheduleLink.Ui.Hosting.PopupTexts.Unlink(chosen.Count, chosen[0].Name, ScheduleLink.Ui.Hosting.PopupTexts.HostWord(this._host.HostName))) != "Unlink") return;

        var result = this._host.Unlink(chosen.Select(r => r.Record.Id).ToList());
        this.Report(result, "Unlinked", chosen.Select(r => r.Name).ToList());
        this.Refresh();
    }

    /// <summary>
    /// The notice kind depends on whether the host call went through and how many links succeeded;
    /// the per-link lines go with it.
    /// </summary>
    private void Report(HostResult result, string verb, IReadOnlyList<string>? names = null)
    {
        ResultNotice.Show(new System.Windows.Interop.WindowInteropHelper(this).Handle,
            ManageLinksTexts.Summary(result, verb, names), result.Lines, NoticePolicy.KindOf(result.Ok, result.Succeeded));
    }

    private void OnSelectChangedClick(object s, RoutedEventArgs e) { this.SelectChanged(); }
    private void OnListSizeChanged(object s, SizeChangedEventArgs e) { this.FitColumns(); }
    private void OnListSelectionChanged(object s, SelectionChangedEventArgs e) { this.SelectionChanged(); }
    /// <summary>
    /// A double click goes to the link only when exactly one row is picked.
    /// </summary>
    private void OnListDoubleClick(object s, MouseButtonEventArgs e) { if (this._list.SelectedItems.Count == 1) this.GoTo(); }

    private void OnListKeyDown(object s, KeyEventArgs e)
    {
        // Enter behaves like a double click, and only with exactly one row picked; otherwise the
        // key passes on unhandled.
        if (e.Key != Key.Enter || this._list.SelectedItems.Count != 1) return;
        e.Handled = true;
        this.GoTo();
    }

    private void OnRefreshKey(object s, KeyEventArgs e)
    {
        if (e.Key != Key.F5) return;
        e.Handled = true;
        this.Refresh();
    }

    private void OnPillChecked(object s, RoutedEventArgs e) { this.ApplyFilter(); }
    private void OnFilterTextChanged(object s, TextChangedEventArgs e) { this.ApplyFilter(); }

    private void OnFilterKeyDown(object s, KeyEventArgs e)
    {
        // Escape clears the search only when there is text; with an empty box the key is left
        // unhandled for the window.
        if (e.Key != Key.Escape || this._filter.Text.Length == 0) return;
        this._filter.Clear();
        e.Handled = true;
    }

    private void OnFindKey(object s, KeyEventArgs e)
    {
        // Any modifier combination that includes Ctrl counts, so Ctrl+Shift+F also jumps to the
        // search box.
        if (e.Key != Key.F || (Keyboard.Modifiers & ModifierKeys.Control) == 0) return;
        e.Handled = true;
        this._filter.Focus();
        this._filter.SelectAll();
    }

    private void OnSelectAllClick(object s, RoutedEventArgs e) { this._list.SelectAll(); }
    private void OnSelectNoneClick(object s, RoutedEventArgs e) { this._list.UnselectAll(); }

    /// <summary>
    /// Drops the opening subset for the rest of the window's life; the rows picked so far stay
    /// picked.
    /// </summary>
    private void OnShowAllClick(object s, RoutedEventArgs e)
    {
        this._only = null;
        this._showAll.Visibility = Visibility.Collapsed;
        this.ApplyFilter();
    }

    private void OnRowsChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        // The message shows only when there are no rows at all; a filter that hides every row
        // leaves it hidden.
        this._empty.Visibility = this._rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void OnRefreshClick(object s, RoutedEventArgs e) { this.Refresh(); }
    private void OnCloseClick(object s, RoutedEventArgs e) { this.Close(); }
    private void OnRecheckClick(object s, RoutedEventArgs e) { this.Refresh(); }

    /// <summary>
    /// One link as the list shows it.
    /// </summary>
    private sealed class Row : INotifyPropertyChanged
    {
        /// <summary>
        /// Everything but the check result is copied from the record once; the state and resolved
        /// path change only through `Apply`.
        /// </summary>
        public Row(LinkRecord record)
        {
            this.Record = record;
            this.Name = record.Name;
            this.FileName = Path.GetFileName(record.Link.FullPath);
            this.Type = record.Kind == LinkKind.WordNotes ? "Word notes" : "Excel schedule";
            this.Sheet = record.Options.SheetName ?? string.Empty;
            this.Placements = record.Location;

            this.Placed = ManageLinksTexts.Placed(record);
            this.IsPlaced = ManageLinksTexts.IsPlaced(record);

            // Until a check comes back, the resolved path is the recorded full path.
            this.ResolvedPath = record.Link.FullPath;
        }

        /// <summary>
        /// Raised from `Apply` so that cells bound to the status properties redraw.
        /// </summary>
        public event PropertyChangedEventHandler? PropertyChanged;

        public LinkRecord Record { get; }
        public string Name { get; }
        public string FileName { get; }
        public string Type { get; }
        public string Sheet { get; }
        public string Placements { get; }
        public string Placed { get; }
        public bool IsPlaced { get; }
        /// <summary>
        /// Holds the enum's default value until the first `Apply`.
        /// </summary>
        public LinkState State { get; private set; }
        public string ResolvedPath { get; private set; }
        public string? Message { get; private set; }

        /// <summary>
        /// The state in words; an up-to-date record that is not placed reads as not placed.
        /// </summary>
        public string Status => !this.IsPlaced && this.State == LinkState.UpToDate
            ? "Not placed" : LinkCheck.Describe(this.State);

        /// <summary>
        /// An unplaced link needs attention whatever its file's state.
        /// </summary>
        public bool NeedsAttention => ManageLinksTexts.NeedsAttention(this.State) || !this.IsPlaced;

        /// <summary>
        /// The word's own colour behind the word, kept faint, so the row can be read from across
        /// the room as well as up close.
        /// </summary>
        public Brush StatusTint => Theme.HighContrast || this.StatusBrush is not SolidColorBrush colour
                || Theme.Background is not SolidColorBrush surface
            ? System.Windows.Media.Brushes.Transparent
            : Theme.Frozen(Theme.Mix(colour.Color, surface.Color, 0.16));

        /// <summary>
        /// Up to date and placed is good; up to date but unplaced and Changed are warnings;
        /// Checking is muted; every other state is bad.
        /// </summary>
        public Brush StatusBrush => this.State switch
        {
            LinkState.UpToDate => this.IsPlaced ? Theme.Good : Theme.Warning,
            LinkState.Changed => Theme.Warning,
            LinkState.Checking => Theme.Muted,
            _ => Theme.Bad,
        };

        /// <summary>
        /// Called on the UI thread with one check result; it raises change events for the three
        /// status properties because they are computed from the state and bound in the status
        /// template.
        /// </summary>
        public void Apply(LinkCheck check)
        {
            this.State = check.State;
            this.ResolvedPath = check.ResolvedPath;
            this.Message = check.Message;
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(this.Status)));
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(this.StatusBrush)));
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(this.StatusTint)));
        }
    }
}
