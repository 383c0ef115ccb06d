/*
 * Lets the user gather several Excel workbooks into an ordered, tickable list and turns the
 * ticked, readable ones into one linked schedule request each. Each added path is read on a
 * background task, and the result is marshalled back to the UI thread to fill in the entry's
 * snapshot, visible sheets and status. Workbooks with more sheets than a plain pick are queued in
 * `_toAsk` and expanded by a sheet checklist into one row per chosen sheet, at the place the
 * workbook held. After every change to the list or the options, `Refresh` recounts entries and
 * relabels the Ok button. `Confirm` validates the gap, saves the settings and sets `Request`,
 * while `Remove` can end the dialog early through `SwitchToOne`.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Microsoft.Win32;
using ScheduleLink.Core.Excel;
using ScheduleLink.Ui.Diagnostics;
using ScheduleLink.Ui.Hosting;
using ScheduleLink.Ui.Links;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using VerticalAlignment = System.Windows.VerticalAlignment;

namespace ScheduleLink.Ui.Windows;

/// <summary>
/// Link several schedules at once: a list of workbooks, in the order they stack on the sheet.
/// </summary>
public sealed class LinkMultipleWindow: ScheduleLinkWindow
{
    /// <summary>
    /// The three step captions go to the base window; `Refresh` marks step 0 or 1 depending on
    /// whether the list has entries, and `Confirm` marks step 2.
    /// </summary>
    private static readonly string[] StepNames = ["Add workbooks", "Check sheets", "Link"];

    private readonly Settings.UserSettings _settings;
    private readonly WorkbookReader _reader;
    private readonly Drawing.DrawingPlanBuilder _builder;
    private readonly ObservableCollection<Entry> _entries = [];
    private readonly ListView _list;
    private readonly ComboBox _lineWeight;
    private readonly TextBox _columnWidth;
    private readonly TextBox _gap;
    private readonly CheckBox _place;
    private readonly RadioButton? _drawSheet;
    private readonly RadioButton _drawView;
    private readonly DrawOnChoice? _drawOn;
    private readonly PreviewControl _preview;
    private readonly TextBlock _previewCaption;
    private readonly Button _ok;
    /// <summary>
    /// Ready entries whose sheets need the checklist. `Load`'s continuation fills the queue and
    /// `AskWhichSheets` drains it, so entries read while a checklist is open simply wait their
    /// turn.
    /// </summary>
    private readonly Queue<Entry> _toAsk = new();
    private readonly bool _linkSchedules;
    /// <summary>
    /// `_asking` stops `AskWhichSheets` from re-entering itself. `_askOnShow` keeps a single
    /// `ContentRendered` hook pending. `_closed`, set by `Closed`, stops late reads from opening a
    /// checklist over a closed window.
    /// </summary>
    private bool _asking;
    private bool _askOnShow;
    private bool _closed;

    /// <summary>Filled in when the window closes with a decision; <c>null</c> if the user cancelled.</summary>
    public LinkMultipleRequest? Request { get; private set; }

    /// <summary>Workbooks that could not be read, had no visible sheet or were still being read, with the reason, for the summary.</summary>
    public IReadOnlyList<string> Skipped { get; private set; } = [];

    /// <summary>
    /// When no draw-on choice was given, `_drawOn` is null and the target is always the drafting
    /// view. Without a sheet radio button the value passed to `Confirmed` is false.
    /// </summary>
    private DrawTarget Target => _drawOn?.Confirmed(_drawSheet?.IsChecked == true) ?? DrawTarget.DraftingView;

    private void DrawOnChanged()
    {
        // Drawing on the sheet places each schedule itself, so the place box is collapsed whenever
        // `DrawOnChoice` says it does not apply to the current target.
        _place.Visibility = DrawOnChoice.PlaceBoxApplies(Target) ? Visibility.Visible : Visibility.Collapsed;
        if (_ok is not null) Refresh(); // the button's label and what it will do follow the choice
    }

    private Expander? _moreOptions;

    /// <summary>
    /// Builds the whole page in code: list columns, toolbar, draw-on radios, the collapsible
    /// options and the preview. Reading starts only from `Loaded`, so the first checklist decision
    /// sees a loaded window.
    /// </summary>
    public LinkMultipleWindow(
        Settings.UserSettings settings,
        IEnumerable<string> initialPaths,
        IEnumerable<RevitVersionChoice> versions,
        string initialVersion,
        bool linkSchedules = true,
        bool drawOnSheetEnabled = true)
        : base("Link several schedules", 980, 560, versions, initialVersion, "", StepNames, settings)
    {
        _settings = settings;
        _linkSchedules = linkSchedules;
        _reader = new WorkbookReader();
        _builder = new Drawing.DrawingPlanBuilder();

        var grid = new GridView();
        grid.Columns.Add(new GridViewColumn { Header = "", CellTemplate = IncludeTemplate() });
        grid.Columns.Add(new GridViewColumn { Width = 300, Header = "Workbook", DisplayMemberBinding = new System.Windows.Data.Binding(nameof(Entry.FileName)) });
        grid.Columns.Add(new GridViewColumn { Width = 220, Header = "Sheet", CellTemplate = TextTemplate(nameof(Entry.Sheet)) });
        grid.Columns.Add(new GridViewColumn { Width = 220, Header = "Status", CellTemplate = TextTemplate(nameof(Entry.Status), wrap: true) });
        _list = new ListView
        {
            View = grid,
            ItemsSource = _entries,
            SelectionMode = SelectionMode.Single,
            Background = Theme.Surface,
            Foreground = Theme.Text,
            BorderBrush = Theme.Divider,
        };

        var up = SmallButton("Up", () => Move(-1));
        var down = SmallButton("Down", () => Move(1));
        var remove = SmallButton("Remove", Remove);

        // Ticking all skips entries with a read error, so they stay unticked. "None" clears every
        // entry, failed or not.
        var all = SmallButton("All", () =>
        {
            foreach (var entry in _entries.Where(x => x.Error is null)) entry.Include = true;
            Refresh();
        });
        var none = SmallButton("None", () =>
        {
            foreach (var entry in _entries) entry.Include = false;
            Refresh();
        });

        // These fields are declared further down; they are kept so `UpdateListButtons` and
        // `FitColumns` can reach the toolbar buttons and grid later.
        _grid = grid;
        _up = up;
        _down = down;
        _remove = remove;

        // Changing the line weight only refreshes the counts and label. The value itself is read
        // from the combo in `Options` at preview and confirm time.
        _lineWeight = LineWeightChoice.CreateCombo(settings.LineWeight, onChanged: Refresh);
        _columnWidth = new TextBox { Width = 60, Text = settings.ColumnWidthPercent.ToString(), Margin = new Thickness(0, 0, 0, 8) };
        // The gap is shown in the `Inches` format and parsed back with `Inches.TryParse` in
        // `Confirm`, which accepts only 0 to 12.
        _gap = new TextBox { Text = Inches.Format(settings.StackGapInches) };

        // Meaningless while drawing on the sheet, which puts each schedule in its own place, so hidden then.
        _place = new CheckBox { Content = "Also place it on the sheet", Margin = new Thickness(0, 0, 0, 8) };
        _place.Click += (_, _) => Refresh();

        Controls.Children.Add(new TextBlock { Text = "Draw on", Style = (Style)FindResource("Section"), Margin = new Thickness(0, 4, 0, 4) });
        _drawView = new RadioButton
        {
            Content = DrawOnChoice.ViewText,
            GroupName = "DrawOn",
            IsEnabled = drawOnSheetEnabled,
            Margin = new Thickness(0, 0, 0, 4),
        };
        Controls.Children.Add(_drawView);

        // The sheet choice exists only when it is offered.
        if (drawOnSheetEnabled)
        {
            _drawSheet = new RadioButton
            {
                Content = DrawOnChoice.SheetText,
                GroupName = "DrawOn",
                Margin = new Thickness(0, 0, 0, 8),
            };
            _drawSheet.Checked += (_, _) => DrawOnChanged();
            _drawView.Checked += (_, _) => DrawOnChanged();
            Controls.Children.Add(_drawSheet);
        }

        Controls.Children.Add(new TextBlock { Text = "Draw each one", Style = (Style)FindResource("Section"), Margin = new Thickness(0, 4, 0, 4) });

        // The gap and the per-drawing options are tucked away so the list, preview and Ok stay in reach.
        var drawingPanel = new StackPanel();
        drawingPanel.Children.Add(DrawingDefaults.SharedOptions(settings, _lineWeight, _columnWidth));
        var gapBox = new Border { Child = _gap };
        Grid.SetColumn(gapBox, 1);
        drawingPanel.Children.Add(new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = new GridLength(160) },
                new ColumnDefinition { Width = DrawingDefaults.FieldWidth },
            },
            Children =
            {
                new TextBlock { Text = "Gap between drawings (in):", VerticalAlignment = VerticalAlignment.Center },
                gapBox,
            },
        });
        drawingPanel.Children.Add(_place);

        var moreDetails = new Expander
        {
            Header = "More details",
            Foreground = Theme.Text,
            Margin = new Thickness(0, 4, 0, 8),
            Content = drawingPanel,
        };
        _moreOptions = moreDetails;

        _preview = new PreviewControl { MinHeight = 120, Margin = new Thickness(0, 4, 0, 0) };
        _previewCaption = new TextBlock
        {
            TextTrimming = TextTrimming.CharacterEllipsis, TextWrapping = TextWrapping.NoWrap,
        };
        // Each resize of the list recomputes all four column widths from the weights and minimums
        // below.
        _list.SizeChanged += delegate(object _, SizeChangedEventArgs __) { FitColumns(grid); };
        _list.SelectionChanged += delegate(object _, SelectionChangedEventArgs __)
        {
            ShowSelected();
            UpdateListButtons();
        };

        var add = new Button { Content = "Add...", Padding = new Thickness(10, 2, 10, 2), Margin = new Thickness(0, 0, 12, 0) };
        add.Click += (_, _) => AddFiles();
        var toolbar = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(0, 0, 0, 8),
            Children = { add, up, down, remove, all, none },
        };
        Controls.Children.Add(Layout(toolbar));

        // Cancel sets `DialogResult` false without touching `Request`, so it stays null for the
        // caller.
        ActionPanel.Children.Add(_ok = OkButton((_, _) => Confirm()));
        ActionPanel.Children.Add(CancelButton((_, _) => DialogResult = false));

        // Paths handed in at construction are added once the window is loaded, through the same
        // de-duplicating path as the Add button.
        Loaded += (_, _) => AddPaths(initialPaths);

        Closed += (_, _) => _closed = true;
    }

    /// <summary>
    /// The window as the hosts open it: over their window, with the drawing target offered when
    /// the host has that choice.
    /// </summary>
    public LinkMultipleWindow(IntPtr owner, Settings.UserSettings settings, bool canPlaceOnSheet,
        DrawOnChoice? drawOn = null, IEnumerable<string>? files = null, bool linkSchedules = false,
        bool? checkOnSheet = null)
        : this(settings, files ?? [], [], string.Empty, linkSchedules, drawOn != null)
    {
        // `_drawOn` is assigned only after the chained constructor has built the controls, so
        // `Target` reads as drafting view until this point.
        NativeWindows.SetOwner(this, owner);
        NativeWindows.CentreOnOwner(this, owner);
        _drawOn = drawOn;
        _place.IsEnabled = canPlaceOnSheet;
        // A choice carried over from the other window of the pass wins over the saved one.
        _place.IsChecked = checkOnSheet ?? settings.PlaceOnSheet;
        // The chained constructor receives `drawOn != null` as `drawOnSheetEnabled`, so
        // `_drawSheet` exists exactly when `drawOn` does. That is what makes the null-forgiving
        // access here, and in `DrawOnSheetChoice`, hold.
        if (drawOn is not null)
        {
            // Without a sheet to draw on, only the drafting view can be picked.
            _drawSheet!.IsEnabled = drawOn.SheetAvailable;
            // Setting the radios raises their `Checked` handlers, so `DrawOnChanged` runs here and
            // hides or shows the place box for the initial target.
            _drawSheet.IsChecked = drawOn.Initial == DrawTarget.Sheet;
            _drawView.IsChecked = drawOn.Initial != DrawTarget.Sheet;
        }
    }

    private void UpdateListButtons()
    {
        // `ListLayout.MoveButtons` decides from the selected index and the entry count whether up,
        // down and remove can be used.
        var (up, down, remove) = ListLayout.MoveButtons(_list.SelectedIndex, _entries.Count);
        _up.IsEnabled = up;
        _down.IsEnabled = down;
        _remove.IsEnabled = remove;
    }

    private readonly GridView _grid;
    private readonly Button _up;
    private readonly Button _down;
    private readonly Button _remove;

    /// <summary>
    /// One weight and one minimum per grid column, in column order: include box, workbook, sheet,
    /// status. The include column has weight 0.
    /// </summary>
    private static readonly double[] ColumnWeights = [0, 2, 1.1, 2];
    private static readonly double[] ColumnMinimums = [50, 120, 90, 110];

    /// <summary>
    /// Sets the workbook and sheet columns to `NaN`, which lets a `GridViewColumn` size itself to
    /// its content. A column already at `NaN` is first given its actual width, so the second
    /// assignment is a real change and the column measures again for new rows.
    /// </summary>
    private void FitColumns()
    {
        foreach (var column in _grid.Columns.Skip(1).Take(2))
        {
            if (double.IsNaN(column.Width)) column.Width = column.ActualWidth;
            column.Width = double.NaN;
        }
    }

    private void FitColumns(GridView grid)
    {
        // The width shared out is the list's width less a vertical scroll bar and 8 more. The loop
        // stops at whichever is shorter, the column list or the width array.
        var widths = WindowLayout.FitColumns(
            _list.ActualWidth - SystemParameters.VerticalScrollBarWidth - 8,
            ColumnWeights, ColumnMinimums);
        for (var i = 0; i < grid.Columns.Count && i < widths.Length; i++) grid.Columns[i].Width = widths[i];
    }

    /// <summary>
    /// The page: toolbar, the list beside its preview, a hint, and the more-details block, which scrolls
    /// within what the list and preview leave it rather than pushing them off the bottom.
    /// </summary>
    private Grid Layout(UIElement toolbar)
    {
        // Row 1 takes the leftover height but never less than 160, so the list and preview keep
        // room while the toolbar, hint and options take only what they need.
        var main = new Grid();
        main.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        main.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star), MinHeight = 160 });
        main.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        main.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        Grid.SetRow(toolbar, 0);
        main.Children.Add(toolbar);

        var columns = new Grid();
        // The list and the preview share the width 3 to 2, with a fixed 12 between them and
        // minimums of 300 and 240.
        columns.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(3, GridUnitType.Star), MinWidth = 300 });
        columns.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
        columns.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star), MinWidth = 240 });
        Grid.SetColumn(_list, 0);
        columns.Children.Add(_list);

        var previewPanel = new DockPanel();
        var heading = new TextBlock { Text = "Preview", FontWeight = FontWeights.SemiBold, Foreground = Theme.Text };
        DockPanel.SetDock(heading, Dock.Top);
        previewPanel.Children.Add(heading);
        // Trimming and wrapping were already set in the constructor; they are set again here
        // alongside the dock placement.
        _previewCaption.TextTrimming = TextTrimming.CharacterEllipsis;
        _previewCaption.TextWrapping = TextWrapping.NoWrap;
        DockPanel.SetDock(_previewCaption, Dock.Bottom);
        previewPanel.Children.Add(_previewCaption);
        // The preview is the last child of a `DockPanel`, so with `Height` unset it fills what the
        // heading and caption leave.
        _preview.Height = double.NaN;
        _preview.MinHeight = 120;
        _preview.Margin = new Thickness(0, 4, 0, 0);
        previewPanel.Children.Add(_preview);
        var previewBorder = new Border
        {
            Background = Theme.Surface,
            BorderBrush = Theme.Divider,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12),
            Child = previewPanel,
        };
        Grid.SetColumn(previewBorder, 2);
        columns.Children.Add(previewBorder);
        Grid.SetRow(columns, 1);
        main.Children.Add(columns);

        var hint = Theme.Hint("Schedules stack top to bottom in this order. Tick the ones to link. Drop workbooks from File Explorer on this window to add them.");
        hint.Margin = new Thickness(0, 8, 0, 0);
        Grid.SetRow(hint, 2);
        main.Children.Add(hint);

        var moreScroll = new ScrollViewer
        {
            Content = _moreOptions,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
        };
        // The options area is capped at the page height less 260, but never below 80. A 560-high
        // page allows 300; a 300-high page still allows 80, and the rest scrolls.
        main.SizeChanged += (_, _) => moreScroll.MaxHeight = Math.Max(80, main.ActualHeight - 260);
        Grid.SetRow(moreScroll, 3);
        main.Children.Add(moreScroll);
        return main;
    }

    private static Button SmallButton(string text, Action click)
    {
        var button = new Button
        {
            Content = text,
            Padding = new Thickness(8, 0, 8, 0),
            Margin = new Thickness(0, 0, 4, 0),
        };
        button.Click += (_, _) => click();
        return button;
    }

    private void AddFiles()
    {
        var dialog = new OpenFileDialog
        {
            Filter = "Excel workbooks (*.xlsx;*.xlsm)|*.xlsx;*.xlsm|All files (*.*)|*.*",
            Title = "Choose Excel schedules",
            CheckFileExists = true,
            Multiselect = true,
        };
        // A remembered folder is used only while it still exists. After a choice, the folder of
        // the first chosen file becomes the remembered one.
        if (!string.IsNullOrEmpty(_settings.LastFolder) && System.IO.Directory.Exists(_settings.LastFolder))
            dialog.InitialDirectory = _settings.LastFolder;
        if (dialog.ShowDialog(this) != true) return;

        _settings.LastFolder = System.IO.Path.GetDirectoryName(dialog.FileNames[0]);
        AddPaths(dialog.FileNames);
    }

    /// <summary>Adds workbooks not already in the list and starts reading each one.</summary>
    private void AddPaths(IEnumerable<string> paths)
    {
        foreach (var file in paths)
        {
            // Duplicates are found by full path, ignoring case, so the same workbook added twice
            // keeps its first row and its position.
            if (_entries.Any(e => string.Equals(e.Path, file, StringComparison.OrdinalIgnoreCase))) continue;
            var entry = new Entry(file);
            entry.IncludeChanged += Refresh;
            _entries.Add(entry);
            Load(entry);
        }

        // The first row is selected only when nothing was selected before, which also shows its
        // preview.
        if (_list.SelectedItem is null && _entries.Count > 0) _list.SelectedIndex = 0;
        Refresh();
    }

    private void Load(Entry entry)
    {
        entry.Status = "Reading...";
        // The snapshot is read and its visible sheet names listed off the UI thread. The
        // continuation hands the result back through `Dispatcher.BeginInvoke`, because it touches
        // the entry and controls that belong to the UI thread.
        Task.Run(() =>
        {
            var snapshot = SourceSnapshot.Read(entry.Path, null, 3);
            using var stream = snapshot.OpenStream();
            return (Snapshot: snapshot, Sheets: _reader.ListSheets(stream).Where(s => !s.IsHidden).Select(s => s.Name).ToList());
        }).ContinueWith(t => Dispatcher.BeginInvoke(new Action(() =>
        {
            // A failed read records a readable reason, logs the underlying exception and unticks
            // the entry. Clearing `Include` raises `IncludeChanged`, which refreshes the counts.
            if (t.IsFaulted)
            {
                var error = t.Exception?.GetBaseException();
                entry.Error = SourceFiles.ReadFailure(error);
                if (error is not null) Log.Error("Link Multiple: reading " + entry.Path, error);
                entry.Status = "Skipped: " + entry.Error;
                entry.Include = false;
            }
            else if (t.Result.Sheets.Count == 0)
            {
                entry.Error = "No visible sheets.";
                entry.Status = "Skipped: no visible sheets";
                entry.Include = false;
            }
            else
            {
                // The first visible sheet is the default, so a single-sheet workbook is usable
                // without any question.
                entry.Snapshot = t.Result.Snapshot;
                entry.Sheets = t.Result.Sheets;
                entry.Sheet = t.Result.Sheets[0];
                entry.Status = "Ready";
                if (SheetChecklist.NeedsAsking(t.Result.Sheets)) _toAsk.Enqueue(entry);
            }

            // Only an entry that is both ready and queued is considered. Asking now returns early
            // because `AskWhichSheets` refreshes at its end. With any timing other than now or
            // when shown, it returns without refreshing.
            if (entry.Snapshot is not null && _toAsk.Contains(entry))
            {
                switch (SheetChecklist.WhenToAsk(IsLoaded, _closed))
                {
                    case ChecklistTiming.Now:
                        AskWhichSheets();
                        return;
                    case ChecklistTiming.WhenShown:
                        AskWhenShown();
                        break;
                    default:
                        return;
                }
            }

            if (_list.SelectedItem == entry) ShowSelected();
            Refresh();
        })), TaskScheduler.Default);
    }

    private void ShowSelected()
    {
        var entry = _list.SelectedItem as Entry;
        // The caption is "file, sheet" once a sheet is known, or just the file name. The full text
        // doubles as the tooltip because the caption is trimmed to one line.
        _previewCaption.Text = entry is null ? "" : entry.Sheet is null ? entry.FileName : entry.FileName + ", " + entry.Sheet;
        _previewCaption.ToolTip = string.IsNullOrEmpty(_previewCaption.Text) ? null : _previewCaption.Text;
        if (entry is null)
        {
            _preview.ShowMessage("Select a workbook to preview it.");
            return;
        }
        if (entry.Error is not null)
        {
            _preview.ShowMessage(entry.FileName + ": " + entry.Error);
            return;
        }
        LoadPreview(entry);
    }

    private void LoadPreview(Entry entry)
    {
        if (entry.Snapshot is null || entry.Sheet is null)
        {
            _preview.ShowMessage("Reading...");
            return;
        }

        // The sheet name and options are captured on the UI thread before the task starts, since
        // the option controls cannot be read from the background thread.
        var sheetName = entry.Sheet;
        var options = Options(sheetName);
        Task.Run(() =>
        {
            using var stream = entry.Snapshot!.OpenStream();
            return _builder.Build(_reader.ReadSheet(stream, sheetName), options);
        }).ContinueWith(t => Dispatcher.BeginInvoke(new Action(() =>
        {
            // Only the latest choice is shown: a slower, older read must not replace it.
            if (_list.SelectedItem != entry || entry.Sheet != sheetName) return;
            if (t.IsFaulted)
            {
                _preview.ShowMessage("Preview failed: " + t.Exception?.GetBaseException().Message);
                return;
            }

            _preview.Show(t.Result);
            var warning = Drawing.ExcelErrorCells.Warning(t.Result.Texts);
            // A ready entry's status gains the warning about Excel error cells found in the
            // preview; an entry with a read error keeps its own status.
            if (entry.Error is null) entry.Status = warning is null ? "Ready" : "Ready; " + warning;
        })), TaskScheduler.Default);
    }

    private void AskWhenShown()
    {
        if (_askOnShow) return;
        _askOnShow = true;
        // The handler removes itself on first use, so one render triggers at most one checklist
        // pass. It queues the pass at background priority, so the window has finished drawing
        // before the checklist appears.
        EventHandler? shown = null;
        shown = (_, _) =>
        {
            ContentRendered -= shown;
            _askOnShow = false;
            if (!_closed) Dispatcher.BeginInvoke(new Action(AskWhichSheets), System.Windows.Threading.DispatcherPriority.Background);
        };
        ContentRendered += shown;
    }

    /// <summary>
    /// Asks, workbook by workbook, which sheets to link, and replaces each entry by one row per chosen
    /// sheet in the same place in the list.
    /// </summary>
    private void AskWhichSheets()
    {
        if (_asking || _closed) return;
        _asking = true;
        try
        {
            // Entries removed from the list while they waited (index below zero), or not fully
            // read, are dropped from the queue without asking.
            while (_toAsk.Count > 0)
            {
                var entry = _toAsk.Dequeue();
                var index = _entries.IndexOf(entry);
                if (index < 0 || entry.Sheets is null || entry.Snapshot is null) continue;

                var chosen = SheetChecklistWindow.Ask(this, entry.FileName, entry.Sheets);
                var snapshot = entry.Snapshot;
                var sheets = entry.Sheets;
                // The workbook's row is replaced by one row per chosen sheet, all sharing its
                // snapshot and sheet list, and each ticked by default. An empty choice just
                // removes the row. Example: a row at index 2 of 4 with sheets A and B chosen
                // leaves A at 2 and B at 3.
                _entries.RemoveAt(index);
                foreach (var sheet in chosen)
                {
                    var added = new Entry(entry.Path) { Snapshot = snapshot, Sheets = sheets, Sheet = sheet, Status = "Ready" };
                    added.IncludeChanged += Refresh;
                    _entries.Insert(Math.Min(index++, _entries.Count), added);
                }

                // If the replaced row was the selection, the last inserted row is selected,
                // clamped into the list. In the example, index ends at 4, so row 3 is picked.
                if (_list.SelectedItem is null && _entries.Count > 0)
                    _list.SelectedIndex = Math.Max(0, Math.Min(index - 1, _entries.Count - 1));
            }
        }
        finally
        {
            _asking = false;
        }
        Refresh();
    }

    /// <summary>Removes the selected workbook; when linking and only one is left, the window hands over to the single-schedule flow.</summary>
    private void Remove()
    {
        // After a removal, the selection stays at the same index, or moves to the new last row
        // when the removed one was last.
        if (_list.SelectedItem is Entry entry)
        {
            var index = _entries.IndexOf(entry);
            _entries.Remove(entry);
            if (_entries.Count > 0) _list.SelectedIndex = Math.Min(index, _entries.Count - 1);
        }

        // While linking, a single remaining entry ends this dialog with `DialogResult` false and
        // `SwitchToOne` set. This check runs even when nothing was selected, so the caller tells a
        // hand-over from a cancel by `SwitchToOne`, not by `Request`.
        if (_linkSchedules && _entries.Count == 1)
        {
            var last = _entries[0];
            SwitchToOne = (last.Path, last.Sheet);
            DialogResult = false;
            return;
        }
        Refresh();
    }

    /// <summary>
    /// The next step is a check on the sheet only when linking, the place box is enabled, and
    /// either it is ticked or the target is the sheet.
    /// </summary>
    private bool ToSheetNext() => _linkSchedules && _place.IsEnabled && (_place.IsChecked == true || Target == DrawTarget.Sheet);

    /// <summary>Set instead of a normal completion when removing workbooks left only one schedule.</summary>
    public (string Path, string? Sheet)? SwitchToOne { get; private set; }

    /// <summary>
    /// Placing the drawing onto the sheet is forced on while drawing on the sheet, so that what is
    /// asked here is the check box rather than that combined value.
    /// </summary>
    public bool CheckChoice => _place.IsChecked == true;

    /// <summary>The drawing target this window will use; <c>null</c> when the choice was not offered.</summary>
    public bool? DrawOnSheetChoice => _drawOn is null ? null : (_drawSheet!.IsChecked == true);

    /// <summary>
    /// Moves the selected workbook one step and keeps it selected, disabling the buttons that have
    /// nowhere left to go.
    /// </summary>
    private void Move(int delta)
    {
        // Moves past either end are ignored. The moved entry is reselected so the user can keep
        // pressing the same button.
        if (_list.SelectedItem is not Entry entry) return;
        var index = _entries.IndexOf(entry);
        var target = index + delta;
        if (target < 0 || target >= _entries.Count) return;

        _entries.Move(index, target);
        _list.SelectedItem = entry;
        UpdateListButtons();
    }

    private void Refresh()
    {
        // Ready means the snapshot was read and skipped means a read error; the rest are still
        // reading. For example, five entries with three read and one failed show "3 ready, 1
        // skipped, 1 reading."
        var ready = _entries.Count(x => x.Snapshot is not null);
        var included = _entries.Count(x => x.Snapshot is not null && x.Include);
        UpdateListButtons();
        // Column fitting is queued at background priority so it runs after the list has laid out
        // any new or changed rows.
        Dispatcher.BeginInvoke(new Action(FitColumns), System.Windows.Threading.DispatcherPriority.Background);
        // Only ticked entries that are ready count toward enabling Ok. A ticked entry still being
        // read does not, and it is reported among the skipped on confirm.
        _ok.IsEnabled = included > 0;
        _ok.Content = ToSheetNext() ? "Next: check on the sheet" : included switch
        {
            1 => "Link 1 schedule",
            0 => "Link",
            _ => $"Link {included} schedules",
        };
        var skipped = _entries.Count(x => x.Error is not null);
        SetStatus(
            _entries.Count == 0 ? "" : $"{ready} ready, {skipped} skipped, {_entries.Count - ready - skipped} reading.",
            skipped > 0 ? Theme.Warning : null);
        Steps?.SetCurrent(_entries.Count > 0 ? 1 : 0);
    }

    private LinkOptions Options(string sheet)
    {
        var o = _settings.NewLinkOptions();
        o.SheetName = sheet;
        // A line weight that is not an int falls back to 1. The column width accepts a trailing
        // "%", is clamped to 50–300, and falls back to 100: "250%" gives 250, "400" gives 300,
        // "abc" gives 100.
        o.LineWeight = _lineWeight.SelectedItem is int n ? n : 1;
        o.ColumnWidthPercent = int.TryParse(_columnWidth.Text.Trim().TrimEnd('%'), out var percent) ? Math.Max(50, Math.Min(300, percent)) : 100;
        return o;
    }

    private void Confirm()
    {
        // An unreadable gap, or one outside 0 to 12 inches, shows a prompt and leaves the window
        // open with nothing saved.
        if (!Inches.TryParse(_gap.Text, out var gap) || gap < 0 || gap > 12)
        {
            Ask(PopupTexts.GapNotUnderstood());
            return;
        }

        // Every request uses the same control values and differs only by sheet. Placing on the
        // sheet is requested only when not drawing on the sheet, and drawing on the sheet is the
        // last flag.
        var requests = _entries
            .Where(x => x.Snapshot is not null && x.Include)
            .Select(x => new LinkRequest(x.Path, Options(x.Sheet!),
                Target != DrawTarget.Sheet && _place.IsEnabled && _place.IsChecked == true, Target == DrawTarget.Sheet))
            .ToList();
        if (requests.Count == 0) return;

        // The summary lists entries with no snapshot that were either ticked, and so still
        // reading, or failed.
        Skipped = _entries
            .Where(x => x.Snapshot is null && (x.Include || x.Error is not null))
            .Select(x => $"{x.FileName}: {x.Error ?? "still reading"}")
            .ToList();

        // Since all requests share the same line weight and width, the first request's options
        // stand for all of them when saving.
        var first = requests[0].Options;
        _settings.LineWeight = first.LineWeight;
        _settings.ColumnWidthPercent = first.ColumnWidthPercent;
        _settings.StackGapInches = gap;
        var insertView = Target == DrawTarget.Sheet;
        // The place-on-sheet preference is saved only when the box was usable and the target was
        // not the sheet, where placing is implied.
        if (_place.IsEnabled && !insertView) _settings.PlaceOnSheet = _place.IsChecked == true;
        // Remembered only when the choice was offered.
        var drawOnPreference = _drawOn?.ToRemember(insertView);
        if (drawOnPreference is { } remember) _settings.DrawOnSheet = remember;
        _settings.Save();

        Steps?.SetCurrent(2);
        Request = new LinkMultipleRequest(
            requests,
            gap,
            placeOnSheet: !insertView && _place.IsEnabled && _place.IsChecked == true,
            insertView);
        DialogResult = true;
    }

    // ---------- views ----------

    private static DataTemplate TextTemplate(string property, bool wrap = false)
    {
        // Both the text and the tooltip bind to the same property, so a trimmed or wrapped cell
        // still shows its full text on hover.
        var text = new FrameworkElementFactory(typeof(TextBlock));
        text.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding(property));
        text.SetBinding(ToolTipProperty, new System.Windows.Data.Binding(property));
        if (wrap) text.SetValue(TextBlock.TextWrappingProperty, TextWrapping.Wrap);
        else text.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
        return new DataTemplate { VisualTree = text };
    }

    private static DataTemplate IncludeTemplate()
    {
        var box = new FrameworkElementFactory(typeof(CheckBox));
        // The two-way binding updates on each property change, so a tick writes `Include` at once,
        // and `IncludeChanged` then refreshes the counts and the Ok button.
        box.SetBinding(ToggleButton.IsCheckedProperty, new System.Windows.Data.Binding(nameof(Entry.Include))
        {
            Mode = System.Windows.Data.BindingMode.TwoWay,
            UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged,
        });
        box.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
        return new DataTemplate { VisualTree = box };
    }

    /// <summary>
    /// One row of the list. `Sheet`, `Status` and `Include` raise `PropertyChanged` for the bound
    /// cells; `Snapshot`, `Sheets` and `Error` are read only by code and raise nothing.
    /// </summary>
    private sealed class Entry(string path) : System.ComponentModel.INotifyPropertyChanged
    {
        private string? _sheet;
        private string _status = "";
        private bool _include = true;

        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

        // The checkbox's binding writes here on every tick, so this must report the change or the
        // status line and the Link button keep the count that was true when the list first loaded.
        public event Action? IncludeChanged;

        public bool Include
        {
            get => _include;
            set
            {
                // Setting the same value raises no events, so the "All" and "None" loops refresh
                // only for rows that actually change.
                if (_include == value) return;
                _include = value;
                PropertyChanged?.Invoke(this, new(nameof(Include)));
                IncludeChanged?.Invoke();
            }
        }

        public string Path { get; } = path;
        public string FileName { get; } = System.IO.Path.GetFileName(path);
        public SourceSnapshot? Snapshot { get; set; }
        public IReadOnlyList<string>? Sheets { get; set; }
        public string? Error { get; set; }

        public string? Sheet
        {
            get => _sheet;
            set { _sheet = value; PropertyChanged?.Invoke(this, new(nameof(Sheet))); }
        }

        public string Status
        {
            get => _status;
            set { _status = value; PropertyChanged?.Invoke(this, new(nameof(Status))); }
        }
    }
}
