using ScheduleLink.Ui.Drawing;
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using Color = System.Windows.Media.Color;
using FontFamily = System.Windows.Media.FontFamily;
using Path = System.Windows.Shapes.Path;

namespace ScheduleLink.Ui.Windows;

/// <summary>
/// A muted hint laid over a text box while it is empty.
/// </summary>
public static class Placeholder
{
    /// <summary>
    /// Returns the grid that now holds the box, and the caller puts that in the layout instead of
    /// the box.
    /// </summary>
    public static FrameworkElement Wrap(TextBox box, string text)
    {
        // Not hit-testable, so clicks on the hint go through to the text box under it.
        var hint = new TextBlock
        {
            Text = text,
            Foreground = Theme.Muted,
            IsHitTestVisible = false,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(12, 0, 0, 0)
        };
        // Only the text counts, so the hint stays up while an empty box has focus.
        void Sync() => hint.Visibility = string.IsNullOrEmpty(box.Text)
            ? Visibility.Visible : Visibility.Collapsed;
        box.TextChanged += (_, _) => Sync();
        // Run once now, so a box that already holds text starts with the hint hidden.
        Sync();

        // The grid takes over the box's margin, width and alignment, so swapping it in does not
        // move anything.
        var grid = new Grid
        {
            Margin = box.Margin,
            Width = box.Width,
            HorizontalAlignment = box.HorizontalAlignment
        };
        // The box's own margin and width are cleared, or they would be counted twice inside the
        // grid.
        box.Margin = new Thickness(0);
        box.ClearValue(FrameworkElement.WidthProperty);
        grid.Children.Add(box);
        // Added after the box, so the hint is drawn on top of it.
        grid.Children.Add(hint);
        return grid;
    }
}

/// <summary>
/// The measurements the confirm and guide popups share, so the two cannot drift apart again.
/// </summary>
public static class PopupChrome
{
    /// <summary>
    /// Width and height of the drawn close button.
    /// </summary>
    public const double CloseSize = 24;

    public const string NoticeCloseStyle = "T.NoticeClose";

