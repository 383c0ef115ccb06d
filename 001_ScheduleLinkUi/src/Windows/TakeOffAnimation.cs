using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace ScheduleLink.Ui.Windows;

/// <summary>
/// Tables taken off the sheet fly from where they were to their rows in the list, so it is plain
/// where they went.
/// </summary>
public static class TakeOffAnimation
{
    private static readonly Duration Time = new(TimeSpan.FromMilliseconds(280));

    /// <summary>
    /// Flies an outline from <paramref name="from"/> (in <paramref name="fromElement"/>'s
    /// coordinates) to the first taken table's row, brought into view in <paramref name="to"/>.
    /// </summary>
    public static void Play(Window window, IReadOnlyList<string> ids, Rect from, UIElement fromElement, ListBox to)
    {
        if (window.Content is not UIElement root || AdornerLayer.GetAdornerLayer(root) is not { } layer)
            return;
        object? row = to.Items.OfType<FrameworkElement>().FirstOrDefault(r => ids.Contains(r.Tag as string));
        if (row != null)
            to.ScrollIntoView(row);
        to.UpdateLayout();
        FrameworkElement target = row is FrameworkElement item && to.ItemContainerGenerator.ContainerFromItem(item) is FrameworkElement container
            ? container : to;
        Rect start = fromElement.TransformToVisual(root).TransformBounds(from);
        Rect end = target.TransformToVisual(root).TransformBounds(new Rect(0, 0, target.ActualWidth, target.ActualHeight));

        var flight = new Flight(root, start, end);
        layer.Add(flight);
        var move = new DoubleAnimation(0, 1, Time) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut } };
        move.Completed += (_, _) => layer.Remove(flight);
        flight.BeginAnimation(Flight.ProgressProperty, move);
    }

    /// <summary>The outline in flight, drawn over the window.</summary>
    private sealed class Flight : Adorner
    {
        public static readonly DependencyProperty ProgressProperty = DependencyProperty.Register(
            nameof(Progress), typeof(double), typeof(Flight),
            new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender));

        private readonly Rect _start, _end;

        public Flight(UIElement adorned, Rect start, Rect end) : base(adorned)
        {
            _start = start;
            _end = end;
            IsHitTestVisible = false;
        }

        public double Progress
        {
            get => (double)GetValue(ProgressProperty);
            set => SetValue(ProgressProperty, value);
        }

        protected override void OnRender(DrawingContext dc)
        {
            double t = Progress;
            double Step(double a, double b) => a + (b - a) * t;
            var box = new Rect(Step(_start.X, _end.X), Step(_start.Y, _end.Y),
                Math.Max(0, Step(_start.Width, _end.Width)), Math.Max(0, Step(_start.Height, _end.Height)));
            dc.PushOpacity(1 - 0.5 * t);
            dc.DrawRoundedRectangle(Theme.Tint, new Pen(Theme.Accent, 1.5), box, 4, 4);
            dc.Pop();
        }
    }
}
