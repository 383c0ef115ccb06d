/*
 * Shows a preview of tables packed onto one or more sheets and lets the user reorder, include,
 * exclude and move them before the window closes with a choice. The window edits a shared
 * ArrangePreview: list rows, number fields, corner buttons, sheet tabs and the nested SheetCanvas
 * each change it, then call Refresh, which rebuilds the list and tabs from the preview's current
 * Layout and redraws the canvas. Drags between the list, the canvas and the tabs carry a table id
 * under RowFormat, and RowId accepts only ids still in the preview's order. The canvas maps sheet
 * inches to pixels with an offset and scale computed in OnRender, so its hit tests and drops use
 * the mapping from the last paint. Files dropped on the window end it with the LinkFiles choice.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using ScheduleLink.Core.Layout;
using ScheduleLink.Ui.Hosting;
using ScheduleLink.Ui.Links;

namespace ScheduleLink.Ui.Windows;

/// <summary>Puts the selected tables on paper in one click and lets the list be changed and the arrangement
/// adjusted before continuing.</summary>
public sealed class ArrangePreviewWindow : ScheduleLinkWindow
{
    /// <summary>
    /// Shared with SheetCanvas through the Preview property; every change made in the window or on
    /// the canvas goes through this object.
    /// </summary>
    private readonly ArrangePreview _preview;
    /// <summary>
    /// Turns a page index into the text shown on its sheet tab and in the sheet chip of a list row.
    /// </summary>
    private readonly Func<int, string> _pageName;
    private readonly ListBox _list;
    private readonly TextBox _gap, _border;
    private readonly RadioButton _topLeft, _topRight;
    private readonly TextBlock _gapProblem, _borderProblem;
    private readonly StackPanel _tabs;
    private readonly SheetCanvas _canvas;
    private readonly Button _ok;
    /// <summary>
    /// Index of the sheet shown on the canvas and checked among the tabs; Refresh puts it back to 0
    /// when the layout no longer has that many pages.
    /// </summary>
    private int _page;
    /// <summary>
    /// True while Refresh rebuilds the controls, so the change handlers for the number fields and
    /// corner buttons do not write back to the preview or call Refresh again.
    /// </summary>
    private bool _filling;
    private readonly bool _linkMode;
    /// <summary>
    /// Data format name that marks a drag as a table row; the list, the canvas and the tabs accept
    /// a drop only when the data holds a string under this name.
    /// </summary>
    internal const string RowFormat = "ScheduleLink.ArrangeTableId";
    /// <summary>What the window was finished with.</summary>
    public ArrangePreviewChoice Choice { get; private set; } = ArrangePreviewChoice.Cancel;
    /// <summary>The Excel workbooks dropped on it, after it has closed.</summary>
    public IReadOnlyList<string> DroppedFiles { get; private set; } = new List<string>();

    /// <summary>
    /// The handlers are attached only after each control has its starting value, because Refresh
    /// needs _ok and _canvas, which are created further down.
    /// </summary>
    public ArrangePreviewWindow(IntPtr owner, ArrangePreview preview, LayoutRect? outline, Func<int, string> pageName, bool linkMode)
    {
        _preview = preview ?? throw new ArgumentNullException(nameof(preview));
        _pageName = pageName ?? throw new ArgumentNullException(nameof(pageName));
        _linkMode = linkMode;
        Title = linkMode ? "Schedule Link: Check the new schedules on the sheet" : "Schedule Link: Check the arrangement";
        SizeToContent = SizeToContent.Manual;
        // Caps the width at 1120 pixels but keeps it 40 pixels narrower than the work area on
        // smaller screens.
        Width = Math.Min(1120, SystemParameters.WorkArea.Width - 40);
        Height = WindowLayout.DefaultHeight(SystemParameters.WorkArea.Height, 560, 820);
        NativeWindows.SetOwner(this, owner);
        NativeWindows.CentreOnOwner(this, owner);

        Steps = new StepList(ArrangeWindow.StepNames);
        // Choosing the tables and the area is behind; this window is the check.
        Steps.SetCurrent(2);

        // The tables, in the order they are packed; rows are dragged to reorder them.
        _list = new ListBox
        {
            AllowDrop = true,
            Background = Brushes.Transparent,
            BorderBrush = Theme.Divider,
            HorizontalContentAlignment = HorizontalAlignment.Stretch
        };
        // With no horizontal scrolling, each row is held to the list's width, so the wrapping
        // TextBlock in a row wraps long names instead of widening the list.
        ScrollViewer.SetHorizontalScrollBarVisibility(_list, ScrollBarVisibility.Disabled);
        // Only a table row's own data shows the Move effect; file drops are handled by the
        // window-level preview handlers instead.
        _list.DragOver += (s, e) =>
        {
            e.Effects = RowId(e.Data) is not null ? DragDropEffects.Move : DragDropEffects.None;
            e.Handled = true;
        };
        _list.Drop += OnListDrop;

        // Both fields start from the preview's current values, formatted in inches.
        _gap = Field(Inches.Format(preview.Gap));
        _border = Field(Inches.Format(preview.BorderOffset));
        _gapProblem = new TextBlock { Foreground = Theme.Bad, TextWrapping = TextWrapping.Wrap, Visibility = Visibility.Collapsed };
        _borderProblem = new TextBlock { Foreground = Theme.Bad, TextWrapping = TextWrapping.Wrap, Visibility = Visibility.Collapsed };
        _topLeft = RadioChoice("topLeft", "Top-left", 0, "");
        _topRight = RadioChoice("topRight", "Top-right", 1, "");
        _topLeft.IsChecked = preview.Corner == PackCorner.TopLeft;
        _topRight.IsChecked = preview.Corner == PackCorner.TopRight;
        // Subscribed after the texts and checks are set, so the starting values do not trigger
        // GapChanged, BorderChanged or the corner handlers.
        _gap.TextChanged += OnGapTextChanged;
        _border.TextChanged += OnBorderTextChanged;
        _topLeft.Checked += OnTopLeftChecked;
        _topRight.Checked += OnTopRightChecked;

        var numbers = new Grid { Margin = new Thickness(0, S.Gap, 0, 0) };
        numbers.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(110) });
        numbers.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(64) });
        numbers.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        AddNumber(numbers, 0, "Between tables", "Use at least half an inch for bid documents.", _gap, _gapProblem);
        AddNumber(numbers, 1, "From the border", "Use 1/4\" against an unmarked edge, or your catalogue's clear zone.", _border, _borderProblem);
        var reset = Theme.SmallButton("Put back where they were packed");
        reset.ToolTip = "Undo every move made by hand in this window.";
        reset.Click += OnResetClick;
        var options = new StackPanel();
        options.Children.Add(numbers);
        options.Children.Add(FieldLabel("Start from the corner", ""));
        options.Children.Add(Vertical(_topLeft, _topRight));
        options.Children.Add(reset);
        // The options are docked to the bottom before the list is added, so the list, as the last
        // child, fills the space that remains.
        DockPanel.SetDock(options, Dock.Bottom);
        var side = new DockPanel();
        side.Children.Add(options);
        side.Children.Add(_list);

        // The sheet, with a tab a sheet when the tables run onto more than one.
        _tabs = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, S.Small) };
        DockPanel.SetDock(_tabs, Dock.Top);
        // The canvas reads the preview back through this window and draws the outline, when one is
        // given, as the sheet.
        _canvas = new SheetCanvas(this, outline);
        var sheet = new DockPanel();
        sheet.Children.Add(_tabs);
        sheet.Children.Add(new Border { Background = Theme.PreviewSurround, BorderBrush = Theme.Divider, BorderThickness = new Thickness(1), Child = _canvas });

        var columns = new Grid();
        columns.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(330) });
        columns.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(S.Gap) });
        columns.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        columns.Children.Add(side);
        Grid.SetColumn(sheet, 2);
        columns.Children.Add(sheet);

        var page = new DockPanel();
        DockPanel.SetDock(Steps, Dock.Top);
        page.Children.Add(Steps);
        page.Children.Add(columns);
        BodyInner = page;

        var back = Theme.Button("Back");
        back.ToolTip = linkMode ? "Back to the workbooks, to add or change them." : "Back to the tables and the area.";
        back.Click += OnBackClick;
        ActionPanel.Children.Add(back);
        // The main button is kept in _ok so Refresh can disable it and Finish can refuse Arrange
        // while it is disabled.
        ActionPanel.Children.Add(_ok = Primary(linkMode ? "Link" : "Arrange", OnArrangeClick));
        ActionPanel.Children.Add(CancelButton(OnCancelClick));

        // Refresh runs once here so the list, tabs, button state and status are filled before the
        // window is shown.
        AcceptExcelDrops(OnFilesDropped);
        Refresh();
    }

    /// <summary>
    /// Each number takes two grid rows: the label, box and unit on row*2, and the problem text
    /// across all three columns on row*2+1, so row 1 uses grid rows 2 and 3.
    /// </summary>
    private void AddNumber(Grid grid, int row, string label, string tip, TextBox box, TextBlock problem)
    {
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var name = FieldLabel(label, tip);
        Grid.SetRow(name, row * 2);
        grid.Children.Add(name);
        Grid.SetRow(box, row * 2);
        Grid.SetColumn(box, 1);
        grid.Children.Add(box);
        var unit = Secondary("inches");
        Grid.SetRow(unit, row * 2);
        Grid.SetColumn(unit, 2);
        grid.Children.Add(unit);
        Grid.SetRow(problem, row * 2 + 1);
        Grid.SetColumnSpan(problem, 3);
        grid.Children.Add(problem);
    }

    /// <summary>
    /// Uses the tunnelling preview events, so a file drop is seen on the window before the list or
    /// canvas handlers; drags without FileDrop data are not marked handled and reach those handlers
    /// as usual.
    /// </summary>
    private void AcceptExcelDrops(Action<IReadOnlyList<string>> dropped)
    {
        AllowDrop = true;
        // Marking the drag as Copy here lets a file be dropped anywhere in the window, including
        // over controls that do not accept drops themselves.
        PreviewDragOver += (s, e) =>
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                e.Effects = DragDropEffects.Copy;
                e.Handled = true;
            }
        };
        // A refused drop is still marked handled, so the list or canvas never sees the files, and
        // the window stays open with a warning.
        PreviewDrop += (s, e) =>
        {
            if (!e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                return;
            }
            e.Handled = true;
            var files = e.Data.GetData(DataFormats.FileDrop) as string[];
            // In link mode every file drop is refused with a pointer to Back; otherwise
            // ArrangeDrop decides, and a null refusal means the drop is taken.
            var refusal = _linkMode ? "Click Back to add more workbooks." : ArrangeDrop.Refusal(files);
            if (refusal != null)
            {
                SetStatus(refusal, Theme.Warning);
                return;
            }
            var excel = ArrangeDrop.ExcelFiles(files);
            DroppedFiles = excel;
            dropped(excel);
        };
    }
    /// <summary>What the window arranges, so a guard drill can drag through the same object the window drags.</summary>
    internal ArrangePreview Preview => _preview;
    /// <summary>
    /// The canvas reads this to decide which page's placements, and whether the existing elements,
    /// it draws and snaps to.
    /// </summary>
    internal int Page => _page;

    /// <summary>Redraws and puts on any notice after a change.</summary>
    internal void Refresh(string? notice = null)
    {
        // Everything rebuilt below happens with _filling set, so handlers raised while the
        // controls are refilled return at once.
        _filling = true;
        var layout = _preview.Layout;
        // A layout can lose pages after a table is taken off or moved, so an index past the end
        // falls back to the first sheet.
        if (_page >= layout.Pages.Count)
        {
            _page = 0;
        }
        FillList(layout);
        FillTabs(layout);
        _canvas.InvalidateVisual();
        // A problem already named where a number belongs is described once, not twice.
        bool bad = !layout.CanArrange;
        // Arrange stays disabled while either number field shows a problem, even if the preview,
        // still holding the last valid value, could arrange.
        _ok.IsEnabled = layout.CanArrange && _gapProblem.Visibility != Visibility.Visible && _borderProblem.Visibility != Visibility.Visible;
        if (notice is not null)
        {
            SetStatus(notice, Theme.Warning);
        }
        else
        {
            SetStatus(layout.Summary, bad ? Theme.Bad : null);
        }
        _filling = false;
    }

    /// <summary>
    /// Hides the base Finish. Only Arrange sets DialogResult to true; Back and Cancel both close
    /// with false, so the caller tells them apart through Choice.
    /// </summary>
    private new void Finish(ArrangePreviewChoice choice)
    {
        // Guards Arrange against being reached while the button is disabled, so an unusable layout
        // or a bad number never ends the dialog with Arrange.
        if (choice == ArrangePreviewChoice.Arrange && !_ok.IsEnabled)
        {
            return;
        }
        Choice = choice;
        // Setting DialogResult closes a window shown with ShowDialog.
        DialogResult = choice == ArrangePreviewChoice.Arrange;
    }

    /// <summary>
    /// Runs on each keystroke; an invalid entry leaves the preview's gap as it was and only shows
    /// the problem, which Refresh then uses to disable Arrange.
    /// </summary>
    private void GapChanged()
    {
        if (_filling)
        {
            return;
        }
        // Accepts values from 0 to 12 inches inclusive; a text that parses to 13 is treated like
        // one that does not parse.
        if (Inches.TryParse(_gap.Text, out double gap) && gap is >= 0 and <= 12)
        {
            _gapProblem.Visibility = Visibility.Collapsed;
            _preview.Gap = gap;
        }
        else
        {
            _gapProblem.Text = "Enter a gap such as 1/2\" or 0.25.";
            _gapProblem.Visibility = Visibility.Visible;
        }
        Refresh();
    }

    /// <summary>
    /// Same rule as GapChanged, for the border offset: 0 to 12 inches, and an invalid entry keeps
    /// the last good value in the preview.
    /// </summary>
    private void BorderChanged()
    {
        if (_filling)
        {
            return;
        }
        if (Inches.TryParse(_border.Text, out double border) && border is >= 0 and <= 12)
        {
            _borderProblem.Visibility = Visibility.Collapsed;
            _preview.BorderOffset = border;
        }
        else
        {
            _borderProblem.Text = "Enter a border offset such as 1/4\" or 0.25.";
            _borderProblem.Visibility = Visibility.Visible;
        }
        Refresh();
    }

    /// <summary>
    /// Rebuilds every row from scratch: first the included tables numbered in packing order, then a
    /// heading and the excluded ones, all in the preview's order.
    /// </summary>
    private void FillList(ArrangeLayout layout)
    {
        // Looks up each table's placement by id; ToDictionary throws if the layout lists the same
        // id twice, so ids in layout.All are expected to be unique.
        var placed = layout.All.ToDictionary(p => p.Id, StringComparer.Ordinal);
        _list.Items.Clear();
        // Only included tables are numbered, starting at 1; with order A, B, C and B excluded, A
        // is 1, C is 2 and B comes under the heading with number 0.
        int number = 0;
        var onSheets = _preview.Order.Where(id => _preview.IsIncluded(id)).ToList();
        var left = _preview.Order.Where(id => !_preview.IsIncluded(id)).ToList();
        foreach (var id in onSheets)
        {
            _list.Items.Add(Row(id, ++number, placed, layout));
        }
        // The heading is not hit-testable or focusable, and carries no string Tag, so a drop over
        // it moves the table to the end and it cannot be dragged.
        if (left.Count > 0)
        {
            _list.Items.Add(new TextBlock
            {
                Text = "Not on a sheet",
                FontWeight = FontWeights.SemiBold,
                Foreground = Theme.Muted,
                Margin = new Thickness(0, 8, 0, 2),
                IsHitTestVisible = false,
                Focusable = false
            });
            foreach (var id in left)
            {
                _list.Items.Add(Row(id, 0, placed, layout));
            }
        }
    }

    /// <summary>
    /// The row's Tag holds the table id, which OnListDrop walks up the tree to find; the number
    /// doubles as the included flag.
    /// </summary>
    private DockPanel Row(string id, int number, Dictionary<string, ArrangePlacement> placed, ArrangeLayout layout)
    {
        var table = _preview.Table(id);
        // FillList passes 0 for tables not on a sheet, so any positive number means the table is
        // in the arrangement.
        bool included = number > 0;
        var row = new DockPanel
        {
            Margin = new Thickness(0),
            Tag = id,
            Background = Brushes.Transparent,
            ToolTip = table.Name,
            Cursor = Cursors.SizeAll
        };
        // A button click is not a drag. The handle travels at once; the row only when the pointer has really moved.
        Point? pressed = null;
        // A press that starts inside a button records no point, so clicking Take off or Place
        // never turns into a drag of the row.
        row.PreviewMouseLeftButtonDown += (s, e) => pressed = InsideButton(e.OriginalSource as DependencyObject) ? null : e.GetPosition(row);
        row.PreviewMouseMove += (s, e) =>
        {
            if (pressed is null || e.LeftButton != MouseButtonState.Pressed)
            {
                return;
            }
            var p = e.GetPosition(row);
            // The pointer must move at least the system's minimum drag distance on one axis before
            // a drag starts; smaller moves are left as clicks.
            if (Math.Abs(p.X - pressed.Value.X) < SystemParameters.MinimumHorizontalDragDistance
                && Math.Abs(p.Y - pressed.Value.Y) < SystemParameters.MinimumVerticalDragDistance)
            {
                return;
            }
            pressed = null;
            // Clearing the point first means the same press cannot start a second drag when the
            // mouse keeps moving after the drop.
            DragDrop.DoDragDrop(row, new DataObject(RowFormat, id), DragDropEffects.Move);
        };
        row.PreviewMouseLeftButtonUp += (s, e) => pressed = null;
        var handle = new TextBlock
        {
            Text = "\uE759",
            FontFamily = new FontFamily("Segoe MDL2 Assets"),
            Foreground = Theme.Muted,
            Cursor = Cursors.SizeAll,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 8, 0),
            ToolTip = "Drag to change the order, or onto the sheet or a sheet tab"
        };
        // The handle starts the drag on the press itself, with no distance threshold, and carries
        // the same data as a row drag.
        handle.MouseLeftButtonDown += (s, e) => DragDrop.DoDragDrop(row, new DataObject(RowFormat, id), DragDropEffects.Move);
        DockPanel.SetDock(handle, Dock.Left);
        bool canTakeOff = _preview.CanTakeOff(id);
        var action = Theme.SmallButton(included ? "Take off" : "Place");
        action.Margin = new Thickness(8, 0, 0, 0);
        action.VerticalAlignment = VerticalAlignment.Center;
        // The button is always shown. What differs is whether this one does anything.
        action.IsEnabled = !included || canTakeOff;
        // A disabled Take off still shows its tooltip, which then holds the preview's reason it
        // cannot be taken off.
        ToolTipService.SetShowOnDisabled(action, true);
        action.ToolTip = included
            ? canTakeOff ? ArrangeTexts.TakeOffTip(table.OnSheetNow) : _preview.TakeOffReason(id)
            : "Put it back in the arrangement. You can also drag it onto the sheet or a sheet tab.";
        AutomationProperties.SetName(action, (included ? "Take off " : "Place ") + table.Name);
        action.Click += (s, e) =>
        {
            if (included)
            {
                Refresh(_preview.TakeOff(id));
            }
            else
            {
                _preview.SetIncluded(id, true);
                Refresh();
            }
        };
        DockPanel.SetDock(action, Dock.Right);
        string detail;
        // The second line is chosen in order: excluded tables get an off-sheet line, included but
        // unplaced ones say why with the shortfall, and placed ones show their problem or their
        // size.
        if (!included)
        {
            detail = ArrangeTexts.OffSheetLine(table.OnSheetNow);
        }
        else if (!placed.TryGetValue(id, out var p))
        {
            // An included table with no placement is either in TooLarge, meaning larger than the
            // area, or simply did not fit in what remained.
            detail = (layout.TooLarge.Contains(id) ? "larger than the area: " : "does not fit: ") + _preview.Shortfall(id);
        }
        else
        {
            // A placement with zero width gets the size alone; otherwise the sheet chip is put
            // before the size, and PageOf leaves it empty on a single sheet.
            detail = p.Problem ?? (p.Bounds.Width > 0 ? PageOf(layout, id) + Size(table) : Size(table));
        }
        var text = new TextBlock { TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
        text.Inlines.Add(new Run((included ? number.ToString(CultureInfo.InvariantCulture) + ". " : string.Empty) + table.Name)
        {
            FontWeight = FontWeights.SemiBold
        });
        text.Inlines.Add(new LineBreak());
        // The detail is drawn in the bad colour only for a placed table with a problem; unplaced
        // tables keep the muted colour.
        text.Inlines.Add(new Run(detail) { Foreground = placed.TryGetValue(id, out var pp) && pp.Problem != null ? Theme.Bad : Theme.Muted });
        row.Children.Add(handle);
        row.Children.Add(action);
        row.Children.Add(text);
        return row;
    }

    /// <summary>
    /// On a single sheet the chip would say nothing, so only layouts with two or more pages name
    /// the sheet.
    /// </summary>
    private string PageOf(ArrangeLayout layout, string id)
    {
        if (layout.Pages.Count < 2)
        {
            return string.Empty;
        }
        // Finds the page whose placements hold the id; First throws if no page does, so this is
        // only called for an id that is placed.
        int page = layout.Pages.First(pg => pg.Placements.Any(x => x.Id == id)).Index;
        return ArrangeTexts.SheetChip(_pageName(page)) + ": ";
    }

    /// <summary>
    /// Reorders within the list only; dropping a row onto the sheet or a tab is handled by the
    /// canvas and the tabs.
    /// </summary>
    private void OnListDrop(object sender, DragEventArgs e)
    {
        var id = RowId(e.Data);
        if (id is null)
        {
            return;
        }
        // Dropped on a row: take its place. Dropped on the space below, after the last.
        var target = e.OriginalSource as DependencyObject;
        // Climbs from the element under the pointer to the row panel marked by its string Tag.
        // Text runs are not visuals, and VisualTreeHelper.GetParent throws for them, so
        // non-visuals go through the logical tree.
        while (target is not null && !(target is DockPanel d && d.Tag is string))
        {
            target = target is Visual || target is System.Windows.Media.Media3D.Visual3D ? System.Windows.Media.VisualTreeHelper.GetParent(target) : LogicalTreeHelper.GetParent(target);
        }
        // Dropping on a row passes that row's current index in the order; with order A, B, C,
        // dropping A on C passes 2. Dropping below the rows passes the last index.
        int index = target is DockPanel panel && panel.Tag is string dropped
            ? _preview.Order.ToList().IndexOf(dropped)
            : _preview.Order.Count - 1;
        _preview.MoveInOrder(id, index);
        Refresh();
    }

    /// <summary>What was picked up, or null when it is no longer ours.</summary>
    internal string? RowId(IDataObject? data) => data is not null && data.GetDataPresent(RowFormat) && data.GetData(RowFormat) is string id && _preview.Order.Contains(id) ? id : null;

    /// <summary>Puts it on the sheet where it was let go, on the sheet being shown, which then becomes this one.</summary>
    internal void DropOnSheet(string id, LayoutRect at)
    {
        // The existing comment's rule applies only to sheets after the first; page 0 takes any
        // table.
        var table = _preview.Table(id);
        // A page of table pictures says only that the table belongs on the page behind it, so another page refuses it rather than moving it anyway.
        if (_page > 0 && table.StaysOnSheet)
        {
            Refresh(_preview.TakeOffReason(id));
            return;
        }
        _preview.MoveTo(id, at.X, at.Y, _page);
        Refresh();
    }

    /// <summary>Takes tables off the sheets into the list.</summary>
    internal void TakeOff(IEnumerable<string> ids, Rect? from = null, UIElement? fromElement = null)
    {
        // Only the first non-null message is kept, so one refusal is reported even if several
        // tables were refused.
        string? notice = null;
        // The ids are copied to a list because they are read twice: once to take them off and
        // again for the animation.
        var asked = ids.ToList();
        foreach (var id in asked)
        {
            var result = _preview.TakeOff(id);
            notice ??= result;
        }
        Refresh(notice);
        // The animation plays only when every table came off and the caller said where they were
        // drawn, so a refused take-off never looks as if it worked.
        if (notice is null && from is not null && fromElement is not null)
        {
            TakeOffAnimation.Play(this, asked, from.Value, fromElement, _list);
        }
    }

    /// <summary>
    /// Stops at the ListBoxItem so the search stays within one row and a button elsewhere in the
    /// window is never reached.
    /// </summary>
    private static bool InsideButton(DependencyObject? d)
    {
        while (d is not null && d is not ListBoxItem)
        {
            if (d is ButtonBase)
            {
                return true;
            }
            d = d is Visual || d is System.Windows.Media.Media3D.Visual3D ? System.Windows.Media.VisualTreeHelper.GetParent(d) : LogicalTreeHelper.GetParent(d);
        }
        return false;
    }

    /// <summary>Puts tables on another sheet, keeping where each of them is.</summary>
    internal void MoveToSheet(IEnumerable<string> ids, int page)
    {
        // As with TakeOff, the first refusal message is the one shown.
        string? notice = null;
        foreach (var id in ids.ToList())
        {
            var result = _preview.MoveToSheet(id, page);
            notice ??= result;
        }
        // The target sheet becomes the one shown, and the selection is cleared because its ids
        // belonged to the sheet that was left.
        _page = page;
        _canvas.ClearSelection();
        Refresh(notice);
    }

    /// <summary>Whether the pointer is over the list of tables, so a drag from the sheet can end there.</summary>
    internal bool IsOverList(MouseEventArgs e) => Within(_list, e);

    /// <summary>The sheet tab the pointer is over, when there is more than one to choose between.</summary>
    internal int? TabUnder(MouseEventArgs e)
    {
        // With a single sheet the tabs are collapsed, so nothing counts as a tab under the
        // pointer.
        if (_tabs.Visibility != Visibility.Visible)
        {
            return null;
        }
        for (int i = 0; i < _tabs.Children.Count; i++)
        {
            if (_tabs.Children[i] is FrameworkElement tab && Within(tab, e))
            {
                return i;
            }
        }
        return null;
    }

    /// <summary>Marks where a drag will put things down.</summary>
    internal void ShowDropTarget(bool list, int? tab)
    {
        // A null tab matches no index, so calling this with false and null clears every highlight.
        _list.Background = list ? Theme.Tint : Brushes.Transparent;
        for (int i = 0; i < _tabs.Children.Count; i++)
        {
            if (_tabs.Children[i] is Control chip)
            {
                chip.BorderBrush = tab == i ? Theme.Accent : null;
            }
        }
    }

    /// <summary>
    /// Tests the pointer in the element's own coordinates, counting both edges as inside.
    /// </summary>
    private static bool Within(FrameworkElement element, MouseEventArgs e)
    {
        var p = e.GetPosition(element);
        return p.X >= 0 && p.Y >= 0 && p.X <= element.ActualWidth && p.Y <= element.ActualHeight;
    }

    /// <summary>
    /// Tabs are rebuilt on every Refresh, so each IsChecked state comes from _page instead of from
    /// the toggle's own click.
    /// </summary>
    private void FillTabs(ArrangeLayout layout)
    {
        _tabs.Children.Clear();
        _tabs.Visibility = layout.Pages.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
        // A tab accepts a drop, so a list row can be carried to the sheet it should be next on without first going there.
        foreach (var pg in layout.Pages)
        {
            // Copied into a local so each click and drop handler keeps its own page index instead
            // of the loop variable.
            int page = pg.Index;
            var b = new System.Windows.Controls.Primitives.ToggleButton
            {
                Content = _pageName(page),
                IsChecked = page == _page,
                Padding = new Thickness(12, 4, 12, 4),
                Margin = new Thickness(0, 0, 4, 0)
            };
            b.Click += (s, e) =>
            {
                _page = page;
                _canvas.ClearSelection();
                Refresh();
            };
            b.AllowDrop = true;
            b.Drop += (s, e) =>
            {
                var id = RowId(e.Data);
                if (id is not null)
                {
                    MoveToSheet(new[] { id }, page);
                }
                e.Handled = true;
            };
            _tabs.Children.Add(b);
        }
    }

    /// <summary>
    /// Invariant culture with up to two decimals, so 2.5 by 11 shows as 2.5" x 11" on any system.
    /// </summary>
    internal static string Size(ArrangeTable t) =>
        string.Format(CultureInfo.InvariantCulture, "{0:0.##}\" x {1:0.##}\"", t.Width, t.Height);

    /// <summary>
    /// Refresh picks up positions the preview has put back, and the list and canvas redraw from
    /// them.
    /// </summary>
    private void OnResetClick(object s, RoutedEventArgs e)
    {
        _preview.ResetPositions();
        Refresh();
    }

    private void OnBackClick(object s, RoutedEventArgs e)
    {
        Finish(ArrangePreviewChoice.Back);
    }

    private void OnCancelClick(object s, RoutedEventArgs e)
    {
        Finish(ArrangePreviewChoice.Cancel);
    }

    private void OnArrangeClick(object s, RoutedEventArgs e)
    {
        Finish(ArrangePreviewChoice.Arrange);
    }

    private void OnGapTextChanged(object s, TextChangedEventArgs e)
    {
        GapChanged();
    }

    private void OnBorderTextChanged(object s, TextChangedEventArgs e)
    {
        BorderChanged();
    }

    private void OnTopLeftChecked(object s, RoutedEventArgs e)
    {
        if (!_filling)
        {
            _preview.Corner = PackCorner.TopLeft;
            Refresh();
        }
    }

    private void OnTopRightChecked(object s, RoutedEventArgs e)
    {
        if (!_filling)
        {
            _preview.Corner = PackCorner.TopRight;
            Refresh();
        }
    }

    /// <summary>
    /// DroppedFiles has already been set by the drop handler; closing with false and the LinkFiles
    /// choice hands the files to the caller.
    /// </summary>
    private void OnFilesDropped(IReadOnlyList<string> files)
    {
        Choice = ArrangePreviewChoice.LinkFiles;
        DialogResult = false;
    }

    /// <summary>The sheet under the pointer: the area, the outline, the existing elements and the tables on it.</summary>
    private sealed class SheetCanvas : FrameworkElement
    {
        /// <summary>
        /// Window whose preview and current page the canvas reads, and through which every change
        /// from a drop or drag is made.
        /// </summary>
        private readonly ArrangePreviewWindow _owner;
        private readonly LayoutRect? _outline;
        private List<string>? _dragIds;
        private LayoutRect _dragFrom;
        private Vector _dragOffset;
        private Point _dragStart;
        private SnapResult? _snap;
        private bool _free;
        private readonly HashSet<string> _selected = new(StringComparer.Ordinal);
        private HashSet<string> _selectedBefore = new(StringComparer.Ordinal);
        private Point? _marqueeFrom;
        private Point _marqueeTo;
        /// <summary>
        /// Map sheet inches to canvas pixels as pixel = offset + inches * scale; OnRender sets them
        /// on each paint, so mouse handling between paints uses the last drawing.
        /// </summary>
        private double _ox, _oy, _scale = 1;
        /// <summary>
        /// The rounding step for a released drag: positions are rounded to the nearest 1/16 inch.
        /// </summary>
        private const double Edge = 16;
        /// <summary>
        /// The snap distance in pixels, turned into inches at the current scale, so snapping feels
        /// the same at any zoom.
        /// </summary>
        private const double SnapPixels = 9;

        /// <summary>
        /// Clipping keeps tables dragged past the edge from drawing over the tab strip or the list.
        /// </summary>
        public SheetCanvas(ArrangePreviewWindow owner, LayoutRect? outline)
        {
            _owner = owner;
            _outline = outline;
            ClipToBounds = true;
            Focusable = false;
            Cursor = Cursors.Arrow;
            // A drop from the table list lands where it is let go.
            AllowDrop = true;
            // The same row data the list accepts; anything else is refused with no effect.
            DragOver += (s, e) => { e.Effects = _owner.RowId(e.Data) is not null ? DragDropEffects.Move : DragDropEffects.None; e.Handled = true; };
            // Centres the dropped table on the pointer: with ox 20, scale 50 and the pointer at x
            // 270 the centre is at 5 inches, so a 2 inch wide table starts at 4.
            Drop += (s, e) =>
            {
                var picked = _owner.RowId(e.Data);
                if (picked is null || _scale <= 0)
                {
                    return;
                }
                var t = _owner.Preview.Table(picked);
                var w = e.GetPosition(this);
                double x = (w.X - _ox) / _scale - t.Width / 2;
                double y = (w.Y - _oy) / _scale - t.Height / 2;
                // Alt places it freely, as it does during a drag on the sheet.
                var at = SnapDrag(new[] { picked }, new LayoutRect(x, y, t.Width, t.Height), (Keyboard.Modifiers & ModifierKeys.Alt) != 0);
                // The snapped box is used even when the snap found nothing, since SnapDrag then
                // returns the box as asked.
                _owner.DropOnSheet(picked, at.Box);
                e.Handled = true;
            };
        }

        /// <summary>
        /// Bounds of everything to fit in view: the allowed area, the outline if any, and on the
        /// first sheet the existing elements. The list always holds the area, so Min and Max never
        /// see an empty list.
        /// </summary>
        private LayoutRect World()
        {
            var area = _owner.Preview.Area.Allowed;
            var rects = new List<LayoutRect> { area };
            if (_outline is not null)
            {
                rects.Add(_outline.Value);
            }
            if (_owner.Page == 0)
            {
                rects.AddRange(_owner.Preview.Existing.Select(e => e.Bounds));
            }
            double left = rects.Min(r => r.X), top = rects.Min(r => r.Y);
            double right = rects.Max(r => r.Right), bottom = rects.Max(r => r.Bottom);
            return new LayoutRect(left, top, right - left, bottom - top);
        }

        /// <summary>A shape scaled onto the drawing, so the outline and the areas drawn on it keep its real corners.</summary>
        private StreamGeometry Outline(IReadOnlyList<ShapePoint> shape)
        {
            var g = new StreamGeometry();
            using (var c = g.Open())
            {
                // Needs at least one point; the figure is filled and closed, so the last point
                // joins back to the first.
                c.BeginFigure(new Point(_ox + shape[0].X * _scale, _oy + shape[0].Y * _scale), true, true);
                for (int i = 1; i < shape.Count; i++)
                {
                    c.LineTo(new Point(_ox + shape[i].X * _scale, _oy + shape[i].Y * _scale), true, false);
                }
            }
            g.Freeze();
            return g;
        }

        /// <summary>
        /// Turns sheet inches into canvas pixels with the mapping set by the last OnRender.
        /// </summary>
        private Rect ToScreen(LayoutRect r) => new(_ox + r.X * _scale, _oy + r.Y * _scale, r.Width * _scale, r.Height * _scale);

        /// <summary>
        /// Draws in layers: surround, sheet, area and offset, keep-outs, existing elements on the
        /// first sheet, tables, snap guides and the selection band.
        /// </summary>
        protected override void OnRender(DrawingContext dc)
        {
            dc.DrawRectangle(Theme.PreviewSurround, null, new Rect(0, 0, ActualWidth, ActualHeight));
            var world = World();
            if (world.Width <= 0 || world.Height <= 0)
            {
                return;
            }
            // Fits the world with 16 pixels on each side: on an 800 by 600 canvas a 36 by 24 inch
            // world gets min(768/36, 568/24), about 21.33 pixels an inch.
            _scale = Math.Min((ActualWidth - 32) / world.Width, (ActualHeight - 32) / world.Height);
            if (_scale <= 0)
            {
                return;
            }
            // Centres the world: in that example ox = (800 - 36 * 21.33) / 2 - world.X * scale,
            // which is 16 pixels minus the world's own X offset.
            _ox = (ActualWidth - world.Width * _scale) / 2 - world.X * _scale;
            _oy = (ActualHeight - world.Height * _scale) / 2 - world.Y * _scale;
            double dpi = System.Windows.Media.VisualTreeHelper.GetDpi(this).PixelsPerDip;

            // The paper is the outline when there is one, otherwise the whole world rectangle.
            var sheet = _outline is { } o ? ToScreen(o) : ToScreen(world);
            dc.DrawRectangle(Theme.Paper, new Pen(Theme.BorderStrong, 1.5), sheet);

            // The area itself, and its border offset, is the real polygon when the outline is one: the sides the margin does not move stay where they are.
            var boundary = new Pen(Theme.Accent, 1.2) { DashStyle = DashStyles.Dash };
            // The dotted line marks the border offset inside the dashed area line.
            var offset = new Pen(Theme.Accent, 0.8) { DashStyle = DashStyles.Dot };
            var check = _owner.Preview.Area;
            // A shaped area is drawn as its polygon; a rectangular one as the allowed rectangle,
            // with the offset taken from the preview's packing area.
            if (check.Shape is { } shape)
            {
                dc.DrawGeometry(null, boundary, Outline(shape));
                // The inset polygon is drawn only when the offset is positive and AreaShape.Inset
                // returns a shape.
                if (_owner.Preview.BorderOffset > 0 && AreaShape.Inset(shape, _owner.Preview.BorderOffset) is { } inner)
                {
                    dc.DrawGeometry(null, offset, Outline(inner));
                }
            }
            else
            {
                dc.DrawRectangle(null, boundary, ToScreen(check.Allowed));
                if (_owner.Preview.BorderOffset > 0)
                {
                    dc.DrawRectangle(null, offset, ToScreen(_owner.Preview.PackingArea.Allowed));
                }
            }
            // Keep-outs are drawn on every sheet, both as rectangles and as shapes, each labelled
            // at its bounding box.
            var keepOutFill = new SolidColorBrush(Color.FromArgb(40, 128, 128, 128));
            var keepOutOutline = new Pen(Theme.PaperNote, 1) { DashStyle = DashStyles.Dot };
            foreach (var k in check.KeepOutRects)
            {
                dc.DrawRectangle(keepOutFill, keepOutOutline, ToScreen(k));
                Label(dc, "Keep out", ToScreen(k), Theme.PaperNote, dpi, false);
            }
            foreach (var k in check.KeepOutShapes)
            {
                dc.DrawGeometry(keepOutFill, keepOutOutline, Outline(k));
                Label(dc, "Keep out", ToScreen(AreaShape.Bounds(k)), Theme.PaperNote, dpi, false);
            }
            // Only where it is going. A page of table pictures is not somewhere a drawing is laid.
            if (_owner.Page == 0)
            {
                // Existing elements are given a heavier fill than keep-outs, and an element with
                // an empty name is drawn without a label.
                var existingFill = new SolidColorBrush(Color.FromArgb(70, 128, 128, 128));
                foreach (var e in _owner.Preview.Existing)
                {
                    var r = ToScreen(e.Bounds);
                    dc.DrawRectangle(existingFill, new Pen(Theme.PaperNote, 1), r);
                    if (e.Name.Length > 0)
                    {
                        Label(dc, e.Name, r, Theme.PaperNote, dpi, false);
                    }
                }
            }

            var layout = _owner.Preview.Layout;
            // Guards against a page index past the end of a layout that has just lost a sheet.
            if (_owner.Page >= layout.Pages.Count)
            {
                return;
            }
            foreach (var p in layout.Pages[_owner.Page].Placements)
            {
                var to = p.Bounds;
                // What is being dragged with the rest is drawn under the pointer, so the shape moves as one.
                if (_dragIds is not null && _dragIds.Contains(p.Id))
                {
                    // Every table being dragged moves by the same amount as their union, snapped
                    // or not, so a group keeps its spacing while it moves.
                    var now = Dragged(_dragFrom);
                    to = new LayoutRect(p.Bounds.X + now.X - _dragFrom.X, p.Bounds.Y + now.Y - _dragFrom.Y, p.Bounds.Width, p.Bounds.Height);
                }
                var rect = ToScreen(to);
                // Tables with a problem use the problem colour; a brush that is not a plain colour
                // falls back to the named colour.
                var colour = ColorOf(p.Problem != null ? Theme.PaperProblem : Theme.PaperTable, p.Problem != null ? Colors.Firebrick : Colors.SteelBlue);
                bool picked = _selected.Contains(p.Id);
                // Selection shows as a heavier fill and a 3 pixel outline; pinned tables get 2
                // pixels and the rest 1.2.
                dc.DrawRectangle(new SolidColorBrush(Color.FromArgb((byte)(picked ? 90 : 56), colour.R, colour.G, colour.B)), new Pen(new SolidColorBrush(colour), picked ? 3 : p.Pinned ? 2 : 1.2), rect);
                string text = p.Number.ToString(CultureInfo.InvariantCulture) + ". " + p.Table.Name + "\n" + Size(p.Table) + (p.Problem is null ? string.Empty : "\n" + p.Problem);
                Label(dc, text, rect, new SolidColorBrush(colour), dpi, true);
            }
            // Guides are drawn only while a drag is under way and the last snap gave a result.
            if (_dragIds is not null && _snap is not null)
            {
                foreach (var g in _snap.Guides)
                {
                    DrawGuide(dc, g, dpi);
                }
            }
            // The band is drawn from the press point to the pointer in pixels, so it follows the
            // mouse exactly.
            if (_marqueeFrom is { } from)
            {
                dc.DrawRectangle(new SolidColorBrush(Color.FromArgb(24, 31, 122, 108)), new Pen(Theme.Accent, 1) { DashStyle = DashStyles.Dash }, new Rect(from, _marqueeTo));
            }
        }

        /// <summary>A line at the new offset, across the area, the sheet or the other table it lined up with.</summary>
        private void DrawGuide(DrawingContext dc, SnapGuide g, double dpi)
        {
            // A vertical guide is a line at x = ox + At * scale running from From to To along y; a
            // horizontal one swaps the axes.
            var pen = new Pen(Theme.Coral, 1.5) { DashStyle = DashStyles.Dash };
            // At, From and To are in sheet inches and are turned into pixels here with the current
            // mapping.
            double at = g.Vertical ? _ox + g.At * _scale : _oy + g.At * _scale;
            double along = g.Vertical ? _oy : _ox;
            var (from, to) = SnapGuideDrawing.Extend(along + g.From * _scale, along + g.To * _scale);
            var a = g.Vertical ? new Point(at, from) : new Point(from, at);
            var b = g.Vertical ? new Point(at, to) : new Point(to, at);
            dc.DrawLine(pen, a, b);
            var label = new FormattedText(g.Label, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, new Typeface(Theme.UiFont, FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal), 10, Theme.Paper, dpi);
            double w = label.Width + 10, h = label.Height + 3;
            // The label's rounded background is placed by SnapGuideDrawing within the canvas size,
            // and the text sits 5 pixels in and 1 down.
            var (lx, ly) = SnapGuideDrawing.LabelSpot(g.Vertical, at, from, to, w, h, ActualWidth, ActualHeight);
            var background = new Rect(lx, ly, w, h);
            dc.DrawRoundedRectangle(Theme.PaperInk, null, background, 8, 8);
            dc.DrawText(label, new Point(background.X + 5, background.Y + 1));
        }
        /// <summary>
        /// Uses the snapped box only when the snap reports Snapped; otherwise the box follows the
        /// pointer offset unchanged.
        /// </summary>
        private LayoutRect Dragged(LayoutRect from)
        {
            var moved = Offset(from);
            return _snap is { Snapped: true } ? _snap.Box : moved;
        }
        /// <summary>
        /// Snaps to the existing elements on the first sheet and to the tables on the shown sheet
        /// other than those being moved, so a group never snaps to itself.
        /// </summary>
        private SnapResult SnapDrag(ICollection<string> ids, LayoutRect wanted, bool free)
        {
            var preview = _owner.Preview;
            var items = new List<SnapItem>();
            if (_owner.Page == 0)
            {
                items.AddRange(preview.Existing.Select(e => new SnapItem(e.Name, e.Bounds)));
            }
            var layout = preview.Layout;
            if (_owner.Page < layout.Pages.Count)
            {
                items.AddRange(layout.Pages[_owner.Page].Placements.Where(p => !ids.Contains(p.Id)).Select(p => new SnapItem(p.Table.Name, p.Bounds)));
            }
            // The guide name depends on whether a border offset is set, so a guide at the packing
            // edge is labelled for the rule that made it.
            return SnapEngine.Snap(wanted, items, preview.PackingArea.Allowed, preview.Area.KeepOuts, _outline, preview.Gap,
                SnapEngine.ThresholdInches(SnapPixels, _scale), free, preview.BorderOffset > 0 ? "Border offset" : "Sheet margin", preview.PackingArea.Outside);
        }
        private static Color ColorOf(Brush brush, Color fallback) => brush is SolidColorBrush b ? b.Color : fallback;
        /// <summary>
        /// The pointer offset is in pixels and is divided by the scale, so 50 pixels at 25 pixels
        /// an inch moves the box 2 inches.
        /// </summary>
        private LayoutRect Offset(LayoutRect r) => new(r.X + _dragOffset.X / _scale, r.Y + _dragOffset.Y / _scale, r.Width, r.Height);

        private static void Label(DrawingContext dc, string text, Rect r, Brush brush, double dpi, bool strong)
        {
            // Rectangles under 24 by 12 pixels get no label, since the text would be trimmed to
            // nothing.
            if (r.Width < 24 || r.Height < 12)
            {
                return;
            }
            var face = new Typeface(Theme.UiFont, FontStyles.Normal, strong ? FontWeights.SemiBold : FontWeights.Normal, FontStretches.Normal);
            var formatted = new FormattedText(text, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, face, 11, brush, dpi)
            {
                MaxTextWidth = Math.Max(1, r.Width - 8),
                MaxTextHeight = Math.Max(1, r.Height - 6),
                Trimming = TextTrimming.CharacterEllipsis
            };
            dc.DrawText(formatted, new Point(r.X + 4, r.Y + 3));
        }

        /// <summary>
        /// Called when the shown sheet changes, because selected ids refer to tables on the sheet
        /// that was shown.
        /// </summary>
        internal void ClearSelection()
        {
            _selected.Clear();
            InvalidateVisual();
        }

        /// <summary>What is selected, so a guard drill can say what a drag moves with.</summary>
        internal IReadOnlyCollection<string> Selected => _selected;

        /// <summary>
        /// The inverse of ToScreen, so the selection band in pixels becomes an area in sheet
        /// inches.
        /// </summary>
        private LayoutRect ToSheet(Rect r) => new((r.X - _ox) / _scale, (r.Y - _oy) / _scale, r.Width / _scale, r.Height / _scale);

        /// <summary>
        /// Expects at least one rectangle; Min and Max throw on an empty list.
        /// </summary>
        private static LayoutRect Union(IEnumerable<LayoutRect> rects)
        {
            var all = rects.ToList();
            double left = all.Min(r => r.X), top = all.Min(r => r.Y);
            double right = all.Max(r => r.Right), bottom = all.Max(r => r.Bottom);
            return new LayoutRect(left, top, right - left, bottom - top);
        }

        /// <summary>Picks up a table, or starts a selection band on the empty sheet. Nothing is written until it is let go, so a drag that is abandoned leaves the sheet as it was.</summary>
        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            // Nothing is picked up before the first paint sets a scale, or when the shown page is
            // gone.
            base.OnMouseLeftButtonDown(e);
            var layout = _owner.Preview.Layout;
            if (_owner.Page >= layout.Pages.Count || _scale <= 0)
            {
                return;
            }
            var at = e.GetPosition(this);
            // Shift or Ctrl adds a table to what is selected, or takes it out again.
            bool add = (Keyboard.Modifiers & (ModifierKeys.Shift | ModifierKeys.Control)) != 0;
            var tables = layout.Pages[_owner.Page].Placements;
            // The last placement hit wins, which is the one drawn on top where tables overlap.
            var hit = tables.LastOrDefault(p => ToScreen(p.Bounds).Contains(at));
            if (hit is null)
            {
                // Dragging the empty sheet uses a rubber band, like selecting items anywhere else.
                if (!add)
                {
                    // Without Shift or Ctrl the band starts a fresh selection; with them it adds
                    // to what is already selected.
                    _selected.Clear();
                }
                // The selection at the press is kept, so each move of the band rebuilds from it
                // instead of piling up tables the band has since left.
                _selectedBefore = new HashSet<string>(_selected, StringComparer.Ordinal);
                _marqueeFrom = at;
                _marqueeTo = at;
                CaptureMouse();
                InvalidateVisual();
                e.Handled = true;
                return;
            }
            if (add)
            {
                // Toggles the table: Remove returns false when it was not selected, and then it is
                // added.
                if (!_selected.Remove(hit.Id))
                {
                    _selected.Add(hit.Id);
                }
                InvalidateVisual();
                // Taking a table out of the selection should not start moving the ones that remain with it.
                if (!_selected.Contains(hit.Id))
                {
                    // The table just taken out is not dragged, and neither is the rest of the
                    // selection.
                    e.Handled = true;
                    return;
                }
            }
            else if (!_selected.Contains(hit.Id))
            {
                // A plain press on an unselected table makes it the only selection; a press on a
                // selected one keeps the group so it can be moved together.
                _selected.Clear();
                _selected.Add(hit.Id);
            }
            // What was picked up moves with the rest of what is selected.
            var moving = tables.Where(p => _selected.Contains(p.Id)).ToList();
            // The hit table is selected at this point, so the moving list is never empty and the
            // union below has something to measure.
            _dragIds = moving.Select(p => p.Id).ToList();
            // The group moves as one box: the union of their bounds is what is offset and snapped.
            _dragFrom = Union(moving.Select(p => p.Bounds));
            _dragStart = at;
            _dragOffset = default;
            _snap = null;
            _free = false;
            CaptureMouse();
            InvalidateVisual();
            e.Handled = true;
        }

        /// <summary>
        /// Handles three states in turn: a band being drawn, no drag (only the cursor changes), and
        /// a drag in progress.
        /// </summary>
        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            var at = e.GetPosition(this);
            if (_marqueeFrom is not null)
            {
                _marqueeTo = at;
                // Rect built from two points covers both whichever way the band is dragged, so the
                // band works in any direction.
                var area = ToSheet(new Rect(_marqueeFrom.Value, at));
                _selected.Clear();
                _selected.UnionWith(_selectedBefore);
                _selected.UnionWith(_owner.Preview.TablesIn(area, _owner.Page));
                InvalidateVisual();
                return;
            }
            // With nothing pressed, the cursor shows whether a table under it could be picked up.
            if (_dragIds is null)
            {
                var layout = _owner.Preview.Layout;
                bool onTable = _owner.Page < layout.Pages.Count && layout.Pages[_owner.Page].Placements.Any(p => ToScreen(p.Bounds).Contains(at));
                Cursor = onTable ? Cursors.SizeAll : Cursors.Arrow;
                return;
            }
            // The offset is measured from the press, so snapping always starts from the unsnapped
            // position and a snap never accumulates.
            _dragOffset = at - _dragStart;
            // Holding Alt at any point during the move turns snapping off; the state on release
            // also decides whether the result is rounded.
            _free = (Keyboard.Modifiers & ModifierKeys.Alt) != 0;
            // The snap is redone on every move and also marks the list or a tab as a drop target
            // when the pointer is over it.
            _snap = SnapDrag(_dragIds, Offset(_dragFrom), _free);
            _owner.ShowDropTarget(_owner.IsOverList(e), _owner.TabUnder(e));
            InvalidateVisual();
        }

        /// <summary>
        /// Only the release writes to the preview, and a small or abandoned drag leaves it
        /// unchanged.
        /// </summary>
        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);
            // The window is refreshed when the band ends.
            if (_marqueeFrom is not null)
            {
                // The band has already chosen what is selected; letting go only ends it.
                _marqueeFrom = null;
                ReleaseMouseCapture();
                InvalidateVisual();
                _owner.Refresh();
                return;
            }
            if (_dragIds is null)
            {
                return;
            }
            // The drag state is copied and cleared before the preview is changed, so the Refresh
            // that follows draws nothing as still being dragged.
            var ids = _dragIds;
            var where = Dragged(_dragFrom);
            var snap = _snap;
            bool free = _free;
            _dragIds = null;
            _snap = null;
            ReleaseMouseCapture();
            _owner.ShowDropTarget(false, null);
            // Dropping over the list takes the tables off the sheet, starting the animation from
            // where they were last drawn.
            if (_owner.IsOverList(e))
            {
                // The picture goes with it, so taking them off is visibly taking them off the drawing.
                _selected.Clear();
                var rect = ToScreen(where);
                _dragOffset = default;
                _owner.TakeOff(ids, rect, this);
                return;
            }
            var pageAt = _owner.TabUnder(e);
            // Dropping on another sheet's tab moves the tables there; dropping on the tab of the
            // sheet already shown falls through to an ordinary move.
            if (pageAt is { } targetPage && targetPage != _owner.Page)
            {
                _dragOffset = default;
                _owner.MoveToSheet(ids, targetPage);
                return;
            }
            // A move of 2 pixels or less counts as a click and changes nothing.
            if (_dragOffset.Length > 2)
            {
                // A side that snapped keeps the position the snap gave it, even when that position is off the grid.
                bool aligned = snap?.Guides.Any(g => g.Vertical) == true;
                bool level = snap?.Guides.Any(g => !g.Vertical) == true;
                // Rounding is to the nearest sixteenth: 3.27 inches becomes 52.32 sixteenths,
                // rounds to 52, and lands at 3.25.
                double x = aligned ? where.X : Round(where.X);
                double y = level ? where.Y : Round(where.Y);
                // A single table is placed at the position; a group is moved by the distance its
                // union moved, so each keeps its place within the group.
                if (ids.Count == 1)
                {
                    _owner.Preview.MoveTo(ids[0], x, y, _owner.Page);
                }
                else
                {
                    _owner.Preview.MoveGroup(ids, x - _dragFrom.X, y - _dragFrom.Y, _owner.Page);
                }
            }
            _dragOffset = default;
            // Redrawn from the preview, which now holds the new positions, or the old ones after a
            // click.
            _owner.Refresh();

            // Rounds an offset to the sixteenth of an inch, which is enough to place anything; during a drag with Alt held it is kept to the mouse.
            double Round(double v) => free ? v : Math.Round(v * Edge) / Edge;
        }
    }
}
