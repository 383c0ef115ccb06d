using System;
using System.Collections.Generic;
using System.Linq;

namespace ScheduleLink.Core.Layout
{
    /// <summary>
    /// Finds the zones of a drawing table: the title, the band of bold headings that
    /// follows it, and where the ruled table starts.
    /// </summary>
    public sealed class TableZones
    {
        // Cells whose tops round to the same millionth share a row; also the slack used when
        // growing the head band.
        private const double Tolerance = 1e-6;

        public TableZones(double left, double top, double right, double bottom,
            double titleBottom, double headerBottom)
        {
            Left = left;
            Top = top;
            Right = right;
            Bottom = bottom;
            TitleBottom = titleBottom;
            HeaderBottom = headerBottom;
        }

        public double Left { get; }
        public double Top { get; }
        public double Right { get; }
        public double Bottom { get; }

        /// <summary>The bottom of the title. The top of the table when there is no title.</summary>
        public double TitleBottom { get; }

        /// <summary>
        /// The bottom of the heading band ruled directly under the title. A heading long enough
        /// to be cut off may sit on several lines inside it. Equal to <see cref="TitleBottom"/>
        /// when there is no separate heading row.
        /// </summary>
        public double HeaderBottom { get; }

        /// <summary>Works out the zones from the cells laid out on a table.</summary>
        public static TableZones Detect(IReadOnlyList<(LayoutCell Cell, LayoutRect Rect)> cells)
        {
            // No cells gives an all-zero box, so TitleBottom and HeaderBottom both sit at 0 and
            // the table has no title or heading band.
            if (cells.Count == 0)
            {
                return new TableZones(0, 0, 0, 0, 0, 0);
            }

            double left = cells.Min(c => c.Rect.X);
            double top = cells.Min(c => c.Rect.Y);
            double right = cells.Max(c => c.Rect.Right);
            double bottom = cells.Max(c => c.Rect.Bottom);

            var titles = cells.Where(c => c.Cell.IsTitle).ToList();
            // With no title cells the title has no height: TitleBottom equals Top, and the heading
            // band is measured from the table's top.
            double titleBottom = titles.Count == 0 ? top : titles.Max(c => c.Rect.Bottom);

            // The cells that are not part of the title. The head band is read off these.
            List<(LayoutCell Cell, LayoutRect Rect)> bodies = cells
                .Where(c => !c.Cell.IsTitle)
                .ToList();

            // The band starts empty at the title's bottom, so a table whose first body row is not
            // read as headings still gets HeaderBottom equal to TitleBottom.
            double headerBottom = titleBottom;
            if (bodies.Count > 0)
            {
                // Group the body by row, on tops rounded to the tolerance, from the top down.
                var rows = bodies
                    .GroupBy(c => Math.Round(c.Rect.Y / Tolerance))
                    .OrderBy(g => g.Key)
                    .ToList();

                // The first row joins the band whether or not it is bold, so a plain heading row
                // under the title still counts.
                bool first = true;
                foreach (var group in rows)
                {
                    var members = group.ToList();
                    // The first row under the title is the heading row; the rows after it join
                    // the band only while they are still heading-like.
                    if (!first && !IsHeadingBand(members))
                    {
                        break;
                    }
                    first = false;
                    // The shortest cell of the row sets its bottom. A taller cell in that row is
                    // taken in by the loop below, which grows the band until no cell crosses it.
                    headerBottom = Math.Max(headerBottom, members.Min(c => c.Rect.Bottom));
                }

                // A cell that starts inside the band and ends below it belongs to the band as well:
                // take it in, and keep going until no cell crosses the band's bottom.
                bool grew = true;
                // This repeats until nothing moves, because each raise can make another cell cross
                // the new bottom. Every raise goes strictly lower and the cells are finite, so the
                // loop ends.
                while (grew)
                {
                    grew = false;
                    foreach (var member in bodies)
                    {
                        if (member.Rect.Y < headerBottom - Tolerance
                            && member.Rect.Bottom > headerBottom + Tolerance)
                        {
                            headerBottom = member.Rect.Bottom;
                            grew = true;
                        }
                    }
                }
            }

            // Max keeps the band from ending above the title. That can happen when a body cell's
            // bottom lies higher than the lowest title cell.
            return new TableZones(left, top, right, bottom, titleBottom,
                Math.Max(headerBottom, titleBottom));
        }

        /// <summary>
        /// Cells with no text are ignored. A row of only empty cells is not a heading row, so it
        /// ends the band. Rotated text counts as heading-like even when it is not bold.
        /// </summary>
        private static bool IsHeadingBand(List<(LayoutCell Cell, LayoutRect Rect)> members)
        {
            var words = members.Where(m => m.Cell.Text.Count > 0).ToList();
            return words.Count > 0 && words.All(m => m.Cell.Text.All(t => t.Bold || t.IsRotated));
        }
    }
}
