/*
 * Builds and shows every modal popup from a PopupMessage. Each popup has a coloured dot and
 * heading, optional text and collapsible details, one card button per link, and then a bar of
 * buttons with an optional Copy button on the left. The answer starts as the cancel id and is
 * replaced only when a link or button is clicked, so any other way of closing, including Escape,
 * returns the cancel id. PopupRules decides the width, the cancel, default and filled buttons, and
 * whether Copy appears, while DialogSpec only adds an optional title.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using ScheduleLink.Ui.Hosting;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using VerticalAlignment = System.Windows.VerticalAlignment;

namespace ScheduleLink.Ui.Windows;

/// <summary>A message to show, with the title its window bar carries.</summary>
public sealed class DialogSpec
{
    /// <summary>
    /// A null message is refused here, so MessageWindow reads spec.Message without a check.
    /// </summary>
    public DialogSpec(PopupMessage message)
    {
        Message = message ?? throw new ArgumentNullException(nameof(message));
    }

    public PopupMessage Message { get; }

    /// <summary>The window's title; the heading when not given.</summary>
    public string? Title { get; set; }
}

/// <summary>
/// The house-style message box every popup goes through: the rules of <see cref="PopupRules"/>
/// decide the width, the cancel and default answers and which button is filled.
/// </summary>
public static class MessageWindow
{
    /// <summary>Shows the message until it is answered; returns the id of the button or link chosen.</summary>
    public static string Show(Window? owner, IntPtr ownerHandle, PopupMessage message) =>
        Show(owner, ownerHandle, new DialogSpec(message));

    /// <summary>
    /// Shows the message until it is answered; closing it, or Escape, answers with its cancel id.
    /// </summary>
    public static string Show(Window? owner, IntPtr ownerHandle, DialogSpec spec)
    {
        PopupMessage message = spec.Message;
        // This is preloaded as the result; Answer overwrites it, and any other close leaves it as
        // it is.
        string answer = PopupRules.CancelId(message);
        string enter = PopupRules.DefaultId(message);
        // The id of the button drawn as primary; it may be null.
        string? coral = PopupRules.CoralId(message);

        var window = new Window
        {
            Title = spec.Title ?? message.Heading,
            Width = PopupRules.Width(message),
            SizeToContent = SizeToContent.Height,
            ShowInTaskbar = false
        };
        Theme.Apply(window);
        // The chosen id is recorded before closing, so answer holds it when ShowDialog returns.
        void Answer(string id)
        {
            answer = id;
            window.Close();
        }
        // Escape closes without calling Answer, which is what makes it return the cancel id.
        PopupChrome.CloseOnEscape(window, window.Close);

        var body = new StackPanel();
        var head = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
        var dot = new Ellipse
        {
            Width = NoticePolicy.DotSize,
            Height = NoticePolicy.DotSize,
            Fill = Dot(PopupRules.DotColour(message)),
            Margin = new Thickness(0, 7, NoticePolicy.DotGap, 0),
            VerticalAlignment = VerticalAlignment.Top
        };
        // The dot is docked left before the heading is added, so the heading, as the last child,
        // fills the rest of the row and wraps beside the dot.
        DockPanel.SetDock(dot, Dock.Left);
        head.Children.Add(dot);
        head.Children.Add(new TextBlock
        {
            Text = message.Heading,
            FontSize = NoticePolicy.HeadingSize,
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap
        });
        body.Children.Add(head);
        if (message.Text.Length > 0)
            body.Children.Add(new TextBlock { Text = message.Text, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) });
        if (message.Details.Length > 0)
        {
            body.Children.Add(new Expander
            {
                Header = "Details",
                Foreground = Theme.Text,
                Margin = new Thickness(0, 0, 0, 8),
                Content = new TextBox
                {
                    Text = message.Details,
                    IsReadOnly = true,
                    TextWrapping = TextWrapping.Wrap,
                    FontFamily = Theme.MonoFont,
                    MaxHeight = 200,
                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto
                }
            });
        }

        // A link whose id equals the default id becomes the IsDefault button, so Enter picks it.
        foreach (PopupLink link in message.Links)
        {
            var words = new StackPanel();
            words.Children.Add(new TextBlock
            {
                Text = link.Text,
                Foreground = Theme.Accent,
                FontWeight = link.Recommended ? FontWeights.SemiBold : FontWeights.Normal,
                TextWrapping = TextWrapping.Wrap
            });
            if (link.Note.Length > 0)
                words.Children.Add(new TextBlock { Text = link.Note, Foreground = Theme.Muted, FontSize = 12, TextWrapping = TextWrapping.Wrap });
            var button = Theme.CardButton(new Button
            {
                Content = words,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Margin = new Thickness(0, 0, 0, 6),
                IsDefault = link.Id == enter
            });
            if (link.Recommended)
                button.BorderBrush = Theme.Accent;
            // Each click handler captures its own id.
            string id = link.Id;
            button.Click += (_, _) => Answer(id);
            body.Children.Add(button);
        }

        var buttons = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (PopupButton shown in message.ShownButtons)
        {
            // A button is primary when its id equals the coral id and is the default when its id
            // equals the enter id; a destructive role then recolours its text.
            var button = Theme.Button(shown.Label, primary: shown.Id == coral, isDefault: shown.Id == enter);
            if (shown.Role == PopupRole.Destructive)
                button.Foreground = Theme.Bad;
            string id = shown.Id;
            button.Click += (_, _) => Answer(id);
            buttons.Children.Add(button);
        }
        var bar = new DockPanel { Margin = new Thickness(0, 8, 0, 0) };
        // The buttons are docked right. The last child, either Copy or an empty Border, takes the
        // remaining space on the left, so the buttons never become the filling child.
        DockPanel.SetDock(buttons, Dock.Right);
        bar.Children.Add(buttons);
        if (PopupRules.ShowsCopy(message.Kind))
        {
            var copy = Theme.SmallButton("Copy");
            copy.ToolTip = "Copies this message, for an email to support.";
            copy.VerticalAlignment = VerticalAlignment.Center;
            // This copies the text PopupRules builds from the message, not what the window draws.
            copy.Click += (_, _) => Clipboard.SetText(PopupRules.CopyText(message));
            bar.Children.Add(copy);
        }
        else
        {
            bar.Children.Add(new Border());
        }
        DockPanel.SetDock(bar, Dock.Bottom);

        // The bar is added before the body so it keeps its docked place at the bottom, and the
        // body fills what remains.
        var root = new DockPanel { Margin = new Thickness(24, 18, 24, 18) };
        root.Children.Add(bar);
        root.Children.Add(body);
        window.Content = root;

        // With a WPF owner, WPF centres the window. With only a native handle, the owner is set
        // through interop and the window is placed on Loaded, once its height is measured.
        if (owner != null)
        {
            window.Owner = owner;
            window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }
        else
        {
            NativeWindows.SetOwner(window, ownerHandle);
            window.Loaded += (_, _) => NativeWindows.PlacePopup(window, ownerHandle);
        }
        AccessKeys.Attach(window);
        // This blocks until the window closes; answer then holds either the cancel id or the
        // clicked id.
        window.ShowDialog();
        return answer;
    }

    /// <summary>The palette colour a popup's or notice's dot names.</summary>
    internal static Brush Dot(string colour) => colour switch
    {
        "Good" => Theme.Good,
        "Warning" => Theme.Warning,
        "Bad" => Theme.Bad,
        _ => Theme.Accent
    };
}
