namespace ScheduleLink.Ui.Hosting
{
    using System.Collections.Generic;
    using System.Linq;

    // A popup sits near the top of the window it belongs to, below the title bar, horizontally centred
    // on it. The window it belongs to is the one that shows it: Revit or AutoCAD when there is one, and
    // otherwise its own Excel or Word owner window (measurements.md). These are pure calculations on
    // device-independent units, so they are checkable without a device; PopupWindow does the reading of
    // the real windows and mapping between device-independent and device units.

    public readonly struct PixelRect
    {
        public PixelRect(int left, int top, int right, int bottom)
        {
            this.Left = left;
            this.Top = top;
            this.Right = right;
            this.Bottom = bottom;
        }

        public int Left { get; }

        public int Top { get; }

        public int Right { get; }

        public int Bottom { get; }
    }

    public static class PopupPlacement
    {
        /// <summary>Gap between the owner element's top edge and the popup's top edge, device-independent units.</summary>
        public const double TopOffset = 72;

        /// <summary>
        /// Gap between this popup's top edge and the bottom of an open popup directly above (and the
        /// screen-clamped floor), so a stacked popup is clearly separate rather than touching it.
        /// </summary>
        public const double StackGap = 8;

        /// <summary>
        /// Where a popup goes (device-independent units, <see cref="System.Windows.PointToScreen"/> style):
        /// horizontally centred on the owner, with its top edge <see cref="TopOffset"/> below the owner's
        /// top edge, clamped so the whole popup fits inside the screen's work area (no part off-screen).
        /// </summary>
        /// <param name="owner">
        /// The owner in physical pixels. The drawing window or a Word window, which include their frames
        /// and title bars; <paramref name="ownerDpi"/> is the DPI of the owner's monitor.
        /// </param>
        public static (double Left, double Top) TopCentre(
            PixelRect owner, int ownerDpi, PixelRect workArea, double width, double height)
        {
            // A DPI outside 48 to 960 is treated as unreadable and falls back to 1.0, so 144 DPI
            // gives 1.5 and a pixel edge of 300 becomes 200 units.
            double unit = ownerDpi >= 48 && ownerDpi <= 960 ? ownerDpi / 96.0 : 1.0;
            // NaN or infinite sizes count as 0 and negative ones are floored at 0, so the centring
            // and clamping never produce NaN.
            double w = System.Math.Max(0, Clean(width));
            double h = System.Math.Max(0, Clean(height));
            // Centred on the owner's full width including its frame: an owner 0 to 1200 at 96 DPI
            // and a 460-wide popup gives left 370.
            double left = owner.Left / unit + ((owner.Right - owner.Left) / unit - w) / 2;
            // The offset is added in device-independent units after the division, so it stays 72
            // at every DPI.
            double top = owner.Top / unit + TopOffset;

            double workL = workArea.Left / unit;
            double workT = workArea.Top / unit;
            double workR = workArea.Right / unit;
            double workB = workArea.Bottom / unit;
            // An empty or inverted work area skips clamping and leaves the unclamped position.
            if (workR > workL && workB > workT)
            {
                // Min before Max: when the popup is wider than the work area, the left work edge
                // wins, so the start of the popup stays on screen.
                left = System.Math.Max(workL, System.Math.Min(left, workR - w));
                // Same order for the top: a popup taller than the work area is pinned to the work
                // area's top edge.
                top = System.Math.Max(workT, System.Math.Min(top, workB - h));
            }
            return (left, top);
        }

        /// <summary>
        /// Stacks a message box under the open ones in its way, so several open at once are in a
        /// list rather than sitting on top of each other (still horizontally centred under the anchor).
        /// </summary>
        /// <param name="top">Where this popup would go on its own, from <see cref="TopCentre"/>.</param>
        /// <param name="height">This popup's height, device-independent units.</param>
        /// <param name="open">
        /// The popups already open, as their top edge and bottom edge in device-independent units (the
        /// bottom is not the height alone, so that different popup sizes never overlap). Empty or null
        /// means none are open and the popup keeps its own place.
        /// </param>
        /// <param name="workBottom">The work area's bottom edge in device-independent units.</param>
        /// <returns>
        /// Where to show the popup: sat under the lowest open one with <see cref="StackGap"/> between,
        /// instead of on top of it; or <c>null</c> when it does not fit above the screen's bottom edge
        /// (the caller then centres it on screen).
        /// </returns>
        public static double? BelowOpen(
            double top, double height, IEnumerable<(double Top, double Bottom)> open, double workBottom)
        {
            // Sorted by top so one pass walks down the stack; null is treated as no open popups.
            var anchors = (open ?? System.Linq.Enumerable.Empty<(double Top, double Bottom)>()).OrderBy(o => o.Top).ToList();
            double y = top;
            // A move can push this popup into an open popup already passed in the list, so the
            // pass repeats until nothing moves. Each move only increases y, so it ends.
            bool moved = true;
            while (moved)
            {
                moved = false;
                foreach (var o in anchors)
                {
                    // Open one with space between: this popup fits in that space, so there is nothing
                    // more to do for it.
                    if (y + height + StackGap <= o.Top || y >= o.Bottom + StackGap)
                    {
                        continue;
                    }

                    // Open one is in the way: sit it under that one, which can clash with the next one
                    // down, so start again.
                    y = o.Bottom + StackGap;
                    // With the open list [(100,200),(208,300)] and a popup at 100 that is 50 high,
                    // the first pass moves it to 208, then to 308.
                    moved = true;
                }
            }

            // Off the bottom of the screen: the caller centres it instead.
            return y + height <= workBottom ? y : null;
        }

        /// <summary>
        /// Where to show a popup centred on its owner window (device-independent units,
        /// <see cref="System.Windows.PointToScreen"/> style), clamped so the whole popup fits inside the
        /// screen's work area (no part off-screen).
        /// </summary>
        /// <param name="owner">
        /// The owner in physical pixels. The drawing window or a Word window, which include their frames
        /// and title bars; <paramref name="ownerDpi"/> is the DPI of the owner's monitor.
        /// </param>
        public static (double Left, double Top) Centre(
            PixelRect owner, int ownerDpi, PixelRect workArea, double width, double height)
        {
            // Same DPI fallback as TopCentre; keep the two methods in step.
            double unit = ownerDpi >= 48 && ownerDpi <= 960 ? ownerDpi / 96.0 : 1.0;
            double w = System.Math.Max(0, Clean(width));
            double h = System.Math.Max(0, Clean(height));

            double left = owner.Left / unit + ((owner.Right - owner.Left) / unit - w) / 2;
            // Centred vertically on the owner too, title bar and frame included.
            double top = owner.Top / unit + ((owner.Bottom - owner.Top) / unit - h) / 2;

            double workL = workArea.Left / unit;
            double workT = workArea.Top / unit;
            double workR = workArea.Right / unit;
            double workB = workArea.Bottom / unit;

            // A degenerate work area leaves the centred position unclamped.
            if (workR > workL && workB > workT)
            {
                left = System.Math.Max(workL, System.Math.Min(left, workR - w));
                top = System.Math.Max(workT, System.Math.Min(top, workB - h));
            }

            return (left, top);
        }

        /// <summary>
        /// Zero stands in for any non-finite size, so callers never need to guard against NaN.
        /// </summary>
        private static double Clean(double value)
            => double.IsNaN(value) || double.IsInfinity(value) ? 0 : value;
    }
}
