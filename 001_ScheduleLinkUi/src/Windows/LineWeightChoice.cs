using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using ScheduleLink.Ui.Hosting;
using ScheduleLink.Ui.Links;

namespace ScheduleLink.Ui.Windows;

/// <summary>
/// The line weight box: the weights 1 to 5 as numbers, each shown in the host's own words.
/// </summary>
public static class LineWeightChoice
{
    public static ComboBox CreateCombo(int weight, Action? onChanged = null)
    {
        var words = new FrameworkElementFactory(typeof(TextBlock));
        words.SetBinding(TextBlock.TextProperty, new Binding { Converter = new WeightWords() });
        var box = new ComboBox { MinWidth = 120, ItemTemplate = new DataTemplate { VisualTree = words } };
        for (int i = LinkOptions.MinLineWeight; i <= LinkOptions.MaxLineWeight; i++)
            box.Items.Add(i);
        // A weight out of range selects the lightest.
        box.SelectedItem = weight >= LinkOptions.MinLineWeight && weight <= LinkOptions.MaxLineWeight
            ? weight : LinkOptions.MinLineWeight;
        // Joined after the first selection, so the caller hears only the user's changes.
        if (onChanged != null)
            box.SelectionChanged += (_, _) => onChanged();
        return box;
    }

    private sealed class WeightWords : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
            value is int weight ? StyleCatalog.Current.WeightText(weight) : string.Empty;

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
            throw new NotSupportedException();
    }
}
