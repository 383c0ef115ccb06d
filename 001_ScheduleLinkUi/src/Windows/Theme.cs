/*
 * Builds the look shared by the add-in's windows: a light and a dark palette of frozen brushes,
 * chosen through Mode, with system colours taking over most roles under Windows high contrast.
 * Apply merges a cached dictionary of keyed styles and a custom window template into a window and
 * sets its colours and font. The factory methods then make text, buttons, cards, bars, chips and
 * grid rows from the current brushes. Brushes are read when a control or style is built, so
 * SetMode affects only what is built afterwards, and it clears the style cache so that cache is
 * rebuilt too.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Shell;
using Color = System.Windows.Media.Color;
using FontFamily = System.Windows.Media.FontFamily;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using VerticalAlignment = System.Windows.VerticalAlignment;

namespace ScheduleLink.Ui.Windows;

/// <summary>
/// The house style of every window: the colours of the light and dark themes, the fonts, the
/// standard controls, and the keyed styles the windows look up.
/// </summary>
public static class Theme
{
    /// <summary>One theme's colours, all frozen.</summary>
    private sealed class Palette
    {
        /// <summary>
        /// Each argument is a colour string that the WPF colour converter parses, taken in the same
        /// order as the fields below.
        /// </summary>
        public Palette(string background, string surface, string surface2, string text, string muted,
            string divider, string borderStrong, string accent, string good, string warning, string bad,
            string coral, string coralWash, string tint, string previewSurround)
        {
            Background = Brush(background);
            Surface = Brush(surface);
            Surface2 = Brush(surface2);
            Text = Brush(text);
            Muted = Brush(muted);
            Divider = Brush(divider);
            BorderStrong = Brush(borderStrong);
            Accent = Brush(accent);
            Good = Brush(good);
            Warning = Brush(warning);
            Bad = Brush(bad);
            Coral = Brush(coral);
            CoralWash = Brush(coralWash);
            Tint = Brush(tint);
            PreviewSurround = Brush(previewSurround);
        }

        public readonly Brush Background, Surface, Surface2, Text, Muted, Divider, BorderStrong, Accent,
            Good, Warning, Bad, Coral, CoralWash, Tint, PreviewSurround;

        /// <summary>
        /// ConvertFromString returns an object, hence the cast to Color; the brush is then frozen
        /// so one instance can be shared by every window.
        /// </summary>
        private static Brush Brush(string hex) => Frozen((Color)ColorConverter.ConvertFromString(hex));
    }

    private static readonly Palette Light = new("#F7F8F8", "#FFFFFF", "#EEF1F1", "#1B2426", "#5E6B6E",
        "#D9DEDF", "#9AA5A8", "#0F7A6C", "#1E7F4F", "#A15C00", "#C0362C", "#E8664A", "#FDEDE8", "#E6F4EE", "#E3E6E7");

    private static readonly Palette Dark = new("#1F2426", "#272D30", "#30373A", "#E8ECEC", "#A3AEB1",
        "#3C4548", "#6B777A", "#5FD3B3", "#5CC98C", "#E5A84B", "#F07A6E", "#F08066", "#4A2E28", "#23403B", "#2B3134");

    /// <summary>
    /// Picked again on every read, so any brush property read after SetMode comes from the new
    /// palette.
    /// </summary>
    private static Palette P => Mode == ThemeMode.Dark ? Dark : Light;

    /// <summary>
    /// Null until Styles first builds the dictionary, and reset to null by SetMode.
    /// </summary>
    private static ResourceDictionary? _styles;

    /// <summary>The theme the host is in; the windows follow it.</summary>
    public static ThemeMode Mode { get; private set; } = ThemeMode.Light;

    /// <summary>Windows' high contrast setting; the theme then leaves the system colours alone.</summary>
    public static bool HighContrast => SystemParameters.HighContrast;

    /// <summary>The icon tone that reads on the current theme's background.</summary>
    public static IconTone IconTone => Mode == ThemeMode.Dark && !HighContrast ? IconTone.OnDark : IconTone.OnLight;

    /// <summary>Follows the host's theme; windows opened from now on take its colours.</summary>
    public static void SetMode(ThemeMode mode)
    {
        Mode = mode;
        // The styles carry the old colours, so they are built again when next asked for.
        _styles = null;
    }

    /// <summary>
    /// Under high contrast these roles fall back to the system brushes so the user's chosen colours
    /// win. Good, Warning and Bad below always take the palette colours.
    /// </summary>
    public static Brush Background => HighContrast ? SystemColors.WindowBrush : P.Background;
    public static Brush Surface => HighContrast ? SystemColors.WindowBrush : P.Surface;
    public static Brush Surface2 => HighContrast ? SystemColors.ControlBrush : P.Surface2;
    public static Brush Text => HighContrast ? SystemColors.WindowTextBrush : P.Text;
    public static Brush Muted => HighContrast ? SystemColors.GrayTextBrush : P.Muted;
    public static Brush Divider => HighContrast ? SystemColors.WindowTextBrush : P.Divider;
    public static Brush BorderStrong => HighContrast ? SystemColors.WindowTextBrush : P.BorderStrong;
    public static Brush Accent => HighContrast ? SystemColors.HighlightBrush : P.Accent;
    public static Brush Good => P.Good;
    public static Brush Warning => P.Warning;
    public static Brush Bad => P.Bad;
    public static Brush Coral => HighContrast ? SystemColors.HighlightBrush : P.Coral;
    public static Brush CoralWash => HighContrast ? SystemColors.WindowBrush : P.CoralWash;
    public static Brush Tint => HighContrast ? SystemColors.HighlightBrush : P.Tint;
    public static Brush PreviewSurround => HighContrast ? SystemColors.ControlBrush : P.PreviewSurround;

    // Paper stays paper in either theme: what is drawn is what is printed.
    public static readonly Brush Paper = Frozen(Colors.White);
    /// <summary>
    /// These are static readonly and ignore both Mode and high contrast, because they stand for
    /// printed paper.
    /// </summary>
    public static readonly Brush PaperInk = Frozen(Colors.Black);
    public static readonly Brush PaperNote = Frozen(Color.FromRgb(0x6B, 0x6B, 0x6B));
    public static readonly Brush PaperTable = Frozen(Color.FromRgb(0xF3, 0xF3, 0xF3));
    public static readonly Brush PaperProblem = Frozen(Color.FromRgb(0xC0, 0x36, 0x2C));

    public static readonly FontFamily UiFont = new("Segoe UI");
    public static readonly FontFamily MonoFont = new("Consolas, Courier New");

    /// <summary>
    /// A frozen brush cannot be changed afterwards, and WPF can then share it across elements and
    /// threads.
    /// </summary>
    public static Brush Frozen(Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }

    /// <summary><paramref name="amount"/> of <paramref name="colour"/> laid over <paramref name="over"/>: 0.16 is a faint wash.</summary>
    public static Color Mix(Color colour, Color over, double amount)
    {
        // Moves each channel from over toward colour by amount. For example, colour R 200 over R
        // 100 at 0.16 gives 100 + 100 × 0.16 = 116. An amount of 0 returns over and 1 returns
        // colour, and values between keep each channel within byte range.
        byte Channel(byte a, byte b) => (byte)Math.Round(b + (a - b) * amount);
        return Color.FromRgb(Channel(colour.R, over.R), Channel(colour.G, over.G), Channel(colour.B, over.B));
    }

    /// <summary>
    /// Dresses a window in the house style: colours, font, the keyed styles and the custom title bar.
    /// </summary>
    public static void Apply(Window window, bool resizable = false, bool tint = true)
    {
        // The same cached dictionary goes to every window and to WindowFrame.Attach, so keyed
        // lookups such as "Section" and "T.WindowTemplate" resolve from the window's resources.
        var styles = Styles()!;
        window.Resources.MergedDictionaries.Add(styles);
        // With tint off, the window keeps whatever background it already has.
        if (tint)
            window.Background = Background;
        window.Foreground = Text;
        window.FontFamily = UiFont;
        window.FontSize = 13;
        window.UseLayoutRounding = true;
        window.ResizeMode = resizable ? ResizeMode.CanResize : ResizeMode.NoResize;
        WindowFrame.Attach(window, styles);
    }

    /// <summary>The keyed styles: "Section", the close button of notices and the window template.</summary>
    public static ResourceDictionary? Styles()
    {
        // Built once and reused until SetMode clears it. Setters such as the Section foreground
        // hold the brush that was current when the dictionary was built.
        if (_styles != null)
            return _styles;
        var styles = new ResourceDictionary();

        var section = new Style(typeof(TextBlock));
        section.Setters.Add(new Setter(TextBlock.FontSizeProperty, 14.0));
        section.Setters.Add(new Setter(TextBlock.FontWeightProperty, FontWeights.SemiBold));
        section.Setters.Add(new Setter(TextBlock.ForegroundProperty, Text));
        section.Setters.Add(new Setter(FrameworkElement.MarginProperty, new Thickness(0, 14, 0, 4)));
        styles["Section"] = section;

        var close = new Style(typeof(Button));
        close.Setters.Add(new Setter(FrameworkElement.WidthProperty, PopupChrome.CloseSize));
        close.Setters.Add(new Setter(FrameworkElement.HeightProperty, PopupChrome.CloseSize));
        // The negative top and right margins pull the close button into the corner of its notice.
        close.Setters.Add(new Setter(FrameworkElement.MarginProperty, new Thickness(8, -4, -4, 0)));
        close.Setters.Add(new Setter(FrameworkElement.CursorProperty, System.Windows.Input.Cursors.Hand));
        close.Setters.Add(new Setter(Control.TemplateProperty, CloseTemplate()));
        // Stored under PopupChrome's key so notice code can find the style by that same name.
        styles[PopupChrome.NoticeCloseStyle] = close;

        styles["T.WindowTemplate"] = WindowTemplate();
        return _styles = styles;
    }

    // A drawn x on a square that reddens under the pointer.
    private static ControlTemplate CloseTemplate()
    {
        // The parts are named "Square" and "Mark" so the hover trigger's setters can target them
        // through TargetName.
        var square = new FrameworkElementFactory(typeof(Border), "Square");
        square.SetValue(Border.BackgroundProperty, Brushes.Transparent);
        square.SetValue(Border.CornerRadiusProperty, new CornerRadius(4));
        var mark = new FrameworkElementFactory(typeof(System.Windows.Shapes.Path), "Mark");
        // Two strokes that cross inside an 8 by 8 box, matching the fixed Width and Height set
        // below.
        mark.SetValue(System.Windows.Shapes.Path.DataProperty, Geometry.Parse("M 0,0 L 8,8 M 8,0 L 0,8"));
        mark.SetValue(System.Windows.Shapes.Shape.StrokeProperty, Muted);
        mark.SetValue(System.Windows.Shapes.Shape.StrokeThicknessProperty, 1.4);
        mark.SetValue(FrameworkElement.WidthProperty, 8.0);
        mark.SetValue(FrameworkElement.HeightProperty, 8.0);
        mark.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        mark.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        square.AppendChild(mark);

        var template = new ControlTemplate(typeof(Button)) { VisualTree = square };
        var hover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
        // On hover the square takes the Bad brush and the cross turns white so it stays readable
        // on it.
        hover.Setters.Add(new Setter(Border.BackgroundProperty, Bad, "Square"));
        hover.Setters.Add(new Setter(System.Windows.Shapes.Shape.StrokeProperty, Brushes.White, "Mark"));
        template.Triggers.Add(hover);
        return template;
    }

    // The caption row with the product glyph, the title and the three system buttons, over the
    // window's content.
    private static ControlTemplate WindowTemplate()
    {
        var frame = new FrameworkElementFactory(typeof(Border));
        // The TemplateBinding lets the Background set by Apply show through the custom frame.
        frame.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
        frame.SetValue(Border.BorderBrushProperty, Divider);
        frame.SetValue(Border.BorderThicknessProperty, new Thickness(1));

        var dock = new FrameworkElementFactory(typeof(DockPanel));
        var caption = new FrameworkElementFactory(typeof(DockPanel));
        caption.SetValue(DockPanel.DockProperty, Dock.Top);
        caption.SetValue(FrameworkElement.HeightProperty, WindowFrame.CaptionHeight);
        // Each button docks right after the one before, so Close ends rightmost, then Maximize,
        // then Minimize to its left.
        caption.AppendChild(CaptionButton("\u2715", SystemCommands.CloseWindowCommand, "Close"));
        caption.AppendChild(CaptionButton("\u25A1", SystemCommands.MaximizeWindowCommand, "Maximize"));
        caption.AppendChild(CaptionButton("\u2013", SystemCommands.MinimizeWindowCommand, "Minimize"));
        var glyph = new FrameworkElementFactory(typeof(Image));
        // A resource reference is looked up at run time in the window's resources, so the icon
        // appears only where "T.ProductIcon" is defined.
        glyph.SetResourceReference(Image.SourceProperty, "T.ProductIcon");
        glyph.SetValue(FrameworkElement.WidthProperty, 16.0);
        glyph.SetValue(FrameworkElement.HeightProperty, 16.0);
        glyph.SetValue(FrameworkElement.MarginProperty, new Thickness(10, 0, 8, 0));
        // The glyph has no dock set, so it takes DockPanel's default of left. The title is added
        // last and fills the space left between the glyph and the buttons.
        caption.AppendChild(glyph);
        var title = new FrameworkElementFactory(typeof(TextBlock));
        // The binding to the templated parent keeps the caption text in step with the window's
        // Title.
        title.SetBinding(TextBlock.TextProperty, new Binding(nameof(Window.Title)) { RelativeSource = RelativeSource.TemplatedParent });
        title.SetValue(TextBlock.ForegroundProperty, Text);
        title.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        title.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
        caption.AppendChild(title);
        dock.AppendChild(caption);

        // The adorner layer is what drag marks and validation draw on.
        var adorner = new FrameworkElementFactory(typeof(System.Windows.Documents.AdornerDecorator));
        // The ContentPresenter shows the window's Content inside the decorator, so adorners drawn
        // by the content sit over it.
        adorner.AppendChild(new FrameworkElementFactory(typeof(ContentPresenter)));
        dock.AppendChild(adorner);
        frame.AppendChild(dock);
        return new ControlTemplate(typeof(Window)) { VisualTree = frame };
    }

    private static FrameworkElementFactory CaptionButton(string glyph, System.Windows.Input.RoutedCommand command, string tip)
    {
        var button = new FrameworkElementFactory(typeof(Button));
        button.SetValue(DockPanel.DockProperty, Dock.Right);
        button.SetValue(ContentControl.ContentProperty, glyph);
        // SystemCommands commands are routed commands, so they only act where a command binding
        // for them is reachable from the button.
        button.SetValue(ButtonBase.CommandProperty, command);
        button.SetValue(FrameworkElement.ToolTipProperty, tip);
        button.SetValue(FrameworkElement.WidthProperty, 46.0);
        button.SetValue(Control.BackgroundProperty, Brushes.Transparent);
        button.SetValue(Control.BorderThicknessProperty, new Thickness(0));
        button.SetValue(Control.ForegroundProperty, Text);
        // Not focusable, so clicking a caption button leaves keyboard focus in the window's
        // content.
        button.SetValue(UIElement.FocusableProperty, false);
        // Clicks on the button reach it instead of starting a drag of the caption.
        button.SetValue(WindowChrome.IsHitTestVisibleInChromeProperty, true);
        return button;
    }

    // ----- standard controls ------------------------------------------------------------------

    public static TextBlock Hint(string text) => new()
    {
        Text = text,
        Foreground = Muted,
        FontSize = 12,
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(0, 2, 0, 6)
    };

    /// <summary>
    /// The top margin of 8 is wider than Hint's 2, which sets each label apart from the control
    /// above it.
    /// </summary>
    public static TextBlock Label(string text) => new()
    {
        Text = text,
        Foreground = Text,
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(0, 8, 0, 2)
    };

    /// <summary>
    /// Takes its look from the cached "Section" style, so a heading built here uses the colours
    /// current when that dictionary was built.
    /// </summary>
    public static TextBlock Section(string text) => new() { Text = text, Style = (Style)Styles()!["Section"] };

    /// <summary>A push button; the primary one is filled with the accent colour.</summary>
    public static Button Button(string text, bool primary = false, bool isDefault = false)
    {
        // The left margin of 8 spaces buttons that sit side by side in a horizontal panel.
        var button = new Button
        {
            Content = text,
            IsDefault = isDefault,
            MinWidth = 80,
            Padding = new Thickness(14, 5, 14, 5),
            Margin = new Thickness(8, 0, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Left,
            Foreground = Text,
            Background = Surface2,
            BorderBrush = BorderStrong
        };
        // A primary button uses Coral for both fill and border with white text, replacing the
        // neutral colours set above.
        if (primary)
        {
            button.Background = Coral;
            button.BorderBrush = Coral;
            button.Foreground = Brushes.White;
        }
        return button;
    }

    /// <summary>
    /// A smaller, lighter button than Button, left-aligned with a little space above it.
    /// </summary>
    public static Button SmallButton(string text) => new()
    {
        Content = text,
        FontSize = 12,
        Padding = new Thickness(8, 2, 8, 2),
        Margin = new Thickness(0, 4, 0, 0),
        HorizontalAlignment = HorizontalAlignment.Left,
        Foreground = Text,
        Background = Surface2,
        BorderBrush = Divider
    };

    /// <summary>A button that sits in a card: full width, words to the left.</summary>
    public static Button CardButton(Button button)
    {
        // Restyles the button passed in and returns that same button, so the call can wrap a
        // constructor inline.
        button.HorizontalContentAlignment = HorizontalAlignment.Left;
        button.Padding = new Thickness(10, 6, 10, 6);
        button.Background = Surface2;
        button.BorderBrush = Divider;
        button.Foreground = Text;
        return button;
    }

    /// <summary>The window's head: icon, product, title and what the window is for.</summary>
    public static UIElement Header(string product, string title, string subtitle, ImageSource icon, UIElement? extra = null)
    {
        // The product name, title and subtitle stack in one column that is centred beside the
        // icon.
        var words = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        words.Children.Add(new TextBlock { Text = product, Foreground = Muted, FontSize = 12 });
        words.Children.Add(new TextBlock { Text = title, Foreground = Text, FontSize = 20, FontWeight = FontWeights.SemiBold });
        words.Children.Add(new TextBlock { Text = subtitle, Foreground = Muted, TextWrapping = TextWrapping.Wrap });
        var row = new DockPanel();
        var image = new Image { Source = icon, Width = 32, Height = 32, Margin = new Thickness(0, 0, 14, 0), VerticalAlignment = VerticalAlignment.Top };
        DockPanel.SetDock(image, Dock.Left);
        row.Children.Add(image);
        // extra must be docked right before the words are added, because the last child of the
        // DockPanel fills what is left.
        if (extra != null)
        {
            DockPanel.SetDock(extra, Dock.Right);
            row.Children.Add(extra);
        }
        row.Children.Add(words);
        var head = new Border
        {
            Child = row,
            Padding = new Thickness(24, 16, 24, 14),
            BorderBrush = Divider,
            BorderThickness = new Thickness(0, 0, 0, 1)
        };
        // Docked top, so the caller must put it in a DockPanel ahead of the element that fills the
        // window.
        DockPanel.SetDock(head, Dock.Top);
        return head;
    }

    /// <summary>
    /// Every card has the same 12-pixel bottom margin, so cards stacked in a panel come out evenly
    /// spaced.
    /// </summary>
    public static Border Card(UIElement content) => new()
    {
        Child = content,
        Background = Surface,
        BorderBrush = Divider,
        BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(8),
        Padding = new Thickness(16, 12, 16, 14),
        Margin = new Thickness(0, 0, 0, 12)
    };

    /// <summary>The bottom bar: the footer on the left, the actions on the right.</summary>
    /// <summary>The edit windows' frame: their body over a bar of Write and Cancel with a note on the backup kept.</summary>
    public static DockPanel WriteCancelFrame(UIElement body, Action write, bool writeIsDefault, string backupNote)
    {
        // write is only invoked on click, and nothing here closes the window, so closing is up to
        // the caller.
        var writeButton = Button("Write", primary: true, isDefault: writeIsDefault);
        writeButton.Click += (_, _) => write();
        var cancel = Button("Cancel");
        // On a modal window, IsCancel makes Escape and this button close it with DialogResult
        // false.
        cancel.IsCancel = true;
        var actions = new StackPanel { Orientation = Orientation.Horizontal };
        actions.Children.Add(writeButton);
        actions.Children.Add(cancel);
        var root = new DockPanel();
        // The bar is added before the body so it docks at the bottom and the body fills the rest.
        root.Children.Add(ButtonBar(actions, Hint(backupNote)));
        root.Children.Add(body);
        return root;
    }

    /// <summary>
    /// The bar docks at the bottom and stretches across the window, holding the actions on the
    /// right and the footer in what space is left.
    /// </summary>
    public static UIElement ButtonBar(UIElement actions, UIElement footer)
    {
        var row = new DockPanel();
        // Actions dock right and the footer, added last, fills the rest of the row on the left.
        DockPanel.SetDock(actions, Dock.Right);
        row.Children.Add(actions);
        row.Children.Add(footer);
        var bar = new Border
        {
            Child = row,
            Background = Surface,
            BorderBrush = Divider,
            BorderThickness = new Thickness(0, 1, 0, 0),
            Padding = new Thickness(24, 12, 24, 12)
        };
        // Docked bottom, so a DockPanel caller must add this before its filling content.
        DockPanel.SetDock(bar, Dock.Bottom);
        return bar;
    }

    /// <summary>
    /// Only sets colour and vertical alignment on the box passed in, then returns that same box.
    /// </summary>
    public static CheckBox Toggle(CheckBox box)
    {
        box.Foreground = Text;
        box.VerticalContentAlignment = VerticalAlignment.Center;
        return box;
    }

    /// <summary>Two choices side by side in one outline.</summary>
    public static FrameworkElement Segmented(RadioButton first, RadioButton second)
    {
        // The outer margins differ so the pair sits evenly inside the shared border.
        first.Margin = new Thickness(8, 4, 12, 4);
        second.Margin = new Thickness(0, 4, 8, 4);
        var pair = new StackPanel { Orientation = Orientation.Horizontal };
        pair.Children.Add(first);
        pair.Children.Add(second);
        return new Border
        {
            Child = pair,
            BorderBrush = Divider,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            HorizontalAlignment = HorizontalAlignment.Left
        };
    }

    /// <summary>A word in its own colour on a faint wash of it.</summary>
    public static UIElement Chip(string text, Brush brush) => new Border
    {
        CornerRadius = new CornerRadius(10),
        Padding = new Thickness(10, 2, 10, 3),
        Background = brush is SolidColorBrush solid && !HighContrast && Background is SolidColorBrush ground
            ? Frozen(Mix(solid.Color, ground.Color, 0.16))
            : Brushes.Transparent,
        BorderBrush = brush,
        BorderThickness = new Thickness(1),
        Child = new TextBlock { Text = text, Foreground = brush, FontWeight = FontWeights.SemiBold }
    };

    /// <summary>
    /// A label and its value on a new row of a two-column grid; a selectable value can be copied.
    /// </summary>
    public static void DetailRow(Grid grid, string label, string value, bool selectable)
    {
        // The new row's index is the current row count, so each call adds one row below the last.
        // The grid is expected to already have two columns.
        int row = grid.RowDefinitions.Count;
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        // The label has no column set, so it goes in column 0, with the value beside it in column
        // 1.
        var name = new TextBlock { Text = label, Foreground = Muted, Margin = new Thickness(0, 2, 12, 2) };
        Grid.SetRow(name, row);
        grid.Children.Add(name);
        // A selectable value uses a borderless read-only TextBox so its text can be selected and
        // copied while still looking like plain text.
        FrameworkElement shown = selectable
            ? new TextBox
            {
                Text = value,
                IsReadOnly = true,
                BorderThickness = new Thickness(0),
                Background = Brushes.Transparent,
                Foreground = Text,
                Padding = new Thickness(0),
                TextWrapping = TextWrapping.Wrap
            }
            : new TextBlock { Text = value, Foreground = Text, TextWrapping = TextWrapping.Wrap };
        shown.Margin = new Thickness(0, 2, 0, 2);
        Grid.SetRow(shown, row);
        Grid.SetColumn(shown, 1);
        grid.Children.Add(shown);
    }

    /// <summary>
    /// A muted hint painted in an empty box, leaving the box where it is in the layout (unlike
    /// <see cref="Placeholder.Wrap"/>, which puts it in a grid).
    /// </summary>
    public static void AttachPlaceholder(TextBox box, string text)
    {
        // The hint text is painted as a VisualBrush background, so it takes no layout space.
        // Stretch None keeps it at its natural size against the left edge.
        var hint = new VisualBrush(new TextBlock { Text = text, Foreground = Muted, Margin = new Thickness(4, 0, 0, 0) })
        {
            AlignmentX = AlignmentX.Left,
            AlignmentY = AlignmentY.Center,
            Stretch = Stretch.None
        };
        // When there is text, the background is reset to Surface, which replaces any background
        // the box had before.
        void Sync() => box.Background = string.IsNullOrEmpty(box.Text) ? hint : Surface;
        box.TextChanged += (_, _) => Sync();
        // Called once at once so a box that starts empty shows the hint before any text change.
        Sync();
    }
}
