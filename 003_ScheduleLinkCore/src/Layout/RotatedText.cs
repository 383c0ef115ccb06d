using System;
using ScheduleLink.Core.Excel;

namespace ScheduleLink.Core.Layout
{
    /// <summary>
    /// Geometry of text drawn at an angle — a column heading turned to fit a narrow
    /// column. Every size used for a cell has to agree with where the runs are drawn.
    /// </summary>
    public static class RotatedText
    {
        /// <summary>Below this a run counts as horizontal.</summary>
        public const double MinimumDegrees = 1.0;

        /// <summary>
        /// The absolute angle is used, so small negative rotations also count as horizontal.
        /// </summary>
        public static bool IsRotated(CellStyle style) =>
            Math.Abs(style.RotationDegrees) >= MinimumDegrees;

        /// <summary>Thickness across a rotated run: the first line's height plus every extra
        /// line's line step.</summary>
        public static double Thickness(double textHeight, int lines, double lineStep) =>
            textHeight + Math.Max(0, lines - 1) * lineStep;

        /// <summary>
        /// Axis-aligned box of a length x thickness rectangle turned by the angle; the sign of the
        /// angle does not change its size.
        /// </summary>
        public static double BoxWidth(double length, double thickness, double degrees)
        {
            var t = Math.Abs(degrees) * Math.PI / 180.0;
            return length * Math.Cos(t) + thickness * Math.Sin(t);
        }

        public static double BoxHeight(double length, double thickness, double degrees)
        {
            var t = Math.Abs(degrees) * Math.PI / 180.0;
            return length * Math.Sin(t) + thickness * Math.Cos(t);
        }

        /// <summary>The width a cell must give a rotated run: its box across the columns plus
        /// padding at both ends, capped by the width at which the run's thickness and padding
        /// alone fill the angle.
        /// </summary>
        public static double WidthRequirement(double length, double thickness, double degrees,
            double padding)
        {
            var s = Math.Sin(Math.Abs(degrees) * Math.PI / 180.0);
            // A near-horizontal run has no cap, so the box width decides. At 90 degrees the cap is
            // thickness plus both paddings.
            var capped = s < 1e-9 ? double.MaxValue : (thickness + 2 * padding) / s;
            return Math.Min(capped, BoxWidth(length, thickness, degrees) + 2 * padding);
        }

        /// <summary>The tallest run of this orientation a cell must contain: box projected
        /// along its rows plus its padding at both ends.</summary>
        public static double HeightRequirement(double length, double thickness, double degrees,
            double padding) => BoxHeight(length, thickness, degrees) + 2 * padding;

        /// <summary>
        /// Where the first line of a rotated run starts, given the centre of the run and the
        /// anchor along it.
        /// </summary>
        public static (double X, double Y) FirstAnchor(double centerX, double centerY,
            TextAnchor anchor, double length, double textHeight, int lines, double lineStep,
            double degrees)
        {
            var t = degrees * Math.PI / 180.0;
            // Moves from the run's centre to its anchor point along the text direction: half the
            // length back for right, forward for left.
            var along = anchor == TextAnchor.Right ? -length / 2
                : anchor == TextAnchor.Left ? length / 2 : 0.0;
            // Across the text: the first line sits off the centre by half of what the
            // extra lines leave of the text height.
            var hang = (textHeight - Math.Max(0, lines - 1) * lineStep) / 2;

            // Rotates the along and across offsets by the angle; y is negated because the layout's
            // y grows downward.
            var dx = along * Math.Cos(t) - hang * Math.Sin(t);
            var dy = -(along * Math.Sin(t) + hang * Math.Cos(t));
            return (centerX - dx, centerY - dy);
        }

        /// <summary>Where the given line of a rotated run starts.</summary>
        public static (double X, double Y) LineAnchor((double X, double Y) first, int index,
            double lineStep, double degrees)
        {
            var t = degrees * Math.PI / 180.0;
            // Each further line is offset one line step across the text, perpendicular to its
            // direction.
            return (first.X + index * lineStep * Math.Sin(t), first.Y + index * lineStep * Math.Cos(t));
        }
    }
}
