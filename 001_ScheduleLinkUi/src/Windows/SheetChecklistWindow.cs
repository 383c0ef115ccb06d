/*
 * Shows a modal list of a workbook's sheets with one check box per sheet and returns the ticked
 * sheet names. Ask builds the window, shows it as a dialog over the owner and, after OK, pairs
 * each box's state with the sheet at the same index. It passes the pairs to SheetChecklist.Chosen,
 * so the boxes must stay in the same order as the sheets.
 */
using System.Windows;
using System.Windows.Controls;
using ScheduleLink.Ui.Links;

namespace ScheduleLink.Ui.Windows;

/// <summary>
/// Which sheets of a workbook to link, when it has more than one: one box a sheet, the first
/// ticked (<see cref="SheetChecklist"/>).
/// </summary>
public sealed class SheetChecklistWindow : Window
{
    /// <summary>
    /// Filled in sheet order, so index i here matches sheets[i] when the ticks are read back.
    /// </summary>
    private readonly List<CheckBox> _boxes = new();

    private SheetChecklistWindow(string fileName, IReadOnlyList<string> sheets)
    {
        Title = "Schedule Link: Choose sheets";
        Width = 420;
        // Only the height follows the content; the scroll viewer's cap of 320 stops a long sheet
        // list from making the window grow without end.
        SizeToContent = SizeToContent.Height;
        ShowInTaskbar = false;
        Theme.Apply(this);

        var list = new StackPanel();
        for (int i = 0; i < sheets.Count; i++)
        {
            var box = new CheckBox { Content = sheets[i], IsChecked = SheetChecklist.StartsTicked(i), Margin = new Thickness(0, 2, 0, 2) };
            _boxes.Add(box);
            list.Children.Add(box);
        }
        var body = new StackPanel { Margin = new Thickness(24, 16, 24, 16) };
        body.Children.Add(Theme.Section(fileName));
        body.Children.Add(Theme.Hint("This workbook has more than one sheet. Tick each sheet to link; each one becomes its own schedule."));
        body.Children.Add(new ScrollViewer { Content = list, MaxHeight = 320, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });

        var ok = Theme.Button("OK", primary: true, isDefault: true);
        // Setting DialogResult on a modal window closes it and makes ShowDialog return true.
        ok.Click += (_, _) => DialogResult = true;
        var cancel = Theme.Button("Cancel");
        cancel.IsCancel = true;
        var actions = new StackPanel { Orientation = Orientation.Horizontal };
        actions.Children.Add(ok);
        actions.Children.Add(cancel);
        var root = new DockPanel();
        // The bar goes in before the body so it docks at the bottom and the body fills the rest.
        root.Children.Add(Theme.ButtonBar(actions, new Border()));
        root.Children.Add(body);
        Content = root;
        AccessKeys.Attach(this);
    }

    /// <summary>The ticked sheets in workbook order; none when cancelled.</summary>
    public static IReadOnlyList<string> Ask(Window owner, string fileName, IReadOnlyList<string> sheets)
    {
        var window = new SheetChecklistWindow(fileName, sheets)
        {
            Owner = owner,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };
        // Cancel, Escape and the close button all give false or null, so every way out except OK
        // returns an empty list.
        if (window.ShowDialog() != true)
            return Array.Empty<string>();
        return SheetChecklist.Chosen(sheets, window._boxes.Select(b => b.IsChecked == true).ToList());
    }
}