    /// <summary>
    /// A close button in the style its key names, wired to close its popup. Where that style is
    /// not found, a borderless button with a drawn x is used instead.
    /// </summary>
    public static Button CloseButton(System.Action close, string styleKey = NoticeCloseStyle)
    {
        // The themed style is used whenever the resources hold one under this key; the drawn
        // fallback below is used only when they do not.
        if (Theme.Styles()?[styleKey] is Style style)
        {
            var fresh = new Button { Style = style, ToolTip = "Close", VerticalAlignment = VerticalAlignment.Top,
                HorizontalAlignment = HorizontalAlignment.Right };
            // Set after the style, so a style that turned these off cannot take the button out of
            // keyboard reach.
            fresh.Focusable = true;
            fresh.IsTabStop = true;
            return Finish(fresh, close);
        }

        // Two 8x8 diagonals in the muted text tone.
        var mark = new Path
        {
            Data = Geometry.Parse("M 0,0 L 8,8 M 8,0 L 0,8"),
            Stroke = Theme.Muted,
            StrokeThickness = 1.4,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            Width = 8,
            Height = 8,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        // The negative top and right margin pull the 24-unit button up into the corner of the
        // popup's padding.
        var button = new Button
        {
            Content = mark,
            Width = CloseSize,
            Height = CloseSize,
            Padding = new Thickness(0),
            Margin = new Thickness(8, -4, -4, 0),
            Background = System.Windows.Media.Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Cursor = System.Windows.Input.Cursors.Hand,
            ToolTip = "Close",
            IsTabStop = true,
            Focusable = true,
            VerticalAlignment = VerticalAlignment.Top,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        return Finish(button, close);
    }

    private static Button Finish(Button button, System.Action close)
    {
        // Gives screen readers a name, since the fallback button shows only a drawn x.
        AutomationProperties.SetName(button, "Close");
        // Marked handled, so the click does not bubble up to parents of the popup after it closes.
        button.Click += (_, e) => { e.Handled = true; close(); };
        // Docked right, so a DockPanel that holds it puts it at the top right.
        DockPanel.SetDock(button, Dock.Right);
        return button;
    }

    /// <summary>
    /// Escape closes any of these little windows, the way it does a dialog.
    /// </summary>
    public static void CloseOnEscape(Window popup, System.Action close)
    {
        // Preview, so Escape is caught before a focused child control can handle it and swallow
        // it.
        popup.PreviewKeyDown += (_, e) =>
        {
            if (e.Key != Key.Escape) return;
            e.Handled = true;
            close();
        };
    }
}

/// <summary>
/// Preview of a sheet's lines and text, drawn to the sheet's own proportions. Plain WPF drawing,
/// without a separate graphics stack.
/// </summary>
public sealed class PreviewControl : System.Windows.FrameworkElement
{
    // Arial Narrow where it is installed, Arial where it is not.
    private static readonly Typeface Regular = new(
        new FontFamily("Arial Narrow, Arial"), FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);

    /// <summary>
    /// Bold, italic and bold-italic faces are built once and shared by every render.
    /// </summary>
    private static readonly Typeface BoldFace = new(
        new FontFamily("Arial Narrow, Arial"), FontStyles.Normal, FontWeights.Bold, FontStretches.Normal);

    private static readonly Typeface ItalicFace = new(
        new FontFamily("Arial Narrow, Arial"), FontStyles.Italic, FontWeights.Normal, FontStretches.Normal);

    private static readonly Typeface BoldItalicFace = new(
        new FontFamily("Arial Narrow, Arial"), FontStyles.Italic, FontWeights.Bold, FontStretches.Normal);

    /// <summary>A little room around the message, the way the sheet reserves a margin of its own.</summary>
    private const double Edge = 16;

    /// <summary>
    /// Height of a capital as a share of the point size, taken from Arial's own metrics, so a text
    /// height given as a cap height turns into a point size.
    /// </summary>
    private const double CapHeightPerEm = 0.716;

    private ScheduleLink.Ui.Drawing.DrawingPlan _plan;
    private string _message;

    public PreviewControl()
    {
        // Keeps text that runs past the sheet's edge from drawing outside the control.
        ClipToBounds = true;
        SnapsToDevicePixels = true;
    }

    /// <summary>Draw the given plan.</summary>
    public void Show(ScheduleLink.Ui.Drawing.DrawingPlan plan)
    {
        _plan = plan;
        // A plan with nothing in it draws this note instead of a blank sheet.
        _message = plan.IsEmpty ? "The sheet has nothing to draw." : null;
        InvalidateVisual();
    }

    /// <summary>Replace the drawing with something worth reading, for a sheet that will not say.</summary>
    public void ShowMessage(string message)
    {
        // With the plan cleared, OnRender always takes the message path.
        _plan = null;
        _message = message;
        InvalidateVisual();
    }

    protected override void OnRender(System.Windows.Media.DrawingContext dc)
    {
        var rect = new Rect(0, 0, ActualWidth, ActualHeight);
        // The surround is painted first, so a render that stops early still fills the whole
        // control.
        dc.DrawRectangle(Theme.PreviewSurround, null, rect);

        // Passed to every FormattedText so text is measured for this monitor's scaling.
        double dip = System.Windows.Media.VisualTreeHelper.GetDpi(this).PixelsPerDip;

        // A plan with no size cannot be scaled, so it falls back to the message as well.
        if (_plan is null || _plan.IsEmpty || _plan.Width <= 0 || _plan.Height <= 0)
        {
            var note = Text(_message ?? string.Empty, Typeface(false, false), 12.5, Theme.Muted, dip);
            // The note keeps 16 units clear on each side, and never gets narrower than 10, even in
            // a tiny control.
            note.MaxTextWidth = Math.Max(10, rect.Width - 32);
            note.TextAlignment = TextAlignment.Center;
            // Centred top to bottom, but never pushed above the edge margin when the note is
            // taller than the control.
            dc.DrawText(note, new System.Windows.Point(Edge, Math.Max(Edge, (rect.Height - note.Height) / 2)));
            return;
        }

        // The sheet gets 0.5 added to each side and is fitted into the control less 32, so the
        // smaller ratio wins. On a 400×300 control with a 10×7.5 sheet, scale is min(368/10.5,
        // 268/8) = 33.5.
        double scale = Math.Min((rect.Width - 32) / (_plan.Width + 0.5), (rect.Height - 32) / (_plan.Height + 0.5));
        // Also false for NaN, so a control too small to hold the margin draws only the surround.
        if (!(scale > 0)) return;

        // Sheet size on screen, centred in the control by the two origins below.
        double sheetW = (_plan.Width + 0.5) * scale;
        double sheetH = (_plan.Height + 0.5) * scale;
        double originX = (rect.Width - sheetW) / 2;
        double originY = (rect.Height - sheetH) / 2;

        // The sheet itself, filled and bordered.
        dc.DrawRectangle(Theme.Paper, new System.Windows.Media.Pen(Theme.Divider, 1),
            new Rect(originX, originY, sheetW, sheetH));

        // The drawing starts 0.25 in from the sheet's left and top edge, half of the 0.5 that was
        // added.
        double left = originX + 0.25 * scale;
        double bottom = originY + 0.25 * scale;

        // Each point is scaled and offset from the sheet's margin.
        foreach (var line in _plan.Lines)
        {
            // Never thinner than 0.6, so the lightest weights stay visible when zoomed out.
            var pen = new System.Windows.Media.Pen(System.Windows.Media.Brushes.Black, Math.Max(0.6, PenInches(line.Weight) * scale));
            dc.DrawLine(pen,
                new System.Windows.Point(left + line.X1 * scale, bottom + line.Y1 * scale),
                new System.Windows.Point(left + line.X2 * scale, bottom + line.Y2 * scale));
        }

        foreach (var text in _plan.Texts)
        {
            // Text height is a cap height, so it is divided by 0.716 to get the point size: a 0.1
            // cap at scale 33.5 gives about 4.7.
            double size = text.Height / CapHeightPerEm * scale;
            // Text smaller than one unit is skipped, since it would not read at this scale.
            if (size < 1) continue;
            var face = Face(_plan.FontName, text.Bold, text.Italic);

            // Two halves that start at different places cannot be set as one line, so each is
            // set on its own and the second is placed at the note block's hanging indent.
            if (text.IsInNoteBlock && text.NoteBlock < _plan.NoteBlocks.Count
                && !text.IsRotated
                && ScheduleLink.Ui.Drawing.PreviewNoteText.Split(text.Text, _plan.NoteBlocks[text.NoteBlock]) is { } halved)
            {
                // The index was checked against the number of note blocks above, so it is in range
                // here.
                var block = _plan.NoteBlocks[text.NoteBlock];
                var before = Text(halved.Item1, face, size, System.Windows.Media.Brushes.Black, dip);
                var after = Text(halved.Item2, face, size, System.Windows.Media.Brushes.Black, dip);
                // Only the second half is underlined; the first half is drawn without an
                // underline.
                if (text.Underline != ScheduleLink.Core.Excel.UnderlineStyle.None)
                    after.SetTextDecorations(System.Windows.TextDecorations.Underline);

                double baseline = bottom + text.BaselineY * scale;
                double firstX = left + text.X * scale;
                // The second half goes to the hanging indent, unless the first half runs past it,
                // in which case it starts a quarter of the point size after the first half.
                double tabX = Math.Max(left + (block.X + block.HangingIndent) * scale,
                    firstX + before.WidthIncludingTrailingWhitespace + size * 0.25);

                // Both halves are placed so their baselines sit on the text's baseline, not by
                // their tops.
                dc.DrawText(before, new System.Windows.Point(firstX, baseline - before.Baseline));
                dc.DrawText(after, new System.Windows.Point(tabX, baseline - after.Baseline));
                continue;
            }

            var formatted = Text(text.Text, face, size, System.Windows.Media.Brushes.Black, dip);
            if (text.Underline != ScheduleLink.Core.Excel.UnderlineStyle.None)
                formatted.SetTextDecorations(System.Windows.TextDecorations.Underline);

            // Placement uses the measured width and baseline, so position and rotation match the
            // text as drawn.
            var placed = PreviewTextRun.Place(text, left, bottom, scale,
                formatted.WidthIncludingTrailingWhitespace, formatted.Baseline);

            if (placed.IsRotated)
            {
                // The rotation is pushed around the pivot and popped straight after, so it does
                // not carry over to the next text.
                dc.PushTransform(new System.Windows.Media.RotateTransform(placed.Angle, placed.PivotX, placed.PivotY));
                dc.DrawText(formatted, new System.Windows.Point(placed.X, placed.Y));
                dc.Pop();
            }
            else
            {
                dc.DrawText(formatted, new System.Windows.Point(placed.X, placed.Y));
            }
        }
    }

    /// <summary>Line weight back to inches, the scale the host's documents carry them on.</summary>
    private static double PenInches(int weight) => weight switch
    {
        1 => 0.003,
        2 => 0.007,
        3 => 0.010,
        4 => 0.014,
        _ => 0.020
    };

    /// <summary>
    /// Picks one of the four cached faces; used only for the message note.
    /// </summary>
    private static Typeface Typeface(bool bold, bool italic) => bold switch
    {
        false when !italic => Regular,
        false => ItalicFace,
        _ => italic ? BoldItalicFace : BoldFace
    };

    /// <summary>
    /// The face a title block asked for, falling back to the regular preview face when it asked
    /// for none.
    /// </summary>
    private static Typeface Face(string fontName, bool bold, bool italic) =>
        string.IsNullOrWhiteSpace(fontName) && !bold && !italic
            ? Regular
            : FontSupport.Face(fontName, bold, italic);

    private static FormattedText Text(string text, Typeface face, double size,
        System.Windows.Media.Brush brush, double pixelsPerDip) =>
        new(text, System.Globalization.CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
            face, size, brush, pixelsPerDip);
}
