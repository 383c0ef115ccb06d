/*
 * Runs a WPF dialog that links one worksheet of an Excel workbook and turns the choices into a
 * LinkRequest. A chosen or dropped file is read into a SourceSnapshot on a background task, and
 * its visible sheets are listed. Selecting a sheet reads that sheet from the same snapshot, again
 * off the UI thread. Every later edit restarts a 300 ms timer, whose tick calls Rebuild to make a
 * new DrawingPlan and show the preview. Both background reads bump _loadVersion and drop any
 * result whose version is no longer current, and _filling stops refills of the sheet and title-row
 * boxes from starting loads or rebuilds. Confirm saves the options to the user settings and
 * returns the request, or Adds closes the window with SwitchToMany set so the host links several
 * workbooks.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using ScheduleLink.Core.Excel;
using ScheduleLink.Core.Layout;
using ScheduleLink.Ui.Diagnostics;
using ScheduleLink.Ui.Drawing;
using ScheduleLink.Ui.Hosting;
using ScheduleLink.Ui.Links;
using ScheduleLink.Ui.Settings;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using VerticalAlignment = System.Windows.VerticalAlignment;

namespace ScheduleLink.Ui.Windows;

// Links one worksheet of an Excel workbook: choose the file and the sheet, set how it is drawn,
// check the preview, then link.
public sealed class LinkWindow : ScheduleLinkWindow
{
    /// <summary>
    /// Pairs of description and pattern for OpenFileDialog: workbooks with either extension first,
    /// every file second. Browse and AddWorkbooks both use it.
    /// </summary>
    private const string ExcelFilter = "Excel workbooks (*.xlsx;*.xlsm)|*.xlsx;*.xlsm|All files (*.*)|*.*";

    private readonly UserSettings _settings;
    private readonly DrawingPlanBuilder _builder;
    private readonly WorkbookReader _reader;
    /// <summary>
    /// Each change restarts this timer, so a burst of typing or clicking gives one Rebuild, 300 ms
    /// after the last edit.
    /// </summary>
    private readonly DispatcherTimer _debounce;

    private readonly TextBlock _path;
    private readonly ComboBox _sheets;

    private readonly RadioButton _defaultRange;
    private readonly RadioButton _customRange;
    private readonly TextBox _range;

    private readonly ComboBox _titleRows;
    private readonly ComboBox _lineWeight;
    private readonly ComboBox _lineStyle;
    private readonly CheckBox _keepExcelWeights;
    private readonly CheckBox _perRole;
    private readonly StackPanel _singleLines;
    private readonly StackPanel _roleLines;
    /// <summary>
    /// One style box and one weight box for each line kind, filled in BuildSettings; CurrentOptions
    /// copies every pair into the options, whether or not the per-kind panel is showing.
    /// </summary>
    private readonly Dictionary<LineRole, (ComboBox Style, ComboBox Weight)> _roleBoxes = new();
    private readonly ComboBox _font;
    private readonly TextBlock _choiceNotes;
    private readonly StyleCatalog _catalog;
    /// <summary>
    /// The last weight above zero. While weight 0 (take the weight from the style) is chosen,
    /// LineWeight still carries this number, so picking 3 and then 0 gives LineWeight 3 with
    /// UseStyleWeight set.
    /// </summary>
    private int _rememberedWeight;

    private readonly CheckBox _split;
    private readonly StackPanel _splitPanel;
    private readonly TextBox _splitRows;
    private readonly TextBox _splitWidth;
    private readonly TextBox _rowBreaks;
    private readonly TextBox _columnBreaks;
    private readonly ComboBox _repeatRows;
    private readonly ComboBox _repeatColumns;
    private readonly TextBlock _splitProblem;
    private readonly Slider _columnWidth;
    private readonly TextBlock _columnWidthValue;
    private readonly CheckBox _place;

    // Where to draw, offered only when the host gives that choice; null otherwise.
    private readonly RadioButton _drawSheet;
    /// <summary>
    /// Created together with _drawSheet, and only when a DrawOnChoice is passed.
    /// </summary>
    private readonly RadioButton _drawView;
    private readonly TextBlock _splitHint;
    /// <summary>
    /// Null when the host offers no choice of where to draw; Target is then always a drafting view.
    /// </summary>
    private readonly DrawOnChoice _drawOn;

    private readonly PreviewControl _preview;
    private readonly TextBlock _info;
    private readonly Button _ok;

    private string _file;
    /// <summary>
    /// Read once per file and reopened as a stream for the sheet list and for each sheet read, so
    /// every read sees the same contents.
    /// </summary>
    private SourceSnapshot _snapshot;
    /// <summary>
    /// The sheet being previewed; null while a read is running, and Changed and Rebuild do nothing
    /// until it is set.
    /// </summary>
    private Worksheet _sheet;
    /// <summary>
    /// The plan of the first piece from the last good Rebuild; Confirm refuses while it is null or
    /// empty.
    /// </summary>
    private DrawingPlan _plan;
    /// <summary>
    /// How many title rows the title-row list was built for; -1 after a new sheet is read, so
    /// FillTitleRows always refills it once.
    /// </summary>
    private int _detectedTitles;
    /// <summary>
    /// Raised by LoadFile and LoadSheet; a finished read whose captured version is below this value
    /// is dropped.
    /// </summary>
    private int _loadVersion;
    /// <summary>
    /// True while code refills the sheet or title-row boxes, so their SelectionChanged handlers
    /// start no load or rebuild.
    /// </summary>
    private bool _filling;

    /// <summary>
    /// Keeps the preview usable when the settings above it take most of the window.
    /// </summary>
    private const double PreviewMinHeight = 260;

    // The first drawing after a file is chosen is brought into view once; later changes keep the
    // place she has scrolled to.
    private bool _showPreviewOnce = true;

    /// <summary>
    /// Sheet and title rows from the options passed in, used once: LoadFile and FillTitleRows set
    /// each back to null after reading it.
    /// </summary>
    private string _pendingSheet;
    private int? _pendingTitles;

    // Lines handed over for the per-kind boxes, read when those boxes are filled.
    private LinkOptions _pendingRoles;

    // Linking several schedules: Add workbooks, Change and the next-step label are offered.
    private readonly bool _linkSchedules;

    // Set when several workbooks are chosen; the host then links all of them.
    public IReadOnlyList<string> SwitchToMany { get; private set; }

    /// <summary>
    /// Set only by Confirm, just before the dialog result is set to true.
    /// </summary>
    public LinkRequest Request { get; private set; }

    /// <summary>
    /// Reads the box as it stands, even when it is disabled or hidden.
    /// </summary>
    public bool CheckChoice => _place.IsChecked == true;

    /// <summary>
    /// Null when no choice of where to draw is offered; otherwise whether the Sheet button is
    /// checked.
    /// </summary>
    public bool? DrawOnSheetChoice => _drawOn != null ? _drawSheet.IsChecked == true : null;

    private Expander _more;
    private Button _changeButton;

    /// <summary>
    /// Steps.SetCurrent indexes into these four: 0 while a workbook is read, 1 once its sheets are
    /// listed or when the plan is empty, 2 with a preview, and 3 on Confirm.
    /// </summary>
    private static readonly string[] StepNames =
    {
        "Pick a workbook", "Choose the sheet", "Check the preview", "Link",
    };

    /// <summary>
    /// Builds every control and wires its events before laying them out. Most handlers end in
    /// Changed, which stays inert until a sheet has been read, so setting the first values here
    /// causes no rebuild.
    /// </summary>
    public LinkWindow(UserSettings settings, DrawingPlanBuilder builder, WorkbookReader reader,
        string initialPath, IEnumerable<string> recentFiles, string title, bool canPlaceOnSheet,
        string completeLabel, bool relink, bool itemises, StyleCatalog styles = null, DrawOnChoice drawOn = null,
        bool linkSchedules = false)
        : base(title, StepNames, "The preview below shows what will be placed on the sheet.", completeLabel)
    {
        _settings = settings;
        _builder = builder;
        _reader = reader;
        // Without a catalog the default one supplies the style names, weight texts and labels.
        _catalog = styles ?? StyleCatalog.Default;
        _drawOn = drawOn;
        _linkSchedules = linkSchedules;

        _debounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
        // Stopping first makes each tick rebuild once, instead of again every 300 ms.
        _debounce.Tick += (s, e) => { _debounce.Stop(); Rebuild(); };
        // A tick still pending when the window closes would otherwise rebuild a preview nobody can
        // see.
        Closed += (s, e) => _debounce.Stop();

        _path = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center };
        _sheets = new ComboBox { Margin = new Thickness(0, 4, 0, 0) };
        // A change of sheet starts a new read of that sheet, except while LoadFile is refilling
        // the list.
        _sheets.SelectionChanged += (s, e) => { if (!_filling) LoadSheet(); };

        RangePickers(out _defaultRange, out _customRange, out _range);
        _defaultRange.Checked += (s, e) => { _range.IsEnabled = false; Changed(); };
        _customRange.Checked += (s, e) => { _range.IsEnabled = true; _range.Focus(); Changed(); };
        _range.TextChanged += (s, e) => Changed();
        // Raises Checked, which disables the range box; the Changed it calls returns at once
        // because no sheet is read yet.
        _defaultRange.IsChecked = true;

        _titleRows = new ComboBox { Margin = new Thickness(0, 4, 0, 0) };
        _titleRows.SelectionChanged += (s, e) => { if (!_filling) Changed(); };

        _lineWeight = new ComboBox { Margin = new Thickness(0, 4, 0, 0) };
        // The boxes start on the default weight and style; the second constructor refills them
        // from saved options.
        FillWeights(_lineWeight, WorkbookLinker.DefaultLineWeight);
        _lineWeight.SelectionChanged += (s, e) => Changed();

        _lineStyle = new ComboBox { Margin = new Thickness(0, 4, 0, 0) };
        // The empty name picks the catalog's default-style entry.
        FillStyles(_lineStyle, string.Empty);
        _lineStyle.SelectionChanged += (s, e) => Changed();

        _keepExcelWeights = new CheckBox
        {
            IsChecked = true,
            Margin = new Thickness(0, 8, 0, 0),
            Content = "Keep Excel's heavier borders heavier",
            VerticalAlignment = VerticalAlignment.Center
        };
        _keepExcelWeights.Checked += (s, e) => Changed();
        _keepExcelWeights.Unchecked += (s, e) => Changed();

        _perRole = new CheckBox
        {
            Margin = new Thickness(0, 10, 0, 0),
            Content = "Different style and weight for each kind of line"
        };
        // The two panels are assigned further down; these handlers only run when the box is
        // toggled later, by which time both exist.
        _perRole.Checked += (s, e) =>
        {
            _singleLines.Visibility = Visibility.Collapsed;
            _roleLines.Visibility = Visibility.Visible;
            Changed();
        };
        _perRole.Unchecked += (s, e) =>
        {
            _singleLines.Visibility = Visibility.Visible;
            _roleLines.Visibility = Visibility.Collapsed;
            Changed();
        };

        _singleLines = new StackPanel();
        _roleLines = new StackPanel { Visibility = Visibility.Collapsed, Margin = new Thickness(0, 4, 0, 0) };

        // Catalogs that do not offer separate lines per kind never show the box, so only the
        // single style and weight apply.
        _perRole.Visibility = _catalog.OffersRoleLines ? Visibility.Visible : Visibility.Collapsed;

        _choiceNotes = Theme.Hint(string.Empty);
        _choiceNotes.Visibility = Visibility.Collapsed;

        _font = new ComboBox { Margin = new Thickness(0, 4, 0, 0) };
        _font.SelectionChanged += (s, e) => Changed();
        FillFonts(string.Empty);

        // 0 to 300 percent in steps of 10; the percentage is shown as text beside the slider.
        _columnWidth = new Slider { Minimum = 0, Maximum = 300, TickFrequency = 10, IsSnapToTickEnabled = true };
        _columnWidthValue = new TextBlock { Width = 38, VerticalAlignment = VerticalAlignment.Center };
        _columnWidth.ValueChanged += (s, e) =>
        {
            // Invariant culture keeps the number free of local digit grouping.
            _columnWidthValue.Text = ((int)_columnWidth.Value).ToString(CultureInfo.InvariantCulture) + "%";
            Changed();
        };

        _splitPanel = new StackPanel { Visibility = Visibility.Collapsed };

        _split = new CheckBox
        {
            Margin = new Thickness(0, 4, 0, 0),
            Content = "Split large schedules into several parts"
        };
        _split.Checked += (s, e) => { _splitPanel.Visibility = Visibility.Visible; Changed(); };
        _split.Unchecked += (s, e) => { _splitPanel.Visibility = Visibility.Collapsed; Changed(); };

        _rowBreaks = new TextBox
        {
            Height = 23,
            VerticalContentAlignment = VerticalAlignment.Center,
        };
        Theme.AttachPlaceholder(_rowBreaks, "for example 40, 80");
        _rowBreaks.TextChanged += (s, e) => Changed();

        _columnBreaks = new TextBox
        {
            Height = 23,
            VerticalContentAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 4, 0, 0)
        };
        Theme.AttachPlaceholder(_columnBreaks, "for example F, M");
        _columnBreaks.TextChanged += (s, e) => Changed();

        _splitRows = new TextBox
        {
            Height = 23,
            VerticalContentAlignment = VerticalAlignment.Center
        };
        Theme.AttachPlaceholder(_splitRows, "for example 60");
        _splitRows.TextChanged += (s, e) => Changed();

        _splitWidth = new TextBox
        {
            Height = 23,
            VerticalContentAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 4, 0, 0)
        };
        Theme.AttachPlaceholder(_splitWidth, "for example 20");
        _splitWidth.TextChanged += (s, e) => Changed();

        _repeatRows = new ComboBox { Margin = new Thickness(0, 4, 0, 0) };
        _repeatRows.SelectionChanged += (s, e) => Changed();

        _repeatColumns = new ComboBox { Margin = new Thickness(0, 4, 0, 0) };
        _repeatColumns.SelectionChanged += (s, e) => Changed();

        // Puts the split boxes and repeat lists in their unsplit defaults; it has to run after all
        // of them are created.
        FillSplit(new SplitSettings());

        _splitProblem = Theme.Hint("");
        _splitProblem.Visibility = Visibility.Collapsed;

        if (drawOn != null)
        {
            // The saved setting decides which of the two starts checked.
            _drawSheet = new RadioButton { Content = "Sheet", IsChecked = _settings.DrawOnSheet };
            _drawView = new RadioButton { Content = "Drafting view", IsChecked = !_settings.DrawOnSheet };
            _drawSheet.Checked += (s, e) => DrawOnChanged();
            _drawView.Checked += (s, e) => DrawOnChanged();
        }

        _place = new CheckBox
        {
            Content = "Place it on the active sheet",
            Margin = new Thickness(0, 4, 0, 0),
        };
        _place.IsChecked = _settings.PlaceOnSheet;
        // Without an open sheet the box stays disabled, and Confirm then neither places the
        // schedule nor saves this choice.
        _place.IsEnabled = canPlaceOnSheet;
        // In link-schedules mode the OK text says whether a check on the sheet comes next.
        _place.Checked += (s, e) => UpdateOkLabel();
        _place.Unchecked += (s, e) => UpdateOkLabel();

        // Start text only; DrawOnChanged replaces it to match the catalog and the draw-on choice.
        _splitHint = Theme.Hint("Each piece is its own drafting view (NAME PART 2 OF 3) so the pieces can go "
            + "on different sheets; only part 1 is placed on the active sheet. A merged cell is never cut: "
            + "the break moves to keep it whole.");

        _preview = new PreviewControl { MinHeight = PreviewMinHeight };
        _info = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center };

        _ok = Theme.Button(completeLabel, isDefault: true);
        // Stays off until Rebuild produces a plan with something to draw.
        _ok.IsEnabled = false;
        _ok.Click += (s, e) => Confirm();
        var cancel = Theme.Button("Cancel", isDefault: false);
        cancel.Margin = new Thickness(8, 0, 0, 0);
        // Setting the result closes the dialog; Request stays null.
        cancel.Click += (s, e) => DialogResult = false;

        // The settings on top, the preview taking what is left; the page scrolls when it is not enough.
        var page = new Grid();
        // Row 0 sizes to the settings and row 1 (the preview) takes what is left.
        page.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        page.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        var settingsPanel = BuildSettings(canPlaceOnSheet, relink);
        page.Children.Add(settingsPanel);
        Grid.SetRow(_preview, 1);
        page.Children.Add(_preview);
        var scroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = page };
        // Making the page at least as tall as the visible area lets the star row fill the window;
        // when the settings need more room the page grows past it and the scroll bar appears.
        scroll.SizeChanged += (s, e) => page.MinHeight = scroll.ViewportHeight;

        var buttons = new StackPanel { Orientation = Orientation.Horizontal };
        buttons.Children.Add(_ok);
        buttons.Children.Add(cancel);
        var footer = new DockPanel { Margin = new Thickness(0, 8, 0, 0) };
        DockPanel.SetDock(buttons, Dock.Right);
        footer.Children.Add(buttons);
        footer.Children.Add(_info);

        // Docked last, the scroll viewer fills whatever the footer at the bottom leaves.
        var body = new DockPanel();
        DockPanel.SetDock(footer, Dock.Bottom);
        body.Children.Add(footer);
        body.Children.Add(scroll);

        // Shared handling for dropped files: the first file's folder is remembered, link-schedules
        // mode may switch to linking them all, and otherwise only the first file is loaded, with a
        // warning when more were dropped.
        Action<IReadOnlyList<string>> dropped = files =>
        {
            _settings.LastFolder = Path.GetDirectoryName(files[0]);
            if (_linkSchedules && Adds(files))
            {
                return;
            }

            LoadFile(files[0]);
            if (files.Count > 1)
            {
                SetStatus("Only " + Path.GetFileName(files[0])
                    + " is used here. Link Schedules links several workbooks at once.", Theme.Warning);
            }
        };

        AllowDrop = true;
        Drop += (s, e) =>
        {
            // The file-drop data is an array of full paths; anything else dropped is ignored.
            if (e.Data.GetData(DataFormats.FileDrop) is string[] files && files.Length > 0)
            {
                dropped(files);
            }
        };

        if (!string.IsNullOrEmpty(initialPath))
        {
            // Reading waits for Loaded so the window is on screen before the progress message
            // appears.
            Loaded += (s, e) => LoadFile(initialPath);
        }

        BodyInner = body;
    }

    /// <summary>
    /// The window as the hosts open it: over their window, for a new link or a relink, starting
    /// from a link's options when it has them.
    /// </summary>
    public LinkWindow(IntPtr owner, UserSettings settings, bool canPlaceOnSheet, string? path = null,
        LinkOptions? options = null, bool relink = false, DrawOnChoice? drawOnSheet = null, string? name = null,
        bool linkSchedules = false, bool? checkOnSheet = null)
        : this(settings, new DrawingPlanBuilder(), new WorkbookReader(), path, Array.Empty<string>(),
            name is null ? "Link an Excel schedule" : "Relink " + name, canPlaceOnSheet,
            relink ? "Relink" : "Link", relink, false, StyleCatalog.Current, drawOnSheet, linkSchedules)
    {
        // Owned by the host's window, so the dialog stays in front of it and opens centred over
        // it.
        NativeWindows.SetOwner(this, owner);
        NativeWindows.CentreOnOwner(this, owner);
        // A choice carried over from the other window of the pass wins over the saved one.
        if (checkOnSheet is { } check)
        {
            // A value passed in overrides the saved PlaceOnSheet that the first constructor
            // applied.
            _place.IsChecked = check;
        }

        if (options == null)
        {
            return;
        }

        // The sheet and title rows are picked once the workbook has been read.
        _pendingSheet = options.SheetName;
        // Kept until FillTitleRows first runs for the new sheet, where it becomes the selection if
        // that count is listed.
        _pendingTitles = options.TitleRows;
        if (options.RangeMode == DrawRangeMode.Range)
        {
            _customRange.IsChecked = true;
            _range.Text = options.Range ?? string.Empty;
        }
        // Setting the slider raises ValueChanged, which also writes the percentage text beside it.
        _columnWidth.Value = options.ColumnWidthPercent;
        // Also stores the options in _pendingRoles, which the FillRole calls below read.
        FillLineChoices(options);
        // The per-kind boxes were built before these options came, so they are filled again.
        foreach (var role in _roleBoxes.Keys.ToList())
        {
            FillRole(role, _roleBoxes[role].Style, _roleBoxes[role].Weight);
        }
        // An unknown font name falls back to the default entry.
        FillFonts(options.FontName);
        FillSplit(options.Split);
    }

    /// <summary>
    /// Builds the settings above the preview. Workbook, sheet and range are always visible; the
    /// line, text, title-row, width and split settings sit in the More expander. It also stores
    /// _more and _changeButton for later use and calls DrawOnChanged once, so the labels and split
    /// hint match the starting choice.
    /// </summary>
    private UIElement BuildSettings(bool canPlaceOnSheet, bool relink)
    {
        var content = new StackPanel();
        content.Children.Add(Theme.Section("Workbook"));
        content.Children.Add(_path);
        // In link-schedules mode the button reads Change... and replaces the shown workbook;
        // otherwise it is a plain Browse button.
        var browse = _linkSchedules
            ? Theme.Button("Change...", isDefault: false)
            : new Button { Content = "Browse...", HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                Padding = new Thickness(12, 4, 12, 4), Margin = new Thickness(0, 4, 12, 0) };
        browse.Click += (s, e) => Browse();
        var browseHint = Theme.Hint(_linkSchedules
            ? "or drop workbooks on this window" : "or drop a workbook on this window");
        browseHint.Margin = new Thickness(0, 4, 0, 0);
        browseHint.VerticalAlignment = VerticalAlignment.Center;
        browseHint.ToolTip = "Drag a workbook from File Explorer and drop it anywhere on this window.";
        var choice = new WrapPanel();
        if (_linkSchedules)
        {
            var add = Theme.Button("Add workbooks...", isDefault: false);
            add.Margin = new Thickness(0, 4, 8, 0);
            browse.Margin = new Thickness(0, 4, 12, 0);
            add.Click += (s, e) => AddWorkbooks();
            choice.Children.Add(add);
            // Until one is open there is nothing to replace.
            browse.Visibility = Visibility.Collapsed;
            // LoadFile shows it once a workbook has been chosen.
            _changeButton = browse;
        }
        choice.Children.Add(browse);
        choice.Children.Add(browseHint);
        content.Children.Add(choice);
        content.Children.Add(Theme.Section("Worksheet"));
        content.Children.Add(_sheets);
        content.Children.Add(Theme.Section("What to draw"));
        content.Children.Add(_defaultRange);
        var rangeRow = new DockPanel { Margin = new Thickness(0, 4, 0, 0) };
        _customRange.Margin = new Thickness();
        _customRange.VerticalAlignment = VerticalAlignment.Center;
        DockPanel.SetDock(_customRange, Dock.Left);
        rangeRow.Children.Add(_customRange);
        // Placeholder text shows inside the range box while it is empty.
        rangeRow.Children.Add(Placeholder.Wrap(_range, "for example A1:F20"));
        content.Children.Add(rangeRow);
        content.Children.Add(Theme.Hint("A range must lie inside the print area or used range."));

        var more = new StackPanel();
        more.Children.Add(Theme.Section("Drawing"));
        more.Children.Add(Theme.Label("Title rows (1/4\" text)"));
        more.Children.Add(_titleRows);
        more.Children.Add(Theme.Label("Column width"));
        var widthRow = new DockPanel();
        DockPanel.SetDock(_columnWidthValue, Dock.Right);
        widthRow.Children.Add(_columnWidthValue);
        widthRow.Children.Add(_columnWidth);
        more.Children.Add(widthRow);
        more.Children.Add(Theme.Hint("Columns never get narrower than their text; text size never changes."));

        more.Children.Add(Theme.Section("Lines"));
        _singleLines.Children.Add(Theme.Label(_catalog.LineStyleLabel));
        _singleLines.Children.Add(_lineStyle);
        _singleLines.Children.Add(Theme.Label("Line weight"));
        _singleLines.Children.Add(_lineWeight);
        _singleLines.Children.Add(_keepExcelWeights);
        _singleLines.Children.Add(Theme.Hint(
            "Every line (borders, grid, heading lines, diagonals and Excel's own lines) is drawn in this style "
            + "and weight. Excel's thin, medium and thick borders are all drawn at the same weight, unless you "
            + "keep Excel's heavier borders heavier (Schedule Link default style only)."));
        more.Children.Add(_singleLines);
        more.Children.Add(_perRole);

        // Each kind's boxes are filled before their handlers are attached, so the first fill
        // raises no Changed.
        foreach (var role in LineRoleNames.All)
        {
            var style = new ComboBox { MinWidth = 150 };
            var weight = new ComboBox { Width = 130, Margin = new Thickness(4, 0, 0, 0) };
            _roleBoxes[role] = (style, weight);
            FillRole(role, style, weight);
            style.SelectionChanged += (s, e) => Changed();
            weight.SelectionChanged += (s, e) => Changed();

            _roleLines.Children.Add(Theme.Label(LineRoleNames.Label(role)));
            var line = new StackPanel { Orientation = Orientation.Horizontal };
            line.Children.Add(style);
            line.Children.Add(weight);
            _roleLines.Children.Add(line);
        }

        _roleLines.Children.Add(Theme.Hint(
            "Outer border: the four edges of the table. Title rows and heading rows: the lines in and around "
            + "them (the heading rows are the first row under the title, plus any bold or rotated heading rows). "
            + "Interior grid: all other lines. Slanted: diagonal cell borders and lines drawn in Excel."));
        more.Children.Add(_roleLines);
        more.Children.Add(_choiceNotes);

        more.Children.Add(Theme.Section("Text"));
        more.Children.Add(Theme.Label("Font"));
        more.Children.Add(_font);
        more.Children.Add(Theme.Hint("Text sizes stay 1/4\" for titles and 1/8\" for the body whatever the "
            + "font. Columns are sized for the font you choose."));

        more.Children.Add(Theme.Section("Large schedules"));
        more.Children.Add(_split);
        _splitPanel.Children.Add(Theme.Label(
            "Most data rows in a piece (cuts the rows; leave empty for no limit)"));
        _splitPanel.Children.Add(_splitRows);
        _splitPanel.Children.Add(Theme.Label(
            "Widest a piece may be, in inches (cuts the columns; leave empty for no limit)"));
        _splitPanel.Children.Add(_splitWidth);
        _splitPanel.Children.Add(Theme.Label(
            "Or break after these Excel rows (for example 40, 80) and columns "
            + "(for example F, M); used instead of the limits above"));
        _splitPanel.Children.Add(_rowBreaks);
        _splitPanel.Children.Add(_columnBreaks);
        _splitPanel.Children.Add(Theme.Label("Repeat on every piece: top rows"));
        _splitPanel.Children.Add(_repeatRows);
        _splitPanel.Children.Add(Theme.Label("Repeat on every piece: left columns (for example the tag column)"));
        _splitPanel.Children.Add(_repeatColumns);
        _splitPanel.Children.Add(_splitHint);
        _splitPanel.Children.Add(_splitProblem);
        more.Children.Add(_splitPanel);

        // A new link with a draw-on choice gets the Sheet or Drafting view pair plus the place
        // box; a new link without one gets only the place box and its hints; a relink gets
        // neither.
        if (!relink && _drawOn != null)
        {
            content.Children.Add(Theme.Label("Draw on"));
            _drawSheet.Margin = new Thickness(0, 0, 16, 0);
            _drawView.Margin = new Thickness(0);
            var pair = new StackPanel { Orientation = Orientation.Horizontal };
            pair.Children.Add(_drawSheet);
            pair.Children.Add(_drawView);
            content.Children.Add(pair);
            content.Children.Add(_place);
            if (_drawOn.Hint != null)
            {
                content.Children.Add(Theme.Hint(_drawOn.Hint));
            }
        }
        else if (!relink)
        {
            content.Children.Add(_place);
            if (!canPlaceOnSheet)
            {
                // Without an open sheet, the hint explains why placing is unavailable.
                content.Children.Add(Theme.Hint(_linkSchedules
                    ? "Open a sheet or layout to check and place them. Without one they are linked only and wait in Manage Links as Not placed."
                    : "Open a sheet first to place the schedule as you link it."));
            }
            else if (_linkSchedules)
            {
                content.Children.Add(Theme.Hint(
                    "Next you see the sheet with the new schedules on it. Move them, then click Link."));
            }
        }

        // Run here because the split hint and OK button exist by now, and the visibility of the
        // place box depends on the choice.
        DrawOnChanged();
        _more = MoreOptions("Line style and weight, title rows, column width, font, large schedules", more);
        content.Children.Add(_more);

        return content;
    }

    // Several workbooks in all switch the host to linking every one of them; fewer leave it to this window.
    private bool Adds(IReadOnlyList<string> files)
    {
        var paths = new List<string>();
        if (_file != null)
        {
            paths.Add(_file);
        }

        foreach (var file in files)
        {
            // A file already here is not added twice.
            if (!paths.Contains(file, StringComparer.OrdinalIgnoreCase))
            {
                paths.Add(file);
            }
        }

        if (paths.Count < 2)
        {
            return false;
        }

        // The workbook on screen stays at the top of the list.
        SwitchToMany = paths;
        // Closing with false tells the host no single link was made; it then reads SwitchToMany.
        DialogResult = false;
        return true;
    }

    // Several workbooks chosen switch to linking them all; a single one replaces the workbook shown.
    private void AddWorkbooks()
    {
        var dialog = new OpenFileDialog { Filter = ExcelFilter, Title = "Add Excel schedules", CheckFileExists = true, Multiselect = true };
        var folder = _file != null ? Path.GetDirectoryName(_file) : _settings.LastFolder;
        if (!string.IsNullOrEmpty(folder) && Directory.Exists(folder))
        {
            dialog.InitialDirectory = folder;
        }

        if (dialog.ShowDialog(this) != true || dialog.FileNames.Length == 0)
        {
            return;
        }

        // Remembered before Adds decides, so the folder is kept in both cases.
        _settings.LastFolder = Path.GetDirectoryName(dialog.FileNames[0]);
        if (Adds(dialog.FileNames))
        {
            return;
        }

        // One chosen after all keeps the old behaviour: replace the source shown.
        LoadFile(dialog.FileNames[0]);
    }

    /// <summary>
    /// With a draw-on choice, DrawOnChoice.Confirmed decides from the Sheet button; without one the
    /// target is always a drafting view.
    /// </summary>
    private DrawTarget Target => _drawOn?.Confirmed(_drawSheet.IsChecked == true) ?? DrawTarget.DraftingView;

    /// <summary>
    /// Only link-schedules mode changes the OK text; otherwise, or before the button exists, it
    /// returns without change.
    /// </summary>
    private void UpdateOkLabel()
    {
        if (!_linkSchedules || _ok == null)
        {
            return;
        }

        // A place happens when the box is enabled and either ticked or the target is the sheet
        // itself; in that case the next step is a check on the sheet, so the button says so.
        var willPlace = _place.IsEnabled && (_place.IsChecked == true || (_drawOn != null && Target == DrawTarget.Sheet));
        _ok.Content = willPlace ? "Next: check on the sheet" : "Link";
    }

    private void DrawOnChanged()
    {
        UpdateOkLabel();
        // Only true when a draw-on choice is offered and the Sheet button gives a sheet target.
        var sheet = _drawOn != null && Target == DrawTarget.Sheet;
        if (_drawOn != null)
        {
            // DrawOnChoice decides whether the place box still applies to the chosen target.
            _place.Visibility = DrawOnChoice.PlaceBoxApplies(Target) ? Visibility.Visible : Visibility.Collapsed;
        }

        // The catalog's IsAutoCad flag takes precedence; otherwise the text describes tables on
        // the sheet or separate drafting views.
        _splitHint.Text = _catalog.IsAutoCad
            ? "Each piece is its own block (NAME PART 2 OF 3), placed down for row pieces and across for "
              + "column pieces with a 1/2\" gap. A merged cell is never cut: the break moves to keep it whole."
            : sheet
                ? "Each piece is its own table on the sheet (NAME PART 2 OF 3): row pieces go one under the "
                  + "other and column pieces side by side, with a 1/2\" gap. A merged cell is never cut: the "
                  + "break moves to keep it whole."
                : "Each piece is its own drafting view (NAME PART 2 OF 3) so the pieces can go on different "
                  + "sheets; only part 1 is placed on the active sheet. A merged cell is never cut: the break "
                  + "moves to keep it whole.";
    }

    private void Browse()
    {
        // Allows one file only; choosing several is handled by AddWorkbooks.
        var dialog = new OpenFileDialog
        {
            Filter = ExcelFilter,
            Title = "Choose an Excel schedule",
            CheckFileExists = true,
            Multiselect = false
        };

        // Starts in the shown workbook's folder, else the last folder remembered, provided it
        // still exists.
        var folder = _file != null ? Path.GetDirectoryName(_file) : _settings.LastFolder;
        if (!string.IsNullOrEmpty(folder) && Directory.Exists(folder))
        {
            dialog.InitialDirectory = folder;
        }

        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        _settings.LastFolder = Path.GetDirectoryName(dialog.FileName);
        LoadFile(dialog.FileName);
    }

    /// <summary>
    /// Clears everything from the previous workbook and reads the new file's sheet list on a
    /// background task. The result is handled on the UI thread, and only if no later load has
    /// started. Selecting the starting sheet triggers LoadSheet through the SelectionChanged
    /// handler.
    /// </summary>
    private void LoadFile(string path)
    {
        // Change is offered once a workbook is shown.
        if (_changeButton != null)
        {
            _changeButton.Visibility = Visibility.Visible;
        }

        // Captured for the check in the continuation; any later LoadFile or LoadSheet makes this
        // read stale.
        int version = ++_loadVersion;
        // A new workbook brings its first preview into view again.
        _showPreviewOnce = true;
        _file = path;
        // Cleared so that Changed, Rebuild and Confirm see nothing from the old workbook while the
        // read runs.
        _snapshot = null;
        _sheet = null;
        _plan = null;
        _path.Text = path;
        _path.ToolTip = path;
        _ok.IsEnabled = false;
        _sheets.IsEnabled = false;
        _preview.ShowMessage("Reading the workbook...");
        Steps?.SetCurrent(0);

        Task.Run(() =>
        {
            var snapshot = SourceSnapshot.Read(path);
            // The stream is disposed once the sheet names are listed; the snapshot stays for later
            // sheet reads.
            using var stream = snapshot.OpenStream();
            return (snapshot, _reader.ListSheets(stream));
        }).ContinueWith(t => Dispatcher.BeginInvoke(new Action(() =>
        {
            if (version != _loadVersion)
            {
                return;
            }

            // Checked before t.Result, which would throw for a faulted task.
            if (t.IsFaulted)
            {
                Fail(t.Exception?.GetBaseException(), path);
                return;
            }

            _snapshot = t.Result.snapshot;

            // Hidden sheets are left out of the list.
            var names = t.Result.Item2.Where(sh => !sh.IsHidden).Select(sh => sh.Name).ToList();
            _filling = true;
            _sheets.Items.Clear();
            foreach (var name in names)
            {
                _sheets.Items.Add(name);
            }

            // Reset before the empty check, so the guard never stays on. With no visible sheets
            // the sheet box stays disabled and OK stays off.
            _filling = false;
            if (names.Count == 0)
            {
                _preview.ShowMessage("The workbook has no visible sheets.");
                return;
            }

            _sheets.IsEnabled = true;
            Steps?.SetCurrent(1);

            // RelinkSheet.Start picks the sheet from the pending name; the name is cleared so it
            // applies only to this workbook.
            var start = RelinkSheet.Start(names, _pendingSheet);
            _pendingSheet = null;
            // With no sheet chosen, the user must pick one; its status message is used when given.
            if (start.Selected == null)
            {
                _sheets.SelectedItem = null;
                _ok.IsEnabled = false;
                _preview.ShowMessage("Pick the worksheet to use.");
                SetStatus(start.Message ?? "Pick the worksheet to use.", Theme.Warning);
                _sheets.Focus();
                return;
            }

            // Setting the item fires SelectionChanged with _filling off, which starts LoadSheet.
            _sheets.SelectedItem = start.Selected;
        })), System.Threading.Tasks.TaskScheduler.Default);
    }

    /// <summary>
    /// Reads the selected sheet from the current snapshot on a background task, then sets _sheet
    /// and rebuilds on the UI thread. Nothing happens until both a sheet name and a snapshot exist.
    /// </summary>
    private void LoadSheet()
    {
        var sheet = _sheets.SelectedItem as string;
        // Copied to locals so the task reads what was chosen now, even if the fields change before
        // it runs.
        var snapshot = _snapshot;
        if (sheet == null || snapshot == null)
        {
            return;
        }

        // The raise also makes any read of an earlier selection stale, so quick changes of sheet
        // show only the last one.
        int version = ++_loadVersion;
        _sheet = null;
        _ok.IsEnabled = false;
        _preview.ShowMessage("Laying out the sheet...");

        Task.Run(() =>
        {
            using var stream = snapshot.OpenStream();
            return _reader.ReadSheet(stream, sheet);
        }).ContinueWith(t => Dispatcher.BeginInvoke(new Action(() =>
        {
            if (version != _loadVersion)
            {
                return;
            }

            if (t.IsFaulted)
            {
                Fail(t.Exception?.GetBaseException(), snapshot.Path);
                return;
            }

            _sheet = t.Result;
            // Forces the title-row list to be rebuilt for this sheet.
            _detectedTitles = -1;
            Rebuild();
        })), System.Threading.Tasks.TaskScheduler.Default);
    }

    /// <summary>
    /// Ignored until a sheet has been read. Otherwise the timer is restarted, which pushes the
    /// pending Rebuild another 300 ms out.
    /// </summary>
    private void Changed()
    {
        if (_sheet == null || _debounce == null)
        {
            return;
        }

        _debounce.Stop();
        _debounce.Start();
    }

    /// <summary>
    /// Builds the pieces from the current options, previews the first piece, and updates the
    /// footer, status, OK button and step. It builds a second time when refilling the title-row
    /// list changed the choice the first build used.
    /// </summary>
    private void Rebuild()
    {
        if (_sheet == null)
        {
            return;
        }

        try
        {
            var options = CurrentOptions();
            var pieces = _builder.BuildPieces(_sheet, options);
            // Only part 1 is previewed and confirmed; the footer says so when there are more
            // parts.
            var plan = pieces[0].Plan;

            // Example: the first build after a new sheet uses TitleRows null, because the list is
            // still empty. FillTitleRows then finds 2 rows and selects a pending value of 1, so
            // the selection no longer matches and the plan is rebuilt with 1.
            FillTitleRows(plan.DetectedTitleRows);
            // A refill that changed the title-row choice redraws with the choice now shown.
            if ((_titleRows.SelectedItem as TitleChoice)?.Rows != options.TitleRows)
            {
                pieces = _builder.BuildPieces(_sheet, CurrentOptions());
                plan = pieces[0].Plan;
            }

            _plan = plan;
            _preview.Show(plan);
            // After the redraw, at Loaded priority so the preview has been laid out first. Only once, at
            // the first drawing, so later changes do not override her own scroll.
            if (_showPreviewOnce)
            {
                _showPreviewOnce = false;
                // At Loaded priority the preview has been laid out before it is brought into view.
                Dispatcher.BeginInvoke(new Action(() => _preview.BringIntoView()),
                    DispatcherPriority.Loaded);
            }

            // The footer gives PreviewFooter's summary plus, for example, "(showing part 1 of 3)"
            // when there are three pieces.
            _info.Text = PreviewFooter.Text(plan)
                + (pieces.Count > 1
                    ? string.Format(CultureInfo.InvariantCulture, "    (showing part 1 of {0})", pieces.Count)
                    : string.Empty);
            _info.ToolTip = _info.Text;
            _ok.IsEnabled = !plan.IsEmpty;

            // Warnings from every piece, with duplicates removed; the size advice goes first when
            // SizeAdvice returns one.
            var warnings = pieces.SelectMany(p => p.Plan.Warnings).Distinct().ToList();
            string splitHint = SizeAdvice.SplitHint(plan.Width, plan.Height,
                pieces.Count > 1 || _split.IsChecked == true);
            if (splitHint != null)
            {
                warnings.Insert(0, splitHint);
            }

            var notes = pieces.SelectMany(p => p.Notes).Distinct().ToList();
            // An empty plan gives a fixed message; otherwise warnings then notes are joined with
            // spaces, coloured as a warning when there is any warning or nothing to draw.
            SetStatus(plan.IsEmpty ? "Nothing to draw on this sheet."
                : string.Join(" ", warnings.Concat(notes)),
                plan.IsEmpty || warnings.Count > 0 ? Theme.Warning : null);

            Steps?.SetCurrent(plan.IsEmpty ? 1 : 2);
        }
        catch (DrawingPlanException ex)
        {
            _plan = null;
            _ok.IsEnabled = false;
            _preview.ShowMessage(ex.Message);
        }
        catch (Exception ex)
        {
            _plan = null;
            _ok.IsEnabled = false;
            Log.Error("Preview failed for " + _file, ex);
            _preview.ShowMessage("The preview could not be drawn: " + ex.Message);
        }
    }

    /// <summary>
    /// Leaves the list untouched when the count of detected rows is unchanged, so the current
    /// choice stays. Otherwise it lists Automatic (null) and then 0 up to detected minus 1, and
    /// keeps the pending value, else the current one, else Automatic. Example: choosing 2, then a
    /// sheet that detects 1 lists Automatic and 0, so the choice falls back to Automatic.
    /// </summary>
    private void FillTitleRows(int detected)
    {
        if (detected == _detectedTitles)
        {
            return;
        }

        _detectedTitles = detected;
        // A null choice matches the Automatic entry, whose Rows is also null.
        int? selected = _pendingTitles ?? (_titleRows.SelectedItem as TitleChoice)?.Rows;
        _pendingTitles = null;

        // Stops the refill from calling Changed while items are cleared and reselected.
        _filling = true;
        _titleRows.Items.Clear();
        _titleRows.Items.Add(new TitleChoice(null, $"Automatic ({detected} found)"));
        for (int i = 0; i < detected; i++)
        {
            _titleRows.Items.Add(new TitleChoice(i, i.ToString(CultureInfo.InvariantCulture)));
        }

        _titleRows.SelectedItem = _titleRows.Items.Cast<TitleChoice>()
            .FirstOrDefault(c => c.Rows == selected) ?? _titleRows.Items[0];
        _filling = false;
    }

    /// <summary>
    /// Items for the combo boxes; ToString gives the text each box shows, and the other property
    /// carries the value read back.
    /// </summary>
    private sealed class TitleChoice
    {
        public TitleChoice(int? rows, string text) { Rows = rows; Text = text; }
        public int? Rows { get; }
        public string Text { get; }
        public override string ToString() { return Text; }
    }

    private sealed class StyleChoice
    {
        public StyleChoice(string name, string text) { Name = name; Text = text; }
        public string Name { get; }
        public string Text { get; }
        public override string ToString() { return Text; }
    }

    /// <summary>
    /// Also used for the repeat-rows and repeat-columns lists, where Value is a count.
    /// </summary>
    private sealed class WeightChoice
    {
        public WeightChoice(int value, string text) { Value = value; Text = text; }
        public int Value { get; }
        public string Text { get; }
        public override string ToString() { return Text; }
    }

    // Weight 0 takes the weight from the line style; 1 through 5 are the catalog's weights.
    private void FillWeights(ComboBox box, int selected)
    {
        box.Items.Clear();
        box.Items.Add(new WeightChoice(0, _catalog.StyleWeightText));

        for (int i = 1; i <= 5; i++)
        {
            box.Items.Add(new WeightChoice(i, _catalog.WeightText(i)));
        }

        // A value outside 0 to 5 falls back to weight 1; for example, 7 selects 1.
        box.SelectedItem = box.Items.Cast<WeightChoice>().FirstOrDefault(c => c.Value == selected)
            ?? box.Items[1]; // the default, weight 1
    }

    private void FillStyles(ComboBox box, string selected)
    {
        box.Items.Clear();
        // The empty name stands for the catalog's default style and is stored as an empty string.
        box.Items.Add(new StyleChoice(string.Empty, _catalog.DefaultStyleText));

        // The selected style is passed along so a style missing from the catalog still shows as its
        // own choice.
        foreach (var name in StyleChoices.Names(_catalog.LineStyles, selected))
        {
            box.Items.Add(new StyleChoice(name, name));
        }

        // Matched without regard to case; a name not in the list selects the default entry.
        box.SelectedItem = box.Items.Cast<StyleChoice>().FirstOrDefault(c =>
            string.Equals(c.Name, selected, StringComparison.OrdinalIgnoreCase)) ?? box.Items[0];
    }

    // One place for a given set of lines.
    private void FillLineChoices(LinkOptions options)
    {
        // Kept even when the style's weight is used, so the box shows 0 while the number survives
        // for CurrentOptions.
        _rememberedWeight = options.LineWeight;
        FillStyles(_lineStyle, options.LineStyle);
        FillWeights(_lineWeight, options.UseStyleWeight ? 0 : options.LineWeight);
        _keepExcelWeights.IsChecked = !options.FlattenWeights;
        _perRole.IsChecked = options.PerRoleLines;
        // Visibility is set directly because setting IsChecked raises Checked or Unchecked only
        // when the value changes.
        _singleLines.Visibility = options.PerRoleLines ? Visibility.Collapsed : Visibility.Visible;
        _roleLines.Visibility = options.PerRoleLines ? Visibility.Visible : Visibility.Collapsed;
        _pendingRoles = options;
    }

    // One place for how this schedule is cut up.
    private void FillSplit(SplitSettings split)
    {
        _split.IsChecked = split.IsActive;
        _splitPanel.Visibility = split.IsActive ? Visibility.Visible : Visibility.Collapsed;
        _splitRows.Text = split.RowsPerPiece > 0
            ? split.RowsPerPiece.ToString(CultureInfo.InvariantCulture) : string.Empty;
        _splitWidth.Text = split.MaxWidthInches > 0
            ? split.MaxWidthInches.ToString("0.##", CultureInfo.InvariantCulture) : string.Empty;
        _rowBreaks.Text = SplitInput.FormatRows(split.RowBreaks);
        _columnBreaks.Text = SplitInput.FormatColumns(split.ColumnBreaks);

        // -1 stands for automatic: the title and heading rows.
        _repeatRows.Items.Clear();
        _repeatRows.Items.Add(new WeightChoice(-1, "Automatic (title and heading rows)"));
        for (int i = 0; i <= 10; i++)
        {
            _repeatRows.Items.Add(new WeightChoice(i, i.ToString(CultureInfo.InvariantCulture)));
        }

        _repeatRows.SelectedItem = _repeatRows.Items.Cast<WeightChoice>()
            .FirstOrDefault(c => c.Value == (split.RepeatRows ?? -1)) ?? _repeatRows.Items[0];

        _repeatColumns.Items.Clear();
        for (int i = 0; i <= 5; i++)
        {
            _repeatColumns.Items.Add(new WeightChoice(i, i.ToString(CultureInfo.InvariantCulture)));
        }

        _repeatColumns.SelectedItem = _repeatColumns.Items.Cast<WeightChoice>()
            .FirstOrDefault(c => c.Value == split.RepeatColumns) ?? _repeatColumns.Items[1];
    }

    /// <summary>
    /// Returns an empty setting when splitting is off, the parsed setting when the input is good
    /// and gives a limit or break, and null otherwise, showing why under the split boxes. Parsing
    /// stops at the first error, and an error opens the More expander so the message can be seen.
    /// </summary>
    private SplitSettings CurrentSplit()
    {
        _splitProblem.Visibility = Visibility.Collapsed;
        // Reset each time so a muted note left from an earlier call does not colour a later error.
        _splitProblem.Foreground = Theme.Bad;
        if (_split.IsChecked != true)
        {
            return new SplitSettings();
        }
        var split = new SplitSettings
        {
            RepeatRows = (_repeatRows.SelectedItem as WeightChoice)?.Value is { } rows && rows >= 0 ? rows : null,
            RepeatColumns = (_repeatColumns.SelectedItem as WeightChoice)?.Value ?? 1
        };
        string error = null;
        if (SplitInput.TryParseRowLimit(_splitRows.Text, out int limit, out error))
        {
            split.RowsPerPiece = limit;
        }

        // Each later parse runs only while no error has been set, so only the first problem is
        // reported.
        if (error == null && SplitInput.TryParseWidthLimit(_splitWidth.Text, out double width, out error))
        {
            split.MaxWidthInches = width;
        }

        IReadOnlyList<int> rowBreaks = Array.Empty<int>();
        IReadOnlyList<int> columnBreaks = Array.Empty<int>();
        if (error == null && !SplitInput.TryParseRows(_rowBreaks.Text, out rowBreaks, out error))
        {
            rowBreaks = Array.Empty<int>();
        }

        if (error == null && !SplitInput.TryParseColumns(_columnBreaks.Text, out columnBreaks, out error))
        {
            columnBreaks = Array.Empty<int>();
        }

        if (error != null)
        {
            _splitProblem.Text = error;
            _splitProblem.Visibility = Visibility.Visible;
            if (_more != null)
            {
                _more.IsExpanded = true;
            }

            return null;
        }

        split.RowBreaks = rowBreaks;
        split.ColumnBreaks = columnBreaks;

        // A ticked box with nothing entered is not an error, so the message is muted; still null,
        // so Confirm will not go ahead.
        if (!split.IsActive)
        {
            _splitProblem.Text = "Enter a row limit, a width limit or break points to split the schedule.";
            _splitProblem.Foreground = Theme.Muted;
            _splitProblem.Visibility = Visibility.Visible;
            return null;
        }

        return split;
    }

    private void FillRole(LineRole role, ComboBox style, ComboBox weight)
    {
        // The options handed over, or defaults when none were, give this kind's style and weight.
        var line = (_pendingRoles ?? new LinkOptions()).RoleLine(role);
        FillStyles(style, line.Style);
        FillWeights(weight, line.Weight);
    }

    // The fonts are the ones Windows has installed, with the Schedule Link default first and never
    // repeated in the list.
    private void FillFonts(string selected)
    {
        _font.Items.Clear();
        _font.Items.Add(new StyleChoice(string.Empty, "Arial Narrow (Schedule Link default)"));
        foreach (var family in FontSupport.InstalledFamilies())
        {
            if (string.Equals(family, "Arial Narrow", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            _font.Items.Add(new StyleChoice(family, family));
        }

        _font.SelectedItem = _font.Items.Cast<StyleChoice>().FirstOrDefault(c =>
            string.Equals(c.Name, selected, StringComparison.OrdinalIgnoreCase)) ?? _font.Items[0];
    }

    /// <summary>
    /// Reads every control into a new LinkOptions. It calls CurrentSplit, which also updates the
    /// split message, and uses an unsplit setting while the split input is not usable.
    /// </summary>
    private LinkOptions CurrentOptions()
    {
        var options = new LinkOptions
        {
            SheetName = _sheets.SelectedItem as string,
            // The default area, or the range picked.
            RangeMode = _customRange.IsChecked == true ? DrawRangeMode.Range : DrawRangeMode.PrintAreaOrUsedRange,
            Range = _customRange.IsChecked == true ? _range.Text.Trim() : null,
            TitleRows = (_titleRows.SelectedItem as TitleChoice)?.Rows,
            ColumnWidthPercent = (int)_columnWidth.Value,
            LineStyle = (_lineStyle.SelectedItem as StyleChoice)?.Name ?? string.Empty,
            FlattenWeights = _keepExcelWeights.IsChecked != true,
            PerRoleLines = _perRole.IsChecked == true,
            FontName = (_font.SelectedItem as StyleChoice)?.Name ?? string.Empty,
            Split = CurrentSplit() ?? new SplitSettings()
        };
        // Example: with 3 chosen, the remembered weight becomes 3; choosing 0 next leaves
        // LineWeight at 3 and sets UseStyleWeight.
        int weight = (_lineWeight.SelectedItem as WeightChoice)?.Value ?? _rememberedWeight;
        if (weight > 0)
        {
            _rememberedWeight = weight;
        }

        options.LineWeight = _rememberedWeight;
        options.UseStyleWeight = weight == 0;

        foreach (var (role, boxes) in _roleBoxes)
        {
            // A kind with no weight selected gets weight 1; a missing style gives a null name.
            options.SetRoleLine(role, new LineSpec(
                (boxes.Style.SelectedItem as StyleChoice)?.Name,
                (boxes.Weight.SelectedItem as WeightChoice)?.Value ?? 1));
        }

        return options;
    }

    /// <summary>
    /// Disables OK and shows the message from SourceFiles.ReadFailure in both the preview and the
    /// status. Only failures that are neither a missing file nor a WorkbookReadException are
    /// logged.
    /// </summary>
    private void Fail(Exception ex, string path)
    {
        _ok.IsEnabled = false;
        string message = SourceFiles.ReadFailure(ex);
        if (ex != null && !(ex is FileNotFoundException) && !(ex is WorkbookReadException))
        {
            Log.Error("Reading " + path, ex);
        }

        _preview.ShowMessage(message);
        SetStatus(message, Theme.Bad);
    }

    /// <summary>
    /// Runs only with a file and a non-empty plan, and not while the split input is unusable. It
    /// saves the options and choices to the settings, builds the request and closes the dialog with
    /// true.
    /// </summary>
    private void Confirm()
    {
        if (_file == null || _plan == null || _plan.IsEmpty)
        {
            return;
        }

        if (_split.IsChecked == true && CurrentSplit() == null)
        {
            return; // CurrentSplit has already said what is missing
        }

        var options = CurrentOptions();
        // The options are read again here, so the request matches the controls even if a debounced
        // rebuild is still pending.
        _settings.Remember(options);

        // Drawn on the sheet, the schedule is already there, so there is nothing to place as well.
        bool sheetOnly = Target == DrawTarget.Sheet;
        // The place choice is saved only when the box could be used and the target is not the
        // sheet itself.
        if (_place.IsEnabled && !sheetOnly)
        {
            _settings.PlaceOnSheet = _place.IsChecked == true;
        }

        // DrawOnChoice.ToRemember decides whether the target is saved; when it returns null the
        // saved choice stays as it was.
        var drawOnTarget = _drawOn?.ToRemember(sheetOnly);
        if (drawOnTarget != null)
        {
            _settings.DrawOnSheet = drawOnTarget.Value;
        }

        _settings.Save();

        Steps?.SetCurrent(3);
        // Drawing straight onto the sheet never asks for a place as well.
        bool place = !sheetOnly && _place.IsEnabled && _place.IsChecked == true;
        Request = new LinkRequest(_file, options, place, sheetOnly);
        DialogResult = true;
    }
}
