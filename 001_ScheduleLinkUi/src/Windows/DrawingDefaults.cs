using System.Windows;
using System.Windows.Controls;
using ScheduleLink.Ui.Settings;

namespace ScheduleLink.Ui.Windows;

/// <summary>
/// The drawing options every schedule of a batch shares: line weight and column width, with the
/// rest taken from Settings.
/// </summary>
public static class DrawingDefaults
{
    /// <summary>The width of the field column beside a label.</summary>
    public static readonly GridLength FieldWidth = new(140);

    public static UIElement SharedOptions(UserSettings settings, ComboBox lineWeight, TextBox columnWidth)
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(160) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = FieldWidth });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        Add(grid, 0, "Line weight:", lineWeight);
        Add(grid, 1, "Column width (%):", columnWidth);

        var panel = new StackPanel();
        panel.Children.Add(grid);
        // The options not offered here come from Settings, so the hint names them.
        string style = string.IsNullOrEmpty(settings.LineStyle) ? "the default line style" : "line style " + settings.LineStyle;
        string font = string.IsNullOrEmpty(settings.FontName) ? "the default font" : "font " + settings.FontName;
        panel.Children.Add(Theme.Hint($"Each schedule is drawn with {style} and {font}, as set in Settings."));
        return panel;
    }

    private static void Add(Grid grid, int row, string label, FrameworkElement field)
    {
        var text = new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 0, 8) };
        Grid.SetRow(text, row);
        grid.Children.Add(text);
        Grid.SetRow(field, row);
        Grid.SetColumn(field, 1);
        grid.Children.Add(field);
    }
}
