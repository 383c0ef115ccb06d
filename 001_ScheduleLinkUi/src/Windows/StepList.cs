using System.Globalization;
using System.Windows;
using System.Windows.Controls;

namespace ScheduleLink.Ui.Windows;

/// <summary>
/// The numbered steps across the top of a step window: the steps behind are ticked, the current
/// one stands out and the ones ahead are muted.
/// </summary>
public sealed class StepList : WrapPanel
{
    private readonly List<(TextBlock Mark, TextBlock Word)> _steps = new();

    public StepList(IReadOnlyList<string> names)
    {
        Margin = new Thickness(0, 0, 0, 12);
        foreach (string name in names)
        {
            var mark = new TextBlock { FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 6, 0) };
            var word = new TextBlock { Text = name, Margin = new Thickness(0, 0, 20, 0) };
            var step = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 2, 0, 2) };
            step.Children.Add(mark);
            step.Children.Add(word);
            Children.Add(step);
            _steps.Add((mark, word));
        }
        SetCurrent(0);
    }

    /// <summary>Moves to the step at that position; the step count marks every step done.</summary>
    public void SetCurrent(int index)
    {
        for (int i = 0; i < _steps.Count; i++)
        {
            var (mark, word) = _steps[i];
            bool done = i < index, current = i == index;
            mark.Text = done ? "\u2713" : (i + 1).ToString(CultureInfo.InvariantCulture);
            mark.Foreground = done ? Theme.Good : current ? Theme.Accent : Theme.Muted;
            word.Foreground = current ? Theme.Text : Theme.Muted;
            word.FontWeight = current ? FontWeights.SemiBold : FontWeights.Normal;
        }
    }
}
