using System.Linq;

namespace ScheduleLink.Ui.Hosting;

/// <summary>
/// Opening presentation for drawn-link control pages: fitting compact text columns and a default
/// height that suits the screen. Pure arithmetic so a test can check each without XAML, a window,
/// or the account service.
/// </summary>
public static class WindowLayout
{
    /// <summary>
    /// The tallest a control page opens by default: checking or retuning a link rarely needs more
    /// height, and 728 fits an 800 x 600 work area's worth of page without asking for more screen.
    /// </summary>
    public const double MaxOpeningHeight = 728d;

    /// <summary>
    /// Splits <paramref name="available"/> width across the listed columns in proportion to their
    /// weight, but never below that column's minimum. When nothing fits, each shows at its minimum
    /// and a scroll bar appears.
    /// </summary>
    /// <param name="available">Usable width in device-independent pixels.</param>
    /// <param name="weights">One relative weight per column.</param>
    /// <param name="minimums">One minimum width per column; same length as <paramref name="weights"/>.</param>
    /// <returns>One width per column.</returns>
    public static double[] FitColumns(double available, double[] weights, double[] minimums)
    {
        if (weights is null)
        {
            throw new ArgumentNullException(nameof(weights));
        }

        if (minimums is null)
        {
            throw new ArgumentNullException(nameof(minimums));
        }

        if (weights.Length != minimums.Length)
        {
            throw new ArgumentException("One weight per minimum.", nameof(weights));
        }

        // Fallback answer: every column at its minimum (Nothing fits, scroll bar).
        var answer = minimums.ToArray();
        double minimalTotal = minimums.Sum();
        // NaN or infinite width cannot be shared out, and a width at or below the minimums' sum
        // leaves nothing to grow, so every column stays at its minimum.
        if (double.IsNaN(available) || double.IsInfinity(available) || available <= minimalTotal)
        {
            return answer;
        }

        // Columns still growing with their share.
        var active = Enumerable.Range(0, answer.Length).ToList();
        // Width not yet spent on columns already clamped at their minimum.
        double room = available;
        while (active.Count > 0)
        {
            // Negative weights count as zero. When every weight left is zero the loop stops and
            // those columns keep their minimum from the fallback copy.
            double weightSum = active.Sum(i => Math.Max(0, weights[i]));
            if (weightSum <= 0)
            {
                break;
            }

            // Shares are recomputed from the room left after earlier clamps, so one clamped column
            // can push others below their minimum on the next pass. Example: 300 across weights
            // 1,1,1 with minimums 150,50,50 gives 100 each, clamps the first at 150, then splits
            // 150 as 75 and 75.
            var clamped = active.Where(i => room * Math.Max(0, weights[i]) / weightSum < minimums[i]).ToList();
            if (clamped.Count == 0)
            {
                // Nobody is below their minimum at this share: everyone still growing gets it.
                foreach (int i in active)
                {
                    answer[i] = room * Math.Max(0, weights[i]) / weightSum;
                }

                break;
            }

            // Clamped columns take their minimum; what they used is spent, then try the rest.
            foreach (int i in clamped)
            {
                answer[i] = minimums[i];
                room -= minimums[i];
                // Every pass removes at least one column or breaks, so the loop ends within one
                // pass per column.
                active.Remove(i);
            }
        }

        return answer;
    }

    /// <summary>
    /// The default control-page height for this screen: <paramref name="preferred"/>, capped at 90%
    /// of the work area height, never below <paramref name="minimum"/>. A missing or bad work area
    /// height gives the larger of <paramref name="minimum"/> and <paramref name="preferred"/>.
    /// </summary>
    public static double DefaultHeight(double workAreaHeight, double minimum, double preferred)
    {
        if (double.IsNaN(workAreaHeight) || double.IsInfinity(workAreaHeight) || workAreaHeight <= 0)
        {
            return Math.Max(minimum, preferred);
        }

        // Example: work area 700, minimum 400, preferred 728 gives min(728, 630) = 630; a 300 work
        // area gives 270, raised to the 400 minimum.
        return Math.Max(minimum, Math.Min(preferred, workAreaHeight * 0.9));
    }

    /// <summary>
    /// <see cref="DefaultHeight"/> with <paramref name="preferred"/> held to <see cref="MaxOpeningHeight"/>.
    /// </summary>
    public static double OpeningHeight(double workAreaHeight, double minimum, double preferred) =>
        DefaultHeight(workAreaHeight, minimum, Math.Min(preferred, MaxOpeningHeight));
}
